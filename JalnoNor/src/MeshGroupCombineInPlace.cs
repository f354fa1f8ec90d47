/*
 * Replaces the chosen groups of submeshes with one new paintable part per group, keeping the
 * painted pixels and the per-part settings of every other part. Each group is baked into a mesh
 * and texture first, while the model is untouched, so a failed bake or a cancel before that point
 * leaves everything as it was. It then records the per-part toggles, captures the pixels and
 * session state, tears the paint down, and removes the members through the delete controller. The
 * new parts are added as model children and the paint engine is attached again. Captured pixels,
 * session state and toggles are then reapplied through an old-to-new index map. Progress, results
 * and the finished event are exposed through public fields and OnFinished.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// ---------------------------------------------
// Makes the chosen groups into one paintable mesh each, in place.
//
// The sequence, inside a whole-session snapshot:
//   1. Bake each group (MeshGroupExportBaker or MeshGroupKeepUVBaker). Nothing is touched yet.
//   2. Record the per-part state, capture the paint, then tear the paint down.
//   3. Remove every group member through MeshDeleteController.
//   4. Build the combined parts, using each group's first member's shader where it fits.
//   5. Set the canvas sizes and the Paint On Demand order, then attach again.
//   6. Restore the paint, the session state and the per-part toggles.
// ---------------------------------------------
public class MeshGroupCombineInPlace : MonoBehaviour
{
    public AppManager                  appManager;
    public PaintEngine                 paintEngine;
    public ModelImporter               modelImporter;
    public LayerManager                layerManager;
    public CanvasResizer               canvasResizer;
    public JalnoNor.Export.ExportShareGroups shareGroups;
    public SubmeshSelectionController  submeshSelection;
    public PartTransformController     partGizmo;
    public MeshDeleteController        meshDelete;
    public MeshMergeController         meshMerge;
    public StatusBarController         statusBar;
    public ProjectManager              projectManager;
    public ExportDirtyTracker          exportDirty;
    public ModelOpacityController      modelOpacity;
    public SubmeshPriorityController   submeshPriority;
    public MeshGroupExportBaker        baker;
    public MeshGroupKeepUVBaker        keepUVBaker;

    /// <summary>
    /// True from BeginCombine until Finish or the routine's finally block; RefusalReason turns down
    /// a second combine while it is set.
    /// </summary>
    public bool   isRunning;
    /// <summary>
    /// Runs 0 to 0.75 across the bakes, jumps to 0.80 once the model starts changing, and reaches 1
    /// only on success.
    /// </summary>
    public float  progress01;
    public string progressLabel = "";
    public bool   lastSucceeded;
    public string lastMessage   = "";
    public int    lastOldCount;
    public int    lastNewCount;
    public int    lastGroupsCombined;
    public int    lastMeshesRemoved;
    /// <summary>
    /// Seconds to wait for the layers to return after reattaching; values below 2 are raised to 2
    /// where it is used.
    /// </summary>
    public float  rebuildTimeoutSeconds = 30f;
    /// <summary>
    /// Set once every check has passed and the routine starts changing state; after this a failure
    /// can no longer promise that nothing changed.
    /// </summary>
    public bool   pastPointOfNoReturn;

    // The parts built by the last combine, in group order.
    public List<GameObject> lastCreated = new List<GameObject>();

    /// <summary>
    /// Raised by Finish with the success flag and the same message shown in the status bar.
    /// </summary>
    public event System.Action<bool, string> OnFinished;

    /// <summary>
    /// Read between group bakes; once the model is being changed it is no longer checked.
    /// </summary>
    bool cancelRequested;
    /// <summary>
    /// Written by HandleBakerFinished and polled by the routine; bakerDone is reset before each
    /// bake starts.
    /// </summary>
    bool bakerDone;
    bool bakerOk;
    string bakerMessage;

    /// <summary>
    /// Pixel and session captures are components added to this object, and ReleaseCaptures destroys
    /// them when the routine ends or this object is destroyed.
    /// </summary>
    CanvasPixelSnapshot snapshot;
    CanvasSessionState sessionState;
    ModelLookState lookState;

    /// <summary>
    /// One group's bake result; the mesh and texture are owned here until BuildPart hands them to a
    /// new part.
    /// </summary>
    class Baked
    {
        public string        name;
        public Mesh          mesh;
        public Texture2D     texture;
        public int[]         polygonSizes;
        public List<int>     members;    // the pre-removal submesh indices it came from
    }

    /// <summary>
    /// Destroyed by ReleaseBaked at the start and end of every run, so results never carry from one
    /// run to the next.
    /// </summary>
    List<Baked> baked = new List<Baked>();

    // ---------- Availability and the guards ----------

    public static int CountCombinable(List<MeshGroupData> groups)
    {
        // Counts the non-null groups that have at least one member; member indices are not checked
        // here, so BeginCombine can still end with no jobs.
        int count = 0;
        if (groups == null) return 0;
        for (int i = 0; i < groups.Count; i++)
            if (groups[i] != null && groups[i].members.Count >= 1) count++;
        return count;
    }

    public string RefusalReason(List<MeshGroupData> groups)
    {
        // Returns null when a combine may start, otherwise the first reason found, checked in this
        // order.
        if (isRunning) return "A combine is already running.";
        if (paintEngine == null || layerManager == null || canvasResizer == null
            || meshDelete == null || baker == null || keepUVBaker == null)
            return "Combine is not wired in this build.";
        if (meshMerge != null && meshMerge.busy) return "Wait for Add Mesh to finish.";
        if (meshDelete.busy) return "Wait for Delete Mesh to finish.";
        if (canvasResizer.busy) return "Wait for the canvas resize to finish.";
        if (modelImporter != null && modelImporter.isLoading) return "Wait for the model to finish loading.";
        if (CurrentModel() == null || !paintEngine.isPainting || !layerManager.HasLayers())
            return "Load a model first.";
        if (CountCombinable(groups) == 0)
            return "Put a mesh in a group first (New Group, then click meshes).";
        return null;
    }

    // ---------- Begin ----------

    public void BeginCombine(List<MeshGroupData> groups)
    {
        // A refusal still goes through Finish, so listeners get OnFinished and the status bar
        // shows why.
        string why = RefusalReason(groups);
        if (why != null) { Finish(false, why); return; }

        // Snapshot the group plan, dropping duplicates, members that do not exist and groups that
        // ended up empty. Validated up front so nothing is half-done.
        List<MeshGroupData> jobs = new List<MeshGroupData>();
        // Each submesh index goes to the first group that lists it. For example, groups A {2, 5}
        // and B {5, 7} become A {2, 5} and B {7}; an index at or above the part count is dropped,
        // and a group left with no members is skipped.
        int total = paintEngine.GetSubmeshCount();
        HashSet<int> claimed = new HashSet<int>();
        for (int g = 0; g < groups.Count; g++)
        {
            MeshGroupData src = groups[g];
            if (src == null || src.members.Count < 1) continue;
            MeshGroupData job = new MeshGroupData();
            job.name       = src.name;
            // keepUV at the bake step is the inverse of this flag, so it decides which baker
            // handles the job.
            job.rebuildUVs = true;
            for (int m = 0; m < src.members.Count; m++)
            {
                int idx = src.members[m];
                if (idx < 0 || idx >= total || claimed.Contains(idx)) continue;
                claimed.Add(idx);
                job.members.Add(idx);
            }
            if (job.members.Count >= 1) jobs.Add(job);
        }
        if (jobs.Count == 0) { Finish(false, "No group has a mesh to combine."); return; }

        isRunning = true;
        cancelRequested = false;
        progress01 = 0f;
        progressLabel = "Preparing...";
        StartCoroutine(CombineRoutine(jobs));
    }

    /// <summary>
    /// Only sets a flag and cancels an active baker; the routine reacts at its next check, and a
    /// canceled bake comes back as a failure that is reported as a cancel.
    /// </summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        if (baker != null && baker.isRunning) baker.Cancel();
        if (keepUVBaker != null && keepUVBaker.isRunning) keepUVBaker.Cancel();
        progressLabel = "Canceling...";
    }

    IEnumerator CombineRoutine(List<MeshGroupData> jobs)
    {
        lastMessage = "";
        // tornDown and completed tell the finally block how far the run got: undo cleanup depends
        // on tornDown, and a late Finish depends on completed.
        pastPointOfNoReturn = false;
        bool tornDown = false;
        bool completed = false;
        lastCreated.Clear();
        ReleaseBaked();

        try
        {
            GameObject model = CurrentModel();
            int oldCount = paintEngine.GetSubmeshCount();
            lastOldCount = oldCount;

            // ---------- 1. Bake every group. Nothing has been touched yet. ----------
            for (int g = 0; g < jobs.Count; g++)
            {
                if (cancelRequested)
                {
                    Finish(false, "Combine canceled. Nothing changed.");
                    yield break;
                }
                MeshGroupData grp = jobs[g];
                bool keepUV = !grp.rebuildUVs;

                // Each group gets an equal share of the first 75 percent. With 3 groups, group 1
                // spans 0.25 to 0.50, so a baker at 0.5 shows 0.25 + 0.25 × 0.5 = 0.375.
                float jobBase = 0.75f * g / jobs.Count;
                float jobSpan = 0.75f / jobs.Count;
                progressLabel = "Combining " + grp.name + "...";
                progress01 = jobBase;

                // Reset before subscribing, so a finish from a previous group cannot end this wait
                // early.
                bakerDone = false;
                if (keepUV)
                {
                    keepUVBaker.OnFinished += HandleBakerFinished;
                    keepUVBaker.BeginBake(grp.members);
                }
                else
                {
                    // The quads-only setting is read from the user preference each time a group is
                    // baked.
                    baker.quadsOnly = UserPreferences.GetUVQuadsOnly(false);
                    baker.OnFinished += HandleBakerFinished;
                    baker.BeginBake(grp.members);
                }
                // Polled once per frame, copying the baker's progress and label into this
                // component's own.
                while (!bakerDone)
                {
                    float p = keepUV ? keepUVBaker.progress01 : baker.progress01;
                    string l = keepUV ? keepUVBaker.progressLabel : baker.progressLabel;
                    progress01 = jobBase + jobSpan * Mathf.Clamp01(p);
                    if (!string.IsNullOrEmpty(l)) progressLabel = grp.name + ": " + l;
                    yield return null;
                }
                // Unsubscribed per group so the next group's bake does not call the handler twice.
                if (keepUV) keepUVBaker.OnFinished -= HandleBakerFinished;
                else        baker.OnFinished       -= HandleBakerFinished;

                // TakeBakerResult is still called on failure so it can destroy whatever the baker
                // left behind.
                if (!bakerOk)
                {
                    TakeBakerResult(keepUV);
                    Finish(false, cancelRequested
                        ? "Combine canceled. Nothing changed."
                        : "Group '" + grp.name + "' could not combine: " + bakerMessage + " Nothing changed.");
                    yield break;
                }
                Baked b = TakeBakerResult(keepUV);
                if (b == null || b.mesh == null || b.texture == null)
                {
                    Finish(false, "Group '" + grp.name + "' came back empty. Nothing changed.");
                    yield break;
                }
                // An unnamed group gets a position-based name, e.g. the first group becomes
                // "Combined 1".
                b.name    = string.IsNullOrEmpty(grp.name) ? "Combined " + (g + 1) : grp.name;
                b.members = new List<int>(grp.members);
                b.mesh.name     = b.name;
                b.texture.name  = b.name;
                baked.Add(b);
            }

            // A cancel that lands after the last bake is still honored here, before anything is
            // changed.
            if (cancelRequested)
            {
                Finish(false, "Combine canceled. Nothing changed.");
                yield break;
            }
            // Compares the model and part count with those read before baking; a change makes the
            // recorded indices unreliable, so it stops.
            if (CurrentModel() != model || paintEngine.GetSubmeshCount() != oldCount)
            {
                Finish(false, "The model changed while combining. Nothing changed.");
                yield break;
            }

            // Every member that will go, recorded by renderer and submesh before anything moves.
            List<int> removed = new List<int>();
            // Sorted ascending, so remR and remS line up index for index with removed, and the
            // later reverse loops go from the highest index down.
            for (int g = 0; g < baked.Count; g++) removed.AddRange(baked[g].members);
            removed.Sort();

            List<Renderer> remR = new List<Renderer>();
            List<int>      remS = new List<int>();
            for (int i = 0; i < removed.Count; i++)
            {
                // Each removed index is resolved to its renderer and submesh now, while the
                // indices are still valid; one failed lookup stops the run before anything
                // changes.
                PaintManager pm = paintEngine.GetPaintManagerByIndex(removed[i]);
                Renderer r = pm != null && pm.ObjectForPainting != null
                    ? pm.ObjectForPainting.GetComponent<Renderer>() : null;
                if (r == null || pm.SubMesh < 0)
                {
                    Finish(false, "Could not find " + paintEngine.GetSubmeshDisplayName(removed[i])
                        + " in the scene. Nothing changed.");
                    yield break;
                }
                remR.Add(r);
                remS.Add(pm.SubMesh);
            }
            HashSet<int> removedSet = new HashSet<int>(removed);
            lastMeshesRemoved = removed.Count;

            // Copies of the on-demand lists, kept because ClearPaint and AttachToModel follow
            // before the order is rewritten.
            bool wasOnDemand = paintEngine.onDemandActive;
            List<Renderer> odR = new List<Renderer>(paintEngine.onDemandRenderers);
            List<int>      odS = new List<int>(paintEngine.onDemandSubmeshes);

            if (wasOnDemand)
            {
                // The on-demand lists must hold exactly one entry per part, and the entry at each
                // removed index must name the same renderer and submesh found above; otherwise the
                // rewrite could not tell which entries to drop.
                bool aligned = odR.Count == oldCount && odS.Count == oldCount;
                for (int i = 0; aligned && i < removed.Count; i++)
                    if (odR[removed[i]] != remR[i] || odS[removed[i]] != remS[i]) aligned = false;
                if (!aligned)
                {
                    Finish(false, "Could not combine: this model's part list is out of step "
                        + "(Paint On Demand). Nothing changed.");
                    yield break;
                }
            }

            // ---------- 2. Past the point of no return. ----------
            progressLabel = "Putting the parts together...";
            progress01 = 0.80f;
            pastPointOfNoReturn = true;

            // Hidden, locked, opacity and priority settings are recorded by old part index, then
            // remapped to new indices in RestoreState.
            List<int> hidden = new List<int>();
            List<int> locked = new List<int>();
            SubmeshVisibilityController vis = canvasResizer.submeshVisibility;
            if (vis != null)
                for (int i = 0; i < oldCount; i++)
                {
                    if (vis.IsSubmeshHidden(i)) hidden.Add(i);
                    if (vis.IsSubmeshLocked(i)) locked.Add(i);
                }

            List<int> seeThrough = modelOpacity != null ? modelOpacity.TransparentIndices() : new List<int>();
            List<int> cutouts    = modelOpacity != null ? modelOpacity.CutoutIndices()      : new List<int>();

            List<SubmeshPriorityController.Priority> priorities = new List<SubmeshPriorityController.Priority>();
            if (submeshPriority != null)
                for (int i = 0; i < oldCount; i++)
                    priorities.Add(submeshPriority.GetPriority(i));

            // Cloned so the old letters survive the removals and can be remapped once the new part
            // count is known.
            int[] oldLetters = shareGroups != null && shareGroups.HasLetters()
                ? (int[])shareGroups.letterOf.Clone() : null;

            // Kept only if every part still ends up square at this size; otherwise it is reset to
            // 0.
            int priorBuilt = paintEngine.builtPaintResolution;

            // The recorded toggles are cleared here and reapplied afterwards through RestoreState.
            if (vis != null) { vis.ShowAll(); vis.UnlockAll(); }
            if (modelOpacity != null) modelOpacity.RestoreTransparentSet(new List<int>());
            if (modelOpacity != null) modelOpacity.RestoreCutoutSet(new List<int>());

            snapshot = gameObject.AddComponent<CanvasPixelSnapshot>();
            if (!snapshot.Capture(paintEngine, layerManager, canvasResizer.channelLayers, out string snapMsg))
            {
                // Nothing has been removed at this point, so a null removed set gives an identity
                // map and each toggle goes back on its own index.
                RestoreState(hidden, locked, seeThrough, cutouts, priorities, null, 0);
                Finish(false, "Could not combine: " + snapMsg + " Nothing changed.");
                yield break;
            }

            sessionState = gameObject.AddComponent<CanvasSessionState>();
            sessionState.Capture(paintEngine, canvasResizer.paintMask, canvasResizer.transparencyMask,
                vis, canvasResizer.robloxAvatar, canvasResizer.robloxR15Avatar, canvasResizer.polytoriaAvatar, canvasResizer.robloxDynamicHead);

            lookState = GetComponent<ModelLookState>();
            if (lookState == null) lookState = gameObject.AddComponent<ModelLookState>();
            lookState.Capture(paintEngine, true, "combine");

            // ---------- 3. Tear the paint down, then remove every member through the normal path. ----------
            int running = oldCount;
            // Goes from the highest removed index down, so removing one entry never shifts an
            // index still waiting; running is the part count before each removal.
            for (int i = removed.Count - 1; i >= 0; i--)
            {
                snapshot.RemoveSubmesh(removed[i]);
                sessionState.RemoveSubmesh(removed[i], running);
                running--;
            }

            // Read after the removals, and passed to RestoreAlbedoLayers once the canvas is back.
            int   layerCount  = snapshot.layers.Count;
            int   activeLayer = snapshot.activeLayerIndex;

            if (partGizmo != null && partGizmo.armed) partGizmo.Disarm();
            paintEngine.ClearPaint();
            // From here on the finally block clears the undo history and turns undo recording back
            // on.
            tornDown = true;
            // Waits one frame after ClearPaint before checking that the same model is still
            // loaded.
            yield return null;
            // No "Nothing changed" here, because the paint has already been torn down.
            if (CurrentModel() != model) { Finish(false, "The model changed while combining."); yield break; }

            // The shader for each new part, taken from the group's first member before it goes.
            List<Shader> groupShader = new List<Shader>();
            for (int g = 0; g < baked.Count; g++)
            {
                // removed.IndexOf gives the position in remR and remS because all three lists
                // share one order; the shader comes from the material at that submesh slot and
                // stays null when the slot is out of range.
                int at = removed.IndexOf(baked[g].members[0]);
                Shader sh = null;
                if (at >= 0 && remR[at] != null)
                {
                    Material[] mats = remR[at].sharedMaterials;
                    int ms = remS[at];
                    if (ms >= 0 && ms < mats.Length && mats[ms] != null) sh = mats[ms].shader;
                }
                groupShader.Add(sh);
            }

            // Group members can share a renderer, and removing one submesh shifts the ones above it
            // down. So remove by renderer, in first-seen order, and within a renderer from the
            // highest submesh index down, using the renderers and submeshes recorded up front.
            Dictionary<Renderer, int> rendererOrdinal = new Dictionary<Renderer, int>();
            // Each renderer gets an ordinal in the order it first appears in remR.
            for (int i = 0; i < remR.Count; i++)
                if (!rendererOrdinal.ContainsKey(remR[i]))
                    rendererOrdinal[remR[i]] = rendererOrdinal.Count;
            List<int> byPosition = new List<int>();
            for (int i = 0; i < remR.Count; i++) byPosition.Add(i);
            // Sorts by renderer ordinal, then by submesh from highest to lowest. For a renderer
            // whose submeshes 2 and 5 are both removed, 5 goes first, so 2 still names the same
            // submesh when its turn comes.
            byPosition.Sort((x, y) =>
            {
                int ox = rendererOrdinal[remR[x]];
                int oy = rendererOrdinal[remR[y]];
                if (ox != oy) return ox.CompareTo(oy);
                return remS[y].CompareTo(remS[x]);
            });
            for (int n = 0; n < byPosition.Count; n++)
            {
                int k = byPosition[n];
                if (remR[k] == null) continue;
                meshDelete.RemovePart(model, remR[k], remS[k]);
            }
            yield return null;

            // ---------- 4. Build the combined parts. ----------
            for (int g = 0; g < baked.Count; g++)
                lastCreated.Add(BuildPart(model, baked[g], groupShader[g]));

            // The new parts own the meshes and textures now, so ReleaseBaked must not destroy them.
            for (int g = 0; g < baked.Count; g++) { baked[g].mesh = null; baked[g].texture = null; }

            // ---------- 5. Resolutions, in the new part order. ----------
            paintEngine.nextCanvasSizes.Clear();
            for (int i = 0; i < snapshot.submeshResolutions.Count; i++)
                paintEngine.nextCanvasSizes.Add(snapshot.submeshResolutions[i]);
            for (int g = 0; g < lastCreated.Count; g++)
                paintEngine.nextCanvasSizes.Add(Vector2Int.zero);

            // Rewrite the Paint On Demand order so it matches the new part list.
            if (wasOnDemand) RewriteOnDemandOrder(model, odR, odS, removedSet, oldCount);

            // With on-demand mode on, the rewritten renderer and submesh lists above give the part
            // order that this attach sees.
            paintEngine.AttachToModel(model);
            if (lookState != null) lookState.Restore();

            // ---------- 6. Bring the paint back. ----------
            float deadline = Time.realtimeSinceStartup + Mathf.Max(2f, rebuildTimeoutSeconds);
            // Waits until the layers exist and at least one part is registered, or until the
            // deadline passes; only a missing layer set counts as failure.
            while (Time.realtimeSinceStartup < deadline)
            {
                if (layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0) break;
                yield return null;
            }
            if (!layerManager.HasLayers())
            {
                Finish(false, "The paint canvas did not come back in time. Your work is in the "
                    + "project file if you saved it.");
                yield break;
            }

            // Undo recording stays off while pixels are written back, so the restore itself is not
            // recorded; finally turns it back on and clears the history.
            paintEngine.SetUndoRecordingEnabled(false);
            canvasResizer.RestoreAlbedoLayers(snapshot, layerCount, activeLayer);
            yield return null;

            canvasResizer.RestoreChannelLayers(snapshot);
            sessionState.Restore(paintEngine, canvasResizer.paintMask, canvasResizer.transparencyMask,
                vis, canvasResizer.robloxAvatar, canvasResizer.robloxR15Avatar, canvasResizer.polytoriaAvatar, canvasResizer.robloxDynamicHead);

            int newCount = paintEngine.GetSubmeshCount();
            lastNewCount       = newCount;
            lastGroupsCombined = baked.Count;

            // Gives the real removed set and old count, so a toggle on a kept part moves to that
            // part's new index and toggles on removed parts are dropped.
            RestoreState(hidden, locked, seeThrough, cutouts, priorities, removedSet, oldCount);
            paintEngine.builtPaintResolution = AllSquareAt(priorBuilt) ? priorBuilt : 0;

            // The number of kept parts, which is also the index where the first new part lands.
            int parts = oldCount - removed.Count;
            if (shareGroups != null && oldLetters != null && oldLetters.Length == oldCount)
            {
                int[] next = new int[newCount];
                // Letters of kept parts are copied in order; entries past the kept parts, for the
                // new parts, stay at the default 0.
                for (int i = 0, at = 0; i < oldCount && at < newCount; i++)
                    if (!removedSet.Contains(i)) next[at++] = oldLetters[i];
                shareGroups.Record(model, next);
            }
            // Selects the first new part when the new count shows one exists after the kept parts.
            if (submeshSelection != null && newCount > parts) submeshSelection.Select(parts);

            Physics.SyncTransforms();
            if (projectManager != null) projectManager.MarkAssetsDirty();
            if (exportDirty != null) exportDirty.MarkDirty("meshes were combined");

            // A difference between expected and actual part counts is reported in the message
            // rather than treated as a failure.
            int expectedParts = parts + baked.Count;
            string msg = "Combined " + removed.Count + " meshes into " + baked.Count
                + (baked.Count == 1 ? " part (" + baked[0].name + ")" : " parts")
                + ". " + newCount + (newCount == 1 ? " part" : " parts")
                + " now. Undo history was cleared.";
            if (newCount != expectedParts)
                msg += " (Expected " + expectedParts + " parts, got " + newCount + ".)";

            Debug.Log("[MeshGroupCombine] " + msg + " parts " + oldCount + " -> " + newCount);
            progress01 = 1f;
            completed  = true;
            Finish(true, msg);
        }
        finally
        {
            // Runs on every exit: success, an early yield break or an exception. Undo cleanup and
            // the look restore happen only once the paint was torn down.
            if (tornDown && paintEngine != null)
            {
                paintEngine.ClearUndoHistory();
                paintEngine.SetUndoRecordingEnabled(true);
            }
            if (tornDown && lookState != null) lookState.RestoreNowAndLater();
            ReleaseCaptures();
            ReleaseBaked();
            // Finish sets isRunning to false, so this call only happens when the routine stopped
            // without reaching Finish, as with an exception.
            if (isRunning && !completed)
                Finish(false, string.IsNullOrEmpty(lastMessage)
                    ? "Combine stopped part way through. Check the console." : lastMessage);
            isRunning = false;
        }
    }

    // ---------- Paint On Demand ----------

    // Rebuilds the on-demand part list by hand so on-demand mode stays live: the kept parts in
    // their old order, with submeshes on a shared renderer shifted down past the removed ones,
    // then each new part at the end.
    public void RewriteOnDemandOrder(GameObject model, List<Renderer> odR, List<int> odS,
                                     HashSet<int> removedSet, int oldCount)
    {
        // Example: a renderer has submeshes 0 to 3 and the parts using submeshes 1 and 2 are
        // removed; the part that used submesh 3 has two removed ones below it and becomes submesh
        // 1.
        List<Renderer> renderers = new List<Renderer>();
        List<int>      submeshes = new List<int>();
        for (int i = 0; i < oldCount; i++)
        {
            if (removedSet.Contains(i)) continue;
            Renderer r = odR[i];
            int s = odS[i];

            // Submeshes sharing a renderer shift down by the number of removed ones below them.
            int below = 0;
            // Checks against the old on-demand entries, which hold the renderer and submesh each
            // removed index had before removal.
            foreach (int k in removedSet)
                if (odR[k] == r && odS[k] < s) below++;

            renderers.Add(r);
            submeshes.Add(s - below);
        }
        // Each new part is appended as submesh 0 of its own renderer; a part without a Renderer is
        // skipped.
        for (int g = 0; g < lastCreated.Count; g++)
        {
            Renderer r = lastCreated[g] != null ? lastCreated[g].GetComponent<Renderer>() : null;
            if (r == null) continue;
            renderers.Add(r);
            submeshes.Add(0);
        }

        // Writes the engine's on-demand fields directly, replacing both lists as a whole.
        paintEngine.onDemandModel = model;
        paintEngine.onDemandActive = true;
        paintEngine.onDemandRenderers.Clear();
        paintEngine.onDemandRenderers.AddRange(renderers);
        paintEngine.onDemandSubmeshes.Clear();
        paintEngine.onDemandSubmeshes.AddRange(submeshes);
        Debug.Log("[MeshGroupCombine] Paint On Demand order rewritten: " + renderers.Count + " parts ("
            + (oldCount - removedSet.Count) + " kept + " + lastCreated.Count + " new).");
    }

    /// <summary>
    /// Creates a child of the model with identity local transform and the model's layer, placed
    /// last among its siblings, and gives it the baked mesh for both rendering and collision.
    /// </summary>
    GameObject BuildPart(GameObject model, Baked b, Shader shader)
    {
        GameObject go = new GameObject(b.name);
        go.transform.SetParent(model.transform, false);
        go.transform.SetAsLastSibling();
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale    = Vector3.one;
        go.layer = model.layer;

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = b.mesh;

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        // Falls back to the Universal Render Pipeline Lit shader when no shader was found or it
        // has no texture slot; either texture name that exists gets the texture, and tints are set
        // to white so the texture shows unchanged.
        if (shader == null || !HasTexSlot(shader))
            shader = Shader.Find("Universal Render Pipeline/Lit");
        Material m = new Material(shader);
        m.name = b.name;
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", b.texture);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", b.texture);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        mr.sharedMaterial = m;

        MeshCollider col = go.AddComponent<MeshCollider>();
        ColliderBaker.ApplyPaintTargetOptions(col);
        col.sharedMesh = b.mesh;

        // Record the source polygon sizes the baker produced, so the part keeps its face map.
        if (b.polygonSizes != null) SourcePolygons.Attach(go, b.mesh, new List<int[]> { b.polygonSizes });

        return go;
    }

    // Whether a shader has a slot the canvas can put its texture map in; without one the part
    // falls back to the Universal Render Pipeline's Lit shader. A material can only be asked
    // that once it exists.
    static bool HasTexSlot(Shader s)
    {
        if (s == null) return false;
        // The probe material is destroyed right after the check.
        Material probe = new Material(s);
        bool ok = probe.HasProperty("_BaseMap") || probe.HasProperty("_MainTex");
        Object.Destroy(probe);
        return ok;
    }

    // ---------- Baker plumbing ----------

    void HandleBakerFinished(bool ok, string message)
    {
        // Subscribed to whichever baker is running; the routine reads these three fields once
        // bakerDone is true.
        bakerOk      = ok;
        bakerMessage = message;
        bakerDone    = true;
    }

    // Takes the finished bake out of whichever tool did it, so the tool's next run cannot
    // overwrite it. On failure the mesh and the texture are destroyed here and null is returned.
    Baked TakeBakerResult(bool keepUV)
    {
        // Relies on bakerOk already being set by HandleBakerFinished; the baker's own references
        // are cleared before the failure check, so it keeps no hold on these assets either way.
        Baked b = new Baked();
        if (keepUV)
        {
            b.mesh         = keepUVBaker.lastMesh;
            b.texture      = keepUVBaker.lastTexture;
            b.polygonSizes = keepUVBaker.polygonSizes;
            keepUVBaker.lastMesh    = null;
            keepUVBaker.lastTexture = null;
        }
        else
        {
            b.mesh         = baker.lastMesh;
            b.texture      = baker.lastTexture;
            b.polygonSizes = baker.polygonSizes;
            baker.lastMesh    = null;
            baker.lastTexture = null;
        }
        if (!bakerOk)
        {
            if (b.mesh    != null) Object.Destroy(b.mesh);
            if (b.texture != null) Object.Destroy(b.texture);
            return null;
        }
        return b;
    }

    // ---------- Per-part state, through the shifting map ----------

    void RestoreState(List<int> hidden, List<int> locked, List<int> seeThrough, List<int> cutouts,
                      List<SubmeshPriorityController.Priority> priorities, HashSet<int> removed, int oldCount)
    {
        // The map covers the larger of the old count and the recorded priority count; Map passes
        // through any index past its end, so an empty map leaves every index as it is.
        int[] map = BuildMap(removed, Mathf.Max(oldCount, priorities.Count));

        SubmeshVisibilityController vis = canvasResizer != null ? canvasResizer.submeshVisibility : null;
        if (vis != null)
        {
            for (int i = 0; i < hidden.Count; i++) { int n = Map(map, hidden[i]); if (n >= 0) vis.SetHidden(n, true); }
            for (int i = 0; i < locked.Count; i++) { int n = Map(map, locked[i]); if (n >= 0) vis.SetLocked(n, true); }
        }
        if (modelOpacity != null)
        {
            // The cutout set is restored before the see-through set.
            List<int> t = new List<int>(), c = new List<int>();
            for (int i = 0; i < seeThrough.Count; i++) { int n = Map(map, seeThrough[i]); if (n >= 0) t.Add(n); }
            for (int i = 0; i < cutouts.Count; i++)    { int n = Map(map, cutouts[i]);    if (n >= 0) c.Add(n); }
            modelOpacity.RestoreCutoutSet(c);
            modelOpacity.RestoreTransparentSet(t);
        }
        if (submeshPriority != null && priorities.Count > 0)
        {
            // All priorities are reset and only non-Normal ones are set again on their new
            // indices.
            submeshPriority.ResetAll();
            for (int i = 0; i < priorities.Count; i++)
            {
                int n = Map(map, i);
                if (n >= 0 && priorities[i] != SubmeshPriorityController.Priority.Normal)
                    submeshPriority.SetPriority(n, priorities[i]);
            }
        }
    }

    // Old index to new index, with -1 for the removed parts.
    public static int[] BuildMap(HashSet<int> removed, int oldCount)
    {
        // Example: removed {1, 3} with an old count of 5 gives [0, -1, 1, -1, 2]. A null set keeps
        // every index, and a negative count gives an empty map.
        int[] map = new int[Mathf.Max(0, oldCount)];
        int kept = 0;
        for (int i = 0; i < map.Length; i++)
            map[i] = (removed != null && removed.Contains(i)) ? -1 : kept++;
        return map;
    }

    static int Map(int[] map, int i)
    {
        // Negative indices map to -1 and are skipped by callers; indices past the end of the map
        // come back unchanged.
        if (i < 0) return -1;
        return i >= map.Length ? i : map[i];
    }

    /// <summary>
    /// True only when px is positive and every part's resolution is exactly px by px; with no parts
    /// it returns true.
    /// </summary>
    bool AllSquareAt(int px)
    {
        if (px <= 0 || paintEngine == null) return false;
        int n = paintEngine.GetSubmeshCount();
        for (int i = 0; i < n; i++)
        {
            Vector2Int r = paintEngine.GetSubmeshResolution(i);
            if (r.x != px || r.y != px) return false;
        }
        return true;
    }

    GameObject CurrentModel()
    {
        // Prefers the directly wired importer, then the app manager's; returns null when neither
        // is set.
        if (modelImporter != null) return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null) return appManager.modelImporter.currentModel;
        return null;
    }

    // ---------- Cleanup ----------

    void ReleaseCaptures()
    {
        // Each capture is released before its component is destroyed, and the field is cleared so
        // a second call does nothing.
        if (snapshot != null) { snapshot.Release(); Object.Destroy(snapshot); snapshot = null; }
        if (sessionState != null) { sessionState.Release(); Object.Destroy(sessionState); sessionState = null; }
    }

    void ReleaseBaked()
    {
        // Destroys only the assets still owned here; results already given to new parts were
        // nulled first.
        for (int g = 0; g < baked.Count; g++)
        {
            if (baked[g].mesh != null)    Object.Destroy(baked[g].mesh);
            if (baked[g].texture != null) Object.Destroy(baked[g].texture);
        }
        baked.Clear();
    }

    void Finish(bool ok, string message)
    {
        // Clears isRunning itself, which is how the finally block knows whether a Finish already
        // happened.
        isRunning       = false;
        lastSucceeded   = ok;
        lastMessage     = message;
        progressLabel   = ok ? "Done" : message;
        if (ok) Debug.Log("[MeshGroupCombine] " + message);
        else    Debug.LogWarning("[MeshGroupCombine] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
        if (OnFinished != null) OnFinished(ok, message);
    }

    /// <summary>
    /// Frees the captures and any unclaimed bake results if this object goes away mid-run.
    /// </summary>
    void OnDestroy()
    {
        ReleaseCaptures();
        ReleaseBaked();
    }
}
