/*
 * Builds the rows of a dark dropdown for choosing a palette, keeping five parallel lists per row:
 * label, display kind, row kind, argument and resolved id. Build fills them from the reptile ids,
 * the brush colour, the live gradient and a gradient preset library. Resolve turns a row back into
 * a palette id, and RowOf finds the row whose id was recorded at build time.
 */
using JalnoNor.ScaleFactory;
using System;
using System.Collections.Generic;
using CW.Common;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace JalnoNor.ScaleFactory { public class ScalePaletteRows {
    public const string KindHeader = "header", KindId = "id", KindBrush = "brush", KindCurrent = "current", KindLibrary = "lib";
    public PaintEngine paintEngine; public GradientManager liveGradient;

    /// <summary>
    /// Rows come in this order: reptile ids, plain choices, the current gradient, user gradients
    /// (slots from BuiltInCount up) and then built-in presets (slots below BuiltInCount).
    /// </summary>
    public void Build(List<string> reptileIds)
    {
        labels.Clear(); kinds.Clear(); rowKind.Clear(); rowArg.Clear(); rowIds.Clear();
        FindSources();
        Header("REPTILE");
        bool greyscale = false;
        foreach (var id in reptileIds)
        {
            // "none" gets no reptile row; it reappears as Grayscale under PLAIN.
            if (id == "none") { greyscale = true; continue; }
            Item(ScalePalettes.Find(id).label, KindId, id);
        }
        Header("PLAIN");
        if (greyscale) Item("Grayscale", KindId, "none");
        if (paintEngine != null) Item("Brush color #" + ColorUtility.ToHtmlStringRGB(paintEngine.brushColor), KindBrush, "");
        GradientPresetLibrary lib = Library();
        if (liveGradient != null) { Header("CURRENT GRADIENT"); Item("Current: " + liveGradient.PresetName, KindCurrent, ""); }
        if (lib != null)
        {
            if (lib.Count > lib.BuiltInCount)
            {
                Header("MY GRADIENTS");
                for (int i = lib.BuiltInCount; i < lib.Count; i++) Item(lib.NameOf(i), KindLibrary, i.ToString());
            }
            Header("GRADIENT PRESETS");
            for (int i = 0; i < lib.BuiltInCount; i++) Item(lib.NameOf(i), KindLibrary, i.ToString());
        }
        // rowIds records each row's id as of this build, so after the brush or live gradient
        // changes, RowOf can miss a row that Resolve would now match.
        for (int i = 0; i < rowKind.Count; i++) rowIds.Add(Resolve(i));
    }

    // The id a row stands for now. Brush and current gradient are read when asked, not when
    // the list was built.
    public string Resolve(int r)
    {
        if (r < 0 || r >= rowKind.Count) return "";
        string k = rowKind[r];
        if (k == KindId) return rowArg[r];
        if (k == KindBrush) return paintEngine != null ? ScaleCustomPalettes.TintId(paintEngine.brushColor) : "";
        if (k == KindCurrent)
        {
            if (liveGradient == null) return "";
            // The "Custom" preset name is replaced before the id is built.
            string name = liveGradient.PresetName; if (name == "Custom") name = "Current gradient";
            return ScaleCustomPalettes.GradientId(name, liveGradient.StopsText());
        }
        if (k == KindLibrary)
        {
            GradientPresetLibrary lib = Library(); int slot;
            if (lib == null || !int.TryParse(rowArg[r], out slot)) return "";
            return ScaleCustomPalettes.GradientId(lib.NameOf(slot), lib.StopsTextOf(slot));
        }
        return "";
    }

    /// <summary>
    /// Null or empty ids give -1, so header rows, which resolve to "", are never matched.
    /// </summary>
    public int RowOf(string id) { return string.IsNullOrEmpty(id) ? -1 : rowIds.IndexOf(id); }

    /// <summary>
    /// Both helpers append to all four lists, keeping one index per row across them.
    /// </summary>
    private void Header(string text) { labels.Add(text); kinds.Add(DarkDropdown.RowKind.Header); rowKind.Add(KindHeader); rowArg.Add(""); }
    private void Item(string text, string kind, string arg) { labels.Add(text); kinds.Add(DarkDropdown.RowKind.Item); rowKind.Add(kind); rowArg.Add(arg); }

    // Finds inactive objects too.
    private void FindSources()
    {
        if (paintEngine == null) paintEngine = GameObject.FindObjectOfType<PaintEngine>(true);
        if (liveGradient == null) liveGradient = GradientManager.FindLive();
    }

    private GradientPresetLibrary Library()
    {
        if (liveGradient == null) return GameObject.FindObjectOfType<GradientPresetLibrary>(true);
        // When presets is null, StopsText is called before presets is read; the result may still
        // be null.
        if (liveGradient.presets == null) liveGradient.StopsText();
        return liveGradient.presets;
    }

    // What is shown, parallel rows:
    public List<string> labels = new List<string>();
    public List<DarkDropdown.RowKind> kinds = new List<DarkDropdown.RowKind>();
    public List<string> rowKind = new List<string>();   // a ScalePaletteRows.Kind*
    public List<string> rowArg = new List<string>();    // a reptile id or a slot
    public List<string> rowIds = new List<string>();    // Resolve of every row
    }}
