/*
 * Maps raycast hits to the paint managers that should receive paint, and builds the
 * symmetry-mirrored targets for a stroke. Find picks among the engine's active, initialized
 * managers on the hit GameObject, preferring the one for the hit submesh. Resolve and ResolveQuiet
 * then drop that manager when the engine reports it blocked. MirrorCandidates fills a caller-owned
 * list with at most one visible candidate from a mirrored raycast, followed by raster-only
 * candidates for hidden layers near the mirrored point. ForEachMirrorRaster walks that list and
 * hands each mesh and reflected model matrix to a draw callback. Counters and last-mirror
 * diagnostics are written only while an Instance exists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

public class PaintGate : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static helpers accept a null Instance and then
    /// simply skip the counters and diagnostics.
    /// </summary>
    public static PaintGate Instance;

    /// <summary>
    /// Counts Resolve/ResolveQuiet calls that found a manager; calls where Find returned null are
    /// not counted. resolveBlocked counts the subset the engine reported blocked.
    /// </summary>
    public long resolveCalls = 0;

    public long resolveBlocked = 0;

    /// <summary>
    /// Read only by the MirrorCandidates overload that takes no symmetry argument; while null, that
    /// overload yields zero candidates.
    /// </summary>
    public SymmetrySettings symmetry = null;

    /// <summary>
    /// Diagnostics from the most recent MirrorCandidates run: visible mirror hits, hidden layers
    /// that passed the visibility and lock filters, and the mirrored point.
    /// </summary>
    public int lastMirrorVisible = 0;

    public int lastMirrorHiddenCandidates = 0;

    public Vector3 lastMirrorPoint = Vector3.zero;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // If a newer PaintGate has already replaced Instance in its Awake, destroying this older
        // one must not clear the newer reference.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Resolve and ResolveQuiet differ only in the engine check that decides blocking:
    /// IsPaintBlocked here, IsSubmeshPaintBlocked in ResolveQuiet.
    /// </summary>
    public static PaintManager Resolve(PaintEngine paintEngine, GameObject hitGo, int submesh)
    {
        PaintManager pm = Find(paintEngine, hitGo, submesh);
        if (pm == null)
        {
            return null;
        }

        bool blocked = paintEngine.IsPaintBlocked(pm);
        Count(blocked);
        return blocked ? null : pm;
    }

    public static PaintManager ResolveQuiet(PaintEngine paintEngine, GameObject hitGo, int submesh)
    {
        PaintManager pm = Find(paintEngine, hitGo, submesh);
        if (pm == null)
        {
            return null;
        }

        bool blocked = paintEngine.IsSubmeshPaintBlocked(pm);
        Count(blocked);
        return blocked ? null : pm;
    }

    /// <summary>
    /// An exact submesh match ends the search at once. Otherwise the first initialized manager on
    /// the same GameObject is used. Example: managers for submeshes 0 and 2, in that order, and a
    /// hit on submesh 1 return the submesh-0 manager.
    /// </summary>
    public static PaintManager Find(PaintEngine paintEngine, GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null)
        {
            return null;
        }

        PaintManager fallback = null;
        PaintManager exact = null;
        List<PaintManager> paintManagers = paintEngine.activePaintManagers;
        for (int i = 0; i < paintManagers.Count; i++)
        {
            PaintManager pm = paintManagers[i];
            if (pm == null)
            {
                continue;
            }

            if (!pm.Initialized)
            {
                continue;
            }

            if (pm.gameObject != hitGo)
            {
                continue;
            }

            if (pm.SubMesh == submesh)
            {
                exact = pm;
                break;
            }

            if (fallback == null)
            {
                fallback = pm;
            }
        }

        return exact != null ? exact : fallback;
    }

    private static void Count(bool blocked)
    {
        if (Instance == null)
        {
            return;
        }

        Instance.resolveCalls++;
        if (blocked)
        {
            Instance.resolveBlocked++;
        }
    }

    /// <summary>
    /// Checks the MeshCollider's mesh first, then a MeshFilter or SkinnedMeshRenderer on the
    /// collider's GameObject. Returns null when none of them has a mesh.
    /// </summary>
    public static Mesh HitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null)
        {
            return mc.sharedMesh;
        }

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            return mf.sharedMesh;
        }

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null)
        {
            return smr.sharedMesh;
        }

        return null;
    }

    /// <summary>
    /// Turns the triangle into its first index position and finds the submesh whose index range
    /// holds it. Example: triangle 10 gives index 30; if submesh 1 starts at 30, the result is 1. A
    /// null or single-submesh mesh, or an index outside every range, gives 0.
    /// </summary>
    public static int SubmeshOf(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1)
        {
            return 0;
        }

        int firstIndex = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            SubMeshDescriptor sub = mesh.GetSubMesh(i);
            if (firstIndex >= sub.indexStart && firstIndex < sub.indexStart + sub.indexCount)
            {
                return i;
            }
        }

        return 0;
    }

    public static int MirrorCandidates(PaintEngine paintEngine, SymmetrySettings symmetry,
                                       Camera cam, Ray primaryRay, RaycastHit primaryHit, float worldRadius,
                                       List<PaintMirrorCandidate> result)
    {
        if (result == null)
        {
            return 0;
        }

        result.Clear();
        if (paintEngine == null || symmetry == null || !symmetry.CanMirror())
        {
            return 0;
        }

        // The camera basis is mirrored with the symmetry plane so mirrored strokes keep a
        // consistent orientation; with no camera, world axes are used unmirrored.
        Vector3 camForward = cam != null ? symmetry.MirrorDirection(cam.transform.forward) : Vector3.forward;
        Vector3 camUp = cam != null ? symmetry.MirrorDirection(cam.transform.up) : Vector3.up;
        Vector3 camRight = cam != null ? symmetry.MirrorDirection(cam.transform.right) : Vector3.right;
        Matrix4x4 reflect = symmetry.ReflectionMatrix();
        Ray mirrored;
        // When the ray cannot be mirrored, no visible candidate is produced, and hidden candidates
        // fall back to the primary ray.
        bool canRay = symmetry.TryMirrorRay(primaryRay, out mirrored);

        int visibleHits = 0;
        RaycastHit surf;
        // The visible candidate needs a real triangle hit, because SubmeshOf maps the triangle
        // index to a layer. Resolve then applies the blocking check and the counters.
        if (canRay
            && paintEngine.PaintRaycast(mirrored, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out surf)
            && surf.collider != null && surf.triangleIndex >= 0)
        {
            Mesh mesh = HitMesh(surf);
            PaintManager pm = Resolve(paintEngine, surf.collider.gameObject, SubmeshOf(mesh, surf.triangleIndex));
            if (pm != null)
            {
                PaintMirrorCandidate c = new PaintMirrorCandidate();
                c.pm = pm;
                // Resolve only returns managers taken from activePaintManagers, so IndexOf finds
                // this one.
                c.index = paintEngine.activePaintManagers.IndexOf(pm);
                c.hit = surf;
                c.ray = mirrored;
                c.point = surf.point;
                c.normal = surf.normal;
                c.camForward = camForward;
                c.camUp = camUp;
                c.camRight = camRight;
                c.reflect = reflect;
                result.Add(c);
                visibleHits++;
            }
        }

        // Hidden layers get raster-only candidates at the mirrored point of the primary hit.
        Vector3 mirrorPoint = symmetry.MirrorPoint(primaryHit.point);
        int hiddenCandidates = 0;
        // Hidden candidates are built only when symmetry allows painting hidden layers, and some
        // layer is hidden by the visibility tracker or the ghoster. The hidden-layer gate must
        // also not be blocking.
        if (symmetry.paintsHidden)
        {
            SubmeshVisibilityController tracker = paintEngine.submeshVisibility;
            MeshGhoster ghoster = MeshGhoster.Active;
            bool anyEye = tracker != null && tracker.HasHidden;
            bool anyIso = ghoster != null && ghoster.HasHidden;
            bool headgateActive = paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.IsBlocking();
            if ((anyEye || anyIso) && !headgateActive)
            {
                Vector3 mirroredNormal = symmetry.MirrorDirection(primaryHit.normal);
                // Bounds.Expand grows the total size by this amount, so each face moves out by
                // worldRadius. Example: radius 0.05 gives pad 0.1, or 0.05 per side. A negative
                // radius counts as 0.
                float hiddenPad = 2f * Mathf.Max(0f, worldRadius);
                List<PaintManager> all = paintEngine.activePaintManagers;
                // The loop index is also the visibility tracker's layer index, so the tracker and
                // activePaintManagers must stay in the same order.
                for (int i = 0; i < all.Count; i++)
                {
                    PaintManager pm = all[i];
                    if (pm == null || !pm.Initialized)
                    {
                        continue;
                    }

                    Mesh renderMesh = PaintEngine.GetPaintManagerMesh(pm);
                    bool eyeHidden = anyEye && tracker.IsSubmeshHidden(i);
                    bool ghostFaces = anyIso && ghoster.HasHiddenFaces(renderMesh, pm.SubMesh);
                    if (eyeHidden == false && ghostFaces == false)
                    {
                        continue;
                    }
                    // Locked and restricted layers are never ghosted.
                    if (tracker != null && tracker.IsSubmeshLocked(i))
                    {
                        continue;
                    }
                    if (tracker != null && tracker.IsSubmeshRestricted(i))
                    {
                        continue;
                    }

                    // Counted before the bounds test, so lastMirrorHiddenCandidates includes
                    // layers later rejected as too far from the mirrored point.
                    hiddenCandidates++;
                    if (!HiddenBoundsContain(pm, renderMesh, ghostFaces, ghoster,
                                             mirrorPoint, hiddenPad))
                    {
                        continue;
                    }

                    PaintMirrorCandidate c = new PaintMirrorCandidate();
                    c.pm = pm;
                    c.index = i;
                    c.hidden = true;
                    c.eyeHidden = eyeHidden;
                    c.ghostFaces = ghostFaces;
                    c.renderMesh = renderMesh;
                    // Hidden candidates carry no surface hit; point and normal are the primary hit
                    // mirrored, not a surface sample on this layer.
                    c.ray = canRay ? mirrored : primaryRay;
                    c.point = mirrorPoint;
                    c.normal = mirroredNormal;
                    c.camForward = camForward;
                    c.camUp = camUp;
                    c.camRight = camRight;
                    c.reflect = reflect;
                    result.Add(c);
                }
            }
        }

        // Only the diagnostics need the singleton; candidate building works without it.
        if (Instance != null)
        {
            Instance.lastMirrorVisible = visibleHits;
            Instance.lastMirrorHiddenCandidates = hiddenCandidates;
            Instance.lastMirrorPoint = mirrorPoint;
        }

        // The total includes both kinds, with the visible candidate, if any, first.
        return result.Count;
    }

    public static int MirrorCandidates(PaintEngine paintEngine, Camera cam, Ray primaryRay,
                                       RaycastHit primaryHit, float worldRadius,
                                       List<PaintMirrorCandidate> result)
    {
        // Clearing the list keeps callers that reuse it from seeing candidates left over from an
        // earlier stroke.
        if (Instance == null || Instance.symmetry == null)
        {
            if (result != null)
            {
                result.Clear();
            }

            return 0;
        }

        return MirrorCandidates(paintEngine, Instance.symmetry, cam, primaryRay, primaryHit, worldRadius, result);
    }

    public static void ForEachMirrorRaster(PaintEngine paintEngine, Camera cam, Ray primaryRay,
                                           RaycastHit primaryHit, float worldRadius,
                                           List<PaintMirrorCandidate> scratch,
                                           System.Action<PaintMirrorCandidate, Mesh, Matrix4x4> draw)
    {
        if (draw == null)
        {
            return;
        }

        // scratch is reused across calls; a null scratch makes MirrorCandidates return 0, so the
        // loop never touches it.
        int n = MirrorCandidates(paintEngine, cam, primaryRay, primaryHit, worldRadius, scratch);
        for (int i = 0; i < n; i++)
        {
            PaintMirrorCandidate c = scratch[i];
            Mesh mesh;
            Transform tr;
            // Hidden candidates draw their render mesh with the painting object's transform.
            // Visible ones use the hit collider's mesh and transform. Candidates missing either
            // are skipped.
            if (c.hidden)
            {
                mesh = c.renderMesh;
                tr = c.pm != null && c.pm.ObjectForPainting != null
                    ? c.pm.ObjectForPainting.transform
                    : null;
            }
            else
            {
                mesh = HitMesh(c.hit);
                tr = c.hit.collider != null ? c.hit.collider.transform : null;
            }

            if (mesh == null || tr == null)
            {
                continue;
            }

            // The mesh is first placed in world space, then reflected across the symmetry plane.
            Matrix4x4 model = c.reflect * tr.localToWorldMatrix;
            // End runs only when Begin reported starting a ghost, keeping the two calls paired
            // around each draw.
            bool ghosted = BeginHiddenRaster(c);
            draw(c, mesh, model);
            if (ghosted)
            {
                EndHiddenRaster(c);
            }
        }
    }

    /// Box test of the mirrored point against the layer's current bounds: the dilated ghost
    /// mesh in mesh-local space for face ghosts, the renderer's world bounds otherwise.
    /// Accepts when there is nothing to bound.
    private static bool HiddenBoundsContain(PaintManager pm, Mesh renderMesh, bool ghostFaces,
                                            MeshGhoster ghoster, Vector3 worldPoint, float pad)
    {
        if (pm.ObjectForPainting == null)
        {
            // With no painting object there is nothing to place bounds on, so the layer is kept.
            return true;
        }

        if (ghostFaces)
        {
            // pad is in world units; convert to mesh-local with the largest scale component.
            Mesh dil = ghoster != null ? ghoster.GetDilateMesh(renderMesh) : null;
            if (dil == null)
            {
                return true;
            }

            Transform xf = pm.ObjectForPainting.transform;
            Vector3 ls = xf.lossyScale;
            // Example: lossy scale (2, 1, 1) and pad 0.1 give a local pad of 0.05. A near-zero
            // scale keeps the world pad to avoid dividing by it.
            float maxS = Mathf.Max(Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y)), Mathf.Abs(ls.z));
            Bounds lb = dil.bounds;
            lb.Expand(maxS > 1e-6f ? pad / maxS : pad);
            // The point is moved into the painting object's local space because the dilated mesh
            // bounds are local.
            return lb.Contains(xf.InverseTransformPoint(worldPoint));
        }

        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null)
        {
            return true;
        }

        Bounds b = r.bounds;
        b.Expand(pad);
        // Renderer.bounds is world-space, so the world pad and world point are used directly.
        return b.Contains(worldPoint);
    }

    /// Starts the full-triangle ghost for a face-ghost candidate. Returns true if a ghost was
    /// begun (EndHiddenRaster must then run after the candidate's draw).
    public static bool BeginHiddenRaster(PaintMirrorCandidate c)
    {
        if (c == null || c.ghostFaces == false)
        {
            return false;
        }

        MeshGhoster ghoster = MeshGhoster.Active;
        // False when no ghoster is active or BeginFullTriangles declines; the caller must then
        // skip EndHiddenRaster.
        return ghoster != null && ghoster.BeginFullTriangles(c.renderMesh);
    }

    /// Pair of BeginHiddenRaster.
    public static void EndHiddenRaster(PaintMirrorCandidate c)
    {
        if (c == null)
        {
            return;
        }

        MeshGhoster ghoster = MeshGhoster.Active;
        if (ghoster != null)
        {
            // Calls EndFullTriangles for any non-null candidate without checking ghostFaces, so it
            // belongs only after BeginHiddenRaster returned true.
            ghoster.EndFullTriangles(c.renderMesh);
        }
    }
}
