/*
 * Rebuilds UV layouts for a loaded model. It copies the geometry of each painted submesh, or of
 * each renderer submesh, into snapshots on the main thread, then unwraps them on a background
 * task. Surfaces that share a map are merged into one unwrap and split back afterwards. Update on
 * the main thread polls the task through volatile flags, shows progress, and once the task ends
 * builds the new meshes, fills lastResults and raises OnFinished. Per-run state (snapshots, jobs,
 * jobResults, jobErrors, jobQuadReports) is indexed by snapshot position and reset by each
 * BeginUnwrap call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Exposes the unwrap controls as inspector fields. BeginUnwrap starts a run, Cancel stops it, and
/// OnFinished reports the outcome; one run at a time is allowed.
/// </summary>
public class UVUnwrapBaker : MonoBehaviour
{
    /// <summary>
    /// A value above zero forces every snapshot to this atlas resolution. Zero lets paint-manager
    /// runs take each surface's own paint texture width and renderer runs use 1024.
    /// </summary>
    public int resolution = 0;
    public int padding = 4;
    public bool bruteForce = false;
    /// <summary>
    /// These unwrap settings, together with the chart caps and maxCost below, are copied into the
    /// native options by OptionsFor each time a job starts.
    /// </summary>
    public int maxIterations = 1;
    public float normalSeamWeight = 4f;

    // Per-face cost caps handed to the unwrap. Zero means "use the plugin default".
    public float maxChartArea = 0f;
    public float maxBoundaryLength = 0f;

    /// <summary>
    /// Passed through unchanged as the cost cap in the unwrap options.
    /// </summary>
    public float maxCost;

    public bool repackForDensity = false;

    /// <summary>Creased-edge marks, or null. When present and matched to the geometry they
    /// group faces before unwrapping.</summary>
    public UVSeamMarks seamMarks;

    /// <summary>Shared adjacency source, or null to ignore seam marks.</summary>
    public MeshAdjacencyCache adjacencyCache;

    /// <summary>Face count held in seam regions before unwrapping, summed over the run. Zero when
    /// there were no marks, because a run with no candidates costs nothing.</summary>
    public int lastSeamRegionCount;

    /// <summary>Candidate seam edges that matched no mesh edge, summed over the run.</summary>
    public int lastSeamIneffectiveCount;

    /// <summary>Assign "Quads only" before calling BeginUnwrap.</summary>
    public bool quadsOnly;

    /// <summary>Why "Quads only" fell back to triangles for this run, "" when it did not.</summary>
    public string lastQuadReport = "";

    /// <summary>Rebuild the UVs of whatever is on screen, in either mode.</summary>
    public bool snapshotFromRenderers = false;

    /// <summary>Set when the unwrap refused a mesh because the mesh itself is unusable
    /// (zero area / damaged data). Distinguishes a model problem from an unwired app, so
    /// the UI does not tell the user to "load a model" when one is sitting right there.</summary>
    public bool lastFailureWasDiagnostic = false;

    /// <summary>Whether the last run wrote paint data anywhere.</summary>
    public bool lastRunHadPaint = false;

    // Wire in TestSceneSetup.
    public AppManager appManager;
    public PaintEngine paintEngine;
    public SubmeshPriorityController submeshPriority;
    public MeshSkinRemapper skinRemapper;

    // Left null, every surface keeps its own picture.
    public UVMapSharing mapSharing;

    // Result of the most recent successful run, one entry per submesh. Consumers drain this
    // once OnFinished fires.
    public List<UVUnwrapSubmeshResult> lastResults = new List<UVUnwrapSubmeshResult>();

    /// <summary>
    /// isRunning blocks a second BeginUnwrap until FinishOnMainThread clears it; progress01 and
    /// progressLabel are written on the main thread for UI polling.
    /// </summary>
    public bool isRunning;
    public float progress01;
    public string progressLabel = "";
    /// <summary>
    /// Each report string is rebuilt per run: seam notes are appended by ResolveSeamGroups, and the
    /// share report is set by BuildJobs.
    /// </summary>
    public string lastSeamReport = "";
    public List<int> lastSeamIneffectiveFaces = new List<int>();
    public string lastShareReport = "";

    /// <summary>
    /// Receives success and a user-facing message, either a summary or the reason for failure;
    /// raised from the main thread or straight from BeginUnwrap when a run cannot start.
    /// </summary>
    public event Action<bool, string> OnFinished;

    /// <summary>
    /// True only when at least one shared group exists and the native bridge reports version 2 or
    /// later; UVSharedMapLayout.Build receives it.
    /// </summary>
    bool nativeHasGroups;
    /// <summary>
    /// Written by the background task at snapshot indices and read by FinishOnMainThread after
    /// jobDone is set; a shared group writes its errors and quad report at the lead index.
    /// </summary>
    CWUVAtlasBridge.UnwrapResult[] jobResults;
    string[] jobErrors;
    UVQuadFixReport[] jobQuadReports;
    /// <summary>
    /// The volatile fields cross threads: jobDone, currentSubmesh and postStage are written by the
    /// task and read in Update, while cancelRequested goes the other way.
    /// </summary>
    volatile bool jobDone;
    volatile bool cancelRequested;
    volatile int currentSubmesh;
    /// <summary>
    /// Number of jobs rather than snapshots, so progress counts one step per unwrap call, shared
    /// groups included.
    /// </summary>
    int submeshTotal;
    /// <summary>
    /// Stops FinishOnMainThread from running more than once after jobDone becomes true.
    /// </summary>
    bool built;
    List<Snapshot> snapshots = new List<Snapshot>();
    List<int[]> jobs = new List<int[]>();
    /// <summary>
    /// Name of the post-unwrap stage reported through SetPostStage, empty while the native unwrap
    /// itself is running.
    /// </summary>
    volatile string postStage = "";

    /// <summary>
    /// One surface's geometry, copied from the mesh before the task starts so the background thread
    /// never reads Unity objects. It also carries the per-surface settings and results the run
    /// needs.
    /// </summary>
    class Snapshot
    {
        public string baseName;
        public Matrix4x4 toRootLocal;
        public Mesh sourceMesh;
        public int sourceSubmeshIndex;
        public Vector3[] verts;
        public Vector3[] normals;
        /// <summary>
        /// Kept only when its length matches the vertex array; renderer runs always leave it null.
        /// </summary>
        public Vector2[] uv;
        public int[] indices;
        public bool hadTangents;
        public int resolution;
        public int triangleCount;
        /// <summary>
        /// faceIgnore and faceDensity are never filled in this file, so they reach the unwrap as
        /// null unless set elsewhere.
        /// </summary>
        public int[] faceGroups;
        public int[] faceIgnore;
        public float[] faceDensity;
        public int[] polygonSizes;
        public MeshSkinData skin;
        /// <summary>
        /// remappedSkin is filled by BuildMesh once the skin weights have been reordered to the new
        /// vertices; skin holds the captured original.
        /// </summary>
        public MeshSkinData remappedSkin;
        /// <summary>
        /// Zero means this surface is unwrapped on its own; above zero, it is the shared map id
        /// after BuildJobs.
        /// </summary>
        public int mapId;
        /// <summary>
        /// Only the first member of a shared group keeps this true, so the summary counts its one
        /// atlas a single time.
        /// </summary>
        public bool countsForSummary = true;
    }

    /// <summary>
    /// Measurements of unwrap input, used only for diagnostic log lines and failure messages.
    /// </summary>
    public struct InputStats
    {
        public int verts;
        public int tris;
        public Vector3 bboxSize;
        public double totalArea;
        public int degenerateTris;
        public int nanVerts;
    }

    /// <summary>
    /// Starts a run: clears the previous results, captures snapshots in the chosen mode, groups
    /// them into jobs and hands them to a background task. Setup failures report through OnFinished
    /// right away and leave isRunning false.
    /// </summary>
    public void BeginUnwrap()
    {
        if (isRunning)
        {
            Debug.LogWarning("[UVUnwrapBaker] Already running.");
            return;
        }
        lastFailureWasDiagnostic = false;
        snapshots.Clear();
        lastResults.Clear();
        // Paint-manager runs rebuild surfaces that carry paint; renderer snapshot runs do not, so
        // the flag follows the mode.
        lastRunHadPaint = !snapshotFromRenderers;
        lastSeamReport = "";
        lastSeamRegionCount = 0;
        lastSeamIneffectiveCount = 0;
        lastSeamIneffectiveFaces.Clear();
        if (snapshotFromRenderers)
        {
            // Passing null for names makes the builder capture real snapshots rather than run a
            // preview; it calls Fail itself before returning false.
            if (!BuildSnapshotsFromRenderers(null)) return;
        }
        else if (!BuildSnapshotsFromPaintManagers(null)) return;
        if (snapshots.Count == 0)
        {
            Fail(snapshotFromRenderers
                ? "No mesh geometry to unwrap."
                : "No painted submeshes to unwrap.");
            return;
        }

        // BuildJobs has to run before the result arrays are sized, because it can raise
        // resolutions and sets mapId and countsForSummary on the snapshots.
        BuildJobs();
        submeshTotal = jobs.Count;
        // The arrays are sized by snapshot count, not job count, because results, errors and quad
        // reports are stored at snapshot indices.
        jobResults = new CWUVAtlasBridge.UnwrapResult[snapshots.Count];
        jobErrors = new string[snapshots.Count];
        jobQuadReports = new UVQuadFixReport[snapshots.Count];
        lastQuadReport = "";
        jobDone = false;
        cancelRequested = false;
        postStage = "";
        currentSubmesh = 0;
        built = false;
        isRunning = true;
        progress01 = 0f;
        progressLabel = "Preparing...";

        // The task gets the current list objects through locals, and isRunning keeps a new
        // BeginUnwrap from clearing them while the task reads them.
        var jobSnaps = snapshots;
        var jobList = jobs;
        Task.Run(() => RunJob(jobSnaps, jobList));
    }

    /// <summary>Names the next run would unwrap, for the operator to choose from.</summary>
    public List<string> ListTargetNames(bool fromRenderers)
    {
        // With a non-null names list the builders only collect names and skip snapshot capture, so
        // this is free of side effects on the run state.
        var names = new List<string>();
        if (fromRenderers) BuildSnapshotsFromRenderers(names);
        else BuildSnapshotsFromPaintManagers(names);
        return names;
    }

    /// <summary>Budget preview per candidate map, at a specific resolution, without
    /// building anything. Same-map groups are merged like the real run so the preview and
    /// the outcome agree.</summary>
    public void ListMapBudgets(bool fromRenderers, int resolutionChoice, List<string> mapNames,
                               List<int> mapTriangles, List<int> mapResolutions)
    {
        // Fills three parallel lists, one entry per map the real run would produce.
        mapNames.Clear();
        mapTriangles.Clear();
        mapResolutions.Clear();

        var names = new List<string>();
        var tris = new List<int>();
        var reses = new List<int>();

        // The preview builders read the resolution field, so it is swapped for the candidate value
        // and restored in finally even if a builder throws.
        int saved = resolution;
        resolution = resolutionChoice;
        try
        {
            if (fromRenderers) BuildSnapshotsFromRenderers(names, tris, reses);
            else BuildSnapshotsFromPaintManagers(names, tris, reses);
        }
        finally
        {
            resolution = saved;
        }

        // Example: names A, B, C with maps 1, 0, 1 give "A + C" with summed triangles and the
        // larger resolution, then "B". Unshared entries (map 0) are never merged.
        bool shareWired = mapSharing != null && names.Count >= 2 && mapSharing.Matches(names);
        var shared = new Dictionary<int, int>();

        for (int i = 0; i < names.Count; i++)
        {
            int map = shareWired ? mapSharing.MapOf(i) : 0;

            if (map > 0 && shared.TryGetValue(map, out int existing))
            {
                mapNames[existing] = mapNames[existing] + " + " + names[i];
                mapTriangles[existing] += tris[i];
                mapResolutions[existing] = Mathf.Max(mapResolutions[existing], reses[i]);
            }
            else
            {
                // Records the output slot of the first member so later members of the same map
                // merge into it.
                if (map > 0) shared[map] = mapNames.Count;
                mapNames.Add(names[i]);
                mapTriangles.Add(tris[i]);
                mapResolutions.Add(reses[i]);
            }
        }
    }

    /// <summary>One unwrap per map by default, or one per shared group where a map is shared.
    ///
    /// Surfaces that share one picture go through a SINGLE unwrap together, at the largest
    /// resolution any member asked for.</summary>
    void BuildJobs()
    {
        // Builds the job list: every unshared snapshot becomes a single-member job in snapshot
        // order, then one job per shared map follows in the order the maps first appear.
        jobs = new List<int[]>();
        lastShareReport = "";

        var names = new List<string>();
        for (int i = 0; i < snapshots.Count; i++) names.Add(snapshots[i].baseName);
        // If the sharing setup does not match these names, every snapshot falls back to map 0 and
        // is unwrapped alone.
        bool shareWired = mapSharing != null && mapSharing.Matches(names);

        var byMap = new Dictionary<int, List<int>>();
        var mapOrder = new List<int>();

        for (int i = 0; i < snapshots.Count; i++)
        {
            var snap = snapshots[i];
            snap.mapId = shareWired ? mapSharing.MapOf(i) : 0;
            snap.countsForSummary = true;

            // Example: mapIds 0, 2, 2, 3 give job [0] here, then [1, 2] for map 2, and [3] for map
            // 3 after its id is reset to 0.
            if (snap.mapId <= 0) { jobs.Add(new[] { i }); continue; }

            if (!byMap.TryGetValue(snap.mapId, out var list))
            {
                list = new List<int>();
                byMap[snap.mapId] = list;
                mapOrder.Add(snap.mapId);
            }
            list.Add(i);
        }

        var multiNames = new List<string>();
        for (int m = 0; m < mapOrder.Count; m++)
        {
            var list = byMap[mapOrder[m]];

            // A map with one member is turned back into an ordinary job, so it is neither counted
            // as shared nor reported as shared.
            if (list.Count == 1)
            {
                // Sharing with nobody: unwrap it on its own.
                snapshots[list[0]].mapId = 0;
                jobs.Add(new[] { list[0] });
                continue;
            }

            // The largest request in the group sets the texel budget.
            int groupRes = 0;
            // Example: members asking for 1024 and 2048 are both set to 2048, and the lead's
            // resolution later drives the shared unwrap.
            for (int i = 0; i < list.Count; i++) groupRes = Mathf.Max(groupRes, snapshots[list[i]].resolution);

            for (int i = 0; i < list.Count; i++)
            {
                snapshots[list[i]].resolution = groupRes;
                snapshots[list[i]].countsForSummary = (i == 0);
            }
            jobs.Add(list.ToArray());

            // Each shared group adds a phrase such as "3 surfaces share map" plus the map's
            // letter; these are joined into lastShareReport.
            multiNames.Add(list.Count + " surfaces share map " + UVMapSharing.Letter(mapOrder[m]));
        }

        if (multiNames.Count > 0)
        {
            lastShareReport = string.Join(", ", multiNames) + ".";
        }

        // Group-aware native behaviour is enabled only when shared groups exist and the bridge
        // reports version 2 or later.
        nativeHasGroups = multiNames.Count > 0 && CWUVAtlasBridge.GetVersion() >= 2;
    }

    /// <summary>Face groups for one submesh built from the seam marks, or null when marks do not
    /// exist or cannot be matched to the mesh. Returning null unwraps the submesh without groups;
    /// every such fallback is noted in lastSeamReport.</summary>
    public int[] ResolveSeamGroups(Mesh mesh, int submesh, int triangleCount)
    {
        // No marks is the normal case and is not reported; every other null return below adds a
        // note to lastSeamReport and a console warning.
        if (seamMarks == null || !seamMarks.HasAny()) return null;
        if (adjacencyCache == null)
        { NoteSeamProblem("marked seams were ignored - no adjacency cache is wired."); return null; }

        // A null adjacency here is reported as topology still being read, so the user is asked to
        // try again.
        var adjacency = adjacencyCache.Get(mesh);
        if (adjacency == null)
        {
            NoteSeamProblem("marked seams were ignored - the mesh topology was still being read. Rebuild UVs again in a moment.");
            return null;
        }
        if (!seamMarks.MatchesMesh(mesh, adjacency.triangleCount))
        {
            NoteSeamProblem("marked seams were ignored - they were made on different geometry than the surface being unwrapped.");
            return null;
        }

        // The captured table lists each submesh's start and count in indices, so dividing by three
        // gives faces; for example start 300 and count 600 give base face 100 and 200 faces.
        if (adjacency.capturedSubmeshStart == null || submesh < 0 || submesh >= adjacency.capturedSubmeshStart.Length)
        {
            NoteSeamProblem("marked seams were ignored - submesh " + submesh + " is not in the topology table.");
            return null;
        }
        int submeshBaseFace = adjacency.capturedSubmeshStart[submesh] / 3;
        int submeshFaces = adjacency.capturedSubmeshCount[submesh] / 3;
        // A face count different from the triangles in this snapshot means the table and the
        // copied indices describe different data, so the groups could not be matched face for
        // face.
        if (submeshFaces != triangleCount)
        {
            NoteSeamProblem("marked seams were ignored - the topology table has " + submeshFaces
                + " faces for this submesh and the unwrap has " + triangleCount + ".");
            return null;
        }

        // The region builder works on the whole mesh's adjacency but is limited to this submesh's
        // range of faces.
        var groups = UVSeamRegionBuilder.Build(adjacency.triangleCount, adjacency.neighborStart,
            adjacency.neighborCount, adjacency.neighbors, adjacency.triangleSubmesh,
            submesh, submeshBaseFace, submeshFaces, seamMarks.ToArray(), out var report);

        // The counts and face lists add up over every submesh of the run; BeginUnwrap resets them.
        if (report != null)
        {
            // Accumulate across the whole run (one per unwrapped submesh).
            lastSeamRegionCount += report.regionCount;
            lastSeamIneffectiveCount += report.ineffectiveMarks;
            if (report.ineffectiveFaces != null && report.ineffectiveFaces.Count > 0)
                lastSeamIneffectiveFaces.AddRange(report.ineffectiveFaces);

            string note = report.Describe();
            if (!string.IsNullOrEmpty(note))
                lastSeamReport += (lastSeamReport.Length > 0 ? " " : "") + note;
        }
        return groups;
    }

    /// <summary>
    /// Appends a "Seams:" note, separated by a space from earlier notes, and logs the same message.
    /// </summary>
    void NoteSeamProblem(string message)
    {
        lastSeamReport += (lastSeamReport.Length > 0 ? " " : "") + "Seams: " + message;
        Debug.LogWarning("[UVUnwrapBaker] " + message);
    }

    /// <summary>
    /// Shorthand for a run without triangle or resolution previews.
    /// </summary>
    bool BuildSnapshotsFromPaintManagers(List<string> namesOut)
    {
        return BuildSnapshotsFromPaintManagers(namesOut, null, null);
    }

    /// When namesOut is non-null this is a dry-run preview: the names that WOULD be included are
    /// added there and nothing is snapshotted. Sharing the gating here is what guarantees the
    /// preview lists exactly what will be unwrapped.
    bool BuildSnapshotsFromPaintManagers(List<string> namesOut, List<int> trisOut, List<int> resOut)
    {
        // Paint snapshots need a model in the painting state and a wired PaintEngine; a preview
        // fails silently, and a real run reports through Fail.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            if (namesOut == null) Fail("Load and paint a model before rebuilding UVs.");
            return false;
        }
        if (paintEngine == null)
        {
            if (namesOut == null) Fail("PaintEngine not wired.");
            return false;
        }

        // Polygon records for the loaded model, used to find each submesh's source polygon sizes;
        // a missing model gives a null root.
        var sourcePolygons = SourcePolygons.Under(appManager.modelImporter != null ? appManager.modelImporter.currentModel : null);

        int total = paintEngine.GetSubmeshCount();
        for (int i = 0; i < total; i++)
        {
            var pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null) continue;

            var mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            // Skips paint managers whose submesh index is out of range or whose topology is not
            // triangles, in preview and real runs alike.
            if (pm.SubMesh < 0 || pm.SubMesh >= mesh.subMeshCount) continue;
            if (mesh.GetTopology(pm.SubMesh) != MeshTopology.Triangles) continue;

            if (namesOut != null)
            {
                // The preview reads only the index count, avoiding a copy of the triangles;
                // zero-index submeshes are dropped to match the real run's empty-index skip.
                uint previewIndexCount = mesh.GetIndexCount(pm.SubMesh);
                if (previewIndexCount == 0) continue;
                namesOut.Add(ResolveBaseName(i));
                if (trisOut != null) trisOut.Add((int)(previewIndexCount / 3));
                if (resOut != null)
                {
                    // Resolution precedence matches the real run: the forced resolution, otherwise
                    // the paint texture size, then the priority controller's adjustment.
                    int previewRes = resolution > 0 ? resolution : ResolveSubmeshResolution(pm);
                    if (submeshPriority != null) previewRes = submeshPriority.ApplyToResolution(i, previewRes);
                    resOut.Add(previewRes);
                }
                continue;
            }

            var indices = mesh.GetTriangles(pm.SubMesh);
            if (indices == null || indices.Length == 0) continue;

            var snap = new Snapshot();
            snap.baseName = ResolveBaseName(i);
            snap.toRootLocal = ResolveToRootLocal(pm);
            snap.sourceMesh = mesh;
            snap.sourceSubmeshIndex = pm.SubMesh;
            // These property reads return arrays that the snapshot keeps, so the background task
            // works from them rather than from the mesh.
            snap.verts = mesh.vertices;
            var snapNormals = mesh.normals;
            // Normals whose count differs from the vertex count are dropped instead of being
            // passed misaligned.
            snap.normals = (snapNormals != null && snapNormals.Length == snap.verts.Length)
                ? snapNormals : null;
            var snapUV = mesh.uv;
            snap.uv = (snapUV != null && snapUV.Length == snap.verts.Length) ? snapUV : null;
            var snapTangents = mesh.tangents;
            // Only whether tangents existed is kept; BuildMesh recomputes them on the new mesh.
            snap.hadTangents = (snapTangents != null && snapTangents.Length == snap.verts.Length);
            snap.indices = indices;
            snap.triangleCount = indices.Length / 3;
            // Null when no usable seam marks apply, which unwraps the surface without face groups.
            snap.faceGroups = ResolveSeamGroups(mesh, pm.SubMesh, snap.triangleCount);
            snap.polygonSizes = SizesFor(sourcePolygons, mesh, pm.SubMesh);
            snap.resolution = resolution > 0 ? resolution : ResolveSubmeshResolution(pm);
            if (submeshPriority != null) snap.resolution = submeshPriority.ApplyToResolution(i, snap.resolution);
            // Null for unskinned meshes or when no remapper is wired; skinned surfaces then
            // rebuild as static geometry.
            snap.skin = CaptureSkin(((Component)pm).gameObject, mesh);
            snapshots.Add(snap);
        }
        return true;
    }

    /// <summary>
    /// Shorthand for a run without triangle or resolution previews.
    /// </summary>
    bool BuildSnapshotsFromRenderers(List<string> namesOut) { return BuildSnapshotsFromRenderers(namesOut, null, null); }

    bool BuildSnapshotsFromRenderers(List<string> namesOut, List<int> trisOut, List<int> resOut)
    {
        var model = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        if (model == null)
        {
            if (namesOut == null) Fail("Load a model before rebuilding UVs.");
            return false;
        }

        // Each renderer's transform is combined with this so toRootLocal maps mesh space into the
        // model root's space.
        var worldToRoot = model.transform.worldToLocalMatrix;

        // Slot names come from the model's component first, falling back to the importer's last
        // recorded names.
        var slotNames = model.GetComponent<ImportedMaterialSlotNames>();
        if (slotNames == null && appManager != null && appManager.modelImporter != null)
            slotNames = appManager.modelImporter.lastMaterialSlotNames;

        // Renderer mode has no paint texture to size from, so it uses the forced resolution or
        // 1024.
        int rendererRes = resolution > 0 ? resolution : 1024;
        var records = SourcePolygons.Under(model);

        // Includes inactive renderers, so hidden parts are unwrapped as well.
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            var rnd = renderers[r];
            var mesh = ResolveRendererMesh(rnd);
            if (mesh == null) continue;

            if (namesOut != null)
            {
                if (mesh.vertexCount == 0) continue;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                    uint previewIdx = mesh.GetIndexCount(sub);
                    if (previewIdx == 0) continue;
                    namesOut.Add(ResolveRendererBaseName(rnd, sub, slotNames));
                    if (trisOut != null) trisOut.Add((int)(previewIdx / 3u));
                    if (resOut != null) resOut.Add(rendererRes);
                }
                continue;
            }

            var verts = mesh.vertices;
            // A mesh without vertices contributes nothing; the preview makes the same check
            // through vertexCount.
            if (verts == null || verts.Length == 0) continue;

            var meshNormals = mesh.normals;
            bool hasNormals = meshNormals != null && meshNormals.Length == verts.Length;
            var tangents = mesh.tangents;
            bool hasTangents = tangents != null && tangents.Length == verts.Length;

            // Computed once per renderer because every submesh of the mesh shares the same
            // transform.
            var toRoot = worldToRoot * rnd.transform.localToWorldMatrix;

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                var indices = mesh.GetTriangles(sub);
                if (indices == null || indices.Length == 0) continue;

                var snap = new Snapshot();
                snap.baseName = ResolveRendererBaseName(rnd, sub, slotNames);
                snap.toRootLocal = toRoot;
                snap.sourceMesh = mesh;
                snap.sourceSubmeshIndex = sub;
                // All submeshes of one mesh share the same vertex, normal and tangent arrays; each
                // snapshot differs only in its indices.
                snap.verts = verts;
                snap.normals = hasNormals ? meshNormals : null;
                // Renderer mode passes no existing UVs to the unwrap.
                snap.uv = null;
                snap.hadTangents = hasTangents;
                snap.indices = indices;
                snap.triangleCount = indices.Length / 3;
                snap.faceGroups = ResolveSeamGroups(mesh, sub, snap.triangleCount);
                snap.polygonSizes = SizesFor(records, mesh, sub);
                snap.resolution = rendererRes;
                snap.skin = CaptureSkin(rnd.gameObject, mesh);
                snapshots.Add(snap);
            }
        }
        return true;
    }

    /// Source polygon layout for one submesh, null when the adapter recorded nothing for it.
    static int[] SizesFor(List<SourcePolygons> records, Mesh mesh, int submesh)
    {
        var owner = SourcePolygons.For(records, mesh, submesh);
        return owner != null ? owner.SizesFor(submesh) : null;
    }

    MeshSkinData CaptureSkin(GameObject owner, Mesh mesh)
    {
        // A mesh with no bind poses is treated as unskinned and needs no capture.
        if (mesh == null || mesh.bindposeCount == 0) return null;
        if (skinRemapper == null)
        {
            Debug.LogWarning("[UVUnwrapBaker] '" + mesh.name + "' is skinned but no MeshSkinRemapper is wired - it will rebuild as static geometry and stop animating. Wire one in TestSceneSetup.");
            return null;
        }
        var smr = skinRemapper.FindSkinnedRenderer(owner);
        return skinRemapper.Capture(smr, mesh);
    }

    /// <summary>
    /// Skinned renderers keep their mesh on the renderer; any other renderer is read through a
    /// MeshFilter, and a renderer without one gives null.
    /// </summary>
    static Mesh ResolveRendererMesh(Renderer renderer)
    {
        if (renderer == null) return null;
        if (renderer is SkinnedMeshRenderer smr) return smr.sharedMesh;
        var mf = renderer.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    /// Resolves the material group name: slot name first, then material name, then the
    /// object's name, skipping generic names.
    static string ResolveRendererBaseName(Renderer renderer, int submesh, ImportedMaterialSlotNames slotNames)
    {
        if (slotNames != null)
        {
            var slotName = slotNames.NameForSlot(renderer, submesh);
            if (!PaintEngine.IsGenericSubmeshName(slotName)) return slotName;
        }

        // Unity names instanced materials with a " (Instance)" suffix, which is removed before the
        // generic-name check.
        var mats = renderer.sharedMaterials;
        if (mats != null && submesh < mats.Length && mats[submesh] != null)
        {
            var matName = mats[submesh].name.Replace(" (Instance)", "");
            if (!PaintEngine.IsGenericSubmeshName(matName)) return matName;
        }

        var goName = renderer.gameObject.name;
        if (!PaintEngine.IsGenericSubmeshName(goName)) return goName;
        // When every candidate name is generic, the submesh index names the surface, as in
        // "submesh2".
        return "submesh" + submesh;
    }

    /// <summary>
    /// Cancellation is cooperative: the flag stops RunJob before its next job and is polled by the
    /// unwrap through IsCancelRequested, while the bridge is asked to stop its current call.
    /// </summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        CWUVAtlasBridge.RequestCancel();
        progressLabel = "Canceling...";
    }

    /// <summary>
    /// Called from the background task; a null name clears the stage so Update goes back to native
    /// progress.
    /// </summary>
    void SetPostStage(string name)
    {
        postStage = name ?? "";
    }

    bool IsCancelRequested() => cancelRequested;

    /// <summary>
    /// Runs on a worker thread. Jobs run in order and the first failure stops the rest; errors are
    /// written into jobErrors at the lead index of the job concerned.
    /// </summary>
    void RunJob(List<Snapshot> snaps, List<int[]> jobList)
    {
        int current = 0;
        try
        {
            for (int j = 0; j < jobList.Count; j++)
            {
                var members = jobList[j];
                // Holds the lead index of the job in progress, so an exception or a cancel is
                // recorded against the right snapshot.
                current = members[0];
                if (cancelRequested)
                {
                    // A cancel is stored as an error so FinishOnMainThread reports the run as not
                    // successful even if no unwrap failed.
                    jobErrors[current] = "Canceled.";
                    break;
                }
                currentSubmesh = j;
                bool ok = members.Length == 1
                    ? UnwrapOwn(members[0], snaps[members[0]])
                    : UnwrapShared(members, snaps);
                if (!ok) break;
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            if (current >= 0 && current < jobErrors.Length) jobErrors[current] = ex.Message;
        }
        finally
        {
            // Set in finally so Update always leaves the waiting state, even after an exception.
            jobDone = true;
        }
    }

    /// <summary>
    /// Reads the fields at the time each job starts, with the atlas size taken from the caller
    /// rather than the resolution field.
    /// </summary>
    CWUVAtlasBridge.UnwrapOptions OptionsFor(int atlasResolution)
    {
        return new CWUVAtlasBridge.UnwrapOptions
        {
            resolution = atlasResolution,
            padding = padding,
            bruteForce = bruteForce,
            maxIterations = maxIterations,
            normalSeamWeight = normalSeamWeight,
            maxChartArea = maxChartArea,
            maxBoundaryLength = maxBoundaryLength,
            maxCost = maxCost,
            repackForDensity = repackForDensity,
        };
    }

    /// <summary>
    /// Unwraps one unshared snapshot and stores its result at index s. Returns false with
    /// jobErrors[s] set on failure or on a zero-chart result.
    /// </summary>
    bool UnwrapOwn(int s, Snapshot snap)
    {
        // Positions are rescaled for the unwrap only when their size is outside the healthy band.
        Vector3[] meshVerts = NormalizePositions(snap.verts, out float unwrapScale);
        var input = new CWUVAtlasBridge.UnwrapInput
        {
            positions = meshVerts,
            indices = snap.indices,
            normals = snap.normals,
            uvs = snap.uv,
            faceGroups = snap.faceGroups,
            faceIgnore = snap.faceIgnore,
            faceDensity = snap.faceDensity,
        };

        // Diagnostics are for support only: they ride along with zero effect on the unwrap, so
        // the next failing model lands with actual numbers.
        InputStats stats = MeasureInput(snap.verts, snap.indices);
        Debug.Log("[UVUnwrapBaker][DIAG] submesh " + s + " unwrapScale=" + unwrapScale + " IN " + DescribeInput(snap, stats));

        var options = OptionsFor(snap.resolution);

        bool unwrapped = UVQuadUnwrap.TryUnwrap(input, options, snap.polygonSizes, quadsOnly,
            SetPostStage, IsCancelRequested, out var result, out var error, out var qreport);
        // Stored even on failure so the quad fallback details stay available for the summary.
        jobQuadReports[s] = qreport;
        if (qreport != null)
        {
            Debug.Log("[UVUnwrapBaker][QUADS] submesh " + s + " '" + snap.baseName + "' " + qreport.Describe());
        }
        if (!unwrapped)
        {
            jobErrors[s] = error ?? "Unwrap failed.";
            return false;
        }

        Debug.Log("[UVUnwrapBaker][DIAG] submesh " + s + " OUT charts=" + result.chartCount
            + " verts=" + (result.uvs != null ? result.uvs.Length : 0)
            + " atlas=" + result.atlasWidth + "x" + result.atlasHeight
            + " util=" + result.utilization
            + " | warn=\"" + CWUVAtlasBridge.GetLastWarning() + "\"");

        // A result with no charts or no UVs counts as a refused mesh: the message explains the
        // likely cause and the run is marked as a model problem, not a wiring one.
        if (result.chartCount <= 0 || result.uvs == null || result.uvs.Length == 0)
        {
            jobErrors[s] = DescribeFailure(s, snap.baseName, stats, unwrapScale, CWUVAtlasBridge.GetLastWarning());
            lastFailureWasDiagnostic = true;
            Debug.LogError("[UVUnwrapBaker] " + jobErrors[s]);
            return false;
        }

        jobResults[s] = result;
        return true;
    }

    /// <summary>Unwraps all members of one shared map as a single layout, then splits the
    /// result back into one entry per member. Errors are recorded against the group lead.</summary>
    bool UnwrapShared(int[] members, List<Snapshot> snaps)
    {
        int lead = members[0];
        string name = SharedName(members, snaps);

        var parts = new List<UVSharedMapMember>(members.Length);
        for (int i = 0; i < members.Length; i++)
        {
            var snap = snaps[members[i]];
            parts.Add(new UVSharedMapMember
            {
                verts = snap.verts,
                normals = snap.normals,
                indices = snap.indices,
                toRootLocal = snap.toRootLocal,
                polygonSizes = snap.polygonSizes,
                faceGroups = snap.faceGroups,
                faceIgnore = snap.faceIgnore,
                faceDensity = snap.faceDensity,
            });
        }

        var layout = new UVSharedMapLayout();
        // Build merges the members into one mesh; its error text is reported against the lead with
        // the group's name.
        if (!layout.Build(parts, nativeHasGroups))
        {
            jobErrors[lead] = "Shared map " + name + ": " + layout.error;
            return false;
        }

        // Normalization is applied to the merged positions, so all members share one scale and
        // keep their relative sizes in the atlas.
        Vector3[] positions = NormalizePositions(layout.positions, out float unwrapScale);
        var input = new CWUVAtlasBridge.UnwrapInput
        {
            positions = positions,
            indices = layout.indices,
            normals = layout.normals,
            uvs = null,
            faceGroups = layout.faceGroups,
            faceIgnore = layout.faceIgnore,
            faceDensity = layout.faceDensity,
        };

        InputStats stats = MeasureInput(layout.positions, layout.indices);
        Debug.Log("[UVUnwrapBaker][DIAG] shared map " + name + " (" + members.Length + " surfaces) unwrapScale=" + unwrapScale
            + " groups=" + (layout.faceGroups != null) + " res=" + snaps[lead].resolution + " " + DescribeStats(stats));

        // The lead's resolution is the group maximum, since BuildJobs raised every member to it.
        var options = OptionsFor(snaps[lead].resolution);

        bool unwrapped = UVQuadUnwrap.TryUnwrap(input, options, layout.polygonSizes, quadsOnly,
            SetPostStage, IsCancelRequested, out var result, out var error, out var qreport);
        jobQuadReports[lead] = qreport;
        if (qreport != null)
        {
            Debug.Log("[UVUnwrapBaker][QUADS] shared map " + name + " " + qreport.Describe());
        }
        if (!unwrapped)
        {
            jobErrors[lead] = error ?? "Unwrap failed.";
            return false;
        }

        Debug.Log("[UVUnwrapBaker][DIAG] shared map " + name + " OUT charts=" + result.chartCount
            + " verts=" + (result.uvs != null ? result.uvs.Length : 0)
            + " atlas=" + result.atlasWidth + "x" + result.atlasHeight
            + " util=" + result.utilization
            + " | warn=\"" + CWUVAtlasBridge.GetLastWarning() + "\"");

        if (result.chartCount <= 0 || result.uvs == null || result.uvs.Length == 0)
        {
            jobErrors[lead] = DescribeFailure(-1, "shared map " + name, stats, unwrapScale, CWUVAtlasBridge.GetLastWarning());
            lastFailureWasDiagnostic = true;
            Debug.LogError("[UVUnwrapBaker] " + jobErrors[lead]);
            return false;
        }

        // Splits the single atlas result back into one result per member; failure here also stops
        // the run.
        if (!layout.Split(result, out var split))
        {
            jobErrors[lead] = "Shared map " + name + ": " + layout.error;
            return false;
        }

        for (int i = 0; i < members.Length; i++) jobResults[members[i]] = split[i];
        return true;
    }

    /// <summary>
    /// Names a shared map after its letter and the first four member names, with a count for the
    /// rest; six members give four names followed by "+2".
    /// </summary>
    static string SharedName(int[] members, List<Snapshot> snaps)
    {
        var parts = new List<string>();
        for (int i = 0; i < members.Length && i < 4; i++) parts.Add(snaps[members[i]].baseName);
        if (members.Length > 4) parts.Add("+" + (members.Length - 4));
        return UVMapSharing.Letter(snaps[members[0]].mapId) + " (" + string.Join(", ", parts.ToArray()) + ")";
    }

    // ----------------------------------------------------------------- progress --

    void Update()
    {
        // Runs each frame on the main thread; it only shows progress while the task works and
        // finishes the run once the task is done.
        if (!isRunning) return;

        if (!jobDone)
        {
            // While a post stage is running the native progress says nothing useful, so
            // show the stage name instead.
            string post = postStage;
            if (!string.IsNullOrEmpty(post))
            {
                // During a post stage the current map counts as complete; with job 1 of 4 this
                // gives (1 + 1) / 4 = 0.5.
                progress01 = submeshTotal > 0 ? Mathf.Clamp01((currentSubmesh + 1f) / submeshTotal) : 1f;
                // While canceling, the label is left as "Canceling..." instead of the stage text.
                if (!cancelRequested)
                {
                    progressLabel = "Map " + (currentSubmesh + 1) + "/" + submeshTotal + " - " + post + "...";
                }
            }
            else if (CWUVAtlasBridge.GetProgress(out int stage, out int stagePercent))
            {
                // Example: job index 1 of 4 at 50 percent gives (1 + 0.5) / 4 = 0.375 overall.
                float within = Mathf.Clamp01(stagePercent / 100f);
                float overall = currentSubmesh + within;
                progress01 = submeshTotal > 0 ? Mathf.Clamp01(overall / submeshTotal) : 0f;
                progressLabel = "Map " + (currentSubmesh + 1) + "/" + submeshTotal
                    + " - " + StageName(stage) + " " + stagePercent + "%";
            }
            return;
        }

        // The built flag ensures the finish step runs once, even though Update keeps being called
        // while isRunning is still true.
        if (built) return;
        built = true;
        FinishOnMainThread();
    }

    /// <summary>
    /// Builds the rebuilt meshes on the main thread, since Mesh objects are created here and not in
    /// the task. Fires OnFinished with a summary on success, or with the first error found in
    /// snapshot order.
    /// </summary>
    void FinishOnMainThread()
    {
        string error = null;
        for (int s = 0; s < jobErrors.Length; s++)
        {
            if (!string.IsNullOrEmpty(jobErrors[s])) { error = jobErrors[s]; break; }
        }

        // A cancel takes precedence over any error message, and nothing is added to lastResults in
        // either case.
        if (cancelRequested || error != null)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, cancelRequested ? "UV rebuild canceled." : "UV rebuild failed: " + error);
            return;
        }

        int totalCharts = 0;
        float utilSum = 0f;
        int utilCount = 0;
        try
        {
            // Loops over snapshots, not jobs, because shared groups already left one split result
            // per member in jobResults.
            for (int i = 0; i < snapshots.Count; i++)
            {
                var snap = snapshots[i];
                var r = jobResults[i];
                var newMesh = BuildMesh(snap, r);

                var res = new UVUnwrapSubmeshResult();
                res.baseName = snap.baseName;
                res.newMesh = newMesh;
                res.toRootLocal = snap.toRootLocal;
                res.sourceMesh = snap.sourceMesh;
                res.sourceSubmeshIndex = snap.sourceSubmeshIndex;
                res.newVertexCount = r.uvs != null ? r.uvs.Length : 0;
                res.triangleCount = snap.triangleCount;
                res.polygonSizes = snap.polygonSizes;
                res.chartCount = r.chartCount;
                res.utilization = r.utilization;
                res.atlasWidth = r.atlasWidth;
                res.atlasHeight = r.atlasHeight;
                res.resolution = snap.resolution;
                res.skin = snap.remappedSkin;
                // Consumers see the map id, so members of one shared atlas can be grouped again
                // later.
                res.sharedMap = snap.mapId;
                lastResults.Add(res);

                // For a shared group the chart total and the utilization are the same
                // atlas seen once, so only the group lead is counted.
                if (snap.countsForSummary)
                {
                    totalCharts += snap.mapId > 0 ? SharedChartCount(i) : r.chartCount;
                    utilSum += r.utilization;
                    utilCount++;
                }
            }
        }
        catch (Exception ex)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, "UV rebuild failed while building meshes: " + ex.Message);
            return;
        }

        isRunning = false;
        progress01 = 1f;
        progressLabel = "Done";
        // Utilization is averaged over the counted atlases: unshared surfaces plus one lead per
        // shared group.
        float avgUtil = utilCount > 0 ? utilSum / utilCount : 0f;
        string summary = snapshots.Count + " submesh(es), " + totalCharts + " charts, "
            + Mathf.RoundToInt(avgUtil * 100f) + "% avg utilization.";
        if (lastShareReport.Length > 0)
        {
            summary += " " + lastShareReport
                + " Export with One image set per UV map to write them as one picture.";
        }
        string quadSummary = SummarizeQuadReports(jobQuadReports);
        lastQuadReport = quadSummary;
        if (quadSummary.Length > 0) summary += " " + quadSummary;
        Fire(true, summary);
    }

    /// <summary>Chart count for a shared group: summed over the members when the result was
    /// partitioned per member, otherwise the single atlas count taken once.</summary>
    int SharedChartCount(int leadSnapshot)
    {
        int map = snapshots[leadSnapshot].mapId;
        int count = 0;
        bool partitioned = jobResults[leadSnapshot].chartOfVertex != null;
        for (int i = 0; i < snapshots.Count; i++)
        {
            if (snapshots[i].mapId != map) continue;
            if (!partitioned) return jobResults[i].chartCount;
            count += jobResults[i].chartCount;
        }
        return count;
    }

    /// <summary>One honest line about Quads only for the whole run, with the cut count broken out,
    /// because rejoining most of them and leaving some cut is exactly when the user needs to know.
    /// Empty when Quads only was off.</summary>
    public static string SummarizeQuadReports(UVQuadFixReport[] reports)
    {
        // Null reports come from runs without Quads only, so a run where all entries are null
        // yields an empty string.
        if (reports == null) return "";

        int ran = 0, rejoined = 0, left = 0;
        bool guessed = false;
        for (int s = 0; s < reports.Length; s++)
        {
            var q = reports[s];
            if (q == null) continue;
            ran++;
            // polygonsCut includes those left cut, so the rejoined figure is the difference; for
            // example 10 cut with 2 left cut reads "8 cut face(s) rejoined, 2 STILL CUT".
            rejoined += q.polygonsCut;
            left += q.polygonsLeftCut;
            if (q.polygonSource == "paired") guessed = true;
        }
        if (ran == 0) return "";

        string line = "Quads only: " + (rejoined - left) + " cut face(s) rejoined";
        if (left > 0) line += ", " + left + " STILL CUT (see Console)";
        if (guessed) line += "; no quad record on some parts, triangles paired by shape";
        return line + ".";
    }

    /// <summary>
    /// Builds a new single-submesh mesh from an unwrap result: each new vertex copies position and
    /// normal from the source vertex named by xrefs, and takes its UV from the result.
    /// </summary>
    Mesh BuildMesh(Snapshot snap, CWUVAtlasBridge.UnwrapResult r)
    {
        int n = r.uvs.Length;
        var verts = new Vector3[n];
        Vector3[] normals = snap.normals != null ? new Vector3[n] : null;
        var uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            int xs = r.xrefs[i];
            // An out-of-range reference falls back to source vertex 0 instead of throwing.
            if (xs < 0 || xs >= snap.verts.Length) xs = 0;
            verts[i] = snap.verts[xs];
            if (normals != null) normals[i] = snap.normals[xs];
            uv[i] = r.uvs[i];
        }

        var mesh = new Mesh();
        mesh.name = snap.baseName + "_uv";
        // Past 65,534 vertices the default 16-bit index buffer cannot address every vertex.
        if (n > 65534) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = verts;
        if (normals != null) mesh.normals = normals;
        mesh.uv = uv;
        // The rebuilt mesh always has exactly one submesh, since each snapshot came from one
        // source submesh.
        mesh.subMeshCount = 1;
        mesh.SetTriangles(r.indices, 0);

        // Cleared first, so a failed or skipped remap leaves the result without skin data.
        snap.remappedSkin = null;

        // A skinned mesh rebuilt without its skin becomes static. Remap rather than copy because
        // the rebuild duplicates vertices along seams, and the old weights are in the old order.
        if (snap.skin != null)
        {
            if (skinRemapper != null)
            {
                // Remapping uses the same xrefs table as the positions, so each new vertex takes
                // the weights of its source vertex.
                var skin = skinRemapper.Remap(snap.skin, r.xrefs);
                if (skin != null && skinRemapper.ApplyToMesh(mesh, skin)) snap.remappedSkin = skin;
                else Debug.LogWarning("[UVUnwrapBaker] Skin remap failed for '" + snap.baseName + "' - it will rebuild as static geometry.");
            }
        }

        // Bounds are recalculated after all vertex data is set, so they cover the final positions.
        mesh.RecalculateBounds();

        // Tangents do not survive the vertex duplication, so they are recomputed for meshes
        // that had them.
        if (snap.hadTangents)
            MeshTangentSanitizer.RecalculateAndSanitize(mesh);
        return mesh;
    }

    /// <summary>
    /// Maps the paint manager's local space into the loaded model's root space, falling back to the
    /// object's topmost transform when no model is loaded.
    /// </summary>
    Matrix4x4 ResolveToRootLocal(XDPaint.PaintManager pm)
    {
        var modelRoot = (appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null)
            ? appManager.modelImporter.currentModel.transform
            : ((Component)pm).gameObject.transform.root;
        return modelRoot.worldToLocalMatrix * ((Component)pm).gameObject.transform.localToWorldMatrix;
    }

    /// <summary>
    /// Uses the PaintEngine's name for this position, falling back to "submesh" plus the index when
    /// it is empty.
    /// </summary>
    string ResolveBaseName(int positional)
    {
        string proper = paintEngine.GetProperSubmeshName(positional);
        return !string.IsNullOrEmpty(proper) ? proper : "submesh" + positional;
    }

    /// <summary>
    /// Resolution precedence: width of the first paint layer's texture when it is initialized and
    /// positive, then the engine's override, then 1024.
    /// </summary>
    int ResolveSubmeshResolution(XDPaint.PaintManager pm)
    {
        if (pm != null && pm.Initialized && pm.LayersController != null
            && pm.LayersController.Layers != null && pm.LayersController.Layers.Count > 0)
        {
            var layer = pm.LayersController.Layers[0];
            if (layer != null && layer.RenderTexture != null && ((Texture)layer.RenderTexture).width > 0)
            {
                return ((Texture)layer.RenderTexture).width;
            }
        }
        if (paintEngine != null && paintEngine.paintResolutionOverride > 0)
        {
            return paintEngine.paintResolutionOverride;
        }
        return 1024;
    }

    /// <summary>
    /// Rescales positions to a unit size for the unwrap only when the mesh's largest extent is
    /// outside the 0.25 to 100 band. Vertices are scaled for the call only, so the source mesh
    /// and paint data are untouched. scale is 1 when nothing was changed.
    /// </summary>
    static Vector3[] NormalizePositions(Vector3[] verts, out float scale)
    {
        // scale is also the value logged and shown in failure messages, so it is reset to 1
        // whenever the positions go back unchanged.
        scale = 1f;
        if (verts == null || verts.Length == 0) return verts;

        Vector3 min = verts[0];
        Vector3 max = verts[0];
        for (int i = 1; i < verts.Length; i++) { min = Vector3.Min(min, verts[i]); max = Vector3.Max(max, verts[i]); }
        Vector3 size = max - min;
        float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // A mesh collapsed to a point is passed on unchanged, since dividing by its size would
        // blow up.
        if (largest <= 1e-9f) return verts;

        // Example: largest 500 gives scale 0.002 and a size of 1; largest 0.01 gives scale 100.
        // Sizes of exactly 0.25 or 100 fall outside the open band and are still rescaled.
        scale = 1f / largest;
        // Healthy sizes are left alone entirely; rescaling them can only introduce float roundoff.
        if (largest > 0.25f && largest < 100f)
        {
            scale = 1f;
            return verts;
        }

        // A new array is returned, so the snapshot's vertices, and the meshes built from them,
        // keep their original scale.
        var scaled = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) scaled[i] = verts[i] * scale;
        return scaled;
    }

    /// <summary>
    /// Measures the geometry handed to the unwrap: counts, bounding box, area, degenerate
    /// triangles and invalid vertices.
    /// </summary>
    public static InputStats MeasureInput(Vector3[] v, int[] tris)
    {
        var s = new InputStats();
        // Empty or null vertices give all-zero stats, which DescribeFailure reads as "no
        // triangles".
        if (v == null || v.Length == 0) return s;

        s.verts = v.Length;
        s.tris = tris != null ? tris.Length / 3 : 0;

        Vector3 mn = Vector3.zero, mx = Vector3.zero;
        bool first = true;
        for (int i = 0; i < v.Length; i++)
        {
            var p = v[i];
            // Non-finite vertices are counted and left out of the bounding box, so one bad vertex
            // does not spoil the measured size.
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                || float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
            {
                s.nanVerts++;
                continue;
            }
            if (first) { mn = p; mx = p; first = false; }
            else { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
        }
        s.bboxSize = first ? Vector3.zero : (mx - mn);

        if (tris != null)
        {
            // The t + 2 bound ignores a trailing partial triangle in an index array whose length
            // is not a multiple of three.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // Triangles with out-of-range indices count as degenerate and add no area.
                if (a < 0 || b < 0 || c < 0 || a >= v.Length || b >= v.Length || c >= v.Length)
                {
                    s.degenerateTris++;
                    continue;
                }
                // The cross product's length is twice the triangle's area, so it is halved for the
                // total; the degenerate threshold is applied to the unhalved value.
                float area = Vector3.Cross(v[b] - v[a], v[c] - v[a]).magnitude;
                s.totalArea += area * 0.5;
                if (area <= 1e-10f) s.degenerateTris++;
            }
        }
        return s;
    }

    static string DescribeInput(Snapshot snap, InputStats s)
    {
        // Guards the case where MeasureInput returned empty stats for missing vertices.
        if (snap.verts == null || snap.verts.Length == 0) return "verts=0";
        return "verts=" + s.verts + " tris=" + s.tris + " res=" + snap.resolution
            + " normals=" + (snap.normals != null) + " uvHint=" + (snap.uv != null) + " " + DescribeStats(s);
    }

    /// <summary>
    /// G4 keeps each size and the total area to four significant digits in the log line.
    /// </summary>
    public static string DescribeStats(InputStats s)
    {
        return "bbox=(" + s.bboxSize.x.ToString("G4") + "," + s.bboxSize.y.ToString("G4") + "," + s.bboxSize.z.ToString("G4")
            + ") totalArea=" + s.totalArea.ToString("G4")
            + " degenerateTris=" + s.degenerateTris + "/" + s.tris
            + " NaNverts=" + s.nanVerts;
    }

    /// <summary>
    /// Names a zero-chart result for what it most likely means, from the measured input, and
    /// appends the measurements and the warning xatlas returned.
    /// </summary>
    public static string DescribeFailure(int submeshIndex, string submeshName, InputStats s, float unwrapScale, string warning)
    {
        // A negative index marks a shared map, which is named only by its label; otherwise the
        // submesh number is given, with its name in quotes when one exists.
        string where = submeshIndex < 0
            ? (string.IsNullOrEmpty(submeshName) ? "this mesh" : "the " + submeshName)
            : ("submesh " + submeshIndex + (string.IsNullOrEmpty(submeshName) ? "" : " (\"" + submeshName + "\")"));

        string cause;
        // Causes are tested in order and the first match wins: empty input, then non-finite
        // vertices, then all triangles degenerate, then a tiny bounding box, then a general
        // fallback.
        if (s.verts == 0 || s.tris == 0)
        {
            cause = "That submesh has no triangles to unwrap.";
        }
        else if (s.nanVerts > 0)
        {
            cause = "It has " + s.nanVerts + " invalid (NaN/infinite) vertices - the mesh itself is damaged, so rescaling or re-importing at a different size will NOT help. Re-export it from the source package.";
        }
        else if (s.degenerateTris >= s.tris)
        {
            // Out-of-range triangles count toward degenerateTris too, so this branch also covers
            // index arrays that point nowhere.
            cause = "EVERY triangle has zero area even though the mesh has a real size - the vertices are collapsed or duplicated on top of each other. Weld/clean the mesh in your modeling tool first.";
        }
        else if (Mathf.Max(s.bboxSize.x, Mathf.Max(s.bboxSize.y, s.bboxSize.z)) < 0.001f)
        {
            cause = "The submesh reaches xatlas microscopically small, so every face falls under its fixed minimum-area limit. This is a mesh-SCALE problem: scale the mesh up in your modeling tool and re-import.";
        }
        else
        {
            cause = "The mesh size and area look reasonable, so this is NOT the usual scale problem - xatlas refused it for another reason. The warning it returned is the lead to follow.";
        }

        return "Rebuild UVs failed: xatlas produced 0 charts for " + where + ". " + cause
            + "\n\nMeasurements handed to xatlas: " + DescribeStats(s) + " unwrapScale=" + unwrapScale.ToString("G4")
            + "\nxatlas warning: \"" + (string.IsNullOrEmpty(warning) ? "(none)" : warning) + "\"";
    }

    /// <summary>
    /// Turns the bridge's progress stage number into a label; any value not listed shows as
    /// "working".
    /// </summary>
    static string StageName(int stage)
    {
        switch (stage)
        {
            case 0: return "adding mesh";
            case 1: return "computing charts";
            case 2: return "packing";
            case 3: return "building";
            case 4: return "done";
            default: return "working";
        }
    }

    /// <summary>
    /// Logs the failure and reports it through OnFinished with success set to false.
    /// </summary>
    void Fail(string message)
    {
        Debug.LogWarning("[UVUnwrapBaker] " + message);
        Fire(false, message);
    }

    void Fire(bool ok, string message)
    {
        // The null-conditional call makes firing a no-op when nothing is subscribed.
        OnFinished?.Invoke(ok, message);
    }
}
