using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Draws a line where the mirror plane meets the model. Cosmetic only: no
/// physics, no colliders. Two styles share the same plane state from
/// SymmetrySettings:
///  * stamp mode (stampMode set, axis not locked): a fixed screen line
///    through the middle of the view at the model's depth, horizontal or
///    vertical per stampHorizontalAxis;
///  * otherwise: the cross-section curve of every gathered mesh against the
///    plane, rebuilt when the plane, the paint state, the pose snapshots or
///    the mesh transforms change.
/// The stamp line always draws on top; the curve is depth tested against
/// the model.
/// </summary>
public class SymmetryPlaneOverlay : MonoBehaviour
{
    public Color lineColor = new Color(46f / 255f, 230f / 255f, 201f / 255f, 1f); // accent #2ee6c9
    public SymmetrySettings symmetry;
    public PaintEngine paintEngine;

    /// <summary>Model preview camera; null falls back to Camera.main. Drives
    /// where the stamp line is placed.</summary>
    public Camera viewCamera;

    /// <summary>
    /// Offset the cut curve along the vertex normals so it sits just above
    /// the surface instead of z-fighting it. Fraction of the model's bounds
    /// half-diagonal length.
    /// </summary>
    public float normalOffsetFraction = 0.002f;

    /// <summary>
    /// Source of pose rebuild events. Falls back to SkinnedMeshSnapshot.Instance
    /// at Initialize.
    /// </summary>
    public SkinnedMeshSnapshot skinnedSnapshot;

    /// <summary>
    /// True while the bottom-toolbar symmetry gizmo is active: draw a fixed
    /// screen-line stamp axis instead of the live seam curve.
    /// </summary>
    public bool stampMode;

    /// <summary>
    /// Line orientation in stamp mode: true = horizontal across the screen,
    /// false = vertical.
    /// </summary>
    public bool stampHorizontalAxis;

    /// <summary>
    /// Locked stamp axis: the seam curve is cut with the plane through
    /// stampLockPoint with normal stampLockNormal.
    /// </summary>
    public bool stampAxisLocked;
    public Vector3 stampLockNormal = Vector3.right;
    public Vector3 stampLockPoint;

    /// <summary>
    /// True while a capture runs: the overlay draws nothing, so the guide
    /// never leaks into screenshots.
    /// </summary>
    public bool captureHidden;

    // Stamp path: one fixed screen line, no CPU slicing. Drawn as an unlit
    // vertex-colored mesh that always passes the depth test.
    private GameObject stampObject;
    private MeshFilter stampFilter;
    private Mesh stampMesh;
    private Material onTopMaterial;

    // Curve path objects.
    private GameObject curveObject;
    private MeshFilter curveFilter;
    private Mesh curveMesh;
    private Material onSurfaceMaterial;

    // Curve state.
    private readonly List<Matrix4x4> lastBuildMatrices = new List<Matrix4x4>();
    private readonly List<Vector3> curveVerts = new List<Vector3>();
    private readonly List<MeshTarget> gatherBuffer = new List<MeshTarget>();
    private readonly HashSet<GameObject> gatherSeen = new HashSet<GameObject>();
    private bool curveNeedsRebuild;

    public void Initialize(SymmetrySettings symmetrySettings, PaintEngine engine)
    {
        symmetry = symmetrySettings;
        paintEngine = engine;
        if (symmetry != null)
        {
            symmetry.OnChanged += HandleSymmetryChanged;
        }
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        if (skinnedSnapshot == null)
        {
            skinnedSnapshot = SkinnedMeshSnapshot.Instance;
        }
        if (skinnedSnapshot != null)
        {
            skinnedSnapshot.OnSnapshotsRebuilt += HandlePoseRebuilt;
        }
    }

    /// <summary>
    /// Capture guard. The overlay keeps ticking in the background so state
    /// stays live, but nothing draws while captureHidden is set.
    /// </summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        if (hidden)
        {
            if (stampObject != null) stampObject.SetActive(false);
            if (curveObject != null) curveObject.SetActive(false);
        }
    }

    private void HandleSymmetryChanged()
    {
        curveNeedsRebuild = true;
    }

    private void HandlePaintReady()
    {
        curveNeedsRebuild = true;
    }

    private void HandlePaintCleared()
    {
        curveNeedsRebuild = true;
    }

    private void HandlePoseRebuilt()
    {
        curveNeedsRebuild = true;
    }

    private void OnDisable()
    {
        if (stampObject != null) stampObject.SetActive(false);
        if (curveObject != null) curveObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (symmetry != null)
        {
            symmetry.OnChanged -= HandleSymmetryChanged;
        }
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (skinnedSnapshot != null)
        {
            skinnedSnapshot.OnSnapshotsRebuilt -= HandlePoseRebuilt;
        }
        if (stampMesh != null) Destroy(stampMesh);
        if (curveMesh != null) Destroy(curveMesh);
        if (onTopMaterial != null) Destroy(onTopMaterial);
        if (onSurfaceMaterial != null) Destroy(onSurfaceMaterial);
        if (stampObject != null) Destroy(stampObject);
        if (curveObject != null) Destroy(curveObject);
    }

    // Late enough that Animator poses / skinned snapshot captures for this
    // frame are settled (Animator defaults to Normal update mode).
    private void LateUpdate()
    {
        // The mirror plane only exists once symmetry is on and a model is loaded; without one,
        // both guide objects are hidden so a stale line never lingers.
        bool drawingActive = !captureHidden &&
                             symmetry != null && symmetry.enabled && symmetry.Model() != null;
        if (!drawingActive)
        {
            if (stampObject != null) stampObject.SetActive(false);
            if (curveObject != null) curveObject.SetActive(false);
            return;
        }
        // A locked stamp axis falls through to the seam curve so the cut follows the locked plane
        // instead of the fixed screen line.
        if (stampMode && !stampAxisLocked)
        {
            UpdateStampLine();
            return;
        }
        UpdateSeamCurve();
    }

    /// <summary>
    /// Locks or unlocks the stamp axis to the given plane (point and normal)
    /// and requests a seam curve rebuild. A near-zero normal keeps the
    /// previous lock normal.
    /// </summary>
    public void SetStampLock(bool locked, Vector3 planePoint, Vector3 planeNormal)
    {
        stampAxisLocked = locked;
        stampLockPoint = planePoint;
        if (planeNormal.sqrMagnitude > 1e-12f)
        {
            stampLockNormal = planeNormal.normalized;
        }
        curveNeedsRebuild = true;
    }

    private void UpdateStampLine()
    {
        if (curveObject != null) curveObject.SetActive(false);

        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        Bounds bounds;
        if (cam == null || !TryComputeModelBounds(symmetry.Model(), out bounds))
        {
            if (stampObject != null) stampObject.SetActive(false);
            return;
        }

        // The line spans the camera's pixel rect through its middle, placed
        // at the model center's depth (kept just beyond the near plane).
        Rect rect = cam.pixelRect;
        Vector3 cameraPos = cam.transform.position;
        // Depth is measured along the camera forward, not as straight distance, because
        // ScreenToWorldPoint takes z as view-space depth.
        float lineDepth = Vector3.Dot(bounds.center - cameraPos, cam.transform.forward);
        // Clamped past the near plane so a model center behind or at the camera still yields a
        // visible line; with nearClipPlane 0.3 the floor is 0.31.
        lineDepth = Mathf.Max(lineDepth, Mathf.Max(cam.nearClipPlane, 0.01f) + 0.01f);
        Vector3 p0, p1;
        if (stampHorizontalAxis)
        {
            float y = rect.y + rect.height * 0.5f;
            p0 = cam.ScreenToWorldPoint(new Vector3(rect.x, y, lineDepth));
            p1 = cam.ScreenToWorldPoint(new Vector3(rect.x + rect.width, y, lineDepth));
        }
        else
        {
            float x = rect.x + rect.width * 0.5f;
            p0 = cam.ScreenToWorldPoint(new Vector3(x, rect.y, lineDepth));
            p1 = cam.ScreenToWorldPoint(new Vector3(x, rect.y + rect.height, lineDepth));
        }

        EnsureStampObject();
        stampMesh.Clear();
        stampMesh.vertices = new[] { p0, p1 };
        stampMesh.colors = new[] { Color.white, Color.white };
        stampMesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
        Vector3 center = (p0 + p1) * 0.5f;
        // The span is floored at 1 so a tiny line still gets a bounds box large enough to avoid
        // being culled.
        float span = Mathf.Max((p1 - p0).magnitude, 1f);
        // Bounds are twice the span on every axis so the two-point line is never frustum culled
        // for lying flat in one axis.
        stampMesh.bounds = new Bounds(center, Vector3.one * (span * 2f));
        stampObject.SetActive(true);
    }

    private void EnsureStampObject()
    {
        if (stampObject != null) return;
        stampObject = new GameObject("SymmetryStampLine");
        stampObject.transform.SetParent(transform, false);
        stampFilter = stampObject.AddComponent<MeshFilter>();
        stampMesh = new Mesh();
        stampMesh.name = "SymmetryStampLineMesh";
        stampFilter.sharedMesh = stampMesh;
        MeshRenderer mr = stampObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetOnTopMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    private void UpdateSeamCurve()
    {
        if (stampObject != null) stampObject.SetActive(false);
        // Pose changes are not fully detectable from events alone; fall back
        // to a transform-matrix compare per LateUpdate so moved meshes are
        // tracked even without an event.
        if (curveNeedsRebuild || TransformsChanged())
        {
            curveNeedsRebuild = false;
            RebuildSeamCurve();
        }
        if (curveObject != null)
        {
            // An empty cut (plane misses every mesh) leaves the curve object hidden rather than
            // drawing nothing with an active renderer.
            curveObject.SetActive(curveMesh != null && curveMesh.vertexCount > 0);
        }
    }

    private void RebuildSeamCurve()
    {
        EnsureCurveObject();
        curveVerts.Clear();
        // lastBuildMatrices is refilled in the same order as the gathered targets so
        // TransformsChanged can compare index by index.
        lastBuildMatrices.Clear();

        Bounds bounds;
        float offset = 0f;
        if (TryComputeModelBounds(symmetry.Model(), out bounds))
        {
            // The push-out scales with model size: a half-diagonal of 2 with fraction 0.002 gives
            // an offset of 0.004.
            offset = bounds.extents.magnitude * normalOffsetFraction;
        }

        // A locked stamp axis cuts with its own plane; otherwise the plane
        // comes from the symmetry settings' axis and coordinate.
        Vector3 planePoint;
        Vector3 planeNormal;
        if (stampAxisLocked)
        {
            planePoint = stampLockPoint;
            planeNormal = stampLockNormal;
        }
        else
        {
            int axisIndex = symmetry.AxisComponentIndex();
            float planeCoord = symmetry.PlaneCoordinate();
            planeNormal = Vector3.zero;
            // The axis plane is axis-aligned, so its normal is a unit basis vector and the point
            // is that vector scaled by the coordinate, e.g. coordinate 1.5 on z gives (0, 0, 1.5).
            planeNormal[axisIndex] = 1f;
            planePoint = planeNormal * planeCoord;
        }

        List<MeshTarget> targets = GatherTargets();
        for (int ti = 0; ti < targets.Count; ti++)
        {
            SliceMesh(targets[ti], planePoint, planeNormal, offset, curveVerts);
            lastBuildMatrices.Add(targets[ti].localToWorld);
        }

        curveMesh.Clear();
        // Lines topology needs whole pairs; SliceMesh always adds points two at a time, so any
        // count of two or more is a set of complete segments.
        if (curveVerts.Count >= 2)
        {
            Vector3[] verts = curveVerts.ToArray();
            int[] indices = new int[verts.Length];
            Color[] colors = new Color[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                indices[i] = i;
                colors[i] = Color.white;
            }
            // 16-bit indices stop at 65535, so larger cuts switch to 32-bit indices before the
            // index buffer is set.
            if (verts.Length > 65535)
            {
                curveMesh.indexFormat = IndexFormat.UInt32;
            }
            curveMesh.vertices = verts;
            curveMesh.colors = colors;
            curveMesh.SetIndices(indices, MeshTopology.Lines, 0);
            curveMesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Slice a mesh's triangles against a plane and emit the cross-section
    /// segments (pairs of points) in world space. Each point is pushed out
    /// along the interpolated vertex normal (the face normal when the mesh
    /// has no usable normals) by offset.
    /// </summary>
    private void SliceMesh(MeshTarget target, Vector3 planePoint, Vector3 planeNormal, float offset, List<Vector3> outVerts)
    {
        Mesh mesh = target.mesh;
        if (mesh == null) return;
        Vector3[] localVerts = mesh.vertices;
        int[] tris = mesh.triangles;
        if (localVerts.Length == 0 || tris.Length == 0) return;
        Vector3[] localNormals = mesh.normals;
        // Normals are only used when there is one per vertex; otherwise each triangle falls back
        // to its own face normal.
        bool hasNormals = localNormals != null && localNormals.Length == localVerts.Length;
        Matrix4x4 localToWorld = target.localToWorld;

        Vector3[] worldVerts = new Vector3[localVerts.Length];
        for (int i = 0; i < localVerts.Length; i++)
        {
            worldVerts[i] = localToWorld.MultiplyPoint3x4(localVerts[i]);
        }
        Vector3[] worldNormals = null;
        if (hasNormals)
        {
            worldNormals = new Vector3[localNormals.Length];
            for (int i = 0; i < localNormals.Length; i++)
            {
                worldNormals[i] = localToWorld.MultiplyVector(localNormals[i]);
            }
        }

        // Each triangle yields at most one segment: a plane crosses at most two of its three
        // edges.
        for (int t = 0; t < tris.Length; t += 3)
        {
            int i0 = tris[t];
            int i1 = tris[t + 1];
            int i2 = tris[t + 2];
            Vector3 p0 = worldVerts[i0];
            Vector3 p1 = worldVerts[i1];
            Vector3 p2 = worldVerts[i2];
            float d0 = Vector3.Dot(p0 - planePoint, planeNormal);
            float d1 = Vector3.Dot(p1 - planePoint, planeNormal);
            float d2 = Vector3.Dot(p2 - planePoint, planeNormal);
            Vector3 faceNormal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            Vector3 n0 = hasNormals ? worldNormals[i0] : faceNormal;
            Vector3 n1 = hasNormals ? worldNormals[i1] : faceNormal;
            Vector3 n2 = hasNormals ? worldNormals[i2] : faceNormal;

            int found = 0;
            Vector3 first = Vector3.zero;
            Vector3 second = Vector3.zero;
            CrossEdge(p0, p1, d0, d1, n0, n1, offset, ref found, ref first, ref second);
            CrossEdge(p1, p2, d1, d2, n1, n2, offset, ref found, ref first, ref second);
            CrossEdge(p2, p0, d2, d0, n2, n0, offset, ref found, ref first, ref second);
            // Only triangles with two crossings produce a segment; a single crossing is dropped.
            if (found >= 2)
            {
                outVerts.Add(first);
                outVerts.Add(second);
            }
        }
    }

    /// <summary>
    /// If the edge pa→pb crosses the plane (signed distances da, db on
    /// opposite sides), record the crossing point, offset along the
    /// interpolated normal, as the first or second segment endpoint.
    /// </summary>
    private static void CrossEdge(Vector3 pa, Vector3 pb, float da, float db, Vector3 na, Vector3 nb, float offset, ref int found, ref Vector3 first, ref Vector3 second)
    {
        // Stops after two crossings so a third edge can never overwrite a segment endpoint.
        if (found >= 2) return;
        bool aBelow = da < 0f;
        bool bBelow = db < 0f;
        // A vertex exactly on the plane counts as above it, so an edge is crossed only when one
        // end is strictly below and the other is not.
        if (aBelow == bBelow) return;
        float denom = da - db;
        if (Mathf.Abs(denom) < 1e-12f) return;
        // t is the fraction from pa to pb where the signed distance reaches zero: da 1 and db -3
        // give t 0.25.
        float t = da / denom;
        Vector3 point = Vector3.Lerp(pa, pb, t);
        Vector3 normal = Vector3.Lerp(na, nb, t);
        // A near-zero blended normal, as when opposite normals cancel, leaves the point on the
        // surface unshifted.
        if (normal.sqrMagnitude > 1e-12f)
        {
            point += normal.normalized * offset;
        }
        if (found == 0)
        {
            first = point;
        }
        else
        {
            second = point;
        }
        found++;
    }

    private void EnsureCurveObject()
    {
        if (curveObject != null) return;
        curveObject = new GameObject("SymmetryPlaneCurve");
        curveObject.transform.SetParent(transform, false);
        curveFilter = curveObject.AddComponent<MeshFilter>();
        curveMesh = new Mesh();
        curveMesh.name = "SymmetryPlaneCurveMesh";
        curveFilter.sharedMesh = curveMesh;
        MeshRenderer mr = curveObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetOnSurfaceMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>
    /// True when the gathered targets differ in count or transform from the
    /// ones the curve was last built from.
    /// </summary>
    private bool TransformsChanged()
    {
        // Uses the same gathering as the rebuild so counts and order match lastBuildMatrices.
        List<MeshTarget> targets = GatherTargets();
        if (targets.Count != lastBuildMatrices.Count)
        {
            return true;
        }
        for (int i = 0; i < targets.Count; i++)
        {
            if (targets[i].localToWorld != lastBuildMatrices[i])
            {
                return true;
            }
        }
        return false;
    }

    private List<MeshTarget> GatherTargets()
    {
        gatherBuffer.Clear();
        HashSet<GameObject> seen = gatherSeen;
        seen.Clear();

        // Posed meshes of the active paint managers, so the seam follows the
        // current pose.
        if (paintEngine != null && paintEngine.activePaintManagers != null)
        {
            foreach (PaintManager pm in paintEngine.activePaintManagers)
            {
                if (pm == null || pm.ObjectForPainting == null) continue;
                GameObject go = pm.ObjectForPainting;
                // Each painted object is sliced once even when several paint managers point at it.
                if (!seen.Add(go)) continue;
                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
                MeshTarget t;
                t.mesh = mesh;
                t.localToWorld = go.transform.localToWorldMatrix;
                gatherBuffer.Add(t);
            }
        }

        // Pre-paint-ready fallback: plain renderer meshes with the renderer's
        // transform.
        if (gatherBuffer.Count == 0 && symmetry.Model() != null)
        {
            Renderer[] renderers = symmetry.Model().GetComponentsInChildren<Renderer>();
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                Renderer r = renderers[ri];
                Mesh mesh = RendererMesh(r);
                if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
                if (!seen.Add(r.gameObject)) continue;
                MeshTarget t;
                t.mesh = mesh;
                t.localToWorld = r.transform.localToWorldMatrix;
                gatherBuffer.Add(t);
            }
        }

        return gatherBuffer;
    }

    private bool TryComputeModelBounds(GameObject root, out Bounds bounds)
    {
        bounds = new Bounds();
        if (root == null) return false;
        bool hasBounds = false;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Mesh mesh = RendererMesh(renderers[i]);
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!hasBounds)
            {
                bounds = renderers[i].bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }
        return hasBounds;
    }

    private static Mesh RendererMesh(Renderer r)
    {
        return SkinnedMeshSnapshot.MeshFor(r);
    }

    private Material GetOnTopMaterial()
    {
        if (onTopMaterial != null) return onTopMaterial;
        // Always-pass depth and the late overlay queue 5000 keep the stamp line visible through
        // the model.
        onTopMaterial = MakeLineMaterial(CompareFunction.Always, 5000);
        return onTopMaterial;
    }

    private Material GetOnSurfaceMaterial()
    {
        if (onSurfaceMaterial != null) return onSurfaceMaterial;
        // LessEqual depth at queue 3000 lets the model hide the far side of the seam curve.
        onSurfaceMaterial = MakeLineMaterial(CompareFunction.LessEqual, 3000);
        return onSurfaceMaterial;
    }

    private Material MakeLineMaterial(CompareFunction zTest, int queue)
    {
        Material m = new Material(Shader.Find("Hidden/Internal-Colored"))
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        m.SetColor("_Color", lineColor);
        m.SetInt("_ZTest", (int)zTest);
        // Depth writes are off so the guide lines never hide geometry drawn after them.
        m.SetInt("_ZWrite", 0);
        m.SetInt("_Cull", (int)CullMode.Off);
        m.renderQueue = queue;
        return m;
    }

    private struct MeshTarget
    {
        public Mesh mesh;
        public Matrix4x4 localToWorld;
    }
}
