/*
 * Caches per-mesh adjacency data that is built on background tasks. BeginBuild captures mesh data
 * on the calling thread and then starts the rest of the build with Task.Run. Update polls those
 * tasks each frame and moves finished results into the cache; a null entry records a failed mesh
 * so it is not retried. GetNow blocks on a pending task instead of waiting for Update. Clear
 * empties everything and bumps a generation counter. A progress dialog opens while builds that Get
 * recently asked for are running, and closes when nothing is pending or the user cancels.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class MeshAdjacencyCache : MonoBehaviour
{
    public int buildCount;
    public int rejectCount;
    public Mesh lastMesh;
    public float lastBuildMs;
    public int pendingCount;
    public string lastBuildBreakdown = "";
    public bool prewarmOnPaintReady = true;
    public PaintEngine paintEngine;
    public DecalBrushController decalBrush;
    public BakeProgressDialogController progressDialog;
    public bool showProgressDialog = true;

    /// <summary>
    /// Finished results per mesh. A null value marks a mesh whose capture or build failed, so Get
    /// and BeginBuild return without retrying it until Clear.
    /// </summary>
    readonly Dictionary<Mesh, MeshAdjacency> byMesh = new Dictionary<Mesh, MeshAdjacency>();
    class PendingBuild
    {
        public MeshAdjacency adj;
        public Task<bool> task;
        public float startTime;
        /// <summary>
        /// Value of the cache's generation counter when the build started. Update accepts the
        /// result only if this still matches.
        /// </summary>
        public int generation;
    }
    readonly Dictionary<Mesh, PendingBuild> pending = new Dictionary<Mesh, PendingBuild>();
    readonly List<Mesh> finished = new List<Mesh>();
    int generation;
    /// <summary>
    /// Frame of the latest Get that left a build pending. Starting at -100 keeps the dialog closed
    /// until the first such request.
    /// </summary>
    int lastRequestedFrame = -100;
    /// <summary>
    /// dialogOwned means this cache opened the dialog and must close it. dialogDismissed stays set
    /// after a cancel until nothing is pending, so the dialog does not reopen for the same batch.
    /// </summary>
    bool dialogOwned, dialogDismissed;

    
    void Start()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += Clear;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= Clear;
        }
    }

    /// <summary>
    /// Non-blocking lookup. It returns the cached result, which is null for a failed mesh, and
    /// otherwise starts a build and returns null so the caller can ask again on a later frame.
    /// </summary>
    public MeshAdjacency Get(Mesh mesh)
    {
        if (mesh == null) return null;
        lastMesh = mesh;
        MeshAdjacency adj;
        if (byMesh.TryGetValue(mesh, out adj))
            return adj;

        BeginBuild(mesh);
        // The request counts as recent only when a build is actually running, and only recent
        // requests let UpdateDialog open the dialog.
        if (pending.ContainsKey(mesh))
            lastRequestedFrame = Time.frameCount;
        return null;
    }


    /// <summary>
    /// Blocking lookup. If BeginBuild rejects the mesh outright, no pending entry exists and the
    /// stored null is returned.
    /// </summary>
    public MeshAdjacency GetNow(Mesh mesh)
    {
        if (mesh == null) return null;

        MeshAdjacency adj;
        if (byMesh.TryGetValue(mesh, out adj))
            return adj;

        BeginBuild(mesh);

        PendingBuild pendingBuild;
        if (!pending.TryGetValue(mesh, out pendingBuild))
            return byMesh.TryGetValue(mesh, out adj) ? adj : null;

    
        // Wait rethrows a task fault as AggregateException. The exception is swallowed here, and
        // the fault is read from IsFaulted below.
        try { pendingBuild.task.Wait(); } catch (System.AggregateException) { }
        // Removing the entry here keeps Update from processing the same build a second time.
        pending.Remove(mesh);
        pendingCount = pending.Count;

        bool ok = !pendingBuild.task.IsFaulted && pendingBuild.task.Result;
        if (!ok) { rejectCount++; byMesh[mesh] = null; return null; }

        buildCount++;
        byMesh[mesh] = pendingBuild.adj;
        return pendingBuild.adj;
    }

    public bool IsPending(Mesh mesh) => mesh != null && pending.ContainsKey(mesh);

    public void BeginBuild(Mesh mesh)
    {
        if (mesh == null || byMesh.ContainsKey(mesh) || pending.ContainsKey(mesh)) return;

        MeshAdjacency adj = new MeshAdjacency();
        var sw = Stopwatch.StartNew();
        // Capture runs on the calling thread. Only BuildCaptured runs on the worker task.
        bool captured = adj.Capture(mesh);
        float captureMs = (float)sw.Elapsed.TotalMilliseconds;
        if (!captured) { rejectCount++; byMesh[mesh] = null; return; }

        int gen = generation;
        // startTime is backdated by the capture time, so lastBuildMs covers capture plus
        // background work. For example, a 20 ms capture followed by 80 ms on the task gives about
        // 100 ms, which reaches the logging threshold.
        var pb = new PendingBuild { adj = adj, startTime = Time.realtimeSinceStartup - captureMs * 0.001f, generation = gen };
        pb.task = Task.Run(() => adj.BuildCaptured());
        pending[mesh] = pb;
        pendingCount = pending.Count;
    }

    void Update()
    {
        if (pending.Count == 0)
        {
            if (dialogOwned) CloseDialog();
            dialogDismissed = false;
            return;
        }

        // Completed keys are gathered first because entries cannot be removed from pending while
        // it is being enumerated.
        finished.Clear();
        foreach (var kv in pending)
            if (kv.Value.task.IsCompleted) finished.Add(kv.Key);

        for (int i = 0; i < finished.Count; i++)
        {
            var mesh = finished[i];
            var pb = pending[mesh];
            pending.Remove(mesh);
            // Results from builds started before the last Clear are discarded without being
            // cached.
            if (pb.generation != generation) continue; 

            bool ok = !pb.task.IsFaulted && pb.task.Result;
            if (pb.task.IsFaulted)
                Debug.LogWarning("[SurfaceWarmup] build failed for " + (mesh != null ? mesh.name : "null") + ": " + pb.task.Exception);

            // Measured on the frame the completion is noticed, so it includes up to one frame of
            // polling delay.
            lastBuildMs = (Time.realtimeSinceStartup - pb.startTime) * 1000f;
            var a = pb.adj;
            lastBuildBreakdown = "face=" + a.msFaceData.ToString("F0") + " weld=" + a.msWeld.ToString("F0")
                + " edges=" + a.msEdges.ToString("F0") + " csr=" + a.msNeighbors.ToString("F0");
            if (lastBuildMs >= 100f)
                Debug.Log("[SurfaceWarmup] mesh=" + (mesh != null ? mesh.name : "null") + " adjacencyMs=" + lastBuildMs.ToString("F1") + " (" + lastBuildBreakdown
                    + ") vertices=" + (a.vertices != null ? a.vertices.Length : 0)
                    + " triangles=" + a.triangleCount + " (background build; cached afterward)");
            // Under Unity's equality a destroyed mesh compares equal to null, so its result is
            // dropped instead of being stored under a dead key.
            if (mesh == null) continue;
            if (!ok) { rejectCount++; byMesh[mesh] = null; continue; }
            buildCount++;
            byMesh[mesh] = pb.adj;
        }
        pendingCount = pending.Count;
        UpdateDialog();
    }

    void UpdateDialog()
    {
        if (pending.Count == 0)
        {
            if (dialogOwned) CloseDialog();
            dialogDismissed = false;
            return;
        }
        // For example, a Get at frame 100 counts as recent through frame 103. Builds started only
        // by prewarming never open the dialog, but once the dialog is open it keeps updating until
        // pending is empty.
        bool recent = Time.frameCount - lastRequestedFrame <= 3;

        if (!dialogOwned)
        {
            if (!showProgressDialog || dialogDismissed || !recent) return;
            if (progressDialog == null)
                progressDialog = FindObjectOfType<BakeProgressDialogController>();
            if (progressDialog == null || progressDialog.IsOpen) return;
            progressDialog.Show("Preparing Poly Normal Projection",
                "Building surface connectivity for this mesh. This happens once per mesh.",
                HandleDialogCancel);
            dialogOwned = true;
        }

        float progress = 0f;
        int tris = 0;
        string stage = "";
        foreach (var kv in pending)
        {
            // Progress is the mean over all pending builds, so 0.2 and 0.6 give 0.4. The stage
            // text comes from whichever build the enumeration reaches last.
            progress += kv.Value.adj.progress;
            tris += kv.Value.adj.triangleCount;
            stage = kv.Value.adj.buildStage;
        }
        progress /= pending.Count;
        progressDialog.SetProgress(progress,
            stage + " - " + pending.Count + " mesh(es), " + tris.ToString("N0") + " triangles");
    }

    void HandleDialogCancel()
    {
        dialogDismissed = true; 
        CloseDialog();
    }

    void CloseDialog()
    {
        if (dialogOwned && progressDialog != null) progressDialog.Finish(true, "");
        dialogOwned = false;
    }

    void HandlePaintReady()
    {
        if (!prewarmOnPaintReady || !isActiveAndEnabled) return;
        StartCoroutine(PrewarmNextFrame());
    }

    System.Collections.IEnumerator PrewarmNextFrame()
    {
        // Waits one frame after the paint-ready event before scanning colliders.
        yield return null;
        if (decalBrush == null)
            decalBrush = FindObjectOfType<DecalBrushController>();
        // Prewarming is skipped when a decal brush exists with stickToSurface off. With no brush
        // in the scene it goes ahead.
        if (decalBrush != null && !decalBrush.stickToSurface) yield break;
        PrewarmAll();
    }

    
    /// <summary>
    /// Starts builds for the shared mesh of each scene MeshCollider whose mesh is readable. A mesh
    /// shared by several colliders is built once, because BeginBuild ignores meshes that are
    /// already cached or pending.
    /// </summary>
    public void PrewarmAll()
    {
        var cols = FindObjectsOfType<MeshCollider>();
        for (int i = 0; i < cols.Length; i++)
        {
            var m = cols[i].sharedMesh;
            if (m != null && m.isReadable) BeginBuild(m);
        }
    }

    /// <summary>
    /// Running tasks are not stopped here. Their entries leave pending, so their results are never
    /// stored.
    /// </summary>
    public void Clear()
    {
        byMesh.Clear();
        pending.Clear();
        generation++;
        pendingCount = 0;
        buildCount = 0;
        rejectCount = 0;
        lastMesh = null;
        lastBuildMs = 0f;
        if (dialogOwned) CloseDialog();
        dialogDismissed = false;
    }
}
