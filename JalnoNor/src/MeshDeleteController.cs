using UnityEngine;
using XDPaint;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Deletes the part chosen in the Meshes list. A model is one mesh but many parts, and each part owns
/// its own paint layer, so removing one means taking a slot out of the shared mesh AND its layer out of
/// every stack - and that resizes the paint canvas. The paint is rebuilt from snapshots taken before
/// the removal, with every per-part setting moved to the new part numbering.
/// </summary>
public class MeshDeleteController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public LayerManager layerManager;
    public CanvasResizer canvasResizer;
    public JalnoNor.Export.ExportShareGroups shareGroups;
    public SubmeshSelectionController submeshSelection;
    public PartTransformController partGizmo;
    public MeshMergeController meshMerge;
    public StatusBarController statusBar;
    public ProjectManager projectManager;
    public ExportDirtyTracker exportDirty;
    // Transparency, cut-outs and priority are kept per submesh index; they are read out before the
    // rebuild and put back shifted to the new numbering afterwards.
    public ModelOpacityController modelOpacity;
    public SubmeshPriorityController submeshPriority;
    // The cut-out indices captured for the current run.
    public List<int> pendingCutouts = new List<int>();

    /// <summary>True while a delete is running.</summary>
    public bool busy;
    /// <summary>How long to wait for the model + every part's paint layers to come back.</summary>
    public float rebuildTimeoutSeconds = 30f;

    /// <summary>Result of the last run, for the test runner to report.</summary>
    public string lastMessage = "";
    public bool lastSucceeded;
    public int lastOldCount;
    public int lastNewCount;
    /// <summary>Which part was removed, and its name at the time.</summary>
    public int lastDeleted = -1;
    public string lastDeletedName = "";
    /// <summary>How the part went - "slot", "renderer" or "object", with "+merged root" when an emptied merged root went too.</summary>
    public string lastRemoval = "";

    private CanvasPixelSnapshot snapshot;
    private CanvasSessionState sessionState;
    private ModelLookState lookState;

    /// <summary>
    /// The part the Meshes panel has picked, or -1. Delete Mesh takes this rather than a typed index:
    /// it removes exactly what the artist can see highlighted.
    /// </summary>
    public int Target()
    {
        // -1 also stands for "not wired", which RefusalReason reports as a missing selection only
        // after its own wiring checks.
        if (paintEngine == null || submeshSelection == null) return -1;
        return submeshSelection.SelectedIndex;
    }

    public string TargetName()
    {
        int t = Target();
        return (t >= 0 && paintEngine != null) ? paintEngine.GetSubmeshDisplayName(t) : "";
    }

    /// <summary>Why Delete cannot run now, or null when it can.</summary>
    public string RefusalReason()
    {
        if (busy) return "A mesh is already being deleted.";
        if (meshMerge != null && meshMerge.busy) return "Wait for Add Mesh to finish.";
        if (paintEngine == null || layerManager == null || canvasResizer == null)
            return "Delete Mesh is not wired in this build.";
        if (canvasResizer.busy) return "Wait for the canvas resize to finish.";
        if (modelImporter != null && modelImporter.isLoading) return "Wait for the model to finish loading.";

        GameObject model = CurrentModel();
        if (model == null || !paintEngine.isPainting || !layerManager.HasLayers())
            return "Load a model first.";

        int count = paintEngine.GetSubmeshCount();
        // Deleting the only part would leave a model with nothing to paint.
        if (count <= 1)
            return "This is the model's only part - there would be nothing left. "
                 + "Open another model instead.";

        int target = Target();
        if (target < 0 || target >= count)
            return "Pick a part in the Meshes list first.";

        return null;
    }

    /// <summary>Called by the Meshes panel's button.</summary>
    public void DeleteSelected()
    {
        string why = RefusalReason();
        if (why != null) { Say(why); return; }
        // The target is fixed when the run starts; changing the selection later does not redirect
        // the run.
        StartCoroutine(DeleteRoutine(Target()));
    }

    private IEnumerator DeleteRoutine(int target)
    {
        busy = true;
        lastMessage = "";
        bool tornDown = false;
        bool completed = false;
        // Scene references that were not assigned are looked up here.
        ResolveLazy();

        try
        {
            // A model whose parts are made paintable on demand is refused.
            if (paintEngine != null && paintEngine.onDemandActive)
            {
                Finish(false, "Delete Mesh is not available on a model with more than "
                    + paintEngine.onDemandThreshold + " parts yet (its parts are made paintable "
                    + "one at a time). Nothing was deleted.");
                yield break;
            }

            GameObject model = CurrentModel();
            int oldCount = paintEngine.GetSubmeshCount();
            lastOldCount = oldCount;
            lastDeleted = target;
            string partName = paintEngine.GetSubmeshDisplayName(target);
            lastDeletedName = partName;

            PaintManager onTarget = paintEngine.GetPaintManagerByIndex(target);
            GameObject targetObject = onTarget != null ? onTarget.ObjectForPainting : null;
            Renderer renderer = targetObject != null ? targetObject.GetComponent<Renderer>() : null;
            int slot = onTarget != null ? onTarget.SubMesh : -1;

            // A part with no renderer or a negative slot is refused before anything is cleared.
            if (renderer == null || slot < 0)
            {
                Finish(false, "Could not find " + partName + " in the scene. Nothing was deleted.");
                yield break;
            }

            // --- Every per-part setting, read out before anything is rebuilt ---------------------
            //
            // Deleting part i renumbers every part after it, so each setting is captured here under
            // its old index and re-applied shifted once the canvas is back. Visibility and lock are
            // cleared for the rebuild and put back explicitly.
            List<int> hidden = new List<int>();
            List<int> locked = new List<int>();
            SubmeshVisibilityController vis = canvasResizer.submeshVisibility;
            if (vis != null)
            {
                for (int i = 0; i < oldCount; i++)
                {
                    if (vis.IsSubmeshHidden(i)) hidden.Add(i);
                    if (vis.IsSubmeshLocked(i)) locked.Add(i);
                }
            }
            List<int> seeThrough = modelOpacity != null ? modelOpacity.TransparentIndices() : new List<int>();
            // Captured BEFORE the sets are emptied below, so the deleted part's own entry can be
            // filtered out when they are restored.
            pendingCutouts = modelOpacity != null ? modelOpacity.CutoutIndices() : new List<int>();
            List<SubmeshPriorityController.Priority> priorities = new List<SubmeshPriorityController.Priority>();
            if (submeshPriority != null)
                for (int i = 0; i < oldCount; i++) priorities.Add(submeshPriority.GetPriority(i));

            // Grouping is read while the old model is still standing; the deleted part's letter is
            // dropped when it is recorded again after the rebuild. With no letters on file nothing
            // is recorded.
            int[] oldLetters = (shareGroups != null && shareGroups.HasLetters())
                ? (int[])shareGroups.letterOf.Clone() : null;

            // Captured BEFORE the clear below.
            int priorBuilt = paintEngine.builtPaintResolution;

            // All parts are shown and unlocked before the snapshot, and the captured lists put the
            // old states back afterwards.
            if (vis != null) { vis.ShowAll(); vis.UnlockAll(); }

            // Both per-part SETS are emptied; they are restored, shifted, after the rebuild.
            if (modelOpacity != null) modelOpacity.RestoreTransparentSet(new List<int>());
            if (modelOpacity != null) modelOpacity.RestoreCutoutSet(new List<int>());

            snapshot = gameObject.AddComponent<CanvasPixelSnapshot>();
            if (!snapshot.Capture(paintEngine, layerManager, canvasResizer.channelLayers, out string captureReason))
            {
                // Nothing has been removed yet, so -1 puts hidden, locked, transparency and
                // priority back at their original indices. The cut-outs come back through
                // pendingCutouts.
                RestoreState(hidden, locked, seeThrough, priorities, -1);
                Finish(false, "Could not delete " + partName + ": " + captureReason);
                yield break;
            }

            // Captured while the OLD model is still standing, for the same reason as the pixels above:
            // every one of these resets per model.
            sessionState = gameObject.AddComponent<CanvasSessionState>();
            sessionState.Capture(paintEngine, canvasResizer.paintMask, canvasResizer.transparencyMask,
                vis, canvasResizer.robloxAvatar, canvasResizer.robloxR15Avatar,
                canvasResizer.polytoriaAvatar, canvasResizer.robloxDynamicHead);
            // The model's look, so it re-appears after the rebuild the same way it was seen.
            lookState = GetComponent<ModelLookState>();
            if (lookState == null) lookState = gameObject.AddComponent<ModelLookState>();
            lookState.Capture(paintEngine, forView: true, "delete mesh");

            // The snapshot drops the deleted part's pixels and renumbers the rest, so the restore
            // below lands each part's paint on its new index.
            snapshot.RemoveSubmesh(target);
            // Follows the paint snapshot's re-indexing - the two must stay in lockstep or a returned
            // setting lands where its part used to sit, not where it now is.
            sessionState.RemoveSubmesh(target, oldCount);
            int layerCount = snapshot.layers.Count;
            int activeLayer = snapshot.activeLayerIndex;

            // The transform gizmo is disarmed before the part it may be attached to goes.
            if (partGizmo != null && partGizmo.armed) partGizmo.Disarm();

            paintEngine.ClearPaint();
            // Everything in the finally block keyed on tornDown depends on this flag being set
            // right after ClearPaint and not before.
            tornDown = true;            // from here on the paint, undo history and look are gone
            yield return null;

            // The coroutine yielded a frame, so the model may have been swapped or the part's
            // renderer destroyed meanwhile; the paint is already cleared, so the finally block
            // still wipes undo history and restores the look.
            if (CurrentModel() != model || renderer == null)
            {
                Finish(false, "The model changed while the part was being deleted, so nothing was deleted.");
                yield break;
            }

            // The part leaves the mesh, or its renderer goes as a whole.
            lastRemoval = RemovePart(model, renderer, slot);
            yield return null;

            // The snapshot's resolutions have already been re-indexed by RemoveSubmesh, so entry i
            // is the canvas size of the part that will sit at index i after the rebuild.
            paintEngine.nextCanvasSizes.Clear();
            for (int i = 0; i < snapshot.submeshResolutions.Count; i++)
                paintEngine.nextCanvasSizes.Add(snapshot.submeshResolutions[i]);

            paintEngine.AttachToModel(model);
            if (lookState != null) lookState.Restore();   // camera/background and the overlay wrappers

            // The wait is never shorter than 2 seconds, even when rebuildTimeoutSeconds is set
            // lower or to zero.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(2f, rebuildTimeoutSeconds);
            while (Time.realtimeSinceStartup < deadline)
            {
                if (layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0) break;
                yield return null;
            }
            // The loop also ends on timeout, so layers are checked again here. A model that came
            // back with layers but no parts still passes this check.
            if (!layerManager.HasLayers())
            {
                Finish(false, "The paint canvas did not come back in time. "
                    + "Your work is in the project file if you saved it.");
                yield break;
            }

            // Restoring the layers is not recorded as paint strokes. Recording is switched back on
            // only in the finally block, after the history is cleared.
            paintEngine.SetUndoRecordingEnabled(false);

            canvasResizer.RestoreAlbedoLayers(snapshot, layerCount, activeLayer);
            yield return null;
            canvasResizer.RestoreChannelLayers(snapshot);

            // Masks, visibility and avatar state captured from the old model.
            sessionState.Restore(paintEngine, canvasResizer.paintMask, canvasResizer.transparencyMask,
                vis, canvasResizer.robloxAvatar, canvasResizer.robloxR15Avatar,
                canvasResizer.polytoriaAvatar, canvasResizer.robloxDynamicHead);

            int after = paintEngine.GetSubmeshCount();
            lastNewCount = after;
            RestoreState(hidden, locked, seeThrough, priorities, target);

            // The built resolution stands only while every remaining part is still square at it.
            paintEngine.builtPaintResolution = AllSquareAt(priorBuilt) ? priorBuilt : 0;

            // The grouping is recorded again without the deleted part's letter.
            if (shareGroups != null && oldLetters != null && oldLetters.Length == oldCount && after == oldCount - 1)
            {
                int[] kept = new int[after];
                int k = 0;
                for (int i = 0; i < oldCount; i++) if (i != target) kept[k++] = oldLetters[i];
                shareGroups.Record(model, kept);
            }

            if (submeshSelection != null && after > 0)
                submeshSelection.Select(Mathf.Clamp(target, 0, after - 1));

            Physics.SyncTransforms();

            if (projectManager != null) projectManager.MarkAssetsDirty();
            if (exportDirty != null) exportDirty.MarkDirty("a mesh was deleted");

            string message = "Deleted " + partName + ". " + after + (after == 1 ? " part" : " parts")
                           + " left. Undo history was cleared.";
            // The slot branch and the renderer branch can remove a different number of parts than
            // one, for example when an emptied merged root held more, so the count is reported
            // rather than assumed.
            if (after != oldCount - 1)
                message += " (Expected " + (oldCount - 1) + " parts, got " + after + ".)";

            Debug.Log("[MeshDelete] " + message + " index=" + target
                      + " removal=" + lastRemoval + " parts " + oldCount + " -> " + after);
            completed = true;
            Finish(true, message);

            // Same chain as the menu reload: while the click's tool is live, the surviving selection
            // gets its axes back.
            if (partGizmo != null && partGizmo.toolActive && !partGizmo.armed) partGizmo.Arm();
        }
        finally
        {
            // Re-armed whatever happened, so an exception cannot leave paint recording switched off.
            if (tornDown && paintEngine != null)
            {
                // The rebuild must not remain undoable.
                paintEngine.ClearUndoHistory();
                paintEngine.SetUndoRecordingEnabled(true);
            }
            // This runs on both success and failure once teardown began, so the model never stays
            // without its camera and background setup.
            if (tornDown && lookState != null) lookState.RestoreNowAndLater();
            ReleaseCaptures();
            busy = false;
            // Every exit that called Finish already set lastMessage, so this fires only on an
            // exception or an early break that did not call it.
            if (!completed && string.IsNullOrEmpty(lastMessage))
                Finish(false, "Delete Mesh stopped part way through. Check the console.");
        }
    }

    /// <summary>
    /// Takes a slot out of the part's mesh, or removes a whole renderer when that is what the part
    /// is - see the two branches inside. Returns how the part was removed, for the log.
    /// </summary>
    public string RemovePart(GameObject model, Renderer renderer, int slot)
    {
        MeshFilter mf = renderer.GetComponent<MeshFilter>();
        SkinnedMeshRenderer smr = renderer as SkinnedMeshRenderer;
        Mesh mesh = mf != null ? mf.sharedMesh : (smr != null ? smr.sharedMesh : null);
        Material[] materials = renderer.sharedMaterials;

        int keptCount = 0;
        if (mesh != null)
            for (int i = 0; i < mesh.subMeshCount; i++)
                if (i != slot && mesh.GetSubMesh(i).indexCount > 0) keptCount++;

        // A slot whose removal would leave only empty or no submeshes cannot stand as a mesh, so
        // the whole renderer goes instead.
        if (mesh == null || keptCount == 0)
            return RemoveRenderer(model, renderer);

        // The edit goes into a copy, so the shared mesh asset and any other renderer using it stay
        // unchanged.
        Mesh fresh = Object.Instantiate(mesh);
        fresh.name = mesh.name;

        int n = mesh.subMeshCount;
        List<int[]> indices = new List<int[]>();
        List<MeshTopology> topologies = new List<MeshTopology>();
        for (int i = 0; i < n; i++)
        {
            if (i == slot) continue;
            indices.Add(mesh.GetIndices(i));
            topologies.Add(mesh.GetTopology(i));
        }

        fresh.subMeshCount = indices.Count;
        for (int i = 0; i < indices.Count; i++)
            fresh.SetIndices(indices[i], topologies[i], i, false);

        fresh.RecalculateBounds();
        if (mf != null) mf.sharedMesh = fresh;
        if (smr != null) smr.sharedMesh = fresh;

        // Materials are trimmed only when the slot has one. A renderer with fewer materials than
        // submeshes keeps its array as is.
        if (slot < materials.Length)
        {
            Material[] reduced = new Material[materials.Length - 1];
            int w = 0;
            for (int i = 0; i < materials.Length; i++)
                if (i != slot) reduced[w++] = materials[i];
            renderer.sharedMaterials = reduced;
        }

        MeshCollider mc = renderer.GetComponent<MeshCollider>();
        if (mc != null)
        {
            if (smr != null)
            {
                Mesh baked = new Mesh();
                baked.name = fresh.name + "_collider";
                // A skinned collider uses the mesh baked in its current pose, not the bind-pose
                // shared mesh.
                smr.BakeMesh(baked);
                // Assigning null first makes the collider take the new mesh even if the reference
                // could compare equal.
                mc.sharedMesh = null;
                mc.sharedMesh = baked;
            }
            else
            {
                mc.sharedMesh = null;
                mc.sharedMesh = fresh;
            }
        }

        return "slot";
    }

    /// <summary>
    /// True when a renderer other than the one on <paramref name="going"/> is still beneath
    /// <paramref name="t"/>; the renderer being destroyed this frame does not count.
    /// </summary>
    private static bool HasLiveRenderer(Transform t, GameObject going)
    {
        Renderer[] rs = t.GetComponentsInChildren<Renderer>(true);
        // The renderer on going still exists until the end of the frame, so it is skipped
        // explicitly.
        for (int i = 0; i < rs.Length; i++)
            if (rs[i] != null && rs[i].gameObject != going) return true;
        return false;
    }

    /// <summary>
    /// A renderer with no mesh slot left to give goes as a whole. Returns "object" when the
    /// renderer's own GameObject goes, "renderer" when only the renderer component goes and the
    /// GameObject keeps its children; "+merged root" is appended when the merged root above the part
    /// is left without any renderer and is removed too.
    /// </summary>
    private string RemoveRenderer(GameObject model, Renderer renderer)
    {
        GameObject target = renderer.gameObject;
        Transform stop = model.transform;

        // Captured BEFORE anything below runs: the outermost merged root above the part.
        MergedMeshPart enclosingMerge = null;
        // The loop keeps overwriting as it climbs, so the highest merged root below the model
        // wins. It stops at the model, which is never counted.
        for (Transform t = target.transform; t != null && t != stop; t = t.parent)
        {
            MergedMeshPart m = t.GetComponent<MergedMeshPart>();
            if (m != null) enclosingMerge = m;
        }

        string removal;
        // The model root itself is never destroyed, and an object with children keeps its
        // GameObject so the children survive.
        if (target.transform.childCount == 0 && target != model)
        {
            // Destroy takes effect only at the end of the frame, so the object is hidden and
            // unparented now to drop out of hierarchy searches made before then.
            target.SetActive(false);
            target.transform.SetParent(null, false);
            Object.Destroy(target);
            removal = "object";
        }
        else
        {
            MeshCollider mc = target.GetComponent<MeshCollider>();
            MeshFilter mf = target.GetComponent<MeshFilter>();

            renderer.enabled = false;
            Object.Destroy(renderer);

            if (mf != null) Object.Destroy(mf);
            if (mc != null) Object.Destroy(mc);
            removal = "renderer";
        }

        // A merged root with no renderer left beneath it is an empty husk and goes as well.
        if (enclosingMerge != null && enclosingMerge.gameObject != target
            && !HasLiveRenderer(enclosingMerge.transform, target))
        {
            GameObject husk = enclosingMerge.gameObject;
            husk.SetActive(false);
            husk.transform.SetParent(null, false);
            Object.Destroy(husk);
            removal += "+merged root";
        }

        return removal;
    }

    /// <summary>
    /// Puts the captured per-part state back onto the rebuilt paint, shifted past the removed part.
    /// </summary>
    private void RestoreState(List<int> hidden, List<int> locked,
                              List<int> seeThrough, List<SubmeshPriorityController.Priority> priorities,
                              int removed)
    {
        SubmeshVisibilityController vis = canvasResizer != null ? canvasResizer.submeshVisibility : null;
        if (vis != null)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                int now = Shift(hidden[i], removed);
                if (now >= 0) vis.SetHidden(now, true);
            }
            for (int i = 0; i < locked.Count; i++)
            {
                int now = Shift(locked[i], removed);
                if (now >= 0) vis.SetLocked(now, true);
            }
        }

        // Both sets are filtered first, then the cutouts and the transparent set are applied.
        if (modelOpacity != null)
        {
            List<int> keptTransparent = new List<int>();
            for (int i = 0; i < seeThrough.Count; i++)
            {
                int now = Shift(seeThrough[i], removed);
                if (now >= 0) keptTransparent.Add(now);
            }
            // Filtered BEFORE the set is applied, the same as the kept-transparent list above -
            // the deleted part's own cutout must never be re-applied.
            List<int> keptCutouts = new List<int>();
            for (int i = 0; i < pendingCutouts.Count; i++)
            {
                int now = Shift(pendingCutouts[i], removed);
                if (now >= 0) keptCutouts.Add(now);
            }
            // The cut-outs are applied before the transparent set.
            modelOpacity.RestoreCutoutSet(keptCutouts);
            modelOpacity.RestoreTransparentSet(keptTransparent);
        }

        if (submeshPriority != null && priorities.Count > 0)
        {
            // Cleared, then every non-normal priority applied at its shifted index.
            submeshPriority.ResetAll();
            for (int i = 0; i < priorities.Count; i++)
            {
                int now = Shift(i, removed);
                if (now >= 0 && priorities[i] != SubmeshPriorityController.Priority.Normal)
                    submeshPriority.SetPriority(now, priorities[i]);
            }
        }
    }

    /// <summary>
    /// A state recorded against an old index, now that one part before it is gone: -1 for that part's
    /// own entry (it has been deleted), the index itself before it, index-1 after it.
    /// </summary>
    private static int Shift(int index, int removed)
    {
        // Here removed -1 means nothing was deleted, as on the capture-failure path, and every
        // state goes back at its old index.
        if (removed < 0) return index;
        if (index == removed) return -1;
        // When the index equals removed it has already returned -1, so this keeps only indices
        // below it. With removed = 2: 0→0, 1→1, 2→-1, 3→2, 4→3.
        return index <= removed ? index : index - 1;
    }

    /// <summary>
    /// Finds the opacity and priority controllers in the scene when they were not assigned.
    /// </summary>
    private void ResolveLazy()
    {
        if (modelOpacity == null)
            modelOpacity = FindObjectOfType<ModelOpacityController>(true);
        if (submeshPriority == null)
            submeshPriority = FindObjectOfType<SubmeshPriorityController>(true);
    }

    private bool AllSquareAt(int px)
    {
        // A non-positive size never counts as square, so the built resolution is reset to 0.
        if (px <= 0 || paintEngine == null) return false;
        int n = paintEngine.GetSubmeshCount();
        for (int i = 0; i < n; i++)
        {
            Vector2Int r = paintEngine.GetSubmeshResolution(i);
            if (r.x != px || r.y != px) return false;
        }
        return true;
    }

    private GameObject CurrentModel()
    {
        if (modelImporter != null) return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;
        return null;
    }

    private void ReleaseCaptures()
    {
        // Each capture is nulled after release, so calling this again from OnDestroy or a later
        // run does nothing.
        if (snapshot != null) { snapshot.Release(); Object.Destroy(snapshot); snapshot = null; }
        if (sessionState != null) { sessionState.Release(); Object.Destroy(sessionState); sessionState = null; }
    }

    private void Finish(bool ok, string message)
    {
        lastSucceeded = ok;
        lastMessage = message;
        if (ok) Debug.Log("[MeshDelete] " + message); else Debug.LogWarning("[MeshDelete] " + message);
        Say(message);
    }

    private void Say(string m)
    {
        if (statusBar != null) statusBar.SetStatus(m);
    }

    private void OnDestroy()
    {
        // This frees the captures if the component is destroyed mid-run, when the coroutine's
        // finally may not run.
        ReleaseCaptures();
    }
}
