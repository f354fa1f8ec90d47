using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// Bakes mesh collision for a loaded model off the main thread.
///
/// The native bake runs on pool threads, one task per distinct mesh. The main
/// thread polls the tasks once per frame and never joins them. When every task
/// is done, the colliders are assigned in one pass.
///
/// COOKING OPTIONS
/// ===============
/// Each inspector tick below adds one MeshColliderCookingOptions flag to the bake
/// and to the assigned collider:
///
/// [X] Cook For Faster Simulation
/// [X] Enable Mesh Cleaning
/// [X] Weld Colocated Vertices
/// [X] Fast Midphase (on by default)
///
/// Before cooking, degenerate triangles can be stripped on the main thread
/// (cleanBeforeCook). A breadcrumb file records which mesh went into the native
/// bake and whether it came back.
public class ColliderBaker : MonoBehaviour
{
    public bool cookForFasterSimulation = false;

    public bool enableMeshCleaning = false;
    /// Only takes effect when Mesh Cleaning is on.
    public bool weldColocatedVertices = false;
    public bool useFastMidphase = true;

    /// Strip degenerate triangles from the target meshes on the main thread
    /// before the workers cook them.
    public bool cleanBeforeCook = true;

    /// BREADCRUMB - prove the native bake in or out after a session dies.
    public bool writeCookBreadcrumb = true;
    public string cookBreadcrumbPath = "";

    public bool isBaking = false;
    public float progress = 0f;
    public int meshesBaked = 0;
    public int meshesTotal = 0;
    /// Triangles the pre-cook clean removed in the last bake.
    public int lastPreCookTrianglesRemoved = 0;

    /// The cooking options used for runtime-created paint targets.
    public const MeshColliderCookingOptions StaticPaintTargetOptions = MeshColliderCookingOptions.UseFastMidphase;

    /// Apply the same cooking options to any runtime-created paint target.
    public static void ApplyPaintTargetOptions(MeshCollider collider)
    {
        // A null collider is ignored, so callers can pass the result of GetComponent without
        // checking it first.
        if (collider != null)
            collider.cookingOptions = StaticPaintTargetOptions;
    }

    /// Builds the cooking options from the inspector ticks.
    public MeshColliderCookingOptions ComposeOptions()
    {
        // The flags are OR-ed together. All four ticks give 2|4|8|16 = 30. The defaults give
        // UseFastMidphase alone, 16, which is the same value as StaticPaintTargetOptions.
        MeshColliderCookingOptions o = 0;
        if (cookForFasterSimulation) o |= MeshColliderCookingOptions.CookForFasterSimulation;   // 2
        if (enableMeshCleaning)      o |= MeshColliderCookingOptions.EnableMeshCleaning;         // 4
        if (weldColocatedVertices)   o |= MeshColliderCookingOptions.WeldColocatedVertices;      // 8
        if (useFastMidphase)         o |= MeshColliderCookingOptions.UseFastMidphase;            // 16
        return o;
    }

    /// Bake every mesh collider under 'model' off the main thread and assign the
    /// bakes back in one pass. onProgress/onDone are optional and always invoked
    /// on the main thread. Progress is mesh-by-mesh.
    public void BakeModel(GameObject model, System.Action<float> onProgress, System.Action<bool> onDone)
    {
        // A second call while a bake runs is refused at once with onDone(false). The running bake
        // is left alone and still reports to its own callbacks.
        if (isBaking)
        {
            Debug.LogWarning("[ColliderBaker] A bake is already running.");
            onDone?.Invoke(false);
            return;
        }
        // A null model reports failure without touching isBaking or progress.
        if (model == null)
        {
            onDone?.Invoke(false);
            return;
        }
        StartCoroutine(BakeModelRoutine(model, onProgress, onDone));
    }

    IEnumerator BakeModelRoutine(GameObject model, System.Action<float> onProgress, System.Action<bool> onDone)
    {
        // Set on the first coroutine step, which StartCoroutine runs synchronously, so a call
        // right after BakeModel already sees the flag.
        isBaking = true;
        progress = 0f;
        meshesBaked = 0;
        meshesTotal = 0;
        onProgress?.Invoke(0f);

        // Collect every active renderer and the mesh it will collide with.
        // Renderers already carrying a MeshCollider for that exact mesh are skipped.
        List<Renderer> targets = new List<Renderer>();
        List<Mesh> meshes = new List<Mesh>();
        // EVERY renderer, not just MeshRenderers: skinned meshes must collide too.
        foreach (Renderer rend in model.GetComponentsInChildren<Renderer>(true))
        {
            // GetComponentsInChildren(true) also returns inactive objects, so they are filtered
            // out here. Hidden parts get no collider.
            if (!rend.gameObject.activeInHierarchy) continue;
            if (rend.GetComponent<PaintSurfaceExclude>() != null) continue;

            Mesh m = GetMesh(rend);
            if (m == null) continue;

            // Skips renderers whose collider already holds this exact mesh. A collider holding a
            // different mesh is re-baked and overwritten.
            MeshCollider existing = rend.GetComponent<MeshCollider>();
            if (existing != null && existing.sharedMesh == m)
            {
                // Already baked for THIS mesh - nothing to redo.
                continue;
            }
            targets.Add(rend);
            meshes.Add(m);
        }

        meshesTotal = targets.Count;
        // Nothing to bake still counts as success, so onDone receives true and progress jumps to
        // 1.
        if (meshesTotal == 0)
        {
            FinishBake(onProgress, onDone, true);
            yield break;
        }

        // Compose the options ONCE. Used for both the off-thread cook and the final assignment
        // so the two cannot disagree.
        MeshColliderCookingOptions opts = ComposeOptions();

        // Pre-cook clean: strip degenerate triangles on the main thread just before
        // the workers cook.
        PreCookClean(meshes);

        // Breadcrumb (before the tasks start). START without END marks a mesh whose
        // native bake never returned.
        string crumb = BeginBreadcrumb(model.name, opts);

        // One task per distinct mesh; renderers sharing a mesh share its task.
        Task[] tasks = new Task[meshesTotal];
        // Keyed by mesh so each mesh is cooked once. tasks still has one entry per renderer, so
        // progress counts renderers, not distinct meshes.
        Dictionary<Mesh, Task> started = new Dictionary<Mesh, Task>();
        for (int i = 0; i < meshesTotal; i++)
        {
            if (started.TryGetValue(meshes[i], out Task existing))
            {
                tasks[i] = existing;
                continue;
            }

            // Copy into locals first so each task gets its own mesh id and label.
            long meshId = UnityIds.Of(meshes[i]);
            string label = DescribeMesh(meshes[i]);
            tasks[i] = Task.Run(() =>
            {
                Crumb(crumb, "START " + label);
                BakeNative(meshId, opts);
                Crumb(crumb, "END   " + label);
            });
            started[meshes[i]] = tasks[i];
        }

        // Poll IsCompleted from the main thread, yielding once per frame.
        int done = 0;
        // Several indices can point at one shared task. Each index is counted once, so done
        // reaches meshesTotal exactly.
        bool[] counted = new bool[meshesTotal];
        while (done < meshesTotal)
        {
            // Count each task once, by flag; a faulted task is completed too.
            for (int i = 0; i < meshesTotal; i++)
                if (!counted[i] && tasks[i].IsCompleted)
                {
                    counted[i] = true;
                    done++;
                    if (tasks[i].IsFaulted)
                        Debug.LogWarning("[ColliderBaker] Bake task faulted: "
                            + (tasks[i].Exception != null ? tasks[i].Exception.Message : "unknown"));
                }

            // For example, 3 of 4 renderers complete gives 0.75.
            progress = (float)done / meshesTotal;
            onProgress?.Invoke(progress);
            // No yield after the last count, so the assignment runs in the same frame the final
            // task completes.
            if (done < meshesTotal)
                yield return null;
        }

        // Assign the baked meshes to their colliders and time the assignment.
        Stopwatch assignTimer = Stopwatch.StartNew();
        for (int i = 0; i < meshesTotal; i++)
        {
            Renderer rend = targets[i];
            // A renderer destroyed during the bake compares equal to null in Unity and is skipped.
            if (rend == null) continue;

            MeshCollider col = rend.GetComponent<MeshCollider>();
            if (col == null) col = rend.gameObject.AddComponent<MeshCollider>();

            // The options are set before sharedMesh so the assignment uses the same flags the
            // worker cooked with.
            col.cookingOptions = opts;

            Stopwatch assignOwn = Stopwatch.StartNew();
            col.sharedMesh = meshes[i];
            assignOwn.Stop();
            meshesBaked++;
            // More than 50 ms for one assignment is treated as a sign that the cook ran again on
            // the main thread.
            if (assignOwn.ElapsedMilliseconds > 50)
            {
                Debug.LogWarning("[ColliderBaker] Collider assign took " + assignOwn.ElapsedMilliseconds +
                    " ms - the threaded bake cache was not reused for this mesh.");
            }

        }
        assignTimer.Stop();

        if (LoadProfiler.Instance != null) LoadProfiler.Instance.colliderAssignMs = assignTimer.ElapsedMilliseconds;

        FinishBake(onProgress, onDone, true);
    }

    /// Bakes one mesh off the main thread and assigns it to a single collider.
    public void BakeSingleCollider(MeshCollider collider, Mesh mesh, System.Action onDone)
    {
        if (collider == null || mesh == null)
        {
            onDone?.Invoke();
            return;
        }
        StartCoroutine(BakeSingleRoutine(collider, mesh, onDone));
    }

    IEnumerator BakeSingleRoutine(MeshCollider collider, Mesh mesh, System.Action onDone)
    {
        // A mesh with no triangle indices gets its collider cleared and is never sent to the
        // native bake.
        if (!HasAnyTriangle(mesh))
        {
            if (collider != null) collider.sharedMesh = null;
            onDone?.Invoke();
            yield break;
        }

        long meshId = UnityIds.Of(mesh);
        MeshColliderCookingOptions opts = ComposeOptions();
        Task task = Task.Run(() => BakeNative(meshId, opts));
        while (!task.IsCompleted) yield return null;
        // A faulted bake is logged but the mesh is still assigned, so the collider is cooked on
        // the main thread instead.
        if (task.IsFaulted)
            Debug.LogWarning("[ColliderBaker] Single bake faulted: " + (task.Exception != null ? task.Exception.Message : "unknown"));

        if (collider != null)
        {
            collider.cookingOptions = opts;
            // Clearing first forces a re-cook even when the collider already holds this same mesh.
            collider.sharedMesh = null;
            collider.sharedMesh = mesh;
        }
        onDone?.Invoke();
    }

    void FinishBake(System.Action<float> onProgress, System.Action<bool> onDone, bool success)
    {
        // Always leaves isBaking false and progress at 1, so the next BakeModel call is accepted.
        progress = 1f;
        isBaking = false;
        onProgress?.Invoke(1f);
        onDone?.Invoke(success);
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    /// Strips degenerate triangles from the target meshes before cooking, using the
    /// scene's DegenerateTriangleStripper. Main-thread only.
    private void PreCookClean(List<Mesh> meshes)
    {
        lastPreCookTrianglesRemoved = 0;
        // Reset before the early returns, so the count never carries over from an earlier bake.
        if (!cleanBeforeCook) return;
        DegenerateTriangleStripper strip = FindAnyObjectByType<DegenerateTriangleStripper>();
        // The scene lookup must stay on the main thread, before any worker starts.
        if (strip == null) return;                       // no stripper in this scene - nothing to clean

        HashSet<Mesh> touched = new HashSet<Mesh>();
        // The per-mesh logging is silenced for this pass; one summary line follows.
        bool wasLogging = strip.logChanges;
        strip.logChanges = false;
        for (int i = 0; i < meshes.Count; i++)
            lastPreCookTrianglesRemoved += strip.StripMesh(meshes[i], touched);
        // The stripper's own logging setting is restored, so later load-time strips log as before.
        strip.logChanges = wasLogging;

        // Only printed when something was removed.
        if (lastPreCookTrianglesRemoved > 0)
            Debug.LogWarning("[ColliderBaker] Pre-cook clean removed " + lastPreCookTrianglesRemoved
                + " bad triangle(s) the load-time strip missed (" + touched.Count + " mesh(es) checked).");
    }

    /// One line describing a mesh for a breadcrumb - never touches its vertex data.
    static string DescribeMesh(Mesh m)
    {
        if (m == null) return "(null)";
        long idx = 0;
        // Index counts are summed across submeshes and divided by 3. For example, submeshes of 36
        // and 6 indices report 14 tris.
        for (int s = 0; s < m.subMeshCount; s++) idx += m.GetIndexCount(s);
        return "'" + m.name + "' tris " + (idx / 3) + " verts " + m.vertexCount + " subs " + m.subMeshCount + " fmt " + m.indexFormat;
    }

    string BeginBreadcrumb(string modelName, MeshColliderCookingOptions opts)
    {
        // A null path turns every later Crumb call into a no-op.
        if (!writeCookBreadcrumb) return null;
        try
        {
            if (string.IsNullOrEmpty(cookBreadcrumbPath))
                cookBreadcrumbPath = System.IO.Path.Combine(Application.persistentDataPath, "ColliderCookBreadcrumb.txt");
            // Overwrite, do not append: the most recent load is the only one that matters.
            System.IO.File.WriteAllText(cookBreadcrumbPath,
                "[ColliderBaker] cook breadcrumb " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " model '" + modelName + "' options " + opts + " pre-clean removed " + lastPreCookTrianglesRemoved + "\n");
            // The header overwrites the previous file. After a crash, the file holds only the last
            // load.
            return cookBreadcrumbPath;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[ColliderBaker] Breadcrumb off: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Static lock, so appends from concurrent pool threads never interleave within the file.
    /// </summary>
    static readonly object breadcrumbLock = new object();
    static void Crumb(string path, string line)
    {
        if (path == null) return;
        try
        {
            lock (breadcrumbLock)
                System.IO.File.AppendAllText(path, System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + System.Threading.Thread.CurrentThread.ManagedThreadId + " " + line + "\n");
        }
        catch (System.Exception) { }
    }

    /// The off-thread cook: native bake by stable mesh id, without caching the mesh.
    static void BakeNative(long meshId, MeshColliderCookingOptions opts)
    {
        UnityIds.BakeMeshCollision(meshId, false, opts);
    }

    static bool HasAnyTriangle(Mesh mesh)
    {
        if (mesh == null) return false;
        for (int s = 0; s < mesh.subMeshCount; s++)
            if (mesh.GetTopology(s) == MeshTopology.Triangles && mesh.GetIndexCount(s) > 0) return true;
        return false;
    }

    /// Shared per-renderer mesh accessor; see SkinnedMeshSnapshot.
    static Mesh GetMesh(Renderer rend) => SkinnedMeshSnapshot.MeshFor(rend);
}
