/*
 * Draws the retopo cage, a pending stroke preview and highlighted points as dynamic meshes under a
 * root container that copies the model's transform on every draw, so every point handed in is in
 * model-local space. Draw is the per-frame entry. It derives one line width from camera distance
 * and cage cell size. It rebuilds the face mesh when the builder's revision or the offset changes,
 * and rebuilds the wire meshes also when the camera or width changes, with optional throttling. It
 * then redraws the preview and highlight. SetVisible, SetPreview, SetHighlight and Invalidate only
 * store state that the next Draw consumes, and render objects are created lazily the first time
 * the overlay is shown or drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The retopo display, kept apart from the paint canvas so guide lines never end up in the
/// painted texture. Dynamic mesh objects created by code.
/// </summary>
public class RetopoOverlay : MonoBehaviour
{
    public Color faceColor = new Color(0.2f, 0.75f, 1f, 0.28f);
    public Color wireColor = new Color(0.35f, 0.9f, 1f, 0.95f);
    public Color wireClosedColor = new Color(0.3f, 0.62f, 0.76f, 0.5f);
    public float closedWireScale = 0.55f; // interior edge width as a fraction of the cage edge width
    public Color previewFaceColor = new Color(1f, 0.8f, 0.25f, 0.28f);
    public Color previewWireColor = new Color(1f, 0.85f, 0.35f, 1f);
    public Color blockedFaceColor = new Color(1f, 0.25f, 0.2f, 0.28f);
    public Color blockedWireColor = new Color(1f, 0.3f, 0.25f, 1f);
    public Color cutWireColor = new Color(0.45f, 1f, 0.55f, 1f);
    public Color highlightColor = new Color(0.45f, 1f, 0.45f, 1f);
    public float highlightScale = 2.2f;
    public float lineWidthFraction = 0.0025f; // line width as a fraction of camera-to-model distance
    public float dotScale = 3f;               // vertex blob width as a multiple of the line width
    public float dotCellFraction = 0.35f;     // never wider than this fraction of a cage cell, so adjacent blobs cannot touch
    public float highlightCellFraction = 0.6f;
    public float lineCellFraction = 0.1f;     // line width never exceeds this fraction of a cage cell, so very near
                                              // the model the flat ribbons of different cage edges cannot touch
    public Transform modelRoot;
    public Camera viewCamera;
    public bool previewBlocked;
    public bool previewIsCut;
    public float cellSize;
    public bool showCageDots;
    public float throttleInterval = 0.1f;

    GameObject container;
    GameObject faceObject;
    GameObject wireObject;
    GameObject wireClosedObject;
    GameObject previewFaceObject;
    GameObject previewWireObject;
    GameObject highlightObject;
    Mesh faceMesh;
    Mesh wireMesh;
    Mesh wireClosedMesh;
    Mesh previewFaceMesh;
    Mesh previewWireMesh;
    Mesh highlightMesh;

    bool visible;
    public bool throttle;
    float lastBuildTime = -1f;

    /// <summary>
    /// Inputs of the last face and wire builds; Draw compares against them to skip rebuilds. A NaN
    /// offset never counts as approximately equal, so the first Draw always builds.
    /// </summary>
    int builtRevision = -1;
    int wireRevision = -1;
    Vector3 wireCam;
    float wireOffset = float.NaN;
    float wireWidth = -1f;
    float builtOffset = float.NaN;

    readonly List<Vector3> segmentScratch = new List<Vector3>();
    readonly List<Vector3> pointScratch = new List<Vector3>();
    readonly List<Vector3> highlightScratch = new List<Vector3>();
    readonly List<Vector3> closedScratch = new List<Vector3>();
    /// <summary>
    /// Holds the caller's list itself, not a copy, so changes the caller makes to it show up on the
    /// next Draw.
    /// </summary>
    List<Vector3> previewLoop;
    bool previewFilled;
    readonly List<Vector3> highlightPoints = new List<Vector3>();
    bool hasHighlight;

    /// <summary>Vertex blob size for the given line width, capped to a fraction of the cage cell.</summary>
    public float DotSize(float width, float mult, float cellFrac)
    {
        // Example: width 0.01, dotScale 3 and mult 1 give 0.03; with cellSize 0.05 and cellFrac
        // 0.35 the cap is 0.0175, which wins.
        float size = width * dotScale * mult;
        if (cellSize > 1e-6f)
            size = Mathf.Min(size, cellSize * cellFrac);
        return size;
    }

    // -- public API ---------------------------------------------------------

    public void SetVisible(bool on)
    {
        visible = on;
        if (on) EnsureObjects();
        // Forces a wire rebuild on the next Draw after any visibility change.
        wireRevision = -1;
        if (faceObject != null) faceObject.SetActive(on);
        if (wireObject != null) wireObject.SetActive(on);
        if (wireClosedObject != null) wireClosedObject.SetActive(on);
        if (previewFaceObject != null) previewFaceObject.SetActive(on);
        if (previewWireObject != null) previewWireObject.SetActive(on);
        if (highlightObject != null) highlightObject.SetActive(on);
        // Hiding drops the preview and highlight, so they do not reappear when the overlay is
        // shown again.
        if (!on)
        {
            previewLoop = null;
            hasHighlight = false;
        }
    }

    /// <summary>Pending stroke/band drawn in the overlay's local space (not yet in the cage).</summary>
    public void SetPreview(List<Vector3> loop, bool filled)
    {
        previewLoop = loop;
        previewFilled = filled;
    }

    /// <summary>Highlighted cage points in the overlay's local space.</summary>
    public void SetHighlight(List<Vector3> localPoints)
    {
        highlightPoints.Clear();
        if (localPoints != null)
            highlightPoints.AddRange(localPoints);
        hasHighlight = highlightPoints.Count > 0;
    }

    /// <summary>One highlighted point; false clears.</summary>
    public void SetHighlight(bool on, Vector3 localPoint)
    {
        highlightPoints.Clear();
        if (on) highlightPoints.Add(localPoint);
        hasHighlight = on;
    }

    /// <summary>Force the next Draw to rebuild the face and wire meshes.</summary>
    public void Invalidate()
    {
        // Draw rebuilds when the builder's revision differs from these cached values, so resetting
        // them marks both the face and wire meshes stale.
        builtRevision = -1;
        wireRevision = -1;
    }

    /// <summary>
    /// Mirror the model transform and rebuild whatever changed since the last draw.
    /// Rebuilds can be throttled.
    /// </summary>
    public void Draw(RetopoMeshBuilder builder, float offset)
    {
        if (!visible) return;
        EnsureObjects();
        MirrorModelTransform();

        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return;
        // The camera position goes into the container's local space, which matches model space
        // because of MirrorModelTransform above, so it can be compared with cage positions.
        Vector3 camLocal = container.transform.InverseTransformPoint(cam.transform.position);
        float distance = Vector3.Distance(cam.transform.position, container.transform.position);
        if (distance < 1e-4f) distance = 1f;
        // Dividing by the container's x scale turns a world-space width into model-local units.
        // Example: distance 4 × 0.0025 = 0.01 world, / scale 2 = 0.005. A cellSize of 0.03 × 0.1
        // caps it at 0.003.
        float lossy = Mathf.Max(1e-6f, container.transform.lossyScale.x);
        float width = distance * lineWidthFraction / lossy;
        if (cellSize > 1e-6f)
            width = Mathf.Min(width, cellSize * lineCellFraction);

        // lastBuildTime starts at -1, so the first Draw never defers. While deferring, the face
        // and wire meshes keep their last contents, but the preview and highlight below are still
        // redrawn.
        bool deferring = throttle && lastBuildTime >= 0f && Time.unscaledTime - lastBuildTime < throttleInterval;
        if (builder != null && !deferring)
        {
            // The timer restarts on every non-deferred pass, even one that ends up rebuilding
            // nothing.
            lastBuildTime = Time.unscaledTime;
            if (builder.revision != builtRevision || !Mathf.Approximately(offset, builtOffset))
            {
                builder.Rebuild(faceMesh, offset, faceColor);
                builtRevision = builder.revision;
                builtOffset = offset;
            }

            // The wire ribbons are built from the camera position and the width, so moving the
            // camera or changing the width needs a rebuild even when the cage is unchanged.
            bool wireDirty = builder.revision != wireRevision
                || !Mathf.Approximately(offset, wireOffset)
                || (camLocal - wireCam).sqrMagnitude > 1e-12f
                || !Mathf.Approximately(width, wireWidth);
            if (wireDirty)
            {
                wireRevision = builder.revision;
                wireOffset = offset;
                wireCam = camLocal;
                wireWidth = width;
                segmentScratch.Clear();
                pointScratch.Clear();
                List<int> edges = builder.BoundaryEdges();
                // Edge lists are flat pairs of vertex indices. Stepping by two with e + 1 < Count
                // ignores a trailing odd index.
                for (int e = 0; e + 1 < edges.Count; e += 2)
                {
                    segmentScratch.Add(builder.Displayed(edges[e], offset));
                    segmentScratch.Add(builder.Displayed(edges[e + 1], offset));
                }

                // Vertex blobs are added only for the outer wire mesh; the interior mesh gets no
                // points and a zero dot size.
                if (showCageDots)
                    for (int i = 0; i < builder.VertexCount; i++)
                        pointScratch.Add(builder.Displayed(i, offset));
                RetopoRibbon.Build(wireMesh, segmentScratch, pointScratch, camLocal, width,
                    DotSize(width, 1f, dotCellFraction), wireColor);

                // Interior edges, drawn thinner and in their own color.
                closedScratch.Clear();
                List<int> interior = builder.InteriorEdges();
                for (int e = 0; e + 1 < interior.Count; e += 2)
                {
                    closedScratch.Add(builder.Displayed(interior[e], offset));
                    closedScratch.Add(builder.Displayed(interior[e + 1], offset));
                }

                RetopoRibbon.Build(wireClosedMesh, closedScratch, null, camLocal, width * closedWireScale, 0f, wireClosedColor);
            }
        }

        // Runs after the wire build because DrawPreview reuses segmentScratch, which the wire
        // build has already consumed.
        DrawPreview(camLocal, width);
        DrawHighlight(camLocal, width);
    }

    void DrawHighlight(Vector3 camLocal, float width)
    {
        if (highlightMesh == null) return;
        // Clearing rather than skipping removes a highlight left from an earlier frame.
        if (!hasHighlight)
        {
            highlightMesh.Clear();
            return;
        }

        highlightScratch.Clear();
        // The stored highlight points are copied into a scratch list before the ribbon build.
        highlightScratch.AddRange(highlightPoints);
        RetopoRibbon.Build(highlightMesh, null, highlightScratch, camLocal, width,
            DotSize(width, highlightScale, highlightCellFraction), highlightColor);
    }

    void DrawPreview(Vector3 camLocal, float width)
    {
        // A single point cannot form a segment, so both preview meshes are emptied.
        if (previewLoop == null || previewLoop.Count < 2)
        {
            if (previewWireMesh != null) previewWireMesh.Clear();
            if (previewFaceMesh != null) previewFaceMesh.Clear();
            return;
        }

        segmentScratch.Clear();
        RetopoRibbon.AppendClosedLoop(segmentScratch, previewLoop);
        // The preview wire is drawn 1.25 times wider. Its color gives cut priority over blocked,
        // and blocked over normal.
        RetopoRibbon.Build(previewWireMesh, segmentScratch, previewLoop, camLocal, width * 1.25f,
            DotSize(width, 1f, dotCellFraction),
            previewIsCut ? cutWireColor : (previewBlocked ? blockedWireColor : previewWireColor));

        // Cleared before new vertices are assigned, so old triangle indices never point past a
        // shorter vertex array.
        previewFaceMesh.Clear();
        if (!previewFilled || previewLoop.Count < 3) return;

        Vector3[] verts = new Vector3[previewLoop.Count];
        Color[] cols = new Color[previewLoop.Count];
        for (int i = 0; i < previewLoop.Count; i++)
        {
            verts[i] = previewLoop[i];
            cols[i] = previewBlocked ? blockedFaceColor : previewFaceColor;
        }

        List<int> tris = new List<int>();
        // Fan triangulation from the first point: n points give n − 2 triangles. For 5 points
        // these are (0,1,2), (0,2,3) and (0,3,4).
        for (int i = 1; i + 1 < previewLoop.Count; i++)
        {
            tris.Add(0);
            tris.Add(i);
            tris.Add(i + 1);
        }

        previewFaceMesh.vertices = verts;
        previewFaceMesh.colors = cols;
        previewFaceMesh.SetTriangles(tris, 0);
        previewFaceMesh.RecalculateNormals();
        previewFaceMesh.RecalculateBounds();
    }

    void MirrorModelTransform()
    {
        if (modelRoot == null || container == null) return;
        // The container has no parent, so setting its localScale to the model's lossyScale
        // reproduces the model's world scale.
        container.transform.SetPositionAndRotation(modelRoot.position, modelRoot.rotation);
        container.transform.localScale = modelRoot.lossyScale;
    }

    void EnsureObjects()
    {
        // The null container makes this idempotent.
        if (container != null) return;
        container = new GameObject("Retopo Overlay");

        faceMesh = NewMesh("Retopo Faces");
        wireMesh = NewMesh("Retopo Wire");
        wireClosedMesh = NewMesh("Retopo Wire Closed");
        previewFaceMesh = NewMesh("Retopo Preview Faces");
        previewWireMesh = NewMesh("Retopo Preview Wire");
        highlightMesh = NewMesh("Retopo Highlight");

        faceObject = NewRenderObject("Retopo Faces", faceMesh, faceColor);
        wireObject = NewRenderObject("Retopo Wire", wireMesh, wireColor);
        wireClosedObject = NewRenderObject("Retopo Wire Closed", wireClosedMesh, wireClosedColor);
        previewFaceObject = NewRenderObject("Retopo Preview Faces", previewFaceMesh, previewFaceColor);
        previewWireObject = NewRenderObject("Retopo Preview Wire", previewWireMesh, previewWireColor);
        highlightObject = NewRenderObject("Retopo Highlight", highlightMesh, highlightColor);

        // Applies the current active state to the new objects. SetVisible(true) calls back into
        // EnsureObjects, which returns at once now that the container exists.
        SetVisible(visible);
    }

    Mesh NewMesh(string name)
    {
        Mesh mesh = new Mesh { name = name };
        // Marks the mesh for frequent updates, since these meshes are rewritten during editing.
        mesh.MarkDynamic();
        return mesh;
    }

    GameObject NewRenderObject(string name, Mesh mesh, Color color)
    {
        GameObject go = new GameObject(name);
        // Passing false keeps the child at the container's origin with identity rotation and unit
        // scale, so the mesh's local coordinates equal the container's.
        go.transform.SetParent(container.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        // Each render object gets its own material created here. Shadows and probes are switched
        // off below.
        mr.sharedMaterial = LowPolyOverlayMaterial.Create("Retopo " + name, color, true);
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = LightProbeUsage.Off;
        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return go;
    }

    void OnDestroy()
    {
        if (faceMesh != null) Destroy(faceMesh);
        if (wireMesh != null) Destroy(wireMesh);
        if (wireClosedMesh != null) Destroy(wireClosedMesh);
        if (previewFaceMesh != null) Destroy(previewFaceMesh);
        if (previewWireMesh != null) Destroy(previewWireMesh);
        if (highlightMesh != null) Destroy(highlightMesh);
        // The container is destroyed last; its child render objects go with it.
        if (container != null) Destroy(container);
    }
}
