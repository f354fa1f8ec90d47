/*
 * Runs a mask generator over every part and turns the result into the model's selection.
 * StartSelect starts a coroutine that first makes sure the runner's inputs exist and then calls
 * Apply. Apply generates all masks and ramps each mapped texel through the Amount threshold into a
 * per-part alpha texture. It blits those textures into the selection mask's pick render textures
 * and records an undo step. Invert uses the same before/after snapshot scheme, and both undo
 * closures go through Restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns a MaskGenerator pick into the model's selection: each part's mask is thresholded
/// (Amount) with a smooth edge and blitted into the selection's pick textures, combined
/// as New, Add or Remove.
/// </summary>
public class GeneratorSelect : MonoBehaviour
{
    /// <summary>
    /// Values for combine. New clears the outlines and picks first, Add writes over what is already
    /// there, and Remove passes the removing flags to EndPickWrite.
    /// </summary>
    public const int CombineNew = 0;
    public const int CombineAdd = 1;
    public const int CombineRemove = 2;

    public MaskGeneratorRunner runner;
    public MaskGenInputCache cache;
    public SelectionMask selectionMask;
    public SelectionStore store;
    public PaintEngine paintEngine;     // used only to record the undo step

    /// <summary>
    /// amount is inverted into the threshold, so a higher amount selects more. With amount 0.5 and
    /// edgeSoftness 0.04, masks from 0.46 to 0.54 ramp into the selection.
    /// </summary>
    public float amount = 0.5f;         // ramp threshold
    public float edgeSoftness = 0.04f;  // half-width of the edge ramp
    public int combine = CombineNew;

    // What the last select did.
    public int lastParts;
    /// <summary>
    /// Mean ramped value over mapped texels, in percent. selectsRecorded counts the undo steps
    /// pushed by Apply and Invert.
    /// </summary>
    public float lastSelectedPercent;
    public int selectsRecorded;

    public bool isRunning;
    public string lastReport = "";

    public bool Available()
    {
        return runner != null && cache != null && selectionMask != null;
    }

    /// <summary>Runs the pick in the background, then selects. onProgress gets (0..1, msg).</summary>
    public void StartSelect(MaskGenerator gen, bool recordUndo,
                            Action<float, string> onProgress, Action<bool> onDone)
    {
        // Returns false at once when this component or the runner is already busy or a needed
        // reference is missing. This keeps this component from starting a second select while one
        // runs.
        if (isRunning || gen == null || !Available() || runner.isRunning)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartCoroutine(SelectRoutine(gen, recordUndo, onProgress, onDone));
    }

    IEnumerator SelectRoutine(MaskGenerator gen, bool recordUndo,
                              Action<float, string> onProgress, Action<bool> onDone)
    {
        isRunning = true;
        bool ok = false;
        // Input progress is scaled into 0..0.9, leaving room for 0.92 while selecting and 1 at the
        // end. The result callback sets ok, which is read only after the enumerator is drained.
        IEnumerator inputs = runner.EnsureInputs(false,
            (f, m) => { if (onProgress != null) onProgress(f * 0.9f, m); },
            r => { ok = r; });
        while (inputs.MoveNext()) yield return inputs.Current;
        bool result = false;
        // On failure the cache's own report is passed on and Apply is skipped, so the selection
        // stays as it was.
        if (!ok) lastReport = gen.DisplayName + ": no selection (" + cache.lastReport + ")";
        else
        {
            if (onProgress != null) onProgress(0.92f, "Selecting");
            // Yields one frame so the 0.92 progress can appear before the synchronous Apply runs.
            yield return null;
            result = Apply(gen, recordUndo);
        }
        isRunning = false;
        if (onProgress != null) onProgress(1f, null);
        Debug.Log("[GeneratorSelect] " + lastReport);
        if (onDone != null) onDone(result);
    }

    public bool Apply(MaskGenerator gen, bool recordUndo)
    {
        // Both loops are bounded by GenerateAll's count and by cache.parts.Count. Parts beyond
        // either bound are skipped.
        int parts = runner.GenerateAll(gen);
        lastParts = parts;

        // Bake per part, in mapped-texel space.
        float threshold = 1f - Mathf.Clamp01(amount);
        // soft is floored so range is never zero in the division below.
        float soft = Mathf.Max(1e-4f, edgeSoftness);
        float min = threshold - soft;
        float range = 2f * soft;
        Texture2D[] bakedPng = new Texture2D[parts];
        long mapped = 0;
        double baked = 0;
        for (int p = 0; p < parts && p < cache.parts.Count; p++)
        {
            MaskGenInputs part = cache.parts[p];
            float[] m = runner.lastMasks[p];
            if (part == null || m == null || part.mapped == null) continue;
            int count = part.resolution * part.resolution;
            Color[] colors = new Color[count];
            for (int i = 0; i < count; i++)
            {
                if (!part.mapped[i]) { colors[i] = new Color(1f, 1f, 1f, 0f); continue; }
                // Clamped linear ramp followed by smoothstep. With min 0.46 and range 0.08, a mask
                // of 0.5 gives t 0.5 and value 0.5, while a mask of 0.48 gives t 0.25 and value
                // 0.15625.
                float t = Mathf.Clamp01((m[i] - min) / range);
                float value = t * t * (3f - 2f * t);
                colors[i] = new Color(1f, 1f, 1f, value);
                mapped++;
                baked += value;
            }
            bakedPng[p] = runner.ColorsToTexture(colors, part.mapped, part.resolution, false);
        }
        lastSelectedPercent = mapped > 0 ? (float)(100.0 * baked / mapped) : 0f;
        // Less than half a texel's worth of selection counts as nothing. This check comes before
        // any clear or write, so the textures are freed and the selection is untouched.
        if (baked < 0.5)
        {
            DestroyAll(bakedPng);
            lastReport = gen.DisplayName + ": nothing passes at this Amount - raise Amount. Selection unchanged.";
            return false;
        }

        // Undo closure: the outline store plus the pick textures.
        List<SelectionData> outlinesBefore = CloneAll(store != null ? store.items : null);
        // The before-state is captured ahead of the New clear so undo can restore the previous
        // outlines and picks. Picks are read only when undo is being recorded.
        Texture2D[] picksBefore = recordUndo ? selectionMask.ReadPicks() : null;
        bool enabledBefore = selectionMask.maskEnabled;
        bool invertedBefore = selectionMask.inverted;

        // A New drops the drawn outlines and the picks; Add/Remove keep what is already selected.
        if (combine == CombineNew)
        {
            if (store != null) store.Clear();
            selectionMask.ClearPicks();
            selectionMask.ResetMode();
        }

        // Blit into the pick array, indexed by each part's positional slot.
        List<RenderTexture> array = selectionMask.BeginPickWrite();
        // When no pick array is available, the baked textures are freed and Apply returns false
        // without recording an undo step.
        if (array == null)
        {
            DestroyAll(bakedPng);
            lastReport = gen.DisplayName + ": the model is not ready for a selection.";
            return false;
        }
        for (int p = 0; p < parts && p < cache.parts.Count; p++)
        {
            if (bakedPng[p] == null) continue;
            // Each part is written to the slot given by its positional value, not by its index.
            // Out-of-range or empty slots are skipped.
            int pos = cache.parts[p].positional;
            if (pos < 0 || pos >= array.Count || array[pos] == null) continue;
            Graphics.Blit(bakedPng[p], array[pos]);
        }
        DestroyAll(bakedPng);

        bool removing = combine == CombineRemove;
        selectionMask.EndPickWrite(array, removing, removing);
        selectionMask.MarkDirty();

        if (recordUndo && paintEngine != null && paintEngine.undoJournal != null)
        {
            // The after-state is read once the write has ended, so redo brings back exactly what
            // Apply produced.
            List<SelectionData> outlinesAfter = CloneAll(store != null ? store.items : null);
            Texture2D[] picksAfter = selectionMask.ReadPicks();
            bool enabledAfter = selectionMask.maskEnabled;
            bool invertedAfter = selectionMask.inverted;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("generator selection",
                () => Restore(outlinesBefore, picksBefore, enabledBefore, invertedBefore),
                () => Restore(outlinesAfter, picksAfter, enabledAfter, invertedAfter)));
            selectsRecorded++;
        }

        string how = removing ? "removed from the selection"
                   : combine == CombineAdd ? "added to the selection" : "selected";
        lastReport = gen.DisplayName + ": " + lastSelectedPercent.ToString("0.0")
                   + "% of the surface " + how + " on " + parts + " part" + (parts == 1 ? "" : "s")
                   + ". Paint lands only inside it; Esc drops it.";
        return true;
    }

    /// <summary>
    /// Invert the current selection into picks. The whole edit is one undo step
    /// (the outlines are snapshot both ways).
    /// </summary>
    public bool Invert(bool recordUndo)
    {
        if (selectionMask == null)
        {
            lastReport = "Invert: there is no selection system here.";
            return false;
        }
        List<SelectionData> outlinesBefore = CloneAll(store != null ? store.items : null);
        Texture2D[] picksBefore = recordUndo ? selectionMask.ReadPicks() : null;
        bool enabledBefore = selectionMask.maskEnabled;
        bool invertedBefore = selectionMask.inverted;
        // Read before inverting so the report can tell an empty selection that became everything
        // from a real inversion.
        bool wasSelected = selectionMask.HasSelection;

        if (!selectionMask.InvertIntoPicks())
        {
            lastReport = "Invert: the model is not ready for a selection.";
            return false;
        }
        // Set after a successful invert so the recorded after-state has the mask switched on.
        selectionMask.maskEnabled = true;

        if (recordUndo && paintEngine != null && paintEngine.undoJournal != null)
        {
            List<SelectionData> outlinesAfter = CloneAll(store != null ? store.items : null);
            Texture2D[] picksAfter = selectionMask.ReadPicks();
            bool enabledAfter = selectionMask.maskEnabled;
            bool invertedAfter = selectionMask.inverted;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep("invert selection",
                () => Restore(outlinesBefore, picksBefore, enabledBefore, invertedBefore),
                () => Restore(outlinesAfter, picksAfter, enabledAfter, invertedAfter)));
            selectsRecorded++;
        }

        if (!selectionMask.hasPicks)
            lastReport = "Selection inverted: nothing is left selected (it covered everything).";
        else if (!wasSelected)
            lastReport = "Nothing was selected, so Invert selected the whole model. Esc drops it.";
        else
            lastReport = "Selection inverted: paint now lands only where it was not. Esc drops it.";
        return true;
    }

    public void Restore(List<SelectionData> outlines, Texture2D[] picks,
                        bool maskEnabled, bool maskInverted)
    {
        if (selectionMask == null) return;
        // Outlines are cloned again so the lists held by the undo closures never go into the store
        // itself. This lets one step be undone and redone repeatedly.
        if (store != null) store.ReplaceAll(CloneAll(outlines));
        selectionMask.WritePicks(picks);
        selectionMask.maskEnabled = maskEnabled;
        selectionMask.inverted = maskInverted;
        selectionMask.MarkDirty();
    }

    /// <summary>
    /// A null source gives an empty list and null entries are dropped, so the snapshot can be
    /// shorter than the store.
    /// </summary>
    static List<SelectionData> CloneAll(List<SelectionData> src)
    {
        List<SelectionData> o = new List<SelectionData>();
        if (src == null) return o;
        for (int i = 0; i < src.Count; i++) if (src[i] != null) o.Add(src[i].Clone());
        return o;
    }

    static void DestroyAll(Texture2D[] tex)
    {
        if (tex == null) return;
        for (int i = 0; i < tex.Length; i++) if (tex[i] != null) UnityEngine.Object.Destroy(tex[i]);
    }
}
