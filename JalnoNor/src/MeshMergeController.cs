using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using TriLibCore.SFB;
using UnityEngine;

// Add a mesh to a model you already have, without losing what you have done.
//
// Mesh Tools > Add Mesh parents one more file under the loaded model and
// hands its parts to the painter.
//
// The paint is kept:
//   * each canvas is captured by CanvasPixelSnapshot before anything is torn down;
//   * brush masks, transparency, visibility and the Roblox / Polytoria
//     templates are captured the same way through CanvasResizer;
//   * the paintable part is torn down and rebuilt from the model, and the
//     merged file comes up as one of the model's own parts;
//   * the pixels go back: the old parts are put back at their captured sizes,
//     and every part the file brought in gets a canvas at its texture's size,
//     unless it was told to share with a part that is already there and has
//     no texture of its own - then it takes that part's size;
//   * the undo records are dropped (ClearUndoHistory) because they belong to
//     the torn-down canvases.
//
// The gizmo disarms around the swap and is handed the first part the merge
// added once the model is back up.
public class MeshMergeController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public LayerManager layerManager;
    public CanvasResizer canvasResizer;
    public ExportShareGroups shareGroups;
    public AddMeshLoader loader;
    public MeshMergeShareDialog dialog;
    public PartTransformController partGizmo;
    public StatusBarController statusBar;
    public ProjectManager projectManager;
    public ExportDirtyTracker exportDirty;

    // A file that loads this many times the model's height, or this fraction of
    // it, is treated as being in the wrong units and sized to fit (see
    // SizeGuard).
    public float autoSizeRatio = 20f;

    // How long to wait for the rebuilt model to hand the canvases back.
    public float rebuildTimeoutSeconds = 30f;

    // Hand the part the add just brought in to the move/rotate/scale gizmo as
    // soon as it lands on the model, so it can be aligned straight away.
    public bool armGizmoAfterMerge = true;

    public bool busy;
    public string lastMessage = "";
    public bool lastSucceeded;
    public string lastPath = "";
    public int lastOldCount;
    public int lastNewCount;
    public string lastLetters = "";

    CanvasPixelSnapshot snapshot;
    CanvasSessionState sessionState;
    ModelLookState lookState;

    // ------------------------------------------------------------------ pick

    public void OpenAddMeshDialog()
    {
        // false: the file can be picked with no model loaded, in which case AddFromPath opens it
        // as the model.
        string whyNot = RefusalReason(false);
        if (whyNot != null) { Say(whyNot); return; }

        string[] exts = ModelFileExtensions.All;
        ExtensionFilter[] filters = new ExtensionFilter[]
        {
            new ExtensionFilter("3D Models", exts),
            new ExtensionFilter("All Files", "*"),
        };
        string startDit = FolderRouter.Start(FolderPurpose.ImportModel);
        // The remembered location may be a file, and the picker wants a folder.
        if (!string.IsNullOrEmpty(startDit) && File.Exists(startDit)) startDit = Path.GetDirectoryName(startDit);

        FilePicker.Open("Add Mesh To The Model", startDit, filters, false, delegate (List<string> paths)
        {
            if (paths == null || paths.Count == 0) return;
            FolderRouter.RecordUse(FolderPurpose.ImportModel, paths[0]);
            AddFromPath(paths[0]);
        });
    }

    public void AddFromPath(string path)
    {
        if (CurrentModel() == null && modelImporter != null) {
            // Nothing is loaded yet, so there is nothing to add to and nothing
            // here to lose - this is just how a mesh gets opened at all.
            modelImporter.LoadModel(path);
            Say("Nothing was loaded to add to, so " + Path.GetFileName(path) + " opened as the model.");
            return;
        }
        string whyNot = RefusalReason(true);
        if (whyNot != null) { Say(whyNot); return; }

        busy = true;
        lastPath = path;
        Say("Reading " + Path.GetFileName(path) + "...");

        loader.Load(path, delegate (GameObject root, string err)
        {
            // Cleared before the checks below so a failed load does not leave the controller stuck
            // busy.
            busy = false;
            if (root == null) { Finish(false, "Could not add " + Path.GetFileName(path) + ": " + err); return; }
            AskThenMerge(root, path);
        });
    }

    // ------------------------------------------------------------ ask + merge

    void AskThenMerge(GameObject root, string path)
    {
        List<bool> hasTex;
        int slots = PredictSlots(root, out hasTex);
        if (slots == 0) {
            // The file has no part with a UV map at all. There is nothing to
            // paint on, so do not start tearing the model down for it.
            Destroy(root);
            Finish(false, Path.GetFileName(path) + " has no part with a UV map, so there is nothing to paint on it. Open it on its own and use Rebuild UVs first.");
            return;
        }
        if (CurrentModel() == null || paintEngine == null || paintEngine.GetSubmeshCount() <= 0) {
            Destroy(root);
            Finish(false, "The model went away while the mesh was loading. Nothing was added.");
            return;
        }

        List<string> existing = new List<string>();
        for (int i = 0, count = paintEngine.GetSubmeshCount(); i < count; i++)
            existing.Add(paintEngine.GetSubmeshDisplayName(i));

        // Held while the dialog is up so nothing else starts one of its own.
        busy = true;

        // The callbacks run later, so busy stays set until the user chooses or cancels.
        bool shown = dialog != null && dialog.Show(Path.GetFileName(path), slots, existing,
            delegate (int choice) { busy = false; StartCoroutine(MergeRoutine(root, path, choice, hasTex)); },
            delegate
            {
                busy = false;
                Destroy(root);
                Finish(false, "Add Mesh cancelled. Nothing changed.");
            });

        if (!shown) {
            // No dialog in the scene: keep every part of the file as its own
            // set. Nothing is combined without being asked.
            busy = false;
            StartCoroutine(MergeRoutine(root, path, -1, hasTex));
        }
    }

    IEnumerator MergeRoutine(GameObject added, string path, int shareWith, List<bool> slotHasTexture)
    {
        busy = true;
        lastMessage = "";
        // These three flags drive the finally block: undo and look are only restored once
        // something was torn down, and the file is only destroyed while it is still unparented.
        bool tornDown = false;
        bool completed = false;
        bool parented = false;
        string fileName = Path.GetFileName(path);

        try {
            // ---------------------------------------------- 1. refuse dangerous modes
            // A model whose parts are made paintable one at a time is not supported.
            if (paintEngine != null && paintEngine.onDemandActive) {
                Finish(false, "Add Mesh is not available on a model with more than " + paintEngine.onDemandThreshold + " parts yet (its parts are made paintable one at a time). Nothing was added.");
                yield break;
            }

            GameObject model = CurrentModel();
            if (model == null || added == null) { Finish(false, "The model went away. Nothing was added."); yield break; }

            int oldCount = paintEngine.GetSubmeshCount();
            lastOldCount = oldCount;

            // A share index past the old parts cannot name an existing part, so it falls back to
            // the file keeping its own texture set.
            if (shareWith >= oldCount) shareWith = -1;

            // Cloned because the share groups are re-recorded after the rebuild; the old letters
            // must survive that to be extended.
            int[] oldLetters = (shareGroups != null && shareGroups.HasLetters()) ? (int[])shareGroups.letterOf.Clone() : null;
            // Read before the teardown, while the shared part's canvas still exists; afterwards
            // its size and name could not be looked up.
            Vector2Int shareSize = shareWith >= 0 ? paintEngine.GetSubmeshResolution(shareWith) : Vector2Int.zero;
            string shareName = shareWith >= 0 ? paintEngine.GetSubmeshDisplayName(shareWith) : "";
            // Kept so the uniform build size can be restored afterwards if every canvas still
            // matches it.
            int priorBuilt = paintEngine.builtPaintResolution;

            // ---------------------------------------------- 2. capture the paint
            snapshot = gameObject.AddComponent<CanvasPixelSnapshot>();
            string grabErr;
            // Nothing has been torn down yet, so a failed capture only has to drop the loaded
            // file.
            if (!snapshot.Capture(paintEngine, layerManager, canvasResizer != null ? canvasResizer.channelLayers : null, out grabErr)) {
                Destroy(added);
                Finish(false, "Could not add " + fileName + ": " + grabErr);
                yield break;
            }

            sessionState = gameObject.AddComponent<CanvasSessionState>();
            sessionState.Capture(paintEngine, R().paintMask, R().transparencyMask, R().submeshVisibility, R().robloxAvatar,
                R().robloxR15Avatar, R().polytoriaAvatar, R().robloxDynamicHead);

            lookState = GetComponent<ModelLookState>();
            if (lookState == null) lookState = gameObject.AddComponent<ModelLookState>();
            lookState.Capture(paintEngine, true, "add mesh");

            int layerCount = snapshot.layers.Count;
            int activeLayer = snapshot.activeLayerIndex;

            // ---------------------------------------------- 3. tear the paintable part down
            // The gizmo lets go first; the merged part is handed back to it
            // once the model is rebuilt.
            if (partGizmo != null && partGizmo.armed) partGizmo.Disarm();

            paintEngine.ClearPaint();
            tornDown = true;
            // One frame lets the teardown settle before the model is checked and the file parented
            // under it.
            yield return null;

            // Another load could have replaced the model during that frame; parenting the file
            // under a different model would mix it into the wrong one.
            if (CurrentModel() != model) {
                Destroy(added);
                Finish(false, "The model changed while the mesh was being added, so nothing was added.");
                yield break;
            }

            // ---------------------------------------------- 4. build the combined model
            added.transform.SetParent(model.transform, false);
            added.transform.SetAsLastSibling();
            added.transform.localPosition = Vector3.zero;
            added.transform.localRotation = Quaternion.identity;

            MergedMeshPart mark = added.GetComponent<MergedMeshPart>();
            if (mark == null) mark = added.AddComponent<MergedMeshPart>();
            mark.sourcePath = path;
            mark.sharedWithPositional = shareWith;
            mark.sharedWithName = shareName;

            added.SetActive(true);
            parented = true;
            // Runs after parenting so both heights are measured in the same space, and before the
            // rebuild so the canvases see the final size.
            SizeGuard(model, added, mark);

            // ---------------------------------------------- 5. re-attach with the canvas sizes
            // The old parts get their captured sizes; a new part takes the
            // shared part's size when it shares and has no texture of its own,
            // otherwise zero (its own texture's size).
            paintEngine.nextCanvasSizes.Clear();
            // Sizes are consumed in part order: old parts first, then the new ones in the order
            // PredictSlots counted them, so the two lists must agree.
            for (int i = 0; i < snapshot.submeshResolutions.Count; i++) paintEngine.nextCanvasSizes.Add(snapshot.submeshResolutions[i]);
            for (int p = 0; p < slotHasTexture.Count; p++)
                paintEngine.nextCanvasSizes.Add(shareWith >= 0 && !slotHasTexture[p] ? shareSize : Vector2Int.zero);

            paintEngine.AttachToModel(model);
            if (lookState != null) lookState.Restore();

            // Wait for the rebuilt canvases to be back before putting paint on them.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(2f, rebuildTimeoutSeconds);
            while (Time.realtimeSinceStartup < deadline) {
                // Counts are polled rather than awaited because the rebuild hands the canvases
                // back over later frames.
                if (layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0) break;
                yield return null;
            }
            if (!layerManager.HasLayers()) {
                Finish(false, "The paint canvas did not come back in time. Your work is in the project file if you saved it.");
                yield break;
            }

            // Restoring the paint must not be recorded as undo steps; recording is switched back
            // on in the finally block.
            paintEngine.SetUndoRecordingEnabled(false);

            // ---------------------------------------------- 6. put the paint back
            canvasResizer.RestoreAlbedoLayers(snapshot, layerCount, activeLayer);
            // A frame between the albedo layers and the channel layers lets the first restore land
            // before the second.
            yield return null;

            int restoredChannels = canvasResizer.RestoreChannelLayers(snapshot);
            sessionState.Restore(paintEngine, R().paintMask, R().transparencyMask, R().submeshVisibility, R().robloxAvatar,
                R().robloxR15Avatar, R().polytoriaAvatar, R().robloxDynamicHead);

            int total = paintEngine.GetSubmeshCount();
            // Clamped at zero so a rebuild that came back with fewer parts records no gain instead
            // of a negative count.
            int gained = Mathf.Max(0, total - oldCount);
            lastNewCount = total;

            // The new parts follow the old ones, so the first one sits at the old count; -1 marks
            // that none were gained.
            mark.firstPositional = gained > 0 ? oldCount : -1;
            mark.positionalCount = gained;

            // The old uniform size only still holds if every canvas is really at it.
            paintEngine.builtPaintResolution = AllSquareAt(priorBuilt) ? priorBuilt : 0;
            bool autoSharedOn = false;

            if (shareGroups != null) {
                int[] letters = BuildLetters(oldLetters, oldCount, total, shareWith);
                shareGroups.Record(model, letters);
                lastLetters = ExportShareGroups.ToText(letters);

                // Sharing only shows up in the export when the shared-texture preference is on, so
                // it is turned on once and the message says so.
                if (shareWith >= 0 && !UserPreferences.GetExportSharedTexture(false)) {
                    UserPreferences.SaveExportSharedTexture(true);
                    autoSharedOn = true;
                }
            }

            // Refresh the physics transforms so the moved part is hit where it is now.
            Physics.SyncTransforms();

            // The saved project assets no longer match the model.
            if (projectManager != null) projectManager.MarkAssetsDirty();

            // Any earlier export was written from a model that no longer exists.
            if (exportDirty != null) exportDirty.MarkDirty("a mesh was added");

            string msg = "Added " + fileName + " as " + (gained == 1 ? "1 part" : gained + " parts");
            msg += shareWith >= 0 ? ", sharing " + shareName + "'s UV map" : ", with its own texture set";
            if (autoSharedOn) msg += " (Export > shared texture set turned on)";
            if (mark.autoSized) msg += ". It was " + (mark.autoSizeFactor < 1f ? "far bigger" : "far smaller") + " than the model, so it was sized to the model's height";
            if (restoredChannels > 0) msg += ". " + restoredChannels + " PBR channel" + (restoredChannels == 1 ? "" : "s") + " kept";
            msg += ". Undo history was cleared.";

            Debug.Log("[MeshMerge] " + msg + " parts " + oldCount + " -> " + total + " letters='" + lastLetters + "'");
            completed = true;
            Finish(true, msg);

            // Index oldCount is the first part the merge added.
            if (armGizmoAfterMerge && partGizmo != null && gained > 0) partGizmo.SelectAndArm(oldCount);
        }
        finally {
            if (tornDown && paintEngine != null) {
                // Runs on every exit after teardown, success or not, because the old undo records
                // refer to canvases that no longer exist.
                paintEngine.ClearUndoHistory();
                paintEngine.SetUndoRecordingEnabled(true);
            }
            if (tornDown && lookState != null) lookState.RestoreNowAndLater();

            // Once parented under the model the file is part of it and is left in place even on
            // failure.
            if (!completed && !parented && added != null && added.transform.parent == null)
                Destroy(added);

            ReleaseCaptures();

            busy = false;
            // Covers an exception or an early stop that set no message, so the user is never left
            // without a status.
            if (!completed && string.IsNullOrEmpty(lastMessage))
                Finish(false, "Add Mesh stopped part way through. Check the console.");
        }
    }

    // ------------------------------------------------------- sharing

    // Extend the model's own letters with the ones a merge asked for: the old
    // parts keep their letters, and the new parts all take the letter of the
    // part they share with (its own, or a fresh one if it had none), or 0 when
    // they share with nobody.
    public static int[] BuildLetters(int[] oldLetters, int oldCount, int newCount, int shareWith)
    {
        // Letters run from 1 to 26; 0 means the part is its own group.
        int[] letters = new int[newCount]; // 0 = its own group

        for (int i = 0; i < oldCount && i < newCount; i++) {
            // Recorded letters are only trusted when there is exactly one per old part; otherwise
            // they are treated as absent.
            if (oldLetters != null && oldLetters.Length == oldCount)
                letters[i] = Mathf.Max(0, oldLetters[i]);
            else
                letters[i] = oldCount >= 2 ? 1 : 0; // no recorded letters: every old part is one texture set
        }

        int sharedLetter = 0;
        if (shareWith >= 0 && shareWith < oldCount) {
            sharedLetter = letters[shareWith];
            if (sharedLetter <= 0) {
                int biggest = 0;
                for (int i = 0; i < oldCount; i++) if (letters[i] > biggest) biggest = letters[i];
                // Capped at 26, so with all letters in use the shared part joins the last group
                // rather than getting a new one. Example: letters {1,0,2}, sharing with part 1
                // gives it letter 3.
                sharedLetter = Mathf.Min(biggest + 1, 26);
                letters[shareWith] = sharedLetter; // promoted: it is shared now
            }
        }

        for (int j = oldCount; j < newCount; j++) letters[j] = sharedLetter; // 0 when sharing with nobody

        return letters;
    }

    // ----------------------------------------------------------- predicting

    // How many paintable slots the added file will bring in, and whether each
    // has a real texture. Parts that are excluded, inactive or have no
    // paintable UV map are skipped.
    public int PredictSlots(GameObject root, out List<bool> hasTexture)
    {
        hasTexture = new List<bool>();
        if (root == null) return 0;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int x = 0; x < renderers.Length; x++) {
            Renderer r = renderers[x];
            // Parts hidden anywhere below the file's root are skipped; the root's own active state
            // is not checked.
            if (r == null || !ActiveBelow(r.transform, root.transform)) continue;
            if (r.GetComponent<PaintSurfaceExclude>() != null) continue;

            Mesh mesh = null;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (mf != null && mf.sharedMesh != null) mesh = mf.sharedMesh;
            else if (smr != null && smr.sharedMesh != null) mesh = smr.sharedMesh;
            if (mesh == null) continue;
            if (paintEngine != null && !paintEngine.MeshHasPaintableUVs(mesh)) continue;

            Material[] mats = r.sharedMaterials;
            // Only submeshes that have a material are counted; extra submeshes or extra materials
            // are ignored.
            int subs = Mathf.Min(mesh.subMeshCount, mats.Length);
            for (int s = 0; s < subs; s++) {
                Material m = mats[s];
                if (m == null) continue;
                UnityEngine.Rendering.SubMeshDescriptor sd = mesh.GetSubMesh(s);
                if (sd.indexCount == 0) continue;

                Texture tex = null;
                // Checks the URP base map first, then the built-in main texture.
                if (m.HasProperty("_BaseMap")) tex = m.GetTexture("_BaseMap");
                else if (m.HasProperty("_MainTex")) tex = m.GetTexture("_MainTex");
                hasTexture.Add(tex != null);
            }
        }

        return hasTexture.Count;
    }

    static bool ActiveBelow(Transform t, Transform root)
    {
        for (Transform c = t; c != null && c != root; c = c.parent) {
            if (!c.gameObject.activeSelf) return false;
        }
        return true;
    }

    // -------------------------------------------------------------- size

    // Some files come in the wrong units and load far too big or far too
    // small. If the added file's height is far out of proportion with the
    // model it joins, resize the whole of it to the model's height. Judged by
    // HEIGHT, because a long thin part would otherwise trip it. A file within
    // autoSizeRatio of the model's height passes untouched.
    void SizeGuard(GameObject model, GameObject added, MergedMeshPart mark)
    {
        // The added file is skipped so the model's height does not include the part just parented
        // under it.
        float h = HeightOf(model, added.transform);
        float a = HeightOf(added, null);
        if (h <= 0f || a <= 0f) return;

        float ratio = a / h;
        // With the default 20, a file between 1/20 and 20 times the model's height is left alone.
        // Example: model 2, file 80, ratio 40, scaled by 0.025.
        if (ratio < autoSizeRatio && ratio > 1f / autoSizeRatio) return;

        float factor = h / a; // scale the added copy by this and its height reads the model's
        added.transform.localScale = added.transform.localScale * factor;
        mark.autoSized = true;
        mark.autoSizeFactor = factor;

        Debug.Log("[MeshMerge] size guard: added height " + a + " vs model " + h + " -> x" + factor);
    }

    static float HeightOf(GameObject go, Transform skip)
    {
        // Only active renderers count, so hidden parts do not widen the bounds.
        Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
        bool any = false;
        Bounds b = new Bounds();
        for (int i = 0; i < rs.Length; i++) {
            if (rs[i] == null) continue;
            if (skip != null && (rs[i].transform == skip || rs[i].transform.IsChildOf(skip))) continue;
            if (!any) { b = rs[i].bounds; any = true; } else b.Encapsulate(rs[i].bounds);
        }
        if (!any) return 0f;
        // Y is the height in Unity's up-axis. A flat part falls back to a
        // quarter of its largest dimension.
        return Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z) * 0.25f);
    }

    bool AllSquareAt(int px)
    {
        // A zero or negative size means no uniform size was set, so there is nothing to keep.
        if (px <= 0 || paintEngine == null) return false;
        for (int s = 0, n = paintEngine.GetSubmeshCount(); s < n; s++) {
            Vector2Int r = paintEngine.GetSubmeshResolution(s);
            if (r.x != px || r.y != px) return false;
        }
        return true;
    }

    // ------------------------------------------------------------ refusals

    // Whether Add Mesh can start right now, and why not.
    // needModel: a model and a painting canvas must already be up.
    public string RefusalReason(bool needModel)
    {
        if (busy) return "A mesh is already being added.";
        if (loader == null || canvasResizer == null || paintEngine == null || layerManager == null)
            return "Add Mesh is not wired in this build.";
        if (loader.isLoading) return "A mesh is still loading.";
        if (canvasResizer.busy) return "Wait for the canvas resize to finish.";
        if (modelImporter != null && modelImporter.isLoading) return "Wait for the model to finish loading.";
        if (needModel && (!paintEngine.isPainting || !layerManager.HasLayers()))
            return "Wait for the model to finish loading before adding a mesh to it.";
        return null;
    }

    CanvasResizer R() { return canvasResizer; }

    GameObject CurrentModel()
    {
        if (modelImporter != null) return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null) return appManager.modelImporter.currentModel;
        return null;
    }

    void ReleaseCaptures()
    {
        if (snapshot != null) { snapshot.Release(); Destroy(snapshot); snapshot = null; }
        if (sessionState != null) { sessionState.Release(); Destroy(sessionState); sessionState = null; }
    }

    void Finish(bool ok, string message)
    {
        lastSucceeded = ok;
        lastMessage = message;
        if (ok) Debug.Log("[MeshMerge] " + message);
        else Debug.LogWarning("[MeshMerge] " + message);
        Say(message);
    }

    void Say(string m) { if (statusBar != null) statusBar.SetStatus(m); }

    void OnDestroy()
    {
        ReleaseCaptures();
    }
}
