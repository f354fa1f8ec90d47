using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The TERRAIN SIZE sidebar section: how big the terrain is in real life -
/// an ant mound, a house lot, a mountain range. The plate looks the same on
/// screen at any size, so this only changes what every physical readout
/// means: the grid, the scale figure, the area, roads and the export
/// (TerrainBuilderModelScale decides what one meter of that measured size is
/// inside a file).
///
/// Width and Length are typed together here. With the same aspect a new
/// size is a rescale; with a new aspect the apply button becomes Rebuild
/// Terrain and the sentence above it explains what happens.
///
/// Enter in a field applies it; leaving the field only reads it into the
/// pending values. Update is a slow clock and only writes labels.
/// </summary>
public class TerrainBuilderSizeSection : MonoBehaviour
{
    public TerrainBuilderSize size;
    public TerrainBuilderTool tool;       // readouts: the terrain's grid
    public UIThemeController theme;
    public TerrainBuilderModelScale modelScale;   // the export readout

    public TextField widthField;
    public TextField lengthField;
    public TextField reliefField;
    public DarkDropdown presetDropdown;
    public Label sentence;       // what this size does to the terrain
    public Label readouts;       // Area / grid / relief / export
    public Button applyBtn;      // Rebuild Terrain in the rebuild look

    public float refreshInterval = 0.4f;

    // Pending (typed, not yet applied) values, so a partial number typed by
    // hand never changes the plate mid-keystroke.
    public float pendingW;
    /// <summary>
    /// Both pending values are reset from the model whenever Sync runs while neither size field has
    /// focus.
    /// </summary>
    public float pendingL;

    List<TerrainBuilderSizePreset> presets;
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();
    float nextRefresh;
    bool built;
    /// <summary>
    /// This starts false, matching the Apply Size look the button is created with.
    /// </summary>
    bool rebuildLook;            // the apply-button mode the theme last got

    /// <summary>Builds the section into `body`.</summary>
    public void Build(VisualElement body)
    {
        // On this early return, built stays false, so Update and Sync do nothing.
        if (body == null || size == null) return;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        pendingW = size.widthMeters;
        pendingL = size.lengthMeters;

        Note(body, "How big the terrain is in real life - an ant mound, a house lot, a mountain range. The plate looks the same on screen at any size; the scale grid, the readouts, the scale figure, roads and the export all use this. Type any unit: 30 cm, 100 ft, 2.5 mi.");

        presets = TerrainBuilderSizePresets.All();
        var pRow = Row(body, "Preset");
        presetDropdown = new DarkDropdown { theme = theme, placeholder = "Pick a starting size" };
        presetDropdown.style.flexGrow = 1;
        presetDropdown.SetChoices(PresetLabels());
        presetDropdown.onIndexChanged += PickPreset;
        pRow.Add(presetDropdown);

        widthField = LengthRow(body, "Width", "Left to right as the terrain first appears (the plate's X).", true, false);
        lengthField = LengthRow(body, "Length", "Front to back as the terrain first appears (the plate's Y).", false, false);

        segments.Add(SidebarSegmentRow.Build(body, theme, "Proportions", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "locked", label = "Locked", tooltip = "Typing one side moves the other with it: a rescale, the terrain is kept." },
            new SegmentedControl.Option { value = "free", label = "Free", tooltip = "Width and Length are typed separately. New proportions rebuild the terrain." },
        }, () => size.lockProportions ? "locked" : "free",
           v => { size.lockProportions = v == "locked"; size.Changed(); SyncSentence(); },
           "Locked keeps the terrain's shape, so a new size is only a rescale. Free lets you type a lot's real width and length; new proportions rebuild the terrain."));
        segments.Add(SidebarSegmentRow.Build(body, theme, "New Shape", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "stretch", label = "Stretch", tooltip = "The sculpt is stretched to the new outline." },
            new SegmentedControl.Option { value = "extend", label = "Extend", tooltip = "The sculpt keeps its real size, centered; the edges carry outward or are cut off." },
        }, () => size.resizeMode == 1 ? "extend" : "stretch",
           v => { size.resizeMode = v == "extend" ? 1 : 0; size.Changed(); SyncSentence(); },
           "Only when the proportions change (a rebuild): Stretch fits what you sculpted to the new outline; Extend keeps every hill its real size and adds or cuts ground at the edges."));
        segments.Add(SidebarSegmentRow.Build(body, theme, "Hills", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "scale", label = "Scale Too", tooltip = "Twice the size = hills twice as tall: the model is simply bigger." },
            new SegmentedControl.Option { value = "keep", label = "Keep Height", tooltip = "Hills keep their meters: a bigger plot, the same hills, gentler slopes." },
        }, () => size.keepHillHeights ? "keep" : "scale",
           v => { size.keepHillHeights = v == "keep"; size.Changed(); SyncSentence(); },
           "When the size changes, do the hills grow with it (Scale Too) or stay the same height in meters (Keep Height, done with the Height knob)?"));

        sentence = Note(body, "");
        applyBtn = MakeButton("Apply Size", "Use the Width and Length above.", ApplyPending);
        body.Add(applyBtn);

        readouts = Note(body, "");
        readouts.style.marginTop = 8;

        reliefField = LengthRow(body, "Relief", "Lowest to highest point. Type a height to set the Height knob so the terrain is exactly that tall.", false, true);

        segments.Add(SidebarSegmentRow.Build(body, theme, "Figure", new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "show", label = "Show", tooltip = "A real-size figure stands at the near corner." },
            new SegmentedControl.Option { value = "hide", label = "Hide", tooltip = "No figure." },
        }, () => size.showFigure ? "show" : "hide", v => { size.showFigure = v == "show"; size.Changed(); },
           "A size reference at its real height near the corner closest to you - a person on a house lot, a Space Shuttle on farmland, the Eiffel Tower on a mountain range. Shows when Info on the top bar is lit."));

        // Unsubscribing first means that calling Build again never attaches Sync twice.
        size.OnChanged -= Sync;
        size.OnChanged += Sync;
        if (UnitDisplay.Instance != null)
        {
            // This uses the same unsubscribe-then-subscribe pattern, so a repeated Build leaves
            // only one units handler.
            UnitDisplay.Instance.OnChanged -= UnitsChanged;
            UnitDisplay.Instance.OnChanged += UnitsChanged;
        }
        built = true;
        Sync();
    }

    void OnDestroy()
    {
        if (size != null) size.OnChanged -= Sync;
        if (UnitDisplay.Instance != null) UnitDisplay.Instance.OnChanged -= UnitsChanged;
    }

    void UnitsChanged()
    {
        // Preset labels are rebuilt because their text depends on the current unit system.
        if (presetDropdown != null) presetDropdown.SetChoices(PresetLabels());
        Sync();
    }

    List<string> PresetLabels()
    {
        var l = new List<string>();
        for (int i = 0; i < presets.Count; i++) l.Add(presets[i].Label());
        return l;
    }

    void Update()
    {
        // Unscaled time keeps the readouts updating while timeScale is 0.
        if (!built || Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + refreshInterval;
        SyncReadouts();
        SyncSentence();
    }

    /// Rebuild the labels from the model. Called on size changes and unit
    /// changes.
    public void Sync()
    {
        if (!built || size == null) return;
        // A field still being typed in is not re-drawn: its own commit paths
        // (the key-down / focus-out) refresh it.
        if (!Focused(widthField) && !Focused(lengthField))
        {
            pendingW = size.widthMeters;
            pendingL = size.lengthMeters;
            widthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingW));
            lengthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingL));
        }
        SidebarSegmentRow.RefreshAll(segments);
        SyncPresetIndex();
        SyncSentence();
        SyncReadouts();
    }

    void SyncPresetIndex()
    {
        int idx = -1;
        for (int i = 0; i < presets.Count; i++)
            if (Mathf.Abs(presets[i].widthMeters / size.widthMeters - 1f) < 0.002f &&
                Mathf.Abs(presets[i].lengthMeters / size.lengthMeters - 1f) < 0.002f) idx = i;
        presetDropdown.SetIndex(idx);
    }

    void SyncSentence()
    {
        if (sentence == null || size == null) return;
        sentence.text = size.ActionSentence(pendingW, pendingL);
        if (applyBtn != null)
        {
            // The button turns into Rebuild Terrain only when PlanAction returns 2 for the pending
            // size. Any other result keeps Apply Size.
            bool rebuild = size.PlanAction(pendingW, pendingL) == 2;
            string want = rebuild ? "Rebuild Terrain" : "Apply Size";
            if (applyBtn.text != want) applyBtn.text = want;
            // The accent border is only re-sent when the mode flips. rebuildLook records what the
            // theme was last given.
            if (theme != null && rebuild != rebuildLook) { rebuildLook = rebuild; theme.SetAccentBorder(applyBtn, rebuild); }
        }
    }

    void SyncReadouts()
    {
        if (readouts == null || size == null) return;
        // If there is no tool, 512 is used as the resolution for the grid preview.
        int res = tool != null ? TerrainBuilderTool.ClampResolution(tool.resolution) : 512;
        string grid, relief;
        if (size.HasTerrain())
        {
            grid = tool.field.w + " x " + tool.field.h + " points, one every " + UnitDisplay.FormatSpanMeters(size.PointSpacingMeters());
        }
        else
        {
            size.GridForCurrent(res, out int gw, out int gh);
            grid = gw + " x " + gh + " points (next New Terrain), one every " + UnitDisplay.FormatSpanMeters(size.PointSpacingMeters());
        }
        // The relief reads "flat" when the height span is exactly zero.
        relief = size.HasTerrain()
            ? (size.ReliefMeters() > 0f ? UnitDisplay.FormatSpanMeters(size.ReliefMeters()) + " lowest to highest" : "flat")
            : "no terrain yet";
        readouts.text =
            "Area: " + UnitDisplay.FormatAreaSqMeters(size.AreaSqMeters()) + "\n" +
            "Grid: " + grid + "\n" +
            "Relief: " + relief + "\n" +
            "Export: " + ExportText();
        // The relief field shows what the terrain IS until you type over it.
        if (reliefField != null && !Focused(reliefField))
            reliefField.SetValueWithoutNotify(size.HasTerrain() ? UnitDisplay.FormatSpanMeters(size.ReliefMeters()) : "");
    }

    string ExportText()
    {
        // With no model scale set, the export is treated as real size, one unit per meter.
        if (modelScale == null || modelScale.IsRealSize())
            return "1 unit = 1 m, so the file is " + size.SizeText() + ".";
        return "at " + modelScale.ScaleName() + ", " + TerrainBuilderSize.SizeText(modelScale.ModelMeters(size.widthMeters), modelScale.ModelMeters(size.lengthMeters)) + " as a model (MODEL SCALE below).";
    }

    void PickPreset(int i)
    {
        if (presets == null || i < 0 || i >= presets.Count) return;
        pendingW = presets[i].widthMeters;
        pendingL = presets[i].lengthMeters;
        widthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingW));
        lengthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingL));
        // A preset is applied at once, not just staged like typed values.
        size.Apply(pendingW, pendingL, false);
        SyncSentence();
    }

    /// The Apply / Rebuild Terrain button.
    void ApplyPending()
    {
        // Width is read before Length. In Locked mode, reading Width rescales pendingL and
        // rewrites the Length field, so the Length read that follows finds its own formatted text
        // and returns early.
        ReadField(widthField, true);
        ReadField(lengthField, false);
        size.Apply(pendingW, pendingL, false);
        SyncSentence();
    }

    /// Reads one TextField into the pending values; true if it was (or now
    /// is) a valid length, false - after putting the last good value back -
    /// if it was not a number at all.
    bool ReadField(TextField f, bool isWidth)
    {
        if (f == null) return false;
        float cur = isWidth ? pendingW : pendingL;
        string text = f.value;
        // If the text still matches the formatted pending value, the field was not edited, so it
        // is not re-parsed. Without this, the rounding in the display format would nudge the value
        // every time focus leaves an untouched field.
        if (text != null && text.Trim() == UnitDisplay.FormatSpanMeters(cur)) return true;
        bool imp = UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial();
        float want = LengthParse.ParseMeters(f.value, imp);
        // Anything that parses to zero or less, including text that is not a number, is rejected.
        // The last good value is put back and the pending values stay as they were.
        if (want <= 0f)
        {
            if (tool != null) tool.Say("Terrain: \"" + f.value + "\" is not a length - try 30 m, 100 ft or 2.5 mi.");
            f.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(cur));
            return false;
        }
        // This is a relative tolerance. At 100 m, any change of 1 cm or less counts as no change,
        // so parsing the displayed text back never creates a phantom resize.
        if (Mathf.Abs(want - cur) <= cur * 0.0001f) return true;

        if (isWidth)
        {
            // Locked: the pending length follows so the aspect holds.
            if (size.lockProportions) pendingL = pendingL * want / Mathf.Max(1e-9f, pendingW);
            pendingW = want;
        }
        else
        {
            // This mirrors the width case. 200 x 100 m with Length typed as 50 gives a Width of
            // 200 * 50 / 100 = 100.
            if (size.lockProportions) pendingW = pendingW * want / Mathf.Max(1e-9f, pendingL);
            pendingL = want;
        }
        // Clamping happens after the locked rescale, so both sides can move. Both fields are then
        // rewritten, because the side that was not typed in may have changed too.
        size.Clamp(ref pendingW, ref pendingL);
        widthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingW));
        lengthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(pendingL));
        SyncSentence();
        return true;
    }

    /// Enter in the relief field: an exact height becomes the Height knob.
    void ReliefEntered()
    {
        bool imp = UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial();
        float want = LengthParse.ParseMeters(reliefField.value, imp);
        if (want <= 0f)
        {
            if (tool != null) tool.Say("Terrain: \"" + reliefField.value + "\" is not a height - try 12 m or 40 ft.");
            // SyncReadouts puts the terrain's actual relief back into the field in place of the
            // rejected text.
            SyncReadouts();
            return;
        }
        // Only a positive height reaches the model.
        size.SetReliefMeters(want);
        SyncReadouts();
    }

    TextField LengthRow(VisualElement body, string label, string tip, bool isWidth, bool relief = false)
    {
        var row = Row(body, label);
        // isDelayed is false, so the value updates on every keystroke. Only Enter or focus-out
        // commits it.
        var f = new TextField { isDelayed = false };
        ToolbarNumberField.Apply(f);
        f.style.flexGrow = 1;
        f.tooltip = tip;
        row.Add(f);
        row.tooltip = tip;
        // TrickleDown catches Enter before the field's own key handling. StopPropagation keeps the
        // Enter from reaching any other handler.
        f.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            if (relief) ReliefEntered();
            else if (ReadField(f, isWidth)) size.Apply(pendingW, pendingL, false);
            e.StopPropagation();
        }, TrickleDown.TrickleDown);
        // Leaving a size field only reads it into the pending values and does not resize. Leaving
        // the relief field discards any typed height and shows the current relief again.
        f.RegisterCallback<FocusOutEvent>(_ => { if (relief) SyncReadouts(); else ReadField(f, isWidth); });
        return f;
    }

    VisualElement Row(VisualElement body, string label)
    {
        var r = new VisualElement();
        r.style.flexDirection = FlexDirection.Row;
        r.style.alignItems = Align.Center;
        r.style.marginTop = 6;
        var l = new Label(label);
        l.AddToClassList("slider-label");
        l.style.width = 74;
        l.style.flexShrink = 0;
        r.Add(l);
        body.Add(r);
        return r;
    }

    Label Note(VisualElement body, string text)
    {
        var l = new Label(text);
        l.AddToClassList("tint-note");
        l.style.whiteSpace = WhiteSpace.Normal;
        body.Add(l);
        return l;
    }

    static bool Focused(TextField f)
    {
        if (f == null || f.panel == null) return false;
        var cur = f.panel.focusController != null ? f.panel.focusController.focusedElement as VisualElement : null;
        // The focused element may be a child inside the TextField, so the check walks up through
        // its parents.
        while (cur != null)
        {
            if (cur == f) return true;
            cur = cur.parent;
        }
        return false;
    }

    Button MakeButton(string text, string tooltip, System.Action onClick)
    {
        var b = new Button { text = text, tooltip = tooltip };
        b.AddToClassList("tbtn");
        b.style.height = 28;
        b.style.marginTop = 6;
        b.clicked += onClick;
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }
}
