/*
 * Builds the model-scale controls in a sidebar and keeps them in step with the modelScale and size
 * components. Build creates a scale dropdown, a ratio field, a file-unit segment row, two
 * model-size fields and a readout label. It then subscribes Sync to the change events of
 * modelScale, size and UnitDisplay, and OnDestroy removes those subscriptions. User edits go to
 * modelScale setters, and Sync writes the current values back into every control except a text
 * field that holds focus. Update also redraws just the readout on a timer, and nothing runs until
 * Build has finished.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Sidebar section for the model scale the terrain is exported at (model:real). The terrain is still
/// designed in real meters; this only changes the size the exported files carry.
///
/// Pick a scale or type a ratio, pick the unit the slicing software expects, or type the model's size
/// on the table and the real size is set to match.
///
/// Units are the classic trap - an STL writes bare numbers. Auto picks meters at real size and
/// millimeters at a model scale.</summary>
public class TerrainBuilderModelScaleSection : MonoBehaviour
{
    public TerrainBuilderModelScale modelScale;
    public TerrainBuilderSize size;
    public TerrainBuilderTool tool;
    public UIThemeController theme;
    public DarkDropdown scaleDropdown;
    public TextField ratioField;
    public TextField modelWidthField;
    public TextField modelLengthField;
    public Label readout;
    /// <summary>
    /// Seconds between timed readout refreshes, measured in unscaled time so the timer keeps
    /// running when the time scale is zero.
    /// </summary>
    public float refreshInterval = 0.4f;

    /// <summary>
    /// Unscaled time at which Update next redraws the readout.
    /// </summary>
    float nextRefresh;
    /// <summary>
    /// Stays false until Build completes, so Sync and Update return early instead of touching
    /// controls that don't exist yet.
    /// </summary>
    bool built;
    /// <summary>
    /// Handles of the segment rows Build creates, kept so Sync can redraw them from the model
    /// through RefreshAll.
    /// </summary>
    readonly List<SidebarSegmentRow.Handle> segments = new List<SidebarSegmentRow.Handle>();

    public void Build(VisualElement body)
    {
        // Without a body, scale or size, Build does nothing and built stays false, so the whole
        // section stays inert.
        if (body == null || modelScale == null || size == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        Note(body,
            "The size the terrain is EXPORTED at, for model railways, racetracks and 3D printing. You still design in " +
            "real sizes above - roads, rail and hills keep their real meters - and the export shrinks it. At HO, " +
            "standard-gauge rail comes out as 16.5 mm HO track.");

        VisualElement scaleRow = Row(body, "Scale");
        scaleDropdown = new DarkDropdown();
        scaleDropdown.theme = theme;
        scaleDropdown.style.flexGrow = 1f;
        scaleDropdown.SetChoices(ScaleLabels());
        // Dropdown indices line up with modelScale's entries because ScaleLabels builds the labels
        // from Entries() in the same order.
        scaleDropdown.onIndexChanged += i => modelScale.SetScaleIndex(i);
        scaleRow.Add(scaleDropdown);
        scaleRow.tooltip = "Real size exports 1:1. A model scale divides every length by its ratio on the way out.";

        ratioField = TextRow(body, "Ratio",
            "Real : model. Type 87, 1:87, 1/87 - or 10:1 to print something small (an ant mound) ten times bigger. " +
            "A listed ratio picks its row; anything else is Custom.",
            f => RatioEntered(f), false);

        List<SegmentedControl.Option> units = new List<SegmentedControl.Option>();
        units.Add(new SegmentedControl.Option { value = "auto", label = "Auto",
            tooltip = "Meters at Real size, millimeters at a model scale (what slicers expect)." });
        units.Add(new SegmentedControl.Option { value = "m", label = "m", tooltip = "1 file unit = 1 meter." });
        units.Add(new SegmentedControl.Option { value = "cm", label = "cm", tooltip = "1 file unit = 1 centimeter." });
        units.Add(new SegmentedControl.Option { value = "mm", label = "mm",
            tooltip = "1 file unit = 1 millimeter - 3D printing." });
        units.Add(new SegmentedControl.Option { value = "in", label = "in", tooltip = "1 file unit = 1 inch." });
        // The getter and setter turn the integer fileUnit into option strings and back through
        // UnitValue and UnitFromValue.
        segments.Add(SidebarSegmentRow.Build(body, theme, "File Units", units,
            () => UnitValue(modelScale.fileUnit), v => modelScale.SetFileUnit(UnitFromValue(v)),
            "What one unit in an STL, OBJ or LWO file means (they have no unit of their own; slicers read mm). " +
            "FBX and GLB say their unit inside the file, so they always leave in true meters of the model."));

        Note(body, "Or start from the table: type the layout's size and the terrain's real size is set to match.");
        // A null onEnter makes Enter go to ModelSizeEntered with this row's isWidth flag; the
        // length row passes false.
        modelWidthField = TextRow(body, "Model Width",
            "The model's width on the table (the plate's X). Enter sets the real Width to this x the ratio.",
            null, true);
        modelLengthField = TextRow(body, "Model Length",
            "The model's length on the table (the plate's Y). Enter sets the real Length to this x the ratio.",
            null, false);

        readout = Note(body, "");
        readout.style.marginTop = 8f;

        // Removing each handler before adding it keeps Sync subscribed only once, even if Build
        // runs again.
        modelScale.OnChanged -= Sync; modelScale.OnChanged += Sync;
        size.OnChanged -= Sync; size.OnChanged += Sync;
        if (UnitDisplay.Instance != null) { UnitDisplay.Instance.OnChanged -= Sync; UnitDisplay.Instance.OnChanged += Sync; }
        // This is set before the first Sync, because Sync returns at once while built is false.
        built = true;
        Sync();
    }

    void OnDestroy()
    {
        if (modelScale != null) modelScale.OnChanged -= Sync;
        if (size != null) size.OnChanged -= Sync;
        if (UnitDisplay.Instance != null) UnitDisplay.Instance.OnChanged -= Sync;
    }

    void Update()
    {
        // The readout tracks relief, which changes while the terrain is edited.
        if (!built || Time.unscaledTime < nextRefresh) return;
        // The next deadline counts from now rather than from the old deadline, so a long frame
        // skips refreshes instead of queuing them.
        nextRefresh = Time.unscaledTime + refreshInterval;
        SyncReadout();
    }

    List<string> ScaleLabels()
    {
        List<string> labels = new List<string>();
        List<TerrainBuilderModelScaleEntry> entries = modelScale.Entries();
        for (int i = 0; i < entries.Count; i++) labels.Add(entries[i].Label());
        return labels;
    }

    public void Sync()
    {
        if (!built || modelScale == null) return;
        scaleDropdown.SetIndex(modelScale.scaleIndex);
        // A focused field is left alone so a Sync during typing doesn't overwrite the entry, and
        // SetValueWithoutNotify doesn't fire the field's change callbacks.
        if (!Focused(ratioField)) ratioField.SetValueWithoutNotify(modelScale.RatioText());
        if (!Focused(modelWidthField))
            modelWidthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(modelScale.ModelMeters(size.widthMeters)));
        if (!Focused(modelLengthField))
            modelLengthField.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(modelScale.ModelMeters(size.lengthMeters)));
        SidebarSegmentRow.RefreshAll(segments);
        SyncReadout();
    }

    void SyncReadout()
    {
        if (readout == null || modelScale == null || size == null) return;

        string text;
        if (modelScale.IsRealSize())
        {
            text = "Exports at real size: " + size.SizeText() + ".";
        }
        else
        {
            string real = size.SizeText();
            string model = TerrainBuilderSize.SizeText(modelScale.ModelMeters(size.widthMeters),
                                                       modelScale.ModelMeters(size.lengthMeters));
            text = modelScale.ScaleName() + ": the " + real + " terrain is " + model + " as a model.";
            // The relief line appears only when a terrain exists and its relief is above zero.
            if (size.HasTerrain() && size.ReliefMeters() > 0f)
                text += "\nRelief on the model: " + UnitDisplay.FormatSpanMeters(modelScale.ModelMeters(size.ReliefMeters())) + ".";
            text += "\nStandard-gauge rail: " + TrackText(modelScale.GaugeModelMeters()) + " track.";
        }
        // This line and the next differ only in FileSizeText's last argument: 0 for the formats
        // that carry bare numbers, 2 for FBX and GLB.
        text += "\nSTL / OBJ / LWO: " + modelScale.FileSizeText(size.widthMeters, size.lengthMeters, 0)
             + " (1 unit = 1 " + TerrainBuilderModelScale.UnitWord(modelScale.EffectiveUnit()) + ").";
        text += "\nFBX / GLB: " + modelScale.FileSizeText(size.widthMeters, size.lengthMeters, 2) + " (they state meters).";
        if (modelScale.BiggerThanPrintBed())
            text += "\nBigger than most print beds (about " + UnitDisplay.FormatSpanMeters(modelScale.printBedMeters)
                 + "): print it in tiles, or use a smaller Scale.";
        readout.text = text;
    }

    /// <summary>Track gauges under a meter are shown in millimeters in metric mode;
    /// imperial mode and larger gauges use the usual span format.</summary>
    static string TrackText(float meters)
    {
        bool imperial = UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial();
        // For example, a metric HO gauge of 0.0165 m becomes Sig3(16.5) + " mm", while 1 m or more
        // keeps the span format.
        if (imperial || meters >= 1f) return UnitDisplay.FormatSpanMeters(meters);
        return UnitDisplay.Sig3(meters * 1000f) + " mm";
    }

    void RatioEntered(TextField f)
    {
        // If SetCustomRatio rejects the text, the field goes back to the current ratio text.
        if (!modelScale.SetCustomRatio(f.value)) f.SetValueWithoutNotify(modelScale.RatioText());
    }

    /// <summary>
    /// Turns a typed model width or length into a new model size, using the pending value of the
    /// other field and the proportion lock, then hands both to modelScale.
    /// </summary>
    void ModelSizeEntered(TextField f, bool isWidth)
    {
        bool imperial = UnitDisplay.Instance != null && UnitDisplay.Instance.Imperial();
        float entered = LengthParse.ParseMeters(f.value, imperial);
        float oldModelWidth = modelScale.ModelMeters(size.widthMeters);
        float oldModelLength = modelScale.ModelMeters(size.lengthMeters);
        // Any parse result at or below zero counts as invalid: the user is told, and the field
        // gets back its old model length.
        if (entered <= 0f)
        {
            if (tool != null)
                tool.Say("Terrain: \"" + f.value + "\" is not a length - try 4 ft, 120 cm or 48 in.");
            f.SetValueWithoutNotify(UnitDisplay.FormatSpanMeters(isWidth ? oldModelWidth : oldModelLength));
            return;
        }

        float modelWidth = oldModelWidth;
        float modelLength = oldModelLength;
        TextField otherField = isWidth ? modelLengthField : modelWidthField;
        float otherEntered = LengthParse.ParseMeters(otherField.value, imperial);
        // The other field counts as a pending edit only if it parses and differs from the text
        // Sync would have written, so typing width and length and then pressing Enter in one
        // applies both.
        if (otherEntered > 0f && otherField.value.Trim() != UnitDisplay.FormatSpanMeters(isWidth ? oldModelLength : oldModelWidth))
        {
            if (isWidth) modelLength = otherEntered;
            else modelWidth = otherEntered;
        }
        if (isWidth)
        {
            // With locked proportions, a model of 1 m by 0.5 m given a width of 2 m gets a length
            // of 0.5 × 2 / 1 = 1 m. The 1e-9 floor avoids dividing by zero.
            if (size.lockProportions)
                modelLength = modelLength * entered / Mathf.Max(1e-9f, modelWidth);
            modelWidth = entered;
        }
        else
        {
            if (size.lockProportions)
                modelWidth = modelWidth * entered / Mathf.Max(1e-9f, modelLength);
            modelLength = entered;
        }
        modelScale.SetModelSize(modelWidth, modelLength, false);
        // Sync runs at once so the other field and the readout update, but it skips the
        // still-focused field that was just typed in.
        Sync();
    }

    /// <summary>
    /// Codes 0 to 4 mean auto, m, cm, mm and in, and any unknown code or value maps to auto in both
    /// directions.
    /// </summary>
    static string UnitValue(int u)
    {
        if (u == 1) return "m";
        if (u == 2) return "cm";
        if (u == 3) return "mm";
        if (u == 4) return "in";
        return "auto";
    }
    static int UnitFromValue(string v)
    {
        if (v == "m") return 1;
        if (v == "cm") return 2;
        if (v == "mm") return 3;
        if (v == "in") return 4;
        return 0;
    }

    TextField TextRow(VisualElement body, string label, string tip,
                      System.Action<TextField> onEnter, bool isWidth)
    {
        VisualElement row = Row(body, label);
        TextField f = new TextField();
        // The text is committed by the Enter key handler below, not by delayed submission.
        f.isDelayed = false;
        ToolbarNumberField.Apply(f);
        f.style.flexGrow = 1f;
        f.tooltip = tip;
        row.Add(f);
        row.tooltip = tip;
        // Registered in the trickle-down phase so this handler sees Enter before the field's own
        // handlers, and StopPropagation keeps the key from going further.
        f.RegisterCallback<KeyDownEvent>(e => {
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            if (onEnter != null) onEnter(f); else ModelSizeEntered(f, isWidth);
            e.StopPropagation();
        }, TrickleDown.TrickleDown);
        // Sync is scheduled rather than called directly so it runs after the focus change
        // completes, when Focused no longer reports this field and its text can be restored.
        f.RegisterCallback<FocusOutEvent>(e => f.schedule.Execute(Sync));
        return f;
    }

    VisualElement Row(VisualElement body, string label)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6f;
        Label l = new Label(label);
        l.AddToClassList("slider-label");
        l.style.width = 92f;
        l.style.flexShrink = 0f;
        row.Add(l);
        body.Add(row);
        return row;
    }

    Label Note(VisualElement body, string text)
    {
        Label note = new Label(text);
        note.AddToClassList("tint-note");
        note.style.whiteSpace = WhiteSpace.Normal;
        body.Add(note);
        return note;
    }

    /// <summary>
    /// Walks up from the focused element, so focus on an inner child of the field, such as its text
    /// input, still counts as the field being focused.
    /// </summary>
    static bool Focused(TextField f)
    {
        // A null field, or a field not attached to any panel, counts as unfocused.
        if (f == null || f.panel == null) return false;
        VisualElement e = f.panel.focusController != null
            ? f.panel.focusController.focusedElement as VisualElement : null;
        while (e != null) { if (e == f) return true; e = e.parent; }
        return false;
    }
}
