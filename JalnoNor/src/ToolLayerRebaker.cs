/*
 * Rebakes tool work that blends with the paint below, so that it matches the layers it sits on.
 * RebakeBlended either hands the whole job to the vector stack's in-order repaint or walks decals,
 * tracks and vines itself. In the per-tool path, undo recording is paused for the duration and
 * restored in a finally block. HasBlendedWork answers the cheaper question of whether any such
 * work exists. Both methods first call WireLate, which fills missing tool references by a scene
 * search that runs at most once a second.
 */
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;

// Rebakes tool layers whose work blends with what lies below. In stack-order mode the vector
// stack repaints everything bottom-up; otherwise decals, tracks and vines are rebaked one by one
// with undo recording paused.

public class ToolLayerRebaker : MonoBehaviour
{
    public bool enableRebake = true;
    public bool useStackOrder = true;

    public PaintEngine paintEngine;
    public PbrDecalTool decalTool;
    public RibbonPathTool trackTool;
    public VinePathTool vineTool;
    public SaveDirtySet saveDirty;
    public VectorStack stack;

    public int rebakes = 0;
    public int lastDecalBakes = 0;
    public int lastTrackBakes = 0;
    public int lastVineBakes = 0;
    public float lastMs = 0;

    private float nextWireTry = 0;

    public void WireLate()
    {
        // Returns at once when all four references are set. Otherwise the search below runs at
        // most once per second of unscaled time, so a reference that stays missing costs one scene
        // scan a second rather than one per call.
        if (decalTool != null && trackTool != null && vineTool != null && saveDirty != null) return;
        if (Time.unscaledTime < nextWireTry) return;
        nextWireTry = Time.unscaledTime + 1f;
        // The true argument lets the search find components on inactive objects as well.
        if (decalTool == null) decalTool = FindObjectOfType<PbrDecalTool>(true);
        if (trackTool == null) trackTool = FindObjectOfType<RibbonPathTool>(true);
        if (vineTool == null) vineTool = FindObjectOfType<VinePathTool>(true);
        if (saveDirty == null) saveDirty = FindObjectOfType<SaveDirtySet>(true);
    }

    // Blended work covers decals, tracks and vines.
    public bool HasBlendedWork()
    {
        WireLate();
        // Decals count as one block: the store must hold items, and the baker must have baked at
        // least once and be set to blend below.
        if (decalTool != null && decalTool.baker != null && decalTool.store != null
            && decalTool.store.items.Count > 0 && decalTool.baker.bakes > 0 && decalTool.baker.blendBelow) return true;

        if (trackTool != null && trackTool.store != null && trackTool.baker != null)
        {
            for (int i = 0; i < trackTool.store.items.Count; i++)
            {
                RibbonPathData p = trackTool.store.items[i];
                // A track counts only if it blends below and the baker already holds a bake record
                // for it, so a track that was never baked does not make this true.
                if (p != null && p.blendBelow && trackTool.baker.HasRecord(p)) return true;
            }
        }

        if (vineTool != null && vineTool.store != null && vineTool.baker != null)
        {
            for (int i = 0; i < vineTool.store.items.Count; i++)
            {
                VinePathData v = vineTool.store.items[i];
                if (v != null && v.blendBelow && vineTool.baker.HasRecord(v)) return true;
            }
        }
        return false;
    }

    public int RebakeBlended()
    {
        // Returns 0 when disabled or without an engine, leaving the counters and lastMs from the
        // previous call untouched.
        if (!enableRebake || paintEngine == null) return 0;
        WireLate();
        Stopwatch sw = Stopwatch.StartNew();
        // The counters are reset so they describe only this call; in stack-order mode they stay at
        // zero.
        lastDecalBakes = 0;
        lastTrackBakes = 0;
        lastVineBakes = 0;

        // Stack-order repaint: the stack owns the bake order in this mode.
        if (useStackOrder)
        {
            // If no stack is found, the code falls through to the per-tool path below, even in
            // stack-order mode.
            if (stack == null) stack = FindObjectOfType<VectorStack>(true);
            if (stack != null)
            {
                // The stack's count is returned as is. This path skips the undo pause and the
                // dirty-marking done by the per-tool path, and rebakes rises only when the count
                // is positive.
                int did0 = stack.RepaintAllInOrder(true);
                if (did0 > 0) rebakes++;
                sw.Stop();
                lastMs = (float)sw.Elapsed.TotalMilliseconds;
                return did0;
            }
        }

        // The controllers returned here are handed back to ResumeUndoRecording in the finally
        // block, so recording resumes even if a bake throws.
        List<XDPaint.States.StatesController> paused = paintEngine.PauseUndoRecording();
        try
        {
            // 1. Decals: rebaked together, only when nothing is left uncommitted.
            if (decalTool != null && decalTool.baker != null && decalTool.store != null)
            {
                PbrDecalBaker b = decalTool.baker;
                // Any uncommitted decal work blocks the whole decal rebake, because all decals are
                // baked together in a single call.
                if (b.blendBelow && decalTool.store.items.Count > 0 && b.bakes > 0 && !b.HasUncommitted())
                {
                    Transform model0 = decalTool.ModelRoot();
                    if (model0 != null)
                    {
                        b.Bake(model0, false);
                        b.ForgetUncommitted();
                        lastDecalBakes++;
                    }
                }
            }

            // 2. Tracks: each blended, already baked and unchanged track is rebaked from its curve.
            if (trackTool != null && trackTool.baker != null && trackTool.store != null)
            {
                Transform model1 = trackTool.ModelRoot();
                RibbonPathBaker tb = trackTool.baker;
                // A missing model root is tested in the loop condition, so no track is baked when
                // it is null.
                for (int i = 0; model1 != null && i < trackTool.store.items.Count; i++)
                {
                    RibbonPathData p = trackTool.store.items[i];
                    // Tracks edited since their last bake are skipped: a track with revision 5 and
                    // bakedRevision 4 is left alone.
                    if (p == null || !p.blendBelow || !tb.HasRecord(p) || p.revision != p.bakedRevision) continue;
                    if (tb.HasUncommitted(p)) continue;                 // mid-draw live edit
                    tb.Bake(p, trackTool.GetCurve(p), model1, false);
                    tb.ForgetUncommitted(p);
                    lastTrackBakes++;
                }
            }

            // 3. Vines: the same rules, rebaked from their growth.
            if (vineTool != null && vineTool.baker != null && vineTool.store != null && vineTool.ModelRoot() != null)
            {
                VinePathBaker vb = vineTool.baker;
                for (int i = 0; i < vineTool.store.items.Count; i++)
                {
                    VinePathData d = vineTool.store.items[i];
                    if (d == null || !d.blendBelow || !vb.HasRecord(d) || d.revision != d.bakedRevision) continue;
                    if (vb.HasUncommitted(d)) continue;
                    vb.Bake(d, vineTool.GetGrowth(d), false);
                    vb.ForgetUncommitted(d);
                    lastVineBakes++;
                }
            }
        }
        finally
        {
            paintEngine.ResumeUndoRecording(paused);
        }

        // The counted bakes are the per-tool bakes from this call; nothing above adds to them when
        // a tool's references are missing.
        int did = lastDecalBakes + lastTrackBakes + lastVineBakes;
        if (did > 0 && saveDirty != null && paintEngine.activePaintManagers != null)
        {
            // Each active paint manager index is marked as a dirty submesh; three managers mark
            // submeshes 0, 1 and 2.
            for (int s = 0; s < paintEngine.activePaintManagers.Count; s++) saveDirty.MarkSubmesh(s);
        }
        if (did > 0) rebakes++;

        sw.Stop();
        lastMs = (float)sw.Elapsed.TotalMilliseconds;
        return did;
    }
}
