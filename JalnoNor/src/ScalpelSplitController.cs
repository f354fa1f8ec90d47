using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using JalnoNor.Export;

// The Scalpel's Split turns the faces the loop cut off into a NEW part of the model. The new part
// gets its own albedo canvas and its own row in Meshes > Materials.
//
// The canvas is rebuilt in these steps: capture - tear down - duplicate - rebuild - restore -
// cleanup. The captured canvas is restored for EVERY part, including the new one.
public class ScalpelSplitController : MonoBehaviour
{
    public MeshMergeController merge;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;

    public bool busy;
    public bool lastSucceeded;
    public int lastOldCount;        // sub-meshes before Split
    public int lastNewCount;        // sub-meshes after Split
    public int lastPieceTris;       // triangles in the built piece
    public int lastPieceVerts;
    public int lastPiecePolygons;   // polygons written back (quad pairs collapsed); 0 when mirrored
    public float lastMs;
    public int splitsMade;
    public string lastMessage = "";
    public float rebuildTimeoutSeconds = 30f;
    public bool selectNewPart = true;
    public string lastSourceName = "";
    public string lastNewName = "";

    // Captures held while the canvas rebuild runs.
    private CanvasPixelSnapshot snapshot;
    private CanvasSessionState sessionState;
    private ModelLookState lookState;

    public void ResolveLazy()
    {
        if (merge == null)
        {
            merge = FindObjectOfType<MeshMergeController>(true);
        }
        if (submeshSelection == null)
        {
            submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        }
        if (statusBar == null && merge != null)
        {
            statusBar = merge.statusBar;
        }
    }

    // Why a Split cannot start, or null when it can. One source of truth so the
    // cut's click can say - instead of just not doing anything - what is missing.
    public string RefusalReason(MeshFilter source)
    {
        ResolveLazy();
        if (busy)
        {
            return "the last split is still finishing";
        }
        if (merge == null || merge.paintEngine == null || merge.layerManager == null
            || merge.canvasResizer == null)
        {
            return "Split is not wired in this build";
        }
        string edit = merge.RefusalReason(true);
        if (edit != null)
        {
            return edit.TrimEnd('.');
        }
        if (source == null || source.sharedMesh == null)
        {
            return "there is no part under the loop";
        }
        GameObject model = CurrentModel();
        if (model == null || !source.transform.IsChildOf(model.transform))
        {
            return "that part is not part of the model";
        }
        if (source.GetComponent<Renderer>() == null)
        {
            return "that part has no renderer";
        }
        bool paintable = false;
        for (int i = 0; i < source.sharedMesh.subMeshCount && !paintable; i++)
        {
            if (PositionalOf(source.gameObject, i) >= 0)
            {
                paintable = true;
            }
        }
        if (!paintable)
        {
            return "that part cannot be painted, so it cannot be split";
        }
        return null;
    }

    // Position in paintEngine.activePaintManagers that serves this (object, sub-mesh slot), else -1.
    public int PositionalOf(GameObject go, int slot)
    {
        if (merge == null || merge.paintEngine == null || go == null)
        {
            return -1;
        }
        List<PaintManager> actives = merge.paintEngine.activePaintManagers;
        for (int i = 0; i < actives.Count; i++)
        {
            PaintManager pm = actives[i];
            if (pm != null && pm.ObjectForPainting == go && pm.SubMesh == slot)
            {
                return i;
            }
        }
        return -1;
    }

    // cornersPerSub: the faces the loop was over, sub-mesh slot -> triangle corner list (triplets,
    // source part's own space). sizesPerSub: the same faces' polygon sizes per slot, or null.
    // Returns true when the pass was accepted; the work runs in a coroutine.
    public bool Split(MeshFilter source, List<int[]> cornersPerSub, List<int[]> sizesPerSub)
    {
        string reason = RefusalReason(source);
        if (reason != null)
        {
            // The faces are already cut off, so the sentence has to say that a NEW PART was not
            // made and that Ctrl+Z puts the faces back.
            Finish(false, "Scalpel: the faces were cut off but could not be made a new part - "
                   + reason + ". Ctrl+Z puts them back.");
            return false;
        }
        // The coroutine sets busy on its first step, so a second Split called in the same frame
        // would still pass the busy check above.
        StartCoroutine(SplitRoutine(source, cornersPerSub, sizesPerSub));
        return true;
    }

    private IEnumerator SplitRoutine(MeshFilter source, List<int[]> cornersPerSub,
                                     List<int[]> sizesPerSub)
    {
        // Both flags stay set until the finally block, so neither this controller nor the merge
        // controller starts another pass mid-rebuild.
        busy = true;
        merge.busy = true;
        lastMessage = "";
        // tornDown decides what the finally block undoes: before ClearPaint nothing needs
        // restoring, after it the undo state and look must come back even on refusal.
        bool tornDown = false;
        bool completed = false;
        float t0 = Time.realtimeSinceStartup;
        PaintEngine paintEngine = merge.paintEngine;
        LayerManager layerManager = merge.layerManager;
        CanvasResizer resizer = merge.canvasResizer;
        GameObject piece = null;

        try
        {
            // 0. Preconditions. Nothing is captured yet, so refusing here loses nothing.
            if (paintEngine != null && paintEngine.onDemandActive)
            {
                Finish(false, "Scalpel Split is not available on a model with more than "
                       + paintEngine.onDemandThreshold + " parts yet (its parts are made paintable"
                       + " one at a time). No new part was made.");
                yield break;
            }
            GameObject model = CurrentModel();
            if (model == null || source == null || source.sharedMesh == null)
            {
                Finish(false, "Scalpel: the model went away. No new part was made.");
                yield break;
            }

            // Slots that carry faces AND are paintable (a canvas to give the new part).
            List<int> slots = new List<int>();
            List<int> srcPositional = new List<int>();
            List<int[]> corners = new List<int[]>();
            List<int[]> sizes = new List<int[]>();
            for (int s = 0; s < cornersPerSub.Count; s++)
            {
                if (cornersPerSub[s] == null || cornersPerSub[s].Length < 3)
                {
                    continue;
                }
                int p = PositionalOf(source.gameObject, s);
                if (p < 0)
                {
                    continue;
                }
                slots.Add(s);
                srcPositional.Add(p);
                corners.Add(cornersPerSub[s]);
                // sizes stays index-aligned with slots and corners; a missing or short sizesPerSub
                // gives null, which later skips polygon rescue for that slot only.
                sizes.Add(sizesPerSub != null && s < sizesPerSub.Count ? sizesPerSub[s] : null);
            }
            if (slots.Count == 0)
            {
                Finish(false, "Scalpel: nothing paintable was inside the loop, so no new part was"
                       + " made. Ctrl+Z puts the faces back.");
                yield break;
            }

            // oldCount is also the index of the first appended part, which is why new slot i is
            // oldCount + i and the selection goes to oldCount.
            int oldCount = paintEngine.GetSubmeshCount();
            lastOldCount = oldCount;
            lastSourceName = paintEngine.GetSubmeshDisplayName(srcPositional[0]);
            // Cloned so the letters survive the rebuild, which can rewrite the live array before
            // they are re-lettered.
            int[] oldLetters = merge.shareGroups != null && merge.shareGroups.HasLetters()
                               ? (int[])merge.shareGroups.letterOf.Clone() : null;
            int priorBuilt = paintEngine.builtPaintResolution;

            // Names reserved up front, in order, so two new parts can never share one.
            HashSet<string> taken = new HashSet<string>();
            // Every existing display name is reserved first, so a new name never collides with a
            // part already in the list either.
            for (int s = 0; s < oldCount; s++)
            {
                taken.Add(paintEngine.GetSubmeshDisplayName(s));
            }
            List<string> newNames = new List<string>();
            for (int i = 0; i < slots.Count; i++)
            {
                string name = UniqueName(paintEngine.GetSubmeshDisplayName(srcPositional[i]), taken);
                taken.Add(name);
                newNames.Add(name);
            }
            lastNewName = newNames[0];

            // The new piece is built from the source mesh, brought into the model root's space,
            // before anything is captured or torn down, so a refusal here loses nothing.
            Matrix4x4 toModel = model.transform.worldToLocalMatrix
                             * source.transform.localToWorldMatrix;
            Mesh newMesh = ScalpelPieceBuilder.Build(source.sharedMesh, corners, toModel,
                                                     newNames[0]);
            if (newMesh == null)
            {
                Finish(false, "Scalpel: the piece could not be built, so no new part was made."
                       + " Ctrl+Z puts the faces back.");
                yield break;
            }

            // 1. Capture everything the rebuild would lose. An unreadable canvas refuses BEFORE
            //    anything is torn down.
            snapshot = gameObject.AddComponent<CanvasPixelSnapshot>();
            // Pixels are captured before any teardown; a failed capture returns here with the
            // canvas untouched.
            if (!snapshot.Capture(paintEngine, layerManager, resizer.channelLayers, out string why))
            {
                Destroy(newMesh);
                Finish(false, "Scalpel: the faces were cut off but could not be made a new part - "
                       + why + " Ctrl+Z puts them back.");
                yield break;
            }
            sessionState = gameObject.AddComponent<CanvasSessionState>();
            sessionState.Capture(paintEngine, resizer.paintMask, resizer.transparencyMask,
                                 resizer.submeshVisibility,
                                 resizer.robloxAvatar, resizer.robloxR15Avatar,
                                 resizer.polytoriaAvatar, resizer.robloxDynamicHead);
            lookState = merge.GetComponent<ModelLookState>();
            if (lookState == null)
            {
                lookState = merge.gameObject.AddComponent<ModelLookState>();
            }
            lookState.Capture(paintEngine, true, "scalpel split");
            int layerCount = snapshot.layers.Count;
            int activeLayer = snapshot.activeLayerIndex;
            // Duplicates are appended in slot order, matching the order the rebuilt canvas will
            // list the new parts in.
            for (int i = 0; i < slots.Count; i++)
            {
                sessionState.DuplicateSubmeshToEnd(srcPositional[i], oldCount + i, newNames[i]);
                snapshot.DuplicateSubmeshToEnd(srcPositional[i]);
            }

            if (merge.partGizmo != null && merge.partGizmo.armed)
            {
                merge.partGizmo.Disarm();
            }

            // 2. Tear the canvas down.
            paintEngine.ClearPaint();
            tornDown = true;
            // One frame lets the teardown settle; the model or source may be replaced meanwhile,
            // so they are checked again.
            yield return null;
            if (CurrentModel() != model || source == null || source.sharedMesh == null)
            {
                Destroy(newMesh);
                Finish(false, "Scalpel: the model changed during the split, so no new part was"
                       + " made.");
                yield break;
            }

            // 3. Place the piece built above under the model root.
            lastPieceTris = ScalpelPieceBuilder.lastTris;
            lastPieceVerts = ScalpelPieceBuilder.lastVerts;

            Renderer srcRend = source.GetComponent<Renderer>();
            Material[] srcMats = (srcRend != null) ? srcRend.sharedMaterials : new Material[0];
            Material[] pieceMats = new Material[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                // A slot past the end of the source's material array gets a white material rather
                // than failing.
                Material srcMat = slots[i] < srcMats.Length ? srcMats[slots[i]] : null;
                Material mat = srcMat != null
                               ? new Material(srcMat)
                               : ImportedMaterialFactory.CreateWhite(newNames[i]);
                mat.name = newNames[i];
                pieceMats[i] = mat;
            }

            piece = new GameObject(newNames[0]);
            piece.layer = source.gameObject.layer;
            piece.tag = source.gameObject.tag;
            piece.transform.SetParent(model.transform, false);
            piece.transform.SetAsLastSibling();
            piece.transform.localPosition = Vector3.zero;
            piece.transform.localRotation = Quaternion.identity;
            piece.transform.localScale = Vector3.one;
            MeshFilter pmf = piece.AddComponent<MeshFilter>();
            pmf.sharedMesh = newMesh;
            MeshRenderer mr = piece.AddComponent<MeshRenderer>();
            mr.sharedMaterials = pieceMats;
            if (srcRend != null)
            {
                mr.shadowCastingMode = srcRend.shadowCastingMode;
                mr.receiveShadows = srcRend.receiveShadows;
                mr.lightProbeUsage = srcRend.lightProbeUsage;
                mr.reflectionProbeUsage = srcRend.reflectionProbeUsage;
            }
            lastPiecePolygons = 0;
            // Polygon structure is not written for a mirrored piece, so lastPiecePolygons stays 0
            // there.
            if (!ScalpelPieceBuilder.lastMirrored)
            {
                // Polygon rescue (sizesPerSub): written only when every slot's sizes fit its
                // triangle corners.
                List<int[]> kept = new List<int[]>();
                bool fits = true;
                for (int i = 0; i < slots.Count; i++)
                {
                    int[] sz = sizes[i];
                    if (sz != null && !PolygonRebuilder.SizesFit(sz, corners[i].Length))
                    {
                        fits = false;
                        break;
                    }
                    kept.Add(sz);
                    if (sz != null)
                    {
                        lastPiecePolygons += PolygonRebuilder.CountPolygons(sz);
                    }
                }
                // All or nothing: one slot whose sizes do not fit drops the polygon data for every
                // slot.
                if (fits && lastPiecePolygons > 0)
                {
                    DecimateSourcePolygons.Write(piece, newMesh, null, kept);
                }
                else
                {
                    lastPiecePolygons = 0;
                }
            }

            // 4. The canvas rebuild, with the captured sizes put in first.
            paintEngine.nextCanvasSizes.Clear();
            // The snapshot now includes the duplicated entries, so this list covers the new parts
            // too.
            for (int s = 0; s < snapshot.submeshResolutions.Count; s++)
            {
                paintEngine.nextCanvasSizes.Add(snapshot.submeshResolutions[s]);
            }
            paintEngine.AttachToModel(model);

            if (lookState != null)
            {
                lookState.Restore();
            }

            // 5. Wait for the layers to come back.
            float deadline = Time.realtimeSinceStartup + Mathf.Max(2f, rebuildTimeoutSeconds);
            while (Time.realtimeSinceStartup < deadline)
            {
                if (layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0)
                {
                    break;
                }
                yield return null;
            }
            // Only missing layers count as a timeout; a zero part count with layers present falls
            // through.
            if (!layerManager.HasLayers())
            {
                Finish(false, "The paint canvas did not come back in time. Your work is in the"
                       + " project file if you saved it.");
                yield break;
            }

            // 6. Restore every part's canvas, then the per-part flags and the avatar masks. Undo
            //    recording is off while the layers go back.
            paintEngine.SetUndoRecordingEnabled(false);
            resizer.RestoreAlbedoLayers(snapshot, layerCount, activeLayer);
            yield return null;

            int channelsBack = resizer.RestoreChannelLayers(snapshot);
            sessionState.Restore(paintEngine, resizer.paintMask, resizer.transparencyMask,
                                 resizer.submeshVisibility,
                                 resizer.robloxAvatar, resizer.robloxR15Avatar,
                                 resizer.polytoriaAvatar, resizer.robloxDynamicHead);

            // 7. The built resolution stays only while every part is still square at it.
            int newCount = paintEngine.GetSubmeshCount();
            lastNewCount = newCount;
            int addedCount = Mathf.Max(0, newCount - oldCount);
            // Example: prior 2048 and every part 2048x2048 keeps 2048; any part 1024x2048 drops it
            // to 0.
            paintEngine.builtPaintResolution =
                AllSquareAt(paintEngine, priorBuilt) ? priorBuilt : 0;

            // 8. Re-letter the share groups for the appended slots: each new part is lettered
            //    from its source part.
            string groupLetters = "";
            // Letters are rebuilt only when exactly one part was appended per slot; otherwise
            // source indices would not line up.
            if (merge.shareGroups != null && addedCount == slots.Count)
            {
                int[] built = oldLetters;
                int builtCount = oldCount;
                for (int i = 0; i < slots.Count; i++)
                {
                    // Each call extends the array by one slot, lettered like srcPositional[i].
                    built = MeshMergeController.BuildLetters(built, builtCount, builtCount + 1,
                                                             srcPositional[i]);
                    builtCount++;
                }
                merge.shareGroups.Record(model, built);
                groupLetters = ExportShareGroups.ToText(built);
            }

            Physics.SyncTransforms();
            if (merge.projectManager != null)
            {
                merge.projectManager.MarkAssetsDirty();
            }
            if (merge.exportDirty != null)
            {
                merge.exportDirty.MarkDirty("a part was split off with the Scalpel");
            }
            lastMs = (Time.realtimeSinceStartup - t0) * 1000f;
            splitsMade++;
            string result = "Scalpel: split " + lastPieceTris.ToString("N0") + " triangles off "
                          + lastSourceName + " as a new part, "
                          + (addedCount == 1 ? newNames[0] : addedCount + " parts") + ". It keeps"
                          + " its paint and shares " + lastSourceName + "'s UV map; it has its"
                          + " own row in Meshes > Materials and exports as its own part."
                          + (channelsBack > 0 ? " " + channelsBack + " PBR channel"
                             + (channelsBack == 1 ? "" : "s") + " kept." : "")
                          + " Undo history was cleared.";
            Debug.Log("[ScalpelSplit] source='" + lastSourceName + "' new='"
                      + string.Join("', '", newNames.ToArray()) + "' slots=" + slots.Count
                      + " tris=" + lastPieceTris + " verts=" + lastPieceVerts
                      + " polygons=" + lastPiecePolygons + " mirrored=" + ScalpelPieceBuilder.lastMirrored
                      + " parts " + oldCount + " -> " + newCount
                      + " layers=" + layerCount
                      + " channels=" + channelsBack + " letters='" + groupLetters
                      + "' ms=" + lastMs.ToString("F0"));
            completed = true;
            Finish(true, result);
            if (selectNewPart && submeshSelection != null && addedCount > 0)
            {
                submeshSelection.Select(oldCount);
            }
        }
        finally
        {
            // Once the teardown ran, the undo history is cleared and the undo recording that was
            // switched off comes back on for the next pass.
            if (tornDown && paintEngine != null)
            {
                paintEngine.ClearUndoHistory();
                paintEngine.SetUndoRecordingEnabled(true);
            }
            // The captured look goes back on, on refused paths too.
            if (tornDown && lookState != null)
            {
                lookState.RestoreNowAndLater();
            }
            ReleaseCaptures();
            busy = false;
            if (merge != null)
            {
                merge.busy = false;
            }
            if (!completed && string.IsNullOrEmpty(lastMessage))
            {
                Finish(false, "Scalpel Split stopped part way through. Check the console.");
            }
        }
    }

    // baseName, "<trimmed base> 2", "<trimmed base> 3", ... until nothing is taken.
    public static string UniqueName(string baseName, HashSet<string> taken)
    {
        string b = string.IsNullOrEmpty(baseName) ? "Part" : baseName;
        int n = 2;
        int sp = b.LastIndexOf(' ');
        // A trailing number from 2 to 99999 continues the count. Example: "Arm 3" with "Arm 4"
        // taken gives "Arm 5"; "Arm 1" gives "Arm 1 2".
        if (sp > 0 && sp < b.Length - 1 && int.TryParse(b.Substring(sp + 1), out int k)
            && k >= 2 && k < 100000)
        {
            n = k + 1;
            b = b.Substring(0, sp);
        }
        for (int guard = 0; guard < 100000; guard++)
        {
            string cand = b + " " + n;
            if (taken == null || !taken.Contains(cand))
            {
                return cand;
            }
            n++;
        }
        // Reached only after 100000 taken candidates; this name is not checked.
        return b + " " + n;
    }

    private static bool AllSquareAt(PaintEngine paintEngine, int px)
    {
        if (px <= 0 || paintEngine == null)
        {
            return false;
        }
        int count = paintEngine.GetSubmeshCount();
        for (int s = 0; s < count; s++)
        {
            Vector2Int r = paintEngine.GetSubmeshResolution(s);
            if (r.x != px || r.y != px)
            {
                return false;
            }
        }
        return true;
    }

    // The import's model root, from whichever reference the session has for it.
    private GameObject CurrentModel()
    {
        if (merge == null)
        {
            return null;
        }
        // The merge controller's own importer wins over the app manager's.
        if (merge.modelImporter != null)
        {
            return merge.modelImporter.currentModel;
        }
        if (merge.appManager != null && merge.appManager.modelImporter != null)
        {
            return merge.appManager.modelImporter.currentModel;
        }
        return null;
    }

    private void ReleaseCaptures()
    {
        if (snapshot != null)
        {
            snapshot.Release();
            Destroy(snapshot);
            snapshot = null;
        }
        if (sessionState != null)
        {
            sessionState.Release();
            Destroy(sessionState);
            sessionState = null;
        }
    }

    private void Finish(bool ok, string message)
    {
        lastSucceeded = ok;
        lastMessage = message;
        if (ok)
        {
            Debug.Log("[ScalpelSplit] " + message);
        }
        else
        {
            Debug.LogWarning("[ScalpelSplit] " + message);
        }
        if (statusBar != null)
        {
            statusBar.SetStatus(message);
        }
    }

    private void OnDestroy()
    {
        // Destroying the component mid-split still releases the captured snapshot and session
        // state.
        ReleaseCaptures();
    }
}
