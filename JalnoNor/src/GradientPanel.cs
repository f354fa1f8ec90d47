using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Gradient tool dock. It only drives the shared <see cref="GradientManager"/>.
/// </summary>
public class GradientPanel : MonoBehaviour
{
    public GradientManager gradientManager;
    public GradientManager liveManager;
    public ColorPanel colorPanel;
    public PaintEngine paintEngine;

    private Button colorBtn, radialBtn, linearBtn;
    private Button startSwatch, endSwatch;
    private VisualElement preview;
    private Slider startAlphaSlider, endAlphaSlider;
    private Label startAlphaValue, endAlphaValue;

    // Builder controls (preset / reverse / remove / stops), built in C#.
    public DarkDropdown presetDrop;
    public Button reverseBtn, removeBtn;
    public GradientStopBar stopBar;
    public Label stopNote;
    public GradientMyRow myRow;
    public string refusal = "";
    /// <summary>Dropdown row -> preset id, with -1 marking the section headers.</summary>
    public List<int> presetRows = new List<int>();
    public UIDocument uiDocument;

    private const int PreviewSteps = 128;
    private readonly List<VisualElement> previewStrips = new List<VisualElement>();

    public void Initialize(UIDocument uiDoc, GradientManager gradient, ColorPanel colors, PaintEngine engine)
    {
        gradientManager = gradient;
        // liveManager starts as the same manager; SetManager later repoints only gradientManager,
        // so presets and Solid from outside keep going to this one.
        liveManager = gradient;
        colorPanel = colors;
        paintEngine = engine;
        uiDocument = uiDoc;

        // Without a document or a manager there is nothing to wire, so no callbacks are registered
        // and RefreshUI is never subscribed.
        var doc = uiDoc != null ? uiDoc.rootVisualElement : null;
        if (doc == null || gradientManager == null) return;

        colorBtn = doc.Q<Button>("gradient-mode-color-btn");
        radialBtn = doc.Q<Button>("gradient-mode-radial-btn");
        linearBtn = doc.Q<Button>("gradient-mode-linear-btn");
        startSwatch = doc.Q<Button>("gradient-start-swatch");
        endSwatch = doc.Q<Button>("gradient-end-swatch");
        preview = doc.Q("gradient-preview");
        startAlphaSlider = doc.Q<Slider>("gradient-start-alpha-slider");
        startAlphaValue = doc.Q<Label>("gradient-start-alpha-value");
        endAlphaSlider = doc.Q<Slider>("gradient-end-alpha-slider");
        endAlphaValue = doc.Q<Label>("gradient-end-alpha-value");

        // Solid = turn the fill gradient off; Radial / Linear = turn it on in that mode.
        if (colorBtn != null) colorBtn.clicked += () => SetOn(false);
        if (radialBtn != null) radialBtn.clicked += () => SelectGradientMode(GradientManager.FillMode.Radial);
        if (linearBtn != null) linearBtn.clicked += () => SelectGradientMode(GradientManager.FillMode.Drag);

        if (startSwatch != null) startSwatch.clicked += () => SelectEndpoint(GradientManager.EditTarget.Start);
        if (endSwatch != null) endSwatch.clicked += () => SelectEndpoint(GradientManager.EditTarget.End);

        if (startAlphaSlider != null)
            startAlphaSlider.RegisterValueChangedCallback(evt => gradientManager.SetStartAlpha(evt.newValue));
        if (endAlphaSlider != null)
            endAlphaSlider.RegisterValueChangedCallback(evt => gradientManager.SetEndAlpha(evt.newValue));

        // A filled bar: every preview strip sits side by side, so they share the width.
        if (preview != null) preview.style.flexDirection = FlexDirection.Row;

        BuildBuilderControls();
        // Subscribe before the first RefreshUI, so edits made during it are not missed.
        gradientManager.OnGradientChanged += RefreshUI;
        RefreshUI();
    }

    private void OnDestroy()
    {
        GradientPresetLibrary.UserGradientsChanged -= OnUserGradientsChanged;
        if (presetDrop != null) presetDrop.ClosePopup();
        if (gradientManager != null) gradientManager.OnGradientChanged -= RefreshUI;
        // Only unsubscribe liveManager separately when it differs, so the same handler is not
        // removed twice from one manager.
        if (liveManager != null && liveManager != gradientManager)
            liveManager.OnGradientChanged -= RefreshUI;
    }

    /// <summary>Swaps the manager the dock drives.</summary>
    public void SetManager(GradientManager m)
    {
        // Passing null or the current manager is a no-op, which keeps the handler from being
        // subscribed twice.
        if (m == null || m == gradientManager) return;
        if (gradientManager != null) gradientManager.OnGradientChanged -= RefreshUI;
        gradientManager = m;
        // The stop bar and saved-gradient row hold their own manager reference and must follow the
        // swap, or they would edit the old manager.
        if (stopBar != null) stopBar.manager = m;
        if (myRow != null) myRow.manager = m;
        gradientManager.OnGradientChanged += RefreshUI;
        RefreshUI();
    }

    /// <summary>Applies a two-color preset in the given mode and turns the gradient on.</summary>
    public void ApplyGradientPreset(Color start, Color end, GradientManager.FillMode mode)
    {
        ApplyGradientPreset(start, end, mode, "");
    }

    /// <summary>Preset entry that can also carry a multi-color stop string to restore.</summary>
    public void ApplyGradientPreset(Color start, Color end, GradientManager.FillMode mode, string stops)
    {
        // Outside callers go to liveManager first, so a preset lands on the manager set at
        // Initialize even after SetManager.
        var target = liveManager != null ? liveManager : gradientManager;
        if (target == null) return;
        // Stops are set before mode and on, so any refresh raised by the last two already sees the
        // new colours.
        target.SetGradient(start, end, stops);
        target.SetFillMode(mode);
        target.SetGradientOn(true);
    }

    /// <summary>Turns the fill gradient off (solid color again) without overwriting the
    /// gradient's endpoints, and shows the brush color in the picker.</summary>
    public void TurnOffToSolid()
    {
        var target = liveManager != null ? liveManager : gradientManager;
        if (target != null) target.SetGradientOn(false);

        if (colorPanel != null && paintEngine != null)
            colorPanel.ShowColorInPicker(paintEngine.brushColor);
    }

    private void SelectGradientMode(GradientManager.FillMode mode)
    {
        gradientManager.SetFillMode(mode);
        SetOn(true);
    }

    private void SetOn(bool on)
    {
        gradientManager.SetGradientOn(on);
    }

    /// <summary>
    /// Makes one endpoint the target of the color picker. Picking an endpoint also
    /// switches the gradient on.
    /// </summary>
    private void SelectEndpoint(GradientManager.EditTarget target)
    {
        // Guarded so an already-on gradient does not raise a change event just from picking an
        // endpoint.
        if (!gradientManager.gradientOn) gradientManager.SetGradientOn(true);
        // A fresh click on an endpoint clears any refusal line.
        refusal = "";
        gradientManager.SetEditTarget(target);
    }

    private void RefreshUI()
    {
        if (gradientManager == null) return;

        // The mode segment and Solid are one decision: off means Solid, on means the mode.
        bool on = gradientManager.gradientOn;
        SetSegOn(colorBtn, !on);
        SetSegOn(radialBtn, on && gradientManager.fillMode == GradientManager.FillMode.Radial);
        SetSegOn(linearBtn, on && gradientManager.fillMode == GradientManager.FillMode.Drag);

        if (startSwatch != null)
        {
            startSwatch.style.backgroundColor = gradientManager.startColor;
            SetActiveEndpoint(startSwatch, gradientManager.editTarget == GradientManager.EditTarget.Start);
        }
        if (endSwatch != null)
        {
            endSwatch.style.backgroundColor = gradientManager.endColor;
            SetActiveEndpoint(endSwatch, gradientManager.editTarget == GradientManager.EditTarget.End);
        }
        // SetValueWithoutNotify keeps the refresh from firing the value callbacks, which would
        // call SetStartAlpha/SetEndAlpha and loop back into RefreshUI.
        if (startAlphaSlider != null)
            startAlphaSlider.SetValueWithoutNotify(gradientManager.startColor.a);
        if (startAlphaValue != null)
            startAlphaValue.text = gradientManager.startColor.a.ToString("0.00");
        if (endAlphaSlider != null)
            endAlphaSlider.SetValueWithoutNotify(gradientManager.endColor.a);
        if (endAlphaValue != null)
            endAlphaValue.text = gradientManager.endColor.a.ToString("0.00");

        RebuildPreview();
        if (presetDrop != null)
            presetDrop.SetIndex(RowOfPreset(gradientManager.presetIndex));
        if (myRow != null) myRow.SyncName();
        if (stopBar != null) stopBar.Refresh();
        RefreshNote();
    }

    private void RebuildPreview()
    {
        if (preview == null) return;

        // One strip per sample, so the preview is a real rendering of Evaluate.
        if (previewStrips.Count != PreviewSteps || preview.childCount != PreviewSteps)
        {
            preview.Clear();
            previewStrips.Clear();
            for (int i = 0; i < PreviewSteps; i++)
            {
                var strip = new VisualElement();
                strip.pickingMode = PickingMode.Ignore;
                strip.style.flexGrow = 1f; // shares the width with its siblings
                preview.Add(strip);
                previewStrips.Add(strip);
            }
        }

        for (int i = 0; i < PreviewSteps; i++)
        {
            // Divides by PreviewSteps - 1 so the first strip samples 0 and the last samples
            // exactly 1; with 128 strips, strip 64 samples 64/127, about 0.504.
            float u = (float)i / (PreviewSteps - 1);
            previewStrips[i].style.backgroundColor = gradientManager.Evaluate(u);
        }
    }

    // ---- Builder controls ---

    private void BuildBuilderControls()
    {
        // The builder rows are inserted around the preview in its parent, so without a parented
        // preview none of them are built.
        if (preview == null || preview.parent == null) return;
        var parent = preview.parent;
        // The preset row goes at the preview's old index, pushing the preview down below it.
        int at = parent.IndexOf(preview);

        // Preset row: "Preset [drop] | [Reverse]".
        var presetRow = new VisualElement();
        presetRow.AddToClassList("gradient-preset-row");

        var label = new Label("Preset");
        label.AddToClassList("gradient-title");
        label.pickingMode = PickingMode.Ignore;
        presetRow.Add(label);

        presetDrop = new DarkDropdown();
        presetDrop.AddToClassList("gradient-preset-drop");
        presetDrop.placeholder = "Custom";
        RebuildPresetChoices();
        presetDrop.tooltip =
            "Preset: a ready-made multi-color gradient. Heat presets run hot (Start) to cool (End), so Radial puts the hottest color in the middle.";
        presetDrop.onIndexChanged += OnPresetPicked;
        presetRow.Add(presetDrop);

        reverseBtn = new Button(OnReverse);
        reverseBtn.text = "Reverse";
        reverseBtn.AddToClassList("tbtn");
        reverseBtn.AddToClassList("tbtn-edged");
        reverseBtn.AddToClassList("gradient-small-btn");
        reverseBtn.tooltip = "Reverse: flip the gradient end for end (opacities too).";
        presetRow.Add(reverseBtn);

        parent.Insert(at, presetRow);

        // Store row: sits under the preset row and manages the user's own saved gradients.
        myRow = new GradientMyRow();
        myRow.manager = gradientManager;
        var root = uiDocument != null ? uiDocument.rootVisualElement : null;
        myRow.appRoot = root != null ? (root.Q("app") ?? root) : null;
        myRow.say = text =>
        {
            refusal = text;
            RefreshNote();
        };
        parent.Insert(parent.IndexOf(presetRow) + 1, myRow);
        // Removing first keeps a repeat build from subscribing the handler twice.
        GradientPresetLibrary.UserGradientsChanged -= OnUserGradientsChanged;
        GradientPresetLibrary.UserGradientsChanged += OnUserGradientsChanged;

        // Stop bar under the strip, then the note row beneath it: note left, Remove right.
        stopBar = new GradientStopBar();
        stopBar.manager = gradientManager;
        stopBar.stopSelected += OnStopSelected;
        // Indices are looked up after each insert because every insert shifts the siblings that
        // follow.
        parent.Insert(parent.IndexOf(preview) + 1, stopBar);

        var noteRow = new VisualElement();
        noteRow.AddToClassList("gradient-note-row");

        stopNote = new Label();
        stopNote.AddToClassList("gradient-stop-note");
        stopNote.pickingMode = PickingMode.Ignore;
        noteRow.Add(stopNote);

        removeBtn = new Button(OnRemove);
        removeBtn.text = "Remove";
        removeBtn.AddToClassList("tbtn");
        removeBtn.AddToClassList("tbtn-edged");
        removeBtn.AddToClassList("gradient-small-btn");
        removeBtn.tooltip = "Remove the selected middle color (Start and End always stay).";
        noteRow.Add(removeBtn);

        parent.Insert(parent.IndexOf(stopBar) + 1, noteRow);
    }

    private GradientPresetLibrary Library()
    {
        if (gradientManager == null) return null;
        // StopsText is called only for its effect of filling presets, which can still be null
        // afterwards.
        if (gradientManager.presets == null) gradientManager.StopsText();
        return gradientManager.presets;
    }

    /// <summary>
    /// Rebuilds the dropdown's rows: the user's own gradients under the MY GRADIENTS
    /// header (only when there are any), then the built-ins under the PRESETS header.
    /// presetRows maps every row back to a library slot, -1 marking the headers.
    /// </summary>
    public void RebuildPresetChoices()
    {
        if (presetDrop == null) return;
        var lib = Library();
        var entries = new List<string>();
        var kinds = new List<DarkDropdown.RowKind>();
        presetRows.Clear();
        if (lib != null)
        {
            // The headers only appear when there are user gradients; with none, rows map straight
            // to built-in ids 0..BuiltInCount-1.
            if (lib.Count > lib.BuiltInCount)
            {
                entries.Add("MY GRADIENTS");
                kinds.Add(DarkDropdown.RowKind.Header);
                presetRows.Add(-1);
                // User gradients sit after the built-ins in the library, so their ids start at
                // BuiltInCount.
                for (int i = lib.BuiltInCount; i < lib.Count; i++)
                {
                    entries.Add(lib.NameOf(i));
                    kinds.Add(DarkDropdown.RowKind.Item);
                    presetRows.Add(i);
                }
                entries.Add("PRESETS");
                kinds.Add(DarkDropdown.RowKind.Header);
                presetRows.Add(-1);
            }
            for (int i = 0; i < lib.BuiltInCount; i++)
            {
                entries.Add(lib.NameOf(i));
                kinds.Add(DarkDropdown.RowKind.Item);
                presetRows.Add(i);
            }
        }
        presetDrop.SetChoices(entries);
        presetDrop.SetRowKinds(kinds);
        if (gradientManager != null)
            presetDrop.SetIndex(RowOfPreset(gradientManager.presetIndex));
    }

    /// <summary>Row of a preset id, -1 when not listed (Custom, or library not up).</summary>
    public int RowOfPreset(int presetIndex)
    {
        if (presetIndex < 0) return -1;
        // IndexOf returns -1 when the id has no row, the same value used for Custom.
        return presetRows.IndexOf(presetIndex);
    }

    private void OnUserGradientsChanged()
    {
        RebuildPresetChoices();
        RefreshUI();
    }

    private void OnPresetPicked(int row)
    {
        if (gradientManager == null) return;
        // A row out of range is treated like a header and ignored.
        int which = row >= 0 && row < presetRows.Count ? presetRows[row] : -1;
        if (which < 0) return; // a section header, not a preset
        refusal = "";
        // Picking a preset with the gradient off turns it on.
        if (!gradientManager.gradientOn) gradientManager.SetGradientOn(true);
        gradientManager.ApplyPreset(which);
    }

    private void OnReverse()
    {
        if (gradientManager == null) return;
        refusal = "";
        gradientManager.Reverse();
    }

    private void OnRemove()
    {
        if (gradientManager == null) return;
        int sel = gradientManager.selectedStop;
        // Index 0 is Start and StopCount - 1 is End; only stops strictly between them can be
        // removed.
        bool middle = sel > 0 && sel < gradientManager.StopCount - 1;
        if (!middle)
        {
            // The hint depends on whether any middle stop exists to select.
            refusal = gradientManager.StopCount > 2
                ? "Start and End always stay. Click a middle marker, then Remove."
                : "Start and End always stay. Click the strip to add a middle color.";
            RefreshNote();
            return;
        }
        refusal = "";
        gradientManager.RemoveStop(sel);
    }

    private void OnStopSelected(int i)
    {
        // Selecting a stop switches the gradient on, the way picking an endpoint does.
        refusal = "";
        if (!gradientManager.gradientOn) gradientManager.SetGradientOn(true);
        RefreshNote();
    }

    private void RefreshNote()
    {
        if (stopNote == null || gradientManager == null) return;
        // A non-empty refusal wins over the stop summary until a new action clears it.
        if (!string.IsNullOrEmpty(refusal))
        {
            stopNote.text = refusal;
            return;
        }
        int n = gradientManager.StopCount;
        int sel = gradientManager.selectedStop;
        // Middle stops are counted without the endpoints; with 4 stops, stop 2 reads "Color 2 of
        // 2".
        string which = sel <= 0 ? "Start" : sel >= n - 1 ? "End" : "Color " + sel + " of " + (n - 2);
        stopNote.text = "Picker edits " + which + ". " + n + " colors.";
    }

    private static void SetSegOn(Button b, bool on)
    {
        if (b == null) return;
        if (on) b.AddToClassList("grad-seg-on");
        else b.RemoveFromClassList("grad-seg-on");
    }

    // Marks the swatch the picker is pointed at.
    private static void SetActiveEndpoint(Button b, bool active)
    {
        if (b == null) return;
        if (active) b.AddToClassList("gradient-endpoint-active");
        else b.RemoveFromClassList("gradient-endpoint-active");
    }
}
