/*
 * Keeps, for each shared render mesh, a set of marked triangle numbers per triangle submesh. While
 * the hide is applied, it hides those faces by writing filtered index lists into the mesh and
 * re-cooking the renderer's MeshCollider. Marks come from a world sphere, a screen lasso or a
 * connected island; each change bumps markVersion, fires the change events and, inside an open
 * undo group, records one undo snapshot. Ghosted edits snapshot the live and hidden triangles
 * before a tool rewrites a mesh, then rebuild the marks on the new index lists when the edit
 * closes. Static tool-block queries reach the instance through Active and test points, segments,
 * rectangles and lassos against probe geometry of the marked faces, rebuilt whenever markVersion
 * or the skinned pose changes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ghost: mark faces of the loaded model and hide them from the tools. Faces are marked with a
/// sphere brush, a screen lasso or a connected-island pick; Restore lets every mark go.
///
/// Hiding filters the marked triangles out of each submesh's own index list (same submesh, same slot)
/// and rebakes the renderer's MeshCollider, so a hidden face is never a raycast target. Restore puts
/// every original index back.
/// </summary>
public class MeshGhoster : MonoBehaviour
{
    [Header("References")]
    public ModelImporter modelImporter;                   // provides currentModel as the fallback root, and the reload event
    public Transform modelRoot;                            // leave empty and the root is resolved from the importer
    public Camera viewCamera;                              // front-facing tests and lasso projection; defaults to Camera.main
    /// <summary>
    /// Its per-submesh check is consulted by the sphere, lasso and island passes only;
    /// InvertMarked, SetMarksFromSelection and RebuildMesh do not ask it.
    /// </summary>
    public SubmeshVisibilityController submeshVisibility;  // submeshes it hides are skipped by the marking passes
    public ColliderBaker colliderBaker;                    // optional; bakes the rebuilt collider when set

    [Header("Behavior")]
    public bool logDiagnostics;
    /// <summary>
    /// Read by EnsureComponents, together with componentConnectByEdge, when the connectivity is
    /// built. A built MeshConnectivity.Components stays cached on the state, so a new value takes
    /// effect only after the components are dropped by pose invalidation, moved vertices, a ghosted
    /// edit or a fresh state.
    /// </summary>
    public float componentWeldEpsilon;                     // weld tolerance for the tool connectivity of one mesh
    public float frontDepthBandFraction = 0.5f;
    public bool componentConnectByEdge = true;

    /// <summary>
    /// Running total of marked triangles over all states. The passes add or subtract their change
    /// count and clamp at zero; InvertMarked, SetMarksFromSelection and RecountMarks overwrite it
    /// with a fresh sum. Many queries return early when it is zero.
    /// </summary>
    int markedTriangleCount;
    /// <summary>
    /// Whether marked faces are currently filtered out of the index lists. RebuildMesh reads it for
    /// every submesh, so it must hold its new value before the rebuild loop runs, as in SetApplied,
    /// Restore and ApplySelection.
    /// </summary>
    bool applied;

    /// <summary>
    /// Undo-group state. The group is open between BeginUndoGroup and EndUndoGroup or
    /// ClearUndoHistory, and counts as committed once the first change inside it has pushed the
    /// baseline, so a whole drag yields one undo entry.
    /// </summary>
    bool groupOpen;
    bool groupCommitted;
    /// <summary>
    /// The marks captured at BeginUndoGroup; this is what gets pushed, so undoing returns to the
    /// state before the drag rather than before its last step.
    /// </summary>
    Selection groupBaseline;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here, so with several
    /// instances the last one to wake is used. The static tool-block methods and DilateMeshFor go
    /// through it and fall back to doing nothing when it is null.
    /// </summary>
    public static MeshGhoster Active;

    /// <summary>Bumped on every mark or hide change.</summary>
    public int markVersion;

    /// <summary>
    /// Fraction of a part's bounds diagonal that ClickReach returns. With a bounds size of (3, 4,
    /// 0) the diagonal is 5, so the reach is 5 × 0.01 = 0.05, floored at 1e-05.
    /// </summary>
    public static float clickReachFraction = 0.01f;

    /// <summary>True when marked triangles exist and the hide is applied.</summary>
    public bool HasHidden => applied && markedTriangleCount > 0;

    /// <summary>True when any triangle is marked.</summary>
    public bool HasMarks => markedTriangleCount > 0;

    /// <summary>Number of marked triangles.</summary>
    public int MarkedCount => markedTriangleCount;

    /// <summary>True while a hide is actually applied.</summary>
    public bool IsApplied => applied;

    /// <summary>True when any marked triangle exists AND the hide is currently applied.</summary>
    public bool AnyHiddenNow => applied && markedTriangleCount > 0;

    // ----------------------------------------------------------------------
    // Per-mesh bookkeeping
    // ----------------------------------------------------------------------

    class MeshState
    {
        public Mesh mesh;                                  // the renderer's shared mesh
        public Renderer renderer;
        public int[][] originalSubTris;                    // full triangle index list per source submesh (restored on Show)
        public HashSet<int>[] markedTris;                  // triangle indices (index/3) currently marked, per source submesh
        public MeshConnectivity.Components components;     // tool connectivity of this mesh, built lazily (see EnsureComponents)

        public Mesh dilateMesh;                            // full-triangle replica of the render mesh (lazy; see GetDilateMesh)
        public Mesh hiddenMesh;                            // a separate clone of the render mesh that contains ONLY the marked faces (lazy; see GetHiddenFacesMesh)

        public int[][] filteredSubTris;                    // the filtered index lists written for the current marks, per source submesh (see BuildFilteredTriangles)

        // Ghosted edit (one per open drag).
        public bool editOpen;
        /// <summary>
        /// Value of applied when the edit opened. EndGhostedEdit branches on it: false means the
        /// hidden faces stayed in the index lists and must be found again; true means they were
        /// held out and must be appended after the live triangles.
        /// </summary>
        public bool editApplied;
        /// <summary>
        /// Per-submesh index lists read from the mesh at Begin, null for non-triangle submeshes.
        /// EndGhostedEdit compares them with SameInts to tell whether the tool changed anything.
        /// </summary>
        public int[][] editLiveAtBegin;
        /// <summary>
        /// Corner indices of the marked triangles per submesh, in ascending triangle order, read
        /// from the stored original lists; null for submeshes without marks.
        /// </summary>
        public int[][] editHiddenTris;
        /// <summary>
        /// Polygon sizes covering editHiddenTris, filled through SplitSizes only when a polygon
        /// record was found and its sizes fit the submesh's full list.
        /// </summary>
        public int[][] editHiddenSizes;
        /// <summary>
        /// The polygon record swapped for a trimmed one at Begin. editRecordMesh keeps the record's
        /// mesh field so RestoreSwappedRecord can put it back.
        /// </summary>
        public SourcePolygons editRecord;
        public Mesh editRecordMesh;
        /// <summary>
        /// The record's size lists before trimming, reapplied when the edit ends with no rewrite.
        /// editTrimmedSizes holds them after trimming and is compared at the end to see whether the
        /// tool rewrote them.
        /// </summary>
        public List<int[]> editFullSizes;
        public List<int[]> editTrimmedSizes;

        public int clonePoseVersion = -1;                  // SkinnedMeshSnapshot.poseVersion the two clones were last pushed for

        // Probe geometry of the marked faces for the tool-block tests, rebuilt when markVersion or the pose changes.
        public Vector3[] probeVerts;
        /// <summary>
        /// Three vertex indices into probeVerts per marked triangle whose corners all lie inside
        /// the vertex array; entry k of probeSpheres belongs to triangle k here.
        /// </summary>
        public int[] probeTris;
        public Vector4[] probeSpheres;                     // per marked triangle: x,y,z centroid, w bounding radius (local)
        public Bounds probeBounds;                         // bounds of every marked corner (local)
        /// <summary>
        /// Cache keys for the probe: markVersion and the pose version at build time. -1 forces a
        /// rebuild, and NoteVerticesMoved, ResetState and EndGhostedEdit set probeVersion back to
        /// it. For rigid renderers the pose key stays -1.
        /// </summary>
        public int probeVersion = -1;
        public int probePose = -1;
    }

    /// <summary>
    /// One state per shared mesh. Renderers that share a mesh share its marks, and the renderer
    /// stored is the one that first created the state.
    /// </summary>
    readonly Dictionary<Mesh, MeshState> states = new Dictionary<Mesh, MeshState>();

    // Collider index/vertex arrays cached per collider mesh, dropped on every mark or hide change.
    readonly Dictionary<Mesh, MeshGhoster.ColliderArrays> colliderCache = new Dictionary<Mesh, MeshGhoster.ColliderArrays>();

    /// <summary>
    /// Copies of a collider mesh's index and vertex arrays, so repeated IsHitHidden calls do not
    /// read both arrays off the mesh each time.
    /// </summary>
    class ColliderArrays
    {
        public int[] tris;
        public Vector3[] verts;
        public long indexCount;          // sum of GetIndexCount over all submeshes at capture — the cache is rebuilt when it changes
    }

    // ----------------------------------------------------------------------
    // Undo / redo stacks for marking operations.
    // ----------------------------------------------------------------------
    public int undoLimit = 64;
    /// <summary>
    /// Snapshots of the marks: the undo stack holds the state before each committed change, the
    /// redo stack the state before each undo. The last element of each list is its top.
    /// </summary>
    readonly List<Selection> undoStack = new List<Selection>();
    readonly List<Selection> redoStack = new List<Selection>();

    public bool CanUndoMarks => undoStack.Count > 0;
    public bool CanRedoMarks => redoStack.Count > 0;

    // Outcome of the last ghosted edit
    public string lastGhostedEdit = "";

    // Frame and description of the last blocked tool action (see NoteBlock)
    public int lastToolBlockFrame = -10;
    public string lastToolBlock = "";

    /// <summary>
    /// Diagnostic counters bumped by BeginGhostedEdit, EndGhostedEdit and NoteBlock.
    /// </summary>
    public int ghostedEditsOpened;
    public int ghostedEditsClosed;
    public int toolBlocks;

    /// <summary>One undo step for the marks — the exact marked triangle lists, one entry per renderer.</summary>
    public class Selection
    {
        /// <summary>
        /// Entries line up by position with the renderers under the root at capture time.
        /// SetMarksFromSelection matches them back by that position, not by name or mesh.
        /// </summary>
        public List<RendererMarks> renderers = new List<RendererMarks>();
    }

    public class RendererMarks
    {
        public List<SubmeshMarks> submeshes = new List<SubmeshMarks>();
    }

    public class SubmeshMarks
    {
        /// <summary>
        /// Submesh index and its marked triangle numbers (index/3), in ascending order as
        /// CaptureSelection sorts them.
        /// </summary>
        public int submesh;
        public List<int> tris = new List<int>();
    }

    /// <summary>
    /// One renderer's marked faces as triangle vertex indices into its source mesh (see GetMarkedGeometry).
    /// The corner indices are read off the stored original index lists.
    /// </summary>
    public class MarkedGeometry
    {
        public Renderer renderer;                          // the (skinned) source renderer
        public Mesh sourceMesh;                            // that renderer's shared mesh
        public List<int> triangleVertexIndices = new List<int>();   // three entries per marked triangle
    }

    /// <summary>
    /// Sums the index counts of all submeshes as a cheap change check: the cached arrays are reused
    /// only while the sum matches. For example, if a rebuild drops two triangles, the sum falls by
    /// 6 and the arrays are read again. The notify methods, ForgetMesh and BeginGhostedEdit also
    /// empty the whole cache.
    /// </summary>
    ColliderArrays CachedArrays(Mesh colMesh)
    {
        long indexCount = 0L;
        for (int s = 0; s < colMesh.subMeshCount; s++)
            indexCount += colMesh.GetIndexCount(s);
        if (colliderCache.TryGetValue(colMesh, out ColliderArrays cached) && cached.indexCount == indexCount)
            return cached;
        cached = new ColliderArrays();
        // Mesh.triangles concatenates every submesh, which is the numbering
        // RaycastHit.triangleIndex uses on a MeshCollider, so the hit index goes straight into
        // this array.
        cached.tris = colMesh.triangles;
        cached.verts = colMesh.vertices;
        cached.indexCount = indexCount;
        colliderCache[colMesh] = cached;
        return cached;
    }

    // ==================================================================
    // CHANGE SIGNALS
    // ==================================================================

    public event System.Action OnHiddenChanged;   // fired when hide/show state OR hidden-face data changes

    public event System.Action OnMarkedChanged;   // fired when the marked faces change, and on every hide/show flip

    /// <summary>
    /// Called when the hide state or the hidden data changes. Bumping markVersion makes EnsureProbe
    /// rebuild the probes on the next tool-block query.
    /// </summary>
    void NotifyHiddenChanged()
    {
        colliderCache.Clear();   // the collider meshes may have changed
        markVersion++;
        if (OnHiddenChanged != null) OnHiddenChanged();
    }

    /// <summary>
    /// Called when the set of marked faces changes. The hidden-faces clone is destroyed because it
    /// holds only marked faces; the dilate clone survives because its full lists do not depend on
    /// the marks.
    /// </summary>
    void NotifyMarkedChanged()
    {
        colliderCache.Clear();
        markVersion++;
        DestroyHiddenFacesMeshes();   // the hidden-faces clones are rebuilt lazily from the new marks
        if (OnMarkedChanged != null) OnMarkedChanged();
    }

    /// <summary>
    /// False when no visibility controller is set, so every submesh then takes part in the passes.
    /// </summary>
    bool IsSubmeshMeshListHidden(Renderer rend, int submesh)
    {
        return submeshVisibility != null && rend != null && submeshVisibility.IsRendererSubmeshHidden(rend.gameObject, submesh);
    }

    // ==================================================================
    // LIFECYCLE + MODEL RELOAD INVALIDATION
    // ==================================================================

    void Awake()
    {
        Active = this;
    }

    void Start()
    {
        // Camera.main is resolved once here; the passes fall back to it again on each call if
        // viewCamera is still null.
        if (viewCamera == null) viewCamera = Camera.main;
        // Subscribed here and removed in OnDestroy, so each reload clears every state of the old
        // model.
        if (modelImporter != null) modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
        DestroyDilateMeshes();
        if (Active == this) Active = null;
    }

    /// <summary>A new model: drop every state and mark of the old one.</summary>
    void HandleModelLoaded(GameObject model)
    {
        // The clones are destroyed while the states still reference them; clearing states first
        // would leave no reference to destroy them through.
        DestroyDilateMeshes();
        states.Clear();
        markedTriangleCount = 0;
        applied = false;
        // History snapshots index the old model's renderers by position, so they are dropped along
        // with the marks.
        ClearUndoHistory();
        // Both events fire so listeners of either one see the reset; markVersion moves twice.
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    // ==================================================================
    // MARKING PASSES
    // ==================================================================

    /// <summary>Sphere mark — unlimited back distance.</summary>
    public int MarkSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly)
    {
        // Positive infinity switches the camera-distance cap off in EditSphere.
        return MarkSphere(worldCenter, worldRadius, frontFacingOnly, float.PositiveInfinity);
    }

    /// <summary>
    /// Sphere mark: triangles touching the world-space sphere (centroid or any corner inside), no farther
    /// than ``maxCameraDist`` from the camera.
    /// </summary>
    public int MarkSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist)
    {
        return EditSphere(worldCenter, worldRadius, frontFacingOnly, maxCameraDist, true);
    }

    /// <summary>The same stroke erasing: unmark everything the sphere touches.</summary>
    public int EraseSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist)
    {
        return EditSphere(worldCenter, worldRadius, frontFacingOnly, maxCameraDist, false);
    }

    /// <summary>One pass over the renderer meshes: mark or (mark == false) erase the triangles the sphere reaches.</summary>
    int EditSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist, bool mark)
    {
        Transform root = ResolveRoot();
        if (root == null) return 0;

        // viewCamera comes first, then Camera.main. Without a camera the front-facing and distance
        // tests cannot run, so nothing changes.
        Camera camera = viewCamera != null ? viewCamera : Camera.main;
        if (camera == null) return 0;

        // A zero or negative radius marks nothing and records no undo step.
        if (worldRadius <= 0f) return 0;

        float radiusSq = worldRadius * worldRadius;
        // The cap is active only for a finite positive distance and is squared once, so the
        // per-triangle test compares squared lengths. Example: maxCameraDist 10 gives 100, and a
        // triangle whose nearest corner is 11 units away (121) is skipped.
        bool useCameraDistCap = (maxCameraDist < float.PositiveInfinity) && (maxCameraDist > 0f);
        float cameraDistCapMaxSq = useCameraDistCap ? (maxCameraDist * maxCameraDist) : 0f;
        Vector3 cameraPos = camera.transform.position;
        int changed = 0;

        // Only renderers on active GameObjects are visited. A disabled Renderer component on an
        // active object is still included here, unlike in InvertMarked's seeding.
        var renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (var rend in renderers)
        {
            var renderMesh = GetRenderMesh(rend);
            if (renderMesh == null) continue;
            // Meshes with no triangle submesh, or whose data cannot be read on the CPU, are
            // skipped before any state is created for them.
            if (!HasTriangleSubmesh(renderMesh)) continue;
            if (!renderMesh.isReadable) continue;   // unreadable mesh: nothing to mark

            // The state is created on first touch, which also captures the mesh's current index
            // lists as its originals.
            MeshState st = GetOrCreateState(renderMesh, rend);
            // For a skinned renderer these are the shared mesh's stored vertices, not the posed
            // ones that EnsureComponents and EnsureProbe use. Each vertex is placed in the world
            // with the renderer's transform.
            Vector3[] verts = renderMesh.vertices;
            Vector3[] normals = renderMesh.normals;
            // Per-vertex normals are used only when there is one per vertex; otherwise the face
            // normal comes from the world-space corners.
            bool hasNormals = normals != null && normals.Length == verts.Length;
            Transform t = rend.transform;

            int localChanged = 0;
            // A null original list marks a non-triangle submesh, which was never captured.
            for (int s = 0; s < st.originalSubTris.Length; s++)
            {
                int[] orig = st.originalSubTris[s];
                if (orig == null) continue;

                // Submeshes the visibility controller hides are skipped
                if (IsSubmeshMeshListHidden(rend, s)) continue;
                HashSet<int> marked = st.markedTris[s];
                for (int baseIdx = 0; baseIdx < orig.Length; baseIdx += 3)
                {
                    int triIdx = baseIdx / 3;
                    bool isMarked = marked.Contains(triIdx);
                    // Skipping faces already in the wanted state keeps changed equal to the number
                    // of real flips, which the adjustment of markedTriangleCount relies on.
                    if (mark && isMarked) continue;        // marking and already marked that face -> nothing
                    if (!mark && !isMarked) continue;      // erasing and never marked here -> nothing

                    int i0 = orig[baseIdx], i1 = orig[baseIdx + 1], i2 = orig[baseIdx + 2];
                    Vector3 p0 = t.TransformPoint(verts[i0]);
                    Vector3 p1 = t.TransformPoint(verts[i1]);
                    Vector3 p2 = t.TransformPoint(verts[i2]);
                    Vector3 c = (p0 + p1 + p2) / 3f;
                    // A face counts when its centroid or any corner lies in the sphere. A large
                    // triangle that crosses the sphere with all three corners and the centroid
                    // outside is not reached.
                    bool touches = (c - worldCenter).sqrMagnitude <= radiusSq
                        || (p0 - worldCenter).sqrMagnitude <= radiusSq
                        || (p1 - worldCenter).sqrMagnitude <= radiusSq
                        || (p2 - worldCenter).sqrMagnitude <= radiusSq;
                    if (!touches) continue;

                    if (useCameraDistCap)
                    {
                        // The nearest corner decides: a face passes when any of its corners is
                        // within the cap.
                        float minTriDistSq = Mathf.Min((p0 - cameraPos).sqrMagnitude, Mathf.Min((p1 - cameraPos).sqrMagnitude, (p2 - cameraPos).sqrMagnitude));
                        if (minTriDistSq > cameraDistCapMaxSq) continue;
                    }

                    if (frontFacingOnly)
                    {
                        // The summed vertex normals only need a direction, so they are not
                        // normalised; TransformDirection applies the rotation only. Without
                        // normals, the cross product of the world edges gives the facing from the
                        // winding of p0, p1, p2.
                        Vector3 triNormal = hasNormals
                            ? t.TransformDirection(normals[i0] + normals[i1] + normals[i2])
                            : Vector3.Cross(p1 - p0, p2 - p0);
                        // A non-positive dot means the face points away from the camera or is
                        // edge-on, so it is left alone.
                        if (Vector3.Dot(triNormal, camera.transform.position - c) <= 0f) continue;
                    }

                    if (mark) marked.Add(triIdx); else marked.Remove(triIdx);
                    changed += 1;
                    localChanged += 1;
                }
            }
            // While the hide is applied, the mesh is rewritten once per renderer after its loop
            // rather than once per face.
            if (localChanged > 0 && applied) RebuildMesh(st);
        }

        // changed counts only real flips, so subtracting it on erase keeps the total exact; the
        // clamp holds the total at zero or above.
        markedTriangleCount += mark ? changed : -changed;
        if (markedTriangleCount < 0) markedTriangleCount = 0;

        if (changed > 0)
        {
            // The undo commit comes before the notifications. Its baseline was captured when the
            // group opened, before any of these changes.
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            // OnHiddenChanged fires only while applied, because only then did the drawn faces
            // change.
            if (applied) NotifyHiddenChanged();
        }
        return changed;
    }

    /// <summary>Mark faces through the screen polygon, front-facing only (see MarkPolygon).</summary>
    public int Ghost(List<Vector2> screenPolygon)
    {
        return MarkPolygon(screenPolygon, true, true);
    }

    /// <summary>
    /// Lasso a screen polygon: faces whose centroid or any corner projects inside the polygon are
    /// marked when ``add`` is true, or unmarked when it is false. Front-facing toward the camera optional.
    /// </summary>
    public int MarkPolygon(List<Vector2> screenPolygon, bool add, bool frontFacingOnly)
    {
        // Fewer than three points cannot enclose an area, so nothing is marked.
        if (screenPolygon == null || screenPolygon.Count < 3) return 0;

        Transform root = ResolveRoot();
        if (root == null) return 0;

        Camera camera = viewCamera != null ? viewCamera : Camera.main;
        if (camera == null) return 0;

        // The polygon's bounding box is computed once; ScreenPointInLasso uses it to reject most
        // points before the crossing test.
        PolygonBounds(screenPolygon, out Vector2 polyMin, out Vector2 polyMax);
        int changed = 0;

        var renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (var rend in renderers)
        {
            var renderMesh = GetRenderMesh(rend);
            if (renderMesh == null) continue;
            if (!HasTriangleSubmesh(renderMesh)) continue;
            if (!renderMesh.isReadable) continue;

            MeshState st = GetOrCreateState(renderMesh, rend);
            Vector3[] verts = renderMesh.vertices;
            Vector3[] normals = renderMesh.normals;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            Transform t = rend.transform;

            int localChanged = 0;
            for (int s = 0; s < st.originalSubTris.Length; s++)
            {
                int[] orig = st.originalSubTris[s];
                if (orig == null) continue;

                // Submeshes the visibility controller hides are skipped
                if (IsSubmeshMeshListHidden(rend, s)) continue;
                HashSet<int> marked = st.markedTris[s];
                for (int baseIdx = 0; baseIdx < orig.Length; baseIdx += 3)
                {
                    int triIdx = baseIdx / 3;
                    bool isMarked = marked.Contains(triIdx);
                    if (add && isMarked) continue;
                    if (!add && !isMarked) continue;

                    int i0 = orig[baseIdx], i1 = orig[baseIdx + 1], i2 = orig[baseIdx + 2];
                    Vector3 p0 = t.TransformPoint(verts[i0]);
                    Vector3 p1 = t.TransformPoint(verts[i1]);
                    Vector3 p2 = t.TransformPoint(verts[i2]);
                    Vector3 c = (p0 + p1 + p2) / 3f;

                    // The facing test runs before the four screen projections, so back faces cost
                    // no projection work.
                    if (frontFacingOnly)
                    {
                        Vector3 triNormal = hasNormals
                            ? t.TransformDirection(normals[i0] + normals[i1] + normals[i2])
                            : Vector3.Cross(p1 - p0, p2 - p0);
                        if (Vector3.Dot(triNormal, camera.transform.position - c) <= 0f) continue;
                    }

                    // WorldToScreenPoint gives pixels with the origin at the bottom-left and z as
                    // the distance in front of the camera. The lasso points must be in that same
                    // pixel space.
                    Vector3 acp = camera.WorldToScreenPoint(c);
                    Vector3 acp0 = camera.WorldToScreenPoint(p0);
                    Vector3 acp1 = camera.WorldToScreenPoint(p1);
                    Vector3 acp2 = camera.WorldToScreenPoint(p2);

                    // Any one of the four points inside is enough. A face that spans the lasso
                    // with its centroid and all corners outside is not picked.
                    bool inside =
                        ScreenPointInLasso(acp, screenPolygon, polyMin, polyMax)
                        || ScreenPointInLasso(acp0, screenPolygon, polyMin, polyMax)
                        || ScreenPointInLasso(acp1, screenPolygon, polyMin, polyMax)
                        || ScreenPointInLasso(acp2, screenPolygon, polyMin, polyMax);

                    if (!inside) continue;

                    if (add) marked.Add(triIdx); else marked.Remove(triIdx);
                    changed += 1;
                    localChanged += 1;
                }
            }
            if (localChanged > 0 && applied) RebuildMesh(st);
        }

        markedTriangleCount += add ? changed : -changed;
        if (markedTriangleCount < 0) markedTriangleCount = 0;

        if (changed > 0)
        {
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            if (applied) NotifyHiddenChanged();
        }
        return changed;
    }

    /// <summary>
    /// Paint-bucket marking of ONE island: the connected component (weld-based mesh connectivity) that
    /// the hit collider triangle belongs to. ``add`` marks the island; false erases exactly that island.
    /// Returns the changed face count.
    /// </summary>
    public int MarkConnectedComponent(RaycastHit hit, bool add)
    {
        // A model root is required even though the island comes from the hit renderer, so with no
        // model loaded nothing happens.
        if (ResolveRoot() == null) return 0;

        Collider hitCollider = hit.collider;
        if (hitCollider == null) return 0;

        // The renderer may sit on the collider's own object or on a parent.
        Renderer rend = hitCollider.GetComponent<Renderer>();
        if (rend == null) rend = hitCollider.GetComponentInParent<Renderer>();
        if (rend == null) return 0;

        Mesh renderMesh = GetRenderMesh(rend);
        if (renderMesh == null || !HasTriangleSubmesh(renderMesh) || !renderMesh.isReadable) return 0;

        // Only MeshColliders give usable triangle indices; a hit on any other collider type
        // changes nothing.
        MeshCollider meshCollider = hitCollider as MeshCollider;
        if (meshCollider == null || meshCollider.sharedMesh == null || !meshCollider.sharedMesh.isReadable) return 0;

        Mesh colMesh = meshCollider.sharedMesh;
        int hitTri = hit.triangleIndex;
        if (hitTri < 0) return 0;
        // While the hide is applied, the collider holds the filtered lists, so hit.triangleIndex
        // does not follow the stored numbering. The hit face is identified by its corner positions
        // instead, through FindTriangle on the connectivity.
        int[] colTris = colMesh.triangles;
        // Rejects a triangle index that runs past the collider's index list.
        if (hitTri * 3 + 2 >= colTris.Length) return 0;
        Vector3[] colVerts = colMesh.vertices;
        Vector3 a = colVerts[colTris[hitTri * 3]];
        Vector3 b = colVerts[colTris[hitTri * 3 + 1]];
        Vector3 c = colVerts[colTris[hitTri * 3 + 2]];

        MeshState st = GetOrCreateState(renderMesh, rend);
        // Built on first use; for a skinned renderer it is built from the posed vertices when they
        // are available.
        EnsureComponents(st);
        MeshConnectivity.Components comps = st.components;
        if (comps == null || comps.globalCount == 0) return 0;

        // A negative result means the corners match no triangle of the connectivity, so nothing is
        // marked.
        int hitGlobal = comps.FindTriangle(a, b, c);
        if (hitGlobal < 0) return 0;
        int label = comps.labelByGlobal[hitGlobal];

        int changed = 0;
        // Each triangle sharing the hit triangle's label is visited; globalSub and globalLocal map
        // it back to a submesh and its triangle number there.
        for (int g = 0; g < comps.globalCount; g++)
        {
            if (comps.labelByGlobal[g] != label) continue;
            int sub = comps.globalSub[g];
            // Triangles in submeshes the visibility controller hides are left out of the island.
            if (IsSubmeshMeshListHidden(rend, sub)) continue;
            int local = comps.globalLocal[g];
            HashSet<int> marked = st.markedTris[sub];
            if (add)
            {
                // HashSet.Add and Remove report whether the set changed, so triangles already in
                // the wanted state are not counted.
                if (marked.Add(local)) changed++;
            }
            else if (marked.Remove(local))
            {
                changed++;
            }
        }
        if (changed > 0 && applied) RebuildMesh(st);

        markedTriangleCount += add ? changed : -changed;
        if (markedTriangleCount < 0) markedTriangleCount = 0;

        if (changed > 0)
        {
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            if (applied) NotifyHiddenChanged();
        }
        return changed;
    }

    /// <summary>True when the raycast hit lands on a face that is marked while the hide is applied.</summary>
    public bool IsHitHidden(RaycastHit hit)
    {
        // Only hidden faces count, so with the hide lifted or no marks every hit is treated as
        // visible.
        if (!applied || markedTriangleCount == 0) return false;

        Collider hitCollider = hit.collider;
        if (hitCollider == null) return false;

        MeshCollider meshCollider = hitCollider as MeshCollider;
        if (meshCollider == null || meshCollider.sharedMesh == null || !meshCollider.sharedMesh.isReadable) return false;

        Renderer rend = hitCollider.GetComponent<Renderer>();
        if (rend == null) rend = hitCollider.GetComponentInParent<Renderer>();
        if (rend == null) return false;

        Mesh renderMesh = GetRenderMesh(rend);
        if (renderMesh == null || !HasTriangleSubmesh(renderMesh) || !renderMesh.isReadable) return false;

        if (!states.TryGetValue(renderMesh, out MeshState st)) return false;

        int hitTri = hit.triangleIndex;
        if (hitTri < 0) return false;

        // The cached arrays spare a read of the collider mesh on every raycast check; the cache is
        // keyed by the collider mesh and its index total.
        ColliderArrays arrays = CachedArrays(meshCollider.sharedMesh);
        int[] colTris = arrays.tris;
        if (hitTri * 3 + 2 >= colTris.Length) return false;
        Vector3[] colVerts = arrays.verts;
        Vector3 a = colVerts[colTris[hitTri * 3]];
        Vector3 b = colVerts[colTris[hitTri * 3 + 1]];
        Vector3 c = colVerts[colTris[hitTri * 3 + 2]];

        EnsureComponents(st);
        MeshConnectivity.Components comps = st.components;
        if (comps == null || comps.globalCount == 0) return false;

        // The face is found by corner positions, as in MarkConnectedComponent; the answer is
        // whether its submesh-local triangle number is marked.
        int hitGlobal = comps.FindTriangle(a, b, c);
        if (hitGlobal < 0) return false;
        int sub = comps.globalSub[hitGlobal];
        int local = comps.globalLocal[hitGlobal];
        // Range check on the submesh index from the connectivity before indexing markedTris.
        if (sub < 0 || sub >= st.markedTris.Length) return false;
        return st.markedTris[sub].Contains(local);
    }

    // ==================================================================
    // HIDDEN-FACE QUERIES AND CLONES
    // ==================================================================

    /// <summary>True when the renderer's mesh has any marked triangle in the submesh while the hide is applied.</summary>
    public bool HasHiddenFaces(Mesh renderMesh, int submesh)
    {
        // Reports only that the submesh's mark set is non-empty. It does not check whether those
        // triangles are out of the index list at this moment, which BeginFullTriangles can change.
        if (!applied || markedTriangleCount == 0) return false;
        if (renderMesh == null) return false;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null) return false;
        if (submesh < 0 || submesh >= st.markedTris.Length) return false;
        HashSet<int> h = st.markedTris[submesh];
        return h != null && h.Count > 0;
    }

    /// <summary>
    /// The stored original index list of a submesh that has hidden faces, with the hidden triangle
    /// indices in ``hiddenTris``. Null when the ghost is off or the submesh has no marks.
    /// </summary>
    public int[] FullTrianglesIfHidden(Renderer rend, int submesh, out HashSet<int> hiddenTris)
    {
        // hiddenTris stays null on every early return.
        hiddenTris = null;
        if (!applied || markedTriangleCount == 0 || rend == null) return null;
        Mesh renderMesh = GetRenderMesh(rend);
        if (renderMesh == null) return null;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null) return null;
        if (submesh < 0 || submesh >= st.originalSubTris.Length || submesh >= st.markedTris.Length) return null;
        HashSet<int> marked = st.markedTris[submesh];
        if (marked == null || marked.Count == 0 || st.originalSubTris[submesh] == null) return null;
        // Both results are the stored objects themselves, not copies; a caller that modifies them
        // changes the marks and the originals.
        hiddenTris = marked;
        return st.originalSubTris[submesh];
    }

    /// <summary>
    /// Put the submeshes that hold marked faces back on their FULL original index lists. True when
    /// anything was restored; call EndFullTriangles afterwards.
    /// </summary>
    public bool BeginFullTriangles(Mesh renderMesh)
    {
        // Nothing is filtered while the hide is lifted or nothing is marked, so false tells the
        // caller there is nothing to restore.
        if (!applied || markedTriangleCount == 0 || renderMesh == null) return false;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null || st.mesh == null) return false;
        bool any = false;
        for (int s = 0; s < st.originalSubTris.Length; s++)
        {
            if (st.originalSubTris[s] == null) continue;
            // Submeshes without marks were never filtered and keep their lists.
            if (st.markedTris[s] == null || st.markedTris[s].Count == 0) continue;
            st.mesh.SetTriangles(st.originalSubTris[s], s);
            any = true;
        }
        // A skinned renderer's posed collider is rebaked so it matches the restored full lists.
        if (any) RebakePosedFor(st);
        return any;
    }

    /// <summary>Rebake the posed collider of a skinned renderer after its index lists changed.</summary>
    void RebakePosedFor(MeshState st)
    {
        if (st == null) return;
        SkinnedMeshSnapshot snap = SkinnedMeshSnapshot.Instance;
        if (snap == null) return;
        if (st.renderer is SkinnedMeshRenderer skin) snap.RebakeFor(skin);
    }

    /// <summary>
    /// Filter the marked faces out again after BeginFullTriangles. Only while the ghost is on — the
    /// mesh was never filtered while it is off.
    /// </summary>
    public void EndFullTriangles(Mesh renderMesh)
    {
        if (renderMesh == null) return;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null || st.mesh == null) return;
        // With the hide lifted, the full lists are already in place, so nothing is filtered back.
        if (!applied) return;
        for (int s = 0; s < st.originalSubTris.Length; s++)
        {
            if (st.originalSubTris[s] == null) continue;
            if (st.markedTris[s] == null || st.markedTris[s].Count == 0) continue;
            // The filtered list cached by the last rebuild is reused; if it was cleared, it is
            // rebuilt from the current marks.
            int[] filtered = st.filteredSubTris != null ? st.filteredSubTris[s] : null;
            if (filtered == null) filtered = BuildFilteredTriangles(st, s);
            st.mesh.SetTriangles(filtered, s);
        }
        // Rebaked again so a skinned renderer's posed collider matches the filtered lists.
        RebakePosedFor(st);
    }

    /// <summary>One submesh's index list with its marked faces dropped.</summary>
    int[] BuildFilteredTriangles(MeshState st, int s)
    {
        // Example: four triangles with marked {1, 3} keep triangles 0 and 2, six indices in their
        // original order. The result is also stored in filteredSubTris so EndFullTriangles can
        // reuse it.
        int[] orig = st.originalSubTris[s];
        var marked = st.markedTris[s];
        // Reserving the full length means the list never has to grow.
        var filteredTris = new List<int>(orig.Length);
        for (int baseIdx = 0; baseIdx < orig.Length; baseIdx += 3)
        {
            int triIdx = baseIdx / 3;
            if (marked.Contains(triIdx)) continue;
            filteredTris.Add(orig[baseIdx]);
            filteredTris.Add(orig[baseIdx + 1]);
            filteredTris.Add(orig[baseIdx + 2]);
        }
        int[] res = filteredTris.ToArray();
        // The cache array is created on first use, with one slot per source submesh.
        if (st.filteredSubTris == null)
            st.filteredSubTris = new int[st.originalSubTris.Length][];
        st.filteredSubTris[s] = res;
        return res;
    }

    /// <summary>
    /// Get (or lazily create) a clone of the render mesh that carries every original index back, so the
    /// marked faces are drawn too. Falls back to the render mesh itself when nothing is hidden.
    /// </summary>
    public Mesh GetDilateMesh(Mesh renderMesh)
    {
        if (renderMesh == null) return null;
        // With nothing hidden, the render mesh already draws every face, so it is returned as is
        // and no clone is made.
        if (!applied || markedTriangleCount == 0) return renderMesh;

        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null)
            return renderMesh;

        bool anyMarked = false;
        for (int s = 0; s < st.markedTris.Length && !anyMarked; s++)
            if (st.markedTris[s] != null && st.markedTris[s].Count > 0) anyMarked = true;
        if (!anyMarked) return renderMesh;

        if (st.dilateMesh == null)
        {
            // Instantiate copies the render mesh with its current, filtered lists; the loop below
            // overwrites them with the originals so the clone draws every face.
            st.dilateMesh = UnityEngine.Object.Instantiate(st.mesh);
            st.dilateMesh.name = st.mesh.name + " (DilateFull)";
            for (int s = 0; s < st.originalSubTris.Length; s++)
            {
                if (st.originalSubTris[s] != null)
                    st.dilateMesh.SetTriangles(st.originalSubTris[s], s);
            }
            // Resetting the stored version makes RefreshClonePose treat the new clone as out of
            // date.
            st.clonePoseVersion = -1;   // fresh clone: push the current pose below
        }
        RefreshClonePose(st);
        return st.dilateMesh;
    }

    /// <summary>Push the current skinned pose into the clones when it changed since they were last updated.</summary>
    void RefreshClonePose(MeshState st)
    {
        if (st == null) return;
        SkinnedMeshSnapshot snap = SkinnedMeshSnapshot.Instance;
        if (snap == null) return;
        if (!(st.renderer is SkinnedMeshRenderer skin)) return;   // rigid renderers need no pose
        // Skips the push when the clones already carry this pose.
        if (st.clonePoseVersion == snap.poseVersion) return;
        bool wrote = false;
        if (st.dilateMesh != null) wrote |= snap.ApplyPosedVertices(skin, st.dilateMesh);
        if (st.hiddenMesh != null) wrote |= snap.ApplyPosedVertices(skin, st.hiddenMesh);
        // The version is stored only when at least one clone was written, so a push that wrote
        // nothing is tried again on the next call.
        if (wrote) st.clonePoseVersion = snap.poseVersion;
    }

    /// <summary>
    /// Static accessor through Active. Returns the full-triangle clone for a render mesh, or the mesh
    /// itself when nothing is ghosted.
    /// </summary>
    public static Mesh DilateMeshFor(Mesh renderMesh)
    {
        // Without an instance nothing is ghosted, so the render mesh itself is returned.
        if (Active == null) return renderMesh;
        return Active.GetDilateMesh(renderMesh);
    }

    /// <summary>
    /// Get (or lazily create) a clone of the render mesh that holds ONLY the marked faces. Null when
    /// nothing of this mesh is hidden.
    /// </summary>
    public Mesh GetHiddenFacesMesh(Mesh renderMesh)
    {
        if (renderMesh == null) return null;
        if (!applied || markedTriangleCount == 0) return null;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null || st.mesh == null) return null;

        bool anyMarked = false;
        for (int s = 0; s < st.markedTris.Length && !anyMarked; s++)
            if (st.markedTris[s] != null && st.markedTris[s].Count > 0) anyMarked = true;
        if (!anyMarked) return null;

        // Built once per set of marks: NotifyMarkedChanged destroys it, so the next call rebuilds
        // it from the new marks.
        if (st.hiddenMesh == null)
        {
            st.hiddenMesh = UnityEngine.Object.Instantiate(st.mesh);
            st.hiddenMesh.name = st.mesh.name + " (HiddenFaces)";
            for (int s = 0; s < st.originalSubTris.Length; s++)
            {
                int[] orig = st.originalSubTris[s];
                if (orig == null) continue;
                HashSet<int> marked = st.markedTris[s];
                // Submeshes without marks still get an empty list, so every submesh of the clone
                // is overwritten and the clone draws none of the visible faces.
                var hiddenTris = new List<int>(marked != null ? marked.Count * 3 : 0);
                if (marked != null)
                {
                    // Triangles are written in the set's enumeration order, not in the order of
                    // the source list.
                    foreach (int tri in marked)
                    {
                        hiddenTris.Add(orig[tri * 3]);
                        hiddenTris.Add(orig[tri * 3 + 1]);
                        hiddenTris.Add(orig[tri * 3 + 2]);
                    }
                }
                st.hiddenMesh.SetTriangles(hiddenTris, s);
            }
            st.clonePoseVersion = -1;
        }
        RefreshClonePose(st);
        return st.hiddenMesh;
    }

    void DestroyDilateMeshes()
    {
        foreach (MeshState st in states.Values)
        {
            if (st != null && st.dilateMesh != null)
            {
                // Unity defers Destroy to the end of the frame; the reference is cleared at once
                // so no later call reuses the clone.
                UnityEngine.Object.Destroy(st.dilateMesh);
                st.dilateMesh = null;
            }
        }
        DestroyHiddenFacesMeshes();
    }

    void DestroyHiddenFacesMeshes()
    {
        foreach (MeshState st in states.Values)
        {
            if (st != null && st.hiddenMesh != null)
            {
                UnityEngine.Object.Destroy(st.hiddenMesh);
                st.hiddenMesh = null;
            }
        }
    }

    /// <summary>Build the mesh connectivity once, from the posed vertices when the renderer is skinned.</summary>
    void EnsureComponents(MeshState st)
    {
        // Built once and kept until something sets components to null: pose invalidation, moved
        // vertices, a ghosted edit or a reset.
        if (st == null || st.components != null) return;
        if (st.mesh == null || !st.mesh.isReadable) return;

        Vector3[] verts = st.mesh.vertices;
        SkinnedMeshRenderer skin = st.renderer as SkinnedMeshRenderer;
        if (skin != null && SkinnedMeshSnapshot.Instance != null)
        {
            Mesh posed = SkinnedMeshSnapshot.Instance.PosedMesh(skin);
            // The posed mesh is used only when it is a separate, readable mesh with the same
            // vertex count, since the connectivity indexes vertices by the original numbering.
            if (posed != null && posed != st.mesh && posed.isReadable && posed.vertexCount == st.mesh.vertexCount)
                verts = posed.vertices;
        }
        // The connectivity covers the stored original lists, so hidden triangles belong to it and
        // islands reach through them.
        st.components = MeshConnectivity.Build(verts, st.originalSubTris, componentWeldEpsilon, componentConnectByEdge);
    }

    /// <summary>The pose changed: skinned meshes rebuild their connectivity on next use.</summary>
    public void InvalidateComponentsForPose()
    {
        // Only skinned states lose their connectivity; rigid renderers keep theirs because their
        // vertices do not follow the pose.
        foreach (KeyValuePair<Mesh, MeshState> pair in states)
        {
            MeshState st = pair.Value;
            if (st != null && st.renderer as SkinnedMeshRenderer != null)
                st.components = null;
        }
    }

    /// <summary>
    /// Drop the state of a mesh that carries no marks. False (and nothing dropped) when it still has marked faces.
    /// </summary>
    public bool ForgetMesh(Mesh renderMesh)
    {
        // A null mesh has nothing to forget and counts as done.
        if (renderMesh == null) return true;
        // Cleared unconditionally, even when the state is kept because marks remain.
        colliderCache.Clear();
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null)
        {
            // Removes the key if it is present with a null state.
            states.Remove(renderMesh);
            return true;
        }
        if (st.markedTris != null)
        {
            for (int s = 0; s < st.markedTris.Length; s++)
                if (st.markedTris[s] != null && st.markedTris[s].Count > 0) return false;
        }
        if (st.dilateMesh != null) UnityEngine.Object.Destroy(st.dilateMesh);
        if (st.hiddenMesh != null) UnityEngine.Object.Destroy(st.hiddenMesh);
        states.Remove(renderMesh);
        return true;
    }

    /// <summary>The render mesh's vertices moved: copy them into the clones and rebuild connectivity and probes lazily.</summary>
    public void NoteVerticesMoved(Mesh renderMesh)
    {
        if (renderMesh == null) return;
        if (!states.TryGetValue(renderMesh, out MeshState st) || st == null) return;
        // Connectivity and probes are built from vertex positions, so they are invalidated even
        // when no clone exists.
        st.components = null;
        st.probeVersion = -1;
        if (st.dilateMesh == null && st.hiddenMesh == null) return;

        var positions = new List<Vector3>();
        renderMesh.GetVertices(positions);
        var normals = new List<Vector3>();
        renderMesh.GetNormals(normals);
        CopyPositions(st.dilateMesh, positions, normals);
        CopyPositions(st.hiddenMesh, positions, normals);
    }

    static void CopyPositions(Mesh clone, List<Vector3> positions, List<Vector3> normals)
    {
        // A clone whose vertex count differs from the source is left alone, because its vertices
        // could not be paired with the positions.
        if (clone == null || clone.vertexCount != positions.Count) return;
        clone.SetVertices(positions);
        // Normals are copied only when there is one per position.
        if (normals.Count == positions.Count) clone.SetNormals(normals);
        clone.RecalculateBounds();
    }

    // ===================================================================
    // HIDING THE MARKED FACES
    // ===================================================================

    /// <summary>Apply (hide) or lift the hide of the marked faces.</summary>
    public void SetApplied(bool hide)
    {
        // Returns early when nothing would change, so repeated calls neither rebuild nor fire
        // events.
        if (applied == hide) return;
        applied = hide;
        // Every stored state is rewritten, including meshes without marks, which simply get their
        // original lists back.
        foreach (var st in states.Values) RebuildMesh(st);
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    /// <summary>Flip the hide state.</summary>
    public void ToggleApplied()
    {
        SetApplied(!applied);
    }

    /// <summary>
    /// Swap marked and unmarked faces on every readable, enabled renderer of the model, and commit the
    /// undo step once.
    /// </summary>
    public void InvertMarked()
    {
        Transform root = ResolveRoot();
        if (root == null) return;

        // Seed a state for every enabled renderer, so a renderer with no marks yet inverts to fully marked
        var every = root.GetComponentsInChildren<Renderer>(false);
        // A renderer without a state has no mark sets and would be missed by the inversion below;
        // seeding gives it empty sets, which invert to every face.
        foreach (var rnd in every)
        {
            var rndMesh = GetRenderMesh(rnd);
            if (rndMesh == null) continue;
            if (!HasTriangleSubmesh(rndMesh)) continue;
            if (!rndMesh.isReadable) continue;                 // unreadable meshes get no state
            if (!rnd.enabled) continue;                        // disabled renderers are skipped
            GetOrCreateState(rndMesh, rnd);
        }

        int total = 0;
        // Every stored state is inverted, including states seeded earlier by other passes.
        // Submeshes the visibility controller hides are inverted too, since this pass does not
        // consult it.
        foreach (var st in states.Values)
        {
            for (int s = 0; s < st.originalSubTris.Length; s++)
            {
                int[] orig = st.originalSubTris[s];
                if (orig == null) continue;                    // not a triangle submesh
                var marked = st.markedTris[s];
                // Example: five triangles with marked {0, 2} become {1, 3, 4}, adding 3 to total.
                int triCount = orig.Length / 3;
                var unmarked = new HashSet<int>();
                for (int t = 0; t < triCount; t++)
                    if (!marked.Contains(t)) unmarked.Add(t);
                // A new set replaces the old one, so sets handed out earlier through
                // FullTrianglesIfHidden keep the old marks.
                st.markedTris[s] = unmarked;
                total += unmarked.Count;
            }
            if (applied) RebuildMesh(st);                      // rebuild once per mesh, however many submeshes changed
        }

        // The total is recomputed from scratch, since every set was replaced.
        markedTriangleCount = total;
        CommitUndoIfNeeded();
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    /// <summary>Let every mark go and show all faces again; clears the undo history.</summary>
    public void Restore()
    {
        // Saved to decide whether OnHiddenChanged must fire: only lifting an applied hide changes
        // what is drawn.
        bool wasApplied = applied;
        // applied is cleared before the rebuild so RebuildMesh writes the full original lists.
        applied = false;
        foreach (var st in states.Values)
        {
            for (int s = 0; s < st.markedTris.Length; s++)
                st.markedTris[s].Clear();
            RebuildMesh(st);
        }
        markedTriangleCount = 0;
        // Old snapshots would bring back marks that Restore let go, so the history goes too.
        ClearUndoHistory();
        NotifyMarkedChanged();
        if (wasApplied) NotifyHiddenChanged();
    }

    // ==================================================================
    // SELECTION CAPTURE + UNDO / REDO
    // ==================================================================

    /// <summary>The current marks, one entry per renderer of the model in hierarchy order.</summary>
    public Selection CaptureSelection()
    {
        var sel = new Selection();
        Transform root = ResolveRoot();
        if (root == null) return sel;

        // Uses the same renderer order and active-only filter as SetMarksFromSelection, which is
        // what lets the two match entries by position.
        foreach (var rend in root.GetComponentsInChildren<Renderer>(false))
        {
            var rendererMarks = new RendererMarks();
            Mesh renderMesh = GetRenderMesh(rend);
            MeshState st = renderMesh != null && states.ContainsKey(renderMesh) ? states[renderMesh] : null;
            if (st != null)
            {
                for (int s = 0; s < st.markedTris.Length; s++)
                {
                    // Empty submeshes are left out. SetMarksFromSelection clears every set before
                    // applying, so a submesh absent from the snapshot ends up unmarked.
                    if (st.markedTris[s].Count == 0) continue;
                    var submeshMarks = new SubmeshMarks();
                    submeshMarks.submesh = s;
                    submeshMarks.tris.AddRange(st.markedTris[s]);
                    // Sorting makes a snapshot independent of HashSet enumeration order.
                    submeshMarks.tris.Sort();
                    rendererMarks.submeshes.Add(submeshMarks);
                }
            }
            sel.renderers.Add(rendererMarks);   // unmarked renderers keep their slot so the order matches on apply
        }
        return sel;
    }

    /// <summary>Replace the marks with a captured selection and set the hide state; clears the undo history.</summary>
    public void ApplySelection(Selection sel, bool hide)
    {
        if (ResolveRoot() == null) return;
        // The history is cleared first, because the new marks do not follow from the snapshots on
        // the stacks.
        ClearUndoHistory();
        SetMarksFromSelection(sel);
        // applied is set directly rather than through SetApplied, so the rebuild and both events
        // run even when the hide state stays the same.
        applied = hide;
        foreach (var st in states.Values) RebuildMesh(st);
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    int SetMarksFromSelection(Selection sel)
    {
        // Every state is cleared first, including meshes whose renderers are no longer under the
        // root.
        foreach (var st in states.Values)
            for (int s = 0; s < st.markedTris.Length; s++)
                st.markedTris[s].Clear();

        int total = 0;
        Transform root = ResolveRoot();
        if (root != null && sel != null)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            // Renderers and entries pair by index. Extra entries are ignored, and renderers beyond
            // the entry count stay unmarked.
            for (int r = 0; r < renderers.Length && r < sel.renderers.Count; r++)
            {
                Renderer rend = renderers[r];
                Mesh renderMesh = GetRenderMesh(rend);
                if (renderMesh == null || !HasTriangleSubmesh(renderMesh) || !renderMesh.isReadable) continue;

                MeshState st = GetOrCreateState(renderMesh, rend);
                foreach (SubmeshMarks submeshMarks in sel.renderers[r].submeshes)
                {
                    // Submesh and triangle numbers from the snapshot are checked against the
                    // current lists, so a snapshot taken on a changed mesh marks only what still
                    // exists.
                    if (submeshMarks.submesh < 0 || submeshMarks.submesh >= st.originalSubTris.Length) continue;
                    int[] orig = st.originalSubTris[submeshMarks.submesh];
                    if (orig == null) continue;
                    int triCount = orig.Length / 3;
                    HashSet<int> marked = st.markedTris[submeshMarks.submesh];
                    foreach (int tri in submeshMarks.tris)
                        if (tri >= 0 && tri < triCount && marked.Add(tri)) total++;
                }
            }
        }
        markedTriangleCount = total;
        return total;
    }

    /// <summary>Open an undo group: the first marking change inside it records the marks as they were here.</summary>
    public void BeginUndoGroup()
    {
        // A second Begin while a group is open keeps the first baseline.
        if (groupOpen) return;
        groupOpen = true;
        groupCommitted = false;
        // The baseline is taken now, before the first change of the drag; CommitUndoIfNeeded
        // pushes it only if something actually changes.
        groupBaseline = CaptureSelection();
    }

    public void EndUndoGroup()
    {
        // Closing a group in which nothing changed leaves the stacks untouched.
        groupOpen = false;
        groupBaseline = null;
    }

    void CommitUndoIfNeeded()
    {
        // Outside an open group nothing is recorded, so a mark call becomes undoable only between
        // BeginUndoGroup and EndUndoGroup.
        if (!groupOpen || groupCommitted) return;
        undoStack.Add(groupBaseline ?? new Selection());
        // Example: with undoLimit 64, the 65th push removes the oldest entry; a limit of 0 or less
        // still keeps one.
        if (undoStack.Count > Mathf.Max(1, undoLimit)) undoStack.RemoveAt(0);
        // A new change makes the redo entries unreachable, so they are dropped.
        redoStack.Clear();
        groupCommitted = true;
    }

    public bool UndoMarks()
    {
        if (undoStack.Count == 0) return false;
        // The current marks are captured before the snapshot is applied, so redo can return to
        // them.
        Selection current = CaptureSelection();
        Selection previous = undoStack[undoStack.Count - 1];
        undoStack.RemoveAt(undoStack.Count - 1);
        redoStack.Add(current);
        // The hide state is kept; only the marks and index lists change. No undo commit runs on
        // this path, so undoing does not push onto the undo stack.
        ApplyMarksKeepApplied(previous);
        return true;
    }

    public bool RedoMarks()
    {
        if (redoStack.Count == 0) return false;
        Selection current = CaptureSelection();
        Selection next = redoStack[redoStack.Count - 1];
        redoStack.RemoveAt(redoStack.Count - 1);
        undoStack.Add(current);
        ApplyMarksKeepApplied(next);
        return true;
    }

    public void ClearUndoHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
        // Any open group is closed as well, so further changes in the same drag are not recorded
        // until BeginUndoGroup runs again.
        groupOpen = false;
        groupCommitted = false;
        groupBaseline = null;
    }

    void ApplyMarksKeepApplied(Selection sel)
    {
        SetMarksFromSelection(sel);
        // All states are rebuilt, because a snapshot can change marks on any mesh.
        foreach (var st in states.Values) RebuildMesh(st);
        NotifyMarkedChanged();
        if (applied) NotifyHiddenChanged();
    }

    /// <summary>Every renderer's marked faces as vertex index triples into its source mesh.</summary>
    public List<MarkedGeometry> GetMarkedGeometry()
    {
        var result = new List<MarkedGeometry>();
        foreach (MeshState st in states.Values)
        {
            if (st == null || st.mesh == null || st.renderer == null) continue;

            MarkedGeometry geometry = null;
            for (int s = 0; s < st.markedTris.Length; s++)
            {
                HashSet<int> marked = st.markedTris[s];
                if (marked.Count == 0) continue;
                int[] orig = st.originalSubTris[s];
                if (orig == null) continue;
                if (geometry == null)
                {
                    geometry = new MarkedGeometry();
                    geometry.renderer = st.renderer;
                    geometry.sourceMesh = st.mesh;
                }
                // Triangles come out in the set's enumeration order, each adding three corners
                // read from the stored original list.
                foreach (int tri in marked)
                {
                    int baseIdx = tri * 3;
                    // Triangle numbers past the end of the stored list are skipped.
                    if (baseIdx + 2 >= orig.Length) continue;
                    geometry.triangleVertexIndices.Add(orig[baseIdx]);
                    geometry.triangleVertexIndices.Add(orig[baseIdx + 1]);
                    geometry.triangleVertexIndices.Add(orig[baseIdx + 2]);
                }
            }
            // A renderer gets an entry only when at least one of its marked triangles fits its
            // list.
            if (geometry != null && geometry.triangleVertexIndices.Count > 0) result.Add(geometry);
        }
        return result;
    }

    // ==================================================================
    // MESH REBUILD + HELPERS
    // ==================================================================

    /// <summary>
    /// Write the index lists for the current marks (marked faces filtered out while applied, full lists
    /// otherwise) and refresh the renderer's MeshCollider.
    /// </summary>
    void RebuildMesh(MeshState st)
    {
        if (st == null || st.mesh == null || st.renderer == null) return;

        // An open ghosted edit is closed first, so it reconciles against the lists the tool left
        // before they are overwritten below. notify is false, so no change event fires from inside
        // the rebuild; each caller of RebuildMesh fires its own.
        if (st.editOpen) EndGhostedEdit(st.mesh, st.renderer.gameObject, false);

        Mesh mesh = st.mesh;
        int indexTotal = 0;
        for (int s = 0; s < st.originalSubTris.Length; s++)
        {
            int[] orig = st.originalSubTris[s];
            if (orig == null) continue;
            HashSet<int> marked = st.markedTris[s];
            // With the hide lifted, or no marks in the submesh, the original list goes back and
            // any cached filtered list is dropped.
            if (!applied || marked.Count == 0)
            {
                mesh.SetTriangles(orig, s);
                if (st.filteredSubTris != null) st.filteredSubTris[s] = null;
                // indexTotal decides below whether anything is left for the collider to hit.
                indexTotal += orig.Length;
            }
            else
            {
                int[] filtered = BuildFilteredTriangles(st, s);
                mesh.SetTriangles(filtered, s);
                indexTotal += filtered.Length;
            }
        }

        // Renderers without a MeshCollider need only the index lists.
        MeshCollider coll = st.renderer.GetComponent<MeshCollider>();
        if (coll == null) return;

        Mesh colliderMesh = mesh;
        SkinnedMeshRenderer skin = st.renderer as SkinnedMeshRenderer;
        // A skinned renderer's collider gets the posed mesh rebaked by the snapshot; when none
        // comes back, the render mesh itself is used.
        if (skin != null && SkinnedMeshSnapshot.Instance != null)
            colliderMesh = SkinnedMeshSnapshot.Instance.RebakeFor(skin);
        if (colliderMesh == null) colliderMesh = mesh;

        if (indexTotal == 0)
        {
            coll.sharedMesh = null;   // every face hidden: nothing left to hit
            return;
        }
        // When a baker is set, it takes over the collider and the plain reassignment below is
        // skipped.
        if (colliderBaker != null)
        {
            colliderBaker.BakeSingleCollider(coll, colliderMesh, null);
            return;
        }
        coll.sharedMesh = null;   // reassign so the collider is cooked again
        coll.sharedMesh = colliderMesh;
    }

    static Mesh GetRenderMesh(Renderer rend)
    {
        if (rend == null) return null;
        if (rend.GetComponent<GhostOverlayMarker>() != null) return null;   // overlay objects are never marked
        SkinnedMeshRenderer skin = rend as SkinnedMeshRenderer;
        if (skin != null) return skin.sharedMesh;
        MeshFilter filter = rend.GetComponent<MeshFilter>();
        return filter != null ? filter.sharedMesh : null;
    }

    /// <summary>
    /// Keyed by mesh, so a second renderer sharing the mesh gets the first renderer's state.
    /// </summary>
    MeshState GetOrCreateState(Mesh mesh, Renderer renderer)
    {
        if (states.TryGetValue(mesh, out MeshState st)) return st;

        int subCount = mesh.subMeshCount;
        st = new MeshState
        {
            mesh = mesh,
            renderer = renderer,
            originalSubTris = new int[subCount][],
            markedTris = new HashSet<int>[subCount]
        };
        for (int s = 0; s < subCount; s++)
        {
            // The lists are captured as they stand now, and every later restore writes these back.
            // Non-triangle submeshes get null and are skipped by every pass.
            st.originalSubTris[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            st.markedTris[s] = new HashSet<int>();
        }
        states[mesh] = st;
        return st;
    }

    static bool HasTriangleSubmesh(Mesh mesh)
    {
        if (mesh == null) return false;
        for (int s = 0; s < mesh.subMeshCount; s++)
            if (mesh.GetTopology(s) == MeshTopology.Triangles) return true;
        return false;
    }

    Transform ResolveRoot()
    {
        // The explicit root wins; otherwise the importer's current model is used. With neither,
        // every pass returns without changes.
        if (modelRoot != null) return modelRoot;
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    static void PolygonBounds(List<Vector2> poly, out Vector2 lo, out Vector2 hi)
    {
        // Starts inverted so the first point sets both corners; an empty list leaves the box
        // inverted, which rejects every point.
        lo = new Vector2(float.MaxValue, float.MaxValue);
        hi = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 p = poly[i];
            if (p.x < lo.x) lo.x = p.x;
            if (p.y < lo.y) lo.y = p.y;
            if (p.x > hi.x) hi.x = p.x;
            if (p.y > hi.y) hi.y = p.y;
        }
    }

    static bool ScreenPointInLasso(Vector3 sp, List<Vector2> poly, Vector2 lo, Vector2 hi)
    {
        // z is the distance in front of the camera, and points at or behind it do not project
        // meaningfully.
        if (sp.z <= 0f) return false;   // behind the camera
        if (sp.x < lo.x || sp.x > hi.x || sp.y < lo.y || sp.y > hi.y) return false;
        return PointInPolygon(new Vector2(sp.x, sp.y), poly);
    }

    static bool PointInPolygon(Vector2 p, List<Vector2> poly)
    {
        // Even-odd test with a horizontal ray to the right: each polygon edge the ray crosses
        // flips inside, so an area covered twice by a self-crossing lasso counts as outside.
        bool inside = false;
        int count = poly.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            Vector2 pi = poly[i];
            Vector2 pj = poly[j];
            // The first condition requires the edge to span p.y, so pj.y − pi.y is never zero in
            // the division. Example: square (0,0), (10,0), (10,10), (0,10) and p = (5,5). The left
            // edge crosses at x = 0, which is not right of p; the right edge crosses at x = 10 and
            // flips inside, so p is inside.
            if ((pi.y > p.y) != (pj.y > p.y) && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                inside = !inside;
        }
        return inside;
    }

    // ==================================================================
    // GHOSTED EDITING — a tool edits a mesh while some of its faces are hidden
    // ==================================================================

    /// <summary>
    /// Open a ghosted edit on a mesh: remember its live triangles and the hidden ones, and (while
    /// applied) swap in a polygon record trimmed of the hidden faces. False when the ghost record does
    /// not fit the mesh, or when a mesh with no marks cannot be forgotten.
    /// </summary>
    public bool BeginGhostedEdit(Mesh mesh, GameObject owner)
    {
        // With no mesh there is nothing to guard, and the edit may proceed.
        if (mesh == null) return true;
        // A mesh without state has no marks to carry, so the edit goes ahead.
        if (!states.TryGetValue(mesh, out MeshState st) || st == null)
        {
            states.Remove(mesh);
            return true;
        }
        // An edit that is already open keeps its first snapshot.
        if (st.editOpen) return true;
        // A mesh without marks has its state dropped, so the edit needs no reconciling; ForgetMesh
        // returns true in that case.
        if (!AnyMarks(st)) return ForgetMesh(mesh);

        int subCount = st.originalSubTris.Length;
        // The stored lists must belong to this mesh and match its submesh count, and the mesh must
        // be readable for GetTriangles.
        if (st.mesh != mesh || mesh.subMeshCount != subCount || !mesh.isReadable)
        {
            lastGhostedEdit = "refused: the ghost record does not fit this mesh (" + mesh.name + ")";
            return false;
        }

        // Collider arrays may change during the edit, so the cache is emptied.
        colliderCache.Clear();
        st.editApplied = applied;
        st.editLiveAtBegin = new int[subCount][];
        st.editHiddenTris = new int[subCount][];
        st.editHiddenSizes = new int[subCount][];
        st.editRecord = null;
        st.editFullSizes = null;
        st.editTrimmedSizes = null;

        // For each submesh this records the live list as it is now (filtered while applied) and
        // the corners of the marked triangles, read from the stored originals.
        for (int s = 0; s < subCount; s++)
        {
            st.editLiveAtBegin[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            int[] orig = st.originalSubTris[s];
            HashSet<int> marked = st.markedTris[s];
            if (orig == null || marked == null || marked.Count == 0) continue;

            // Sorting fixes the order of editHiddenTris, so the hidden faces keep their relative
            // order when appended at the end and line up with editHiddenSizes, which SplitSizes
            // also produces in ascending triangle order.
            var sorted = new List<int>(marked);
            sorted.Sort();
            int[] hidden = new int[sorted.Count * 3];
            for (int k = 0; k < sorted.Count; k++)
            {
                int tri = sorted[k];
                hidden[k * 3] = orig[tri * 3];
                hidden[k * 3 + 1] = orig[tri * 3 + 1];
                hidden[k * 3 + 2] = orig[tri * 3 + 2];
            }
            st.editHiddenTris[s] = hidden;
        }

        // Only while applied are the hidden faces out of the mesh, so only then is the polygon
        // record trimmed to match.
        if (applied && owner != null)
        {
            SourcePolygons record = null;
            // The record is looked up through the first submesh with hidden faces, passing that
            // submesh's full index count.
            for (int s = 0; s < subCount && record == null; s++)
            {
                if (st.editHiddenTris[s] != null && st.originalSubTris[s] != null)
                    record = SourcePolygons.ForRendererObjectWithIndexCount(owner, mesh, s, st.originalSubTris[s].Length);
            }
            if (record != null)
            {
                st.editRecord = record;
                st.editRecordMesh = record.mesh;
                // The full size lists are copied so RestoreSwappedRecord can reapply them later.
                st.editFullSizes = new List<int[]>(record.polygonSizes);

                var trimmed = new List<int[]>();
                // Runs over the longer of the submesh count and the record's list count, so lists
                // beyond the mesh's submeshes pass through unchanged.
                int listCount = Mathf.Max(subCount, record.polygonSizes.Count);
                for (int s = 0; s < listCount; s++)
                {
                    int[] sizes = record.SizesFor(s);
                    // A submesh is split only when it has hidden faces and its sizes fit its full
                    // index list; other lists pass through as they are.
                    if (s < subCount && sizes != null && st.editHiddenTris[s] != null
                        && PolygonRebuilder.SizesFit(sizes, st.originalSubTris[s].Length))
                    {
                        // The trimmed list covers the visible triangles; the hidden side goes to
                        // editHiddenSizes.
                        trimmed.Add(SplitSizes(sizes, st.markedTris[s], false));
                        st.editHiddenSizes[s] = SplitSizes(sizes, st.markedTris[s], true);
                    }
                    else
                    {
                        trimmed.Add(sizes);
                    }
                }
                st.editTrimmedSizes = trimmed;
                DecimateSourcePolygons.Apply(record, mesh, trimmed);
            }
        }

        st.editOpen = true;
        ghostedEditsOpened++;
        return true;
    }

    public void EndGhostedEdit(Mesh mesh, GameObject owner)
    {
        EndGhostedEdit(mesh, owner, true);
    }

    /// <summary>
    /// Close a ghosted edit: carry the hidden faces over to the mesh as the tool left it, write the
    /// polygon sizes back, and report the outcome in lastGhostedEdit.
    /// </summary>
    public void EndGhostedEdit(Mesh mesh, GameObject owner, bool notify)
    {
        if (mesh == null) return;
        if (!states.TryGetValue(mesh, out MeshState st) || st == null || !st.editOpen) return;

        // The flag is cleared first, so the RebuildMesh this method can trigger further down does
        // not try to close the same edit again.
        st.editOpen = false;
        ghostedEditsClosed++;
        int subCount = st.originalSubTris.Length;
        // Falls back to the state's renderer when no owner is given.
        if (owner == null && st.renderer != null) owner = st.renderer.gameObject;

        // A changed submesh count breaks the pairing of submeshes, so every mark on this mesh is
        // let go and its state is rebuilt from the mesh as it is now.
        if (mesh.subMeshCount != subCount)
        {
            // Counted before the reset, for the message.
            int lost = CountMarks(st);
            if (st.editRecord != null && st.editFullSizes != null) RestoreSwappedRecord(st, mesh);
            ResetState(st, mesh);
            ClearEditData(st);
            RecountMarks();
            lastGhostedEdit = mesh.name + ": submesh count changed, " + lost.ToString() + " ghosted faces let go";
            ClearUndoHistory();
            if (notify)
            {
                NotifyMarkedChanged();
                if (applied) NotifyHiddenChanged();
            }
            return;
        }

        int[][] liveNow = new int[subCount][];
        bool trianglesUnchanged = true;
        for (int s = 0; s < subCount; s++)
        {
            liveNow[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            // SameInts treats two nulls as equal and a single null as a difference.
            if (!SameInts(liveNow[s], st.editLiveAtBegin[s])) trianglesUnchanged = false;
        }

        // The record the owner holds now takes precedence; otherwise the record swapped in at
        // Begin is used.
        SourcePolygons record = DecimateSourcePolygons.OwnRecord(owner, mesh);
        if (record == null) record = st.editRecord;
        // With no swapped record, only the triangles decide. Otherwise the record must be the same
        // object and still carry the trimmed sizes written at Begin.
        bool recordUnchanged = st.editRecord == null
            || (record == st.editRecord && SameSizeLists(record.polygonSizes, st.editTrimmedSizes));
        // Nothing changed: the full sizes go back and the marks stay as they were.
        if (trianglesUnchanged && recordUnchanged)
        {
            RestoreSwappedRecord(st, mesh);
            ClearEditData(st);
            lastGhostedEdit = mesh.name + ": unchanged";
            return;
        }

        // Ghost corners that point past the current vertex count cannot be put back.
        int vertexCount = mesh.vertexCount;
        bool trimmedLive = false;
        int kept = 0;
        int dropped = 0;
        int putBack = 0;
        var newSizes = new List<int[]>();
        bool sizesChanged = false;
        if (st.filteredSubTris == null) st.filteredSubTris = new int[subCount][];

        for (int s = 0; s < subCount; s++)
        {
            int[] live = liveNow[s];
            int[] hidden = st.editHiddenTris[s];
            int[] sizes = record != null ? record.SizesFor(s) : null;
            // Sizes that do not fit the live list are discarded rather than written.
            if (sizes != null && (live == null || !PolygonRebuilder.SizesFit(sizes, live.Length))) sizes = null;

            // A submesh that is no longer triangles loses its originals and its marks.
            if (live == null)
            {
                st.originalSubTris[s] = null;
                st.markedTris[s].Clear();
                st.filteredSubTris[s] = null;
                newSizes.Add(sizes);
                continue;
            }

            // The branch follows the hide state at Begin, not the current one, because that state
            // decided whether the hidden faces were in the lists the tool saw.
            if (!st.editApplied)
            {
                // The hidden faces stayed in the mesh: find them again among the live triangles
                var matched = new HashSet<int>();
                if (hidden != null)
                {
                    // Keys ignore the starting corner, so a triangle whose corners the tool
                    // rotated still matches. If the live list holds the same triangle twice, the
                    // later one wins.
                    var liveIndex = new Dictionary<(int, int, int), int>(live.Length / 3);
                    for (int b = 0; b + 2 < live.Length; b += 3)
                        liveIndex[TriKey(live[b], live[b + 1], live[b + 2])] = b / 3;
                    for (int b = 0; b + 2 < hidden.Length; b += 3)
                    {
                        if (liveIndex.TryGetValue(TriKey(hidden[b], hidden[b + 1], hidden[b + 2]), out int tri))
                        {
                            matched.Add(tri);
                            kept++;
                        }
                        else
                        {
                            // A hidden face the tool removed is let go and counted as dropped.
                            dropped++;
                        }
                    }
                }
                // The live list becomes the new original, so marks now follow the live numbering.
                // No filtered list is cached because nothing is held out.
                st.originalSubTris[s] = live;
                st.markedTris[s] = matched;
                st.filteredSubTris[s] = null;
                newSizes.Add(sizes);
                if (sizes != null) sizesChanged = true;
                continue;
            }

            // The hidden faces were out of the mesh: append them after the live triangles again
            int[] hiddenSizes = st.editHiddenSizes[s];
            var ghostIndices = new List<int>(hidden != null ? hidden.Length : 0);
            var ghostKeys = new HashSet<(int, int, int)>();
            if (hidden != null)
            {
                bool allFit = true;
                for (int b = 0; b + 2 < hidden.Length; b += 3)
                {
                    int i0 = hidden[b], i1 = hidden[b + 1], i2 = hidden[b + 2];
                    // A corner past the vertex count means the tool removed that vertex, so the
                    // face is let go.
                    if (i0 >= vertexCount || i1 >= vertexCount || i2 >= vertexCount)
                    {
                        dropped++;
                        allFit = false;
                        continue;
                    }
                    ghostIndices.Add(i0);
                    ghostIndices.Add(i1);
                    ghostIndices.Add(i2);
                    ghostKeys.Add(TriKey(i0, i1, i2));
                }
                // Once any face is dropped, the hidden size list no longer lines up; plain
                // triangles are used for the ghost side instead.
                if (!allFit) hiddenSizes = null;
            }

            int[] liveTris = live;
            if (ghostKeys.Count > 0)
            {
                // Faces the tool put back into the live list stay ghosted
                HashSet<int> putBackTris = null;
                // A live triangle equal to a ghost, by the rotation-invariant key, was put back by
                // the tool. It is taken out of the live list so the ghost appended below is the
                // only copy.
                for (int b = 0; b + 2 < live.Length; b += 3)
                {
                    if (!ghostKeys.Contains(TriKey(live[b], live[b + 1], live[b + 2]))) continue;
                    if (putBackTris == null) putBackTris = new HashSet<int>();
                    putBackTris.Add(b / 3);
                }
                if (putBackTris != null)
                {
                    var remaining = new List<int>(live.Length);
                    for (int b = 0; b + 2 < live.Length; b += 3)
                    {
                        if (putBackTris.Contains(b / 3)) continue;
                        remaining.Add(live[b]);
                        remaining.Add(live[b + 1]);
                        remaining.Add(live[b + 2]);
                    }
                    // The live sizes lose the same triangles, so they still line up with the
                    // trimmed list.
                    if (sizes != null) sizes = SplitSizes(sizes, putBackTris, false);
                    liveTris = remaining.ToArray();
                    putBack += putBackTris.Count;
                    trimmedLive = true;
                }
            }

            // Example: 10 live triangles and 2 ghosts give 12 triangles, marks {10, 11}, and the
            // 10 live triangles as the filtered list.
            int[] combined = new int[liveTris.Length + ghostIndices.Count];
            System.Array.Copy(liveTris, combined, liveTris.Length);
            for (int k = 0; k < ghostIndices.Count; k++)
                combined[liveTris.Length + k] = ghostIndices[k];

            var newMarked = new HashSet<int>();
            int firstGhost = liveTris.Length / 3;
            for (int k = 0; k < ghostIndices.Count / 3; k++)
                newMarked.Add(firstGhost + k);
            kept += ghostIndices.Count / 3;

            st.originalSubTris[s] = combined;
            st.markedTris[s] = newMarked;
            // The filtered list is the live part itself, since the ghosts sit after it.
            st.filteredSubTris[s] = newMarked.Count > 0 ? liveTris : null;
            // The mesh gets the trimmed live list so the put-back faces are hidden again; bounds
            // are not recalculated here.
            if (trimmedLive) mesh.SetTriangles(liveTris, s, false);

            int[] combinedSizes = null;
            // Sizes are written when the live side has sizes or the ghost side has its own. A
            // missing half is filled with one size-3 polygon per triangle.
            if (sizes != null || (hiddenSizes != null && newMarked.Count > 0))
            {
                int[] liveSizes = sizes ?? Threes(liveTris.Length / 3);
                int[] ghostSizes = newMarked.Count > 0 ? (hiddenSizes ?? Threes(ghostIndices.Count / 3)) : new int[0];
                combinedSizes = new int[liveSizes.Length + ghostSizes.Length];
                System.Array.Copy(liveSizes, combinedSizes, liveSizes.Length);
                System.Array.Copy(ghostSizes, 0, combinedSizes, liveSizes.Length, ghostSizes.Length);
                sizesChanged = true;
            }
            newSizes.Add(combinedSizes);
        }

        // If the owner now holds a different record, the one swapped in at Begin gets its full
        // sizes and mesh back.
        if (st.editRecord != null && st.editRecord != record) RestoreSwappedRecord(st, mesh);
        if (sizesChanged || record != null) DecimateSourcePolygons.Write(owner, mesh, record, newSizes);

        // The index lists changed, so connectivity and probes are rebuilt lazily and both clones
        // are destroyed.
        st.components = null;
        st.probeVersion = -1;
        if (st.dilateMesh != null)
        {
            UnityEngine.Object.Destroy(st.dilateMesh);
            st.dilateMesh = null;
        }
        if (st.hiddenMesh != null)
        {
            UnityEngine.Object.Destroy(st.hiddenMesh);
            st.hiddenMesh = null;
        }
        ClearEditData(st);
        // The total is summed over all states, since this mesh's marks were replaced.
        RecountMarks();
        // Snapshots number triangles by the old lists, so the history is dropped.
        ClearUndoHistory();
        // Only needed when live triangles were trimmed while applied; the rebuild also refreshes
        // the collider. editOpen is already false, so it does not come back here.
        if (trimmedLive && applied) RebuildMesh(st);

        lastGhostedEdit = mesh.name + ": kept " + kept.ToString() + " ghosted faces"
            + (dropped > 0 ? ", let go of " + dropped.ToString() : "")
            + (putBack > 0 ? ", " + putBack.ToString() + " put back by the tool stay ghosted" : "");

        // When called from RebuildMesh, notify is false; markVersion still moves so the probes are
        // rebuilt.
        if (notify)
        {
            NotifyMarkedChanged();
            return;
        }
        markVersion++;
    }

    public void EndAllGhostedEdits()
    {
        // Open states are collected first, so states is not being enumerated while EndGhostedEdit
        // runs and fires its events.
        List<MeshState> stillOpen = null;
        foreach (MeshState st in states.Values)
        {
            if (st != null && st.editOpen)
            {
                if (stillOpen == null) stillOpen = new List<MeshState>();
                stillOpen.Add(st);
            }
        }
        if (stillOpen == null) return;
        for (int i = 0; i < stillOpen.Count; i++)
            EndGhostedEdit(stillOpen[i].mesh, stillOpen[i].renderer != null ? stillOpen[i].renderer.gameObject : null);
    }

    public bool IsGhostedEditOpen(Mesh mesh)
    {
        return mesh != null && states.TryGetValue(mesh, out MeshState st) && st != null && st.editOpen;
    }

    /// <summary>The per-submesh triangles the open edit is holding out right now, or null.</summary>
    public int[][] OpenEditHiddenTris(Mesh mesh)
    {
        if (mesh == null || !states.TryGetValue(mesh, out MeshState st) || st == null) return null;
        // If the hide was lifted at Begin, the hidden faces stayed in the mesh, so nothing is held
        // out.
        if (!st.editOpen || !st.editApplied) return null;
        // The stored arrays are returned, not copies.
        return st.editHiddenTris;
    }

    /// <summary>The per-submesh polygon size lists for those triangles, or null.</summary>
    public int[][] OpenEditHiddenSizes(Mesh mesh)
    {
        if (mesh == null || !states.TryGetValue(mesh, out MeshState st) || st == null) return null;
        if (!st.editOpen || !st.editApplied) return null;
        return st.editHiddenSizes;
    }

    /// <summary>A submesh's triangles with the held-out ghost triangles appended (those that fit the vertex count).</summary>
    public static int[] WithGhosted(int[] tris, int[][] ghostTris, int s, int vertexCount)
    {
        if (tris == null || ghostTris == null || s < 0 || s >= ghostTris.Length || ghostTris[s] == null) return tris;

        int[] ghost = ghostTris[s];
        var result = new List<int>(tris.Length + ghost.Length);
        result.AddRange(tris);
        // Example: tris of 6 indices and ghosts (0,1,2) and (0,1,9) with vertexCount 5 give 9
        // indices; the second ghost is skipped for its corner 9.
        for (int b = 0; b + 2 < ghost.Length; b += 3)
        {
            if (ghost[b] < vertexCount && ghost[b + 1] < vertexCount && ghost[b + 2] < vertexCount)
            {
                result.Add(ghost[b]);
                result.Add(ghost[b + 1]);
                result.Add(ghost[b + 2]);
            }
        }
        return result.ToArray();
    }

    /// <summary>The polygon size lists matching WithGhosted: live sizes followed by the ghost sizes.</summary>
    public static List<int[]> WithGhostedSizes(List<int[]> sizes, int[][] tris, int[][] ghostTris, int[][] ghostSizes, int vertexCount)
    {
        if (sizes == null || ghostTris == null) return sizes;

        var result = new List<int[]>(sizes.Count);
        for (int s = 0; s < sizes.Count; s++)
        {
            int[] liveSizes = sizes[s];
            int[] ghost = s < ghostTris.Length ? ghostTris[s] : null;
            if (ghost == null || tris == null || s >= tris.Length || tris[s] == null)
            {
                result.Add(liveSizes);
                continue;
            }

            // Counts the ghost triangles whose corners fit, matching what WithGhosted appends.
            int fitting = 0;
            bool allFit = true;
            for (int b = 0; b + 2 < ghost.Length; b += 3)
            {
                if (ghost[b] >= vertexCount || ghost[b + 1] >= vertexCount || ghost[b + 2] >= vertexCount)
                    allFit = false;
                else
                    fitting++;
            }
            // If any ghost was skipped, its size list no longer lines up, so plain triangles are
            // used for the fitting ones.
            int[] ghostSizeList = allFit && ghostSizes != null && s < ghostSizes.Length ? ghostSizes[s] : null;
            // With sizes on neither side, the submesh gets null.
            if (liveSizes == null && ghostSizeList == null)
            {
                result.Add(null);
                continue;
            }
            int[] front = liveSizes ?? Threes(tris[s].Length / 3);
            int[] back = ghostSizeList ?? Threes(fitting);
            int[] combined = new int[front.Length + back.Length];
            System.Array.Copy(front, combined, front.Length);
            System.Array.Copy(back, 0, combined, front.Length, back.Length);
            result.Add(combined);
        }
        return result;
    }

    /// <summary>
    /// Null-tolerant check used by the edit and probe paths to see whether a state has any marked
    /// face.
    /// </summary>
    static bool AnyMarks(MeshState st)
    {
        if (st == null || st.markedTris == null) return false;
        for (int s = 0; s < st.markedTris.Length; s++)
            if (st.markedTris[s] != null && st.markedTris[s].Count > 0) return true;
        return false;
    }

    /// <summary>
    /// Sums the set sizes of one state, treating missing arrays or sets as empty.
    /// </summary>
    static int CountMarks(MeshState st)
    {
        if (st == null || st.markedTris == null) return 0;
        int count = 0;
        for (int s = 0; s < st.markedTris.Length; s++)
            if (st.markedTris[s] != null) count += st.markedTris[s].Count;
        return count;
    }

    /// <summary>
    /// Replaces the running total with a fresh sum after a path that rewrote mark sets wholesale.
    /// </summary>
    void RecountMarks()
    {
        int total = 0;
        foreach (MeshState st in states.Values) total += CountMarks(st);
        markedTriangleCount = total;
    }

    /// <summary>
    /// Rebuilds the originals and empty mark sets from the mesh as it is now, as GetOrCreateState
    /// does, and drops every derived cache and clone.
    /// </summary>
    void ResetState(MeshState st, Mesh mesh)
    {
        int subCount = mesh.subMeshCount;
        st.originalSubTris = new int[subCount][];
        st.markedTris = new HashSet<int>[subCount];
        for (int s = 0; s < subCount; s++)
        {
            st.originalSubTris[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            st.markedTris[s] = new HashSet<int>();
        }
        st.filteredSubTris = null;
        st.components = null;
        st.probeVersion = -1;
        if (st.dilateMesh != null)
        {
            UnityEngine.Object.Destroy(st.dilateMesh);
            st.dilateMesh = null;
        }
        if (st.hiddenMesh != null)
        {
            UnityEngine.Object.Destroy(st.hiddenMesh);
            st.hiddenMesh = null;
        }
    }

    /// <summary>
    /// Reapplies the untrimmed sizes to the mesh and gives the record its original mesh reference
    /// back.
    /// </summary>
    static void RestoreSwappedRecord(MeshState st, Mesh mesh)
    {
        if (st.editRecord == null) return;
        DecimateSourcePolygons.Apply(st.editRecord, mesh, st.editFullSizes);
        if (st.editRecordMesh != null) st.editRecord.mesh = st.editRecordMesh;
    }

    /// <summary>
    /// Drops the snapshot references of an edit; editOpen and editApplied are managed by the
    /// callers.
    /// </summary>
    static void ClearEditData(MeshState st)
    {
        st.editLiveAtBegin = null;
        st.editHiddenTris = null;
        st.editHiddenSizes = null;
        st.editRecord = null;
        st.editRecordMesh = null;
        st.editFullSizes = null;
        st.editTrimmedSizes = null;
    }

    /// <summary>
    /// Split a polygon size list by picked triangles: polygons wholly on the chosen side keep their
    /// size, split polygons give one triangle (size 3) per triangle on that side.
    /// </summary>
    public static int[] SplitSizes(int[] sizes, HashSet<int> pick, bool hiddenSide)
    {
        // Each polygon of size n covers max(1, n − 2) consecutive triangles, starting after the
        // previous polygon's. Example: sizes [4, 3] with pick {1}. Polygon 0 covers triangles 0–1
        // and is split; polygon 1 covers triangle 2. The visible side gets [3, 3] (triangle 0,
        // then polygon 1 whole) and the hidden side gets [3].
        var result = new List<int>(sizes.Length);
        int firstTri = 0;
        for (int p = 0; p < sizes.Length; p++)
        {
            int size = sizes[p];
            int triCount = Mathf.Max(1, size - 2);
            int picked = 0;
            for (int k = 0; k < triCount; k++)
                if (pick.Contains(firstTri + k)) picked++;
            int onSide = hiddenSide ? picked : triCount - picked;
            if (onSide == triCount)
            {
                result.Add(size);
            }
            else if (onSide > 0)
            {
                for (int k = 0; k < triCount; k++)
                    if (pick.Contains(firstTri + k) == hiddenSide) result.Add(3);
            }
            firstTri += triCount;
        }
        return result.ToArray();
    }

    /// <summary>
    /// A size list of n plain triangles, used where a side has no polygon sizes of its own.
    /// </summary>
    static int[] Threes(int n)
    {
        int[] result = new int[n];
        for (int i = 0; i < n; i++) result[i] = 3;
        return result;
    }

    /// <summary>A triangle key independent of the starting corner (rotated so the smallest index leads).</summary>
    static (int, int, int) TriKey(int a, int b, int c)
    {
        // Rotation keeps the winding: (5, 2, 7) becomes (2, 7, 5), the same key as (7, 5, 2),
        // while the reversed (5, 7, 2) gives (2, 5, 7).
        if (b < a && b <= c) return (b, c, a);
        if (c < a && c < b) return (c, a, b);
        return (a, b, c);
    }

    static bool SameInts(int[] a, int[] b)
    {
        if (a == null || b == null) return a == b;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    static bool SameSizeLists(List<int[]> a, List<int[]> b)
    {
        if (a == null || b == null) return a == b;
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!SameInts(a[i], b[i])) return false;
        return true;
    }

    // ==================================================================
    // TOOL BLOCKING — may a tool act here, or would it touch a hidden face?
    // ==================================================================

    public static float ClickReach(Bounds partBounds)
    {
        // The floor keeps the reach positive for a part with zero-size bounds.
        return Mathf.Max(1e-05f, partBounds.size.magnitude * clickReachFraction);
    }

    public static bool ToolBlockedAlong(Vector3 a, Vector3 b, float reach, int samples)
    {
        MeshGhoster ghoster = Active;
        // With no instance or nothing hidden, no tool is blocked.
        if (ghoster == null || !ghoster.AnyHiddenNow) return false;
        // Tests steps + 1 points, both ends included: samples 4 tests t = 0, 0.25, 0.5, 0.75 and
        // 1, and zero or negative samples still test both ends.
        int steps = Mathf.Max(1, samples);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, (float)i / (float)steps);
            if (ghoster.HiddenNear(p, reach))
            {
                ghoster.NoteBlock("segment sample " + i.ToString() + " of " + steps.ToString() + " at " + p.ToString("F3"));
                return true;
            }
        }
        return false;
    }

    public static bool ToolBlockedAt(Vector3 worldCenter, float worldRadius)
    {
        MeshGhoster ghoster = Active;
        if (ghoster == null || !ghoster.AnyHiddenNow) return false;
        if (!ghoster.HiddenNear(worldCenter, worldRadius)) return false;
        ghoster.NoteBlock("sphere r=" + worldRadius.ToString("G3") + " at " + worldCenter.ToString("F3"));
        return true;
    }

    public static bool ToolBlockedInRect(Camera cam, Rect screenRect)
    {
        MeshGhoster ghoster = Active;
        if (ghoster == null || !ghoster.AnyHiddenNow) return false;
        if (!ghoster.HiddenInScreenRect(cam, screenRect)) return false;
        ghoster.NoteBlock("box " + screenRect.ToString());
        return true;
    }

    public static bool ToolBlockedInPolygon(Camera cam, List<Vector2> screenPolygon)
    {
        MeshGhoster ghoster = Active;
        if (ghoster == null || !ghoster.AnyHiddenNow) return false;
        if (!ghoster.HiddenInScreenPolygon(cam, screenPolygon)) return false;
        ghoster.NoteBlock("lasso of " + (screenPolygon != null ? screenPolygon.Count : 0).ToString() + " points");
        return true;
    }

    void NoteBlock(string what)
    {
        // Records the count, the frame and a description of the latest block for diagnostics.
        toolBlocks++;
        lastToolBlockFrame = Time.frameCount;
        lastToolBlock = what;
    }

    /// <summary>True when any hidden face comes within ``worldRadius`` of the point.</summary>
    public bool HiddenNear(Vector3 worldCenter, float worldRadius)
    {
        if (!applied || markedTriangleCount == 0) return false;
        // A negative radius is treated as zero, which tests the point itself.
        if (worldRadius < 0f) worldRadius = 0f;

        foreach (MeshState st in states.Values)
        {
            if (!EnsureProbe(st)) continue;

            Transform t = st.renderer.transform;
            Vector3 scale = t.lossyScale;
            // Dividing by the smallest absolute axis scale gives the largest local radius the
            // world radius could need, so the test errs toward blocking on stretched axes.
            // Example: scale (2, 1, 1) and world radius 0.5 give local radius 0.5, which reaches 1
            // world unit along x.
            float minScale = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            if (minScale < 1e-12f) continue;

            Vector3 local = t.InverseTransformPoint(worldCenter);
            float localRadius = worldRadius / minScale;
            // The bounds of all marked corners give a cheap reject for the whole mesh.
            if (st.probeBounds.SqrDistance(local) > localRadius * localRadius) continue;

            Vector3[] verts = st.probeVerts;
            int[] tris = st.probeTris;
            Vector4[] spheres = st.probeSpheres;
            for (int k = 0; k < spheres.Length; k++)
            {
                Vector4 sphere = spheres[k];
                float dx = local.x - sphere.x;
                float dy = local.y - sphere.y;
                float dz = local.z - sphere.z;
                float reach = localRadius + sphere.w;
                if (dx * dx + dy * dy + dz * dz > reach * reach) continue;   // cheap sphere reject
                Vector3 closest = ClosestPointOnTriangle(local, verts[tris[k * 3]], verts[tris[k * 3 + 1]], verts[tris[k * 3 + 2]]);
                if ((closest - local).sqrMagnitude <= localRadius * localRadius) return true;
            }
        }
        return false;
    }

    /// <summary>True when any hidden face has a corner or its centroid inside the screen rectangle.</summary>
    public bool HiddenInScreenRect(Camera cam, Rect screenRect)
    {
        if (cam == null || !applied || markedTriangleCount == 0) return false;

        foreach (MeshState st in states.Values)
        {
            if (!EnsureProbe(st) || !BoundsMayHitRect(cam, st, screenRect)) continue;
            Transform t = st.renderer.transform;
            Vector3[] verts = st.probeVerts;
            int[] tris = st.probeTris;
            for (int b = 0; b + 2 < tris.Length; b += 3)
            {
                // Every probe corner is transformed and projected on each call; only the bounds
                // test limits the work.
                Vector3 p0 = t.TransformPoint(verts[tris[b]]);
                Vector3 p1 = t.TransformPoint(verts[tris[b + 1]]);
                Vector3 p2 = t.TransformPoint(verts[tris[b + 2]]);
                if (InRect(cam, p0, screenRect) || InRect(cam, p1, screenRect) || InRect(cam, p2, screenRect)
                    || InRect(cam, (p0 + p1 + p2) / 3f, screenRect))
                    return true;
            }
        }
        return false;
    }

    /// <summary>True when any hidden face has a corner or its centroid inside the screen polygon.</summary>
    public bool HiddenInScreenPolygon(Camera cam, List<Vector2> screenPolygon)
    {
        if (cam == null || screenPolygon == null || screenPolygon.Count < 3) return false;
        if (!applied || markedTriangleCount == 0) return false;

        PolygonBounds(screenPolygon, out Vector2 polyMin, out Vector2 polyMax);
        // The polygon's bounding rectangle feeds the same bounds reject as the rectangle query.
        Rect polyRect = Rect.MinMaxRect(polyMin.x, polyMin.y, polyMax.x, polyMax.y);

        foreach (MeshState st in states.Values)
        {
            if (!EnsureProbe(st) || !BoundsMayHitRect(cam, st, polyRect)) continue;
            Transform t = st.renderer.transform;
            Vector3[] verts = st.probeVerts;
            int[] tris = st.probeTris;
            for (int b = 0; b + 2 < tris.Length; b += 3)
            {
                Vector3 p0 = t.TransformPoint(verts[tris[b]]);
                Vector3 p1 = t.TransformPoint(verts[tris[b + 1]]);
                Vector3 p2 = t.TransformPoint(verts[tris[b + 2]]);
                if (InPoly(cam, p0, screenPolygon, polyMin, polyMax) || InPoly(cam, p1, screenPolygon, polyMin, polyMax)
                    || InPoly(cam, p2, screenPolygon, polyMin, polyMax) || InPoly(cam, (p0 + p1 + p2) / 3f, screenPolygon, polyMin, polyMax))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Build (or reuse) the probe geometry of a mesh's marked faces. False when it has none.</summary>
    bool EnsureProbe(MeshState st)
    {
        if (st == null || st.mesh == null || st.renderer == null) return false;
        if (!AnyMarks(st)) return false;

        int pose = -1;
        SkinnedMeshRenderer skin = st.renderer as SkinnedMeshRenderer;
        SkinnedMeshSnapshot snap = skin != null ? SkinnedMeshSnapshot.Instance : null;
        if (snap != null) pose = snap.poseVersion;

        // The probe is reused when neither the marks nor the pose changed; an empty probe reports
        // false.
        if (st.probeVersion == markVersion && st.probePose == pose && st.probeTris != null)
            return st.probeTris.Length != 0;

        Vector3[] verts = null;
        if (snap != null)
        {
            Mesh posed = snap.PosedMesh(skin);
            if (posed != null && posed != st.mesh && posed.isReadable && posed.vertexCount == st.mesh.vertexCount)
                verts = posed.vertices;
        }
        if (verts == null) verts = st.mesh.vertices;

        var probeTris = new List<int>();
        for (int s = 0; s < st.originalSubTris.Length; s++)
        {
            int[] orig = st.originalSubTris[s];
            HashSet<int> marked = st.markedTris[s];
            if (orig == null || marked == null || marked.Count == 0) continue;
            foreach (int tri in marked)
            {
                int baseIdx = tri * 3;
                if (baseIdx + 2 >= orig.Length) continue;
                int i0 = orig[baseIdx], i1 = orig[baseIdx + 1], i2 = orig[baseIdx + 2];
                // Triangles with a corner outside the vertex array are left out of the probe.
                if (i0 < verts.Length && i1 < verts.Length && i2 < verts.Length)
                {
                    probeTris.Add(i0);
                    probeTris.Add(i1);
                    probeTris.Add(i2);
                }
            }
        }

        int triCount = probeTris.Count / 3;
        var spheres = new Vector4[triCount];
        Bounds bounds = default(Bounds);
        for (int k = 0; k < triCount; k++)
        {
            Vector3 v0 = verts[probeTris[k * 3]];
            Vector3 v1 = verts[probeTris[k * 3 + 1]];
            Vector3 v2 = verts[probeTris[k * 3 + 2]];
            Vector3 centroid = (v0 + v1 + v2) / 3f;
            // The radius is the farthest corner's distance from the centroid, which encloses the
            // triangle though it need not be the smallest enclosing sphere.
            float radius = Mathf.Sqrt(Mathf.Max((v0 - centroid).sqrMagnitude, Mathf.Max((v1 - centroid).sqrMagnitude, (v2 - centroid).sqrMagnitude)));
            spheres[k] = new Vector4(centroid.x, centroid.y, centroid.z, radius);
            // Starting from the first corner keeps the default Bounds, centred on the origin, out
            // of the result.
            if (k == 0) bounds = new Bounds(v0, Vector3.zero);
            bounds.Encapsulate(v0);
            bounds.Encapsulate(v1);
            bounds.Encapsulate(v2);
        }

        st.probeVerts = verts;
        st.probeTris = probeTris.ToArray();
        st.probeSpheres = spheres;
        st.probeBounds = bounds;
        st.probeVersion = markVersion;
        st.probePose = pose;
        return triCount > 0;
    }

    /// <summary>Screen-space overlap of the probe bounds with a rectangle; true when any corner is behind the camera.</summary>
    static bool BoundsMayHitRect(Camera cam, MeshState st, Rect rect)
    {
        Bounds bounds = st.probeBounds;
        Transform t = st.renderer.transform;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner pick max over min for x, y and z; corner 5 (binary 101) is
            // (max.x, min.y, max.z).
            Vector3 local = new Vector3(
                (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
            Vector3 sp = cam.WorldToScreenPoint(t.TransformPoint(local));
            // A corner behind the camera makes the projected box unreliable, so the mesh is kept
            // for the exact test.
            if (sp.z <= 0f) return true;
            if (sp.x < minX) minX = sp.x;
            if (sp.y < minY) minY = sp.y;
            if (sp.x > maxX) maxX = sp.x;
            if (sp.y > maxY) maxY = sp.y;
        }
        // Plain axis overlap of the projected box with the rectangle.
        return !(maxX < rect.xMin) && !(minX > rect.xMax) && !(maxY < rect.yMin) && !(minY > rect.yMax);
    }

    static bool InRect(Camera cam, Vector3 world, Rect rect)
    {
        Vector3 sp = cam.WorldToScreenPoint(world);
        return sp.z > 0f && rect.Contains(new Vector2(sp.x, sp.y));
    }

    static bool InPoly(Camera cam, Vector3 world, List<Vector2> poly, Vector2 lo, Vector2 hi)
    {
        Vector3 sp = cam.WorldToScreenPoint(world);
        return sp.z > 0f && ScreenPointInLasso(sp, poly, lo, hi);
    }

    /// <summary>Closest point to ``p`` on triangle abc (Voronoi-region test).</summary>
    public static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // Region test on p: it checks the vertex region of a, then of b, the edge region of ab,
        // the vertex region of c, then the edge regions of ac and bc. Otherwise it falls through
        // to the interior, where v and w are the barycentric weights of b and c.
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 ap = p - a;
        float d1 = Vector3.Dot(ab, ap);
        float d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp);
        float d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;

        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp);
        float d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        float denom = 1f / (va + vb + vc);
        if (float.IsInfinity(denom) || float.IsNaN(denom)) return a;   // degenerate triangle
        float v = vb * denom;
        float w = vc * denom;
        return a + ab * v + ac * w;
    }
}
