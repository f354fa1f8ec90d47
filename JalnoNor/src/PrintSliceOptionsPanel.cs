/*
 * Builds the print-slice sidebar on first use and keeps it in step with a PrintSliceSettings
 * object. EnsureBuilt creates the page once, and each slider, tick box or dropdown is given a
 * getter and a setter on the settings. Every setter writes its field and then calls Saved. Saved
 * either passes the change to the tool or stores the settings itself. Refresh reads the settings
 * back into the controls without firing their callbacks. Open, Toggle and Close go through a
 * ModeController that is looked up the first time it is needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The print-slice sidebar: its three sections (Slice / Lay Flat / Export) as
// collapsible sections of one ToolOptionsSidebarPage. Every number writes the
// session's PrintSliceSettings and keeps the tool in step.
public class PrintSliceOptionsPanel : MonoBehaviour {
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PrintSliceTool tool;
    public PrintSliceSettings settings;
    public ModeController modeController;

    /// <summary>
    /// Searches once, inactive objects included, and caches the result; it can still return null,
    /// so every caller checks it.
    /// </summary>
    private ModeController MC() {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen() { return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.PrintSliceOptions); }
    /// <summary>
    /// Builds the content before switching modes, so the Refresh that follows has controls to
    /// update.
    /// </summary>
    public void Toggle() { EnsureBuilt(); ModeController m = MC(); if (m != null) m.OnTabClicked(ModeController.UIMode.PrintSliceOptions); Refresh(); }
    public void Close() { ModeController m = MC(); if (m != null) m.ClosePrintSliceOptions(); }
    public void Open() {
        EnsureBuilt();
        // When the sidebar is already open, only the values are refreshed and the mode is not set
        // again.
        if (IsOpen()) { Refresh(); return; }
        ModeController m = MC(); if (m != null) m.SetMode(ModeController.UIMode.PrintSliceOptions);
        Refresh();
    }

    // ---------------------------------------------------------------------
    //  Content (built once, then Refresh keeps the values)
    // ---------------------------------------------------------------------

    private readonly List<SidebarSliderRow.Handle> sliders = new List<SidebarSliderRow.Handle>();
    /// <summary>
    /// Parallel to toggleGets: index i of each list belongs to the same tick box, and Tick adds to
    /// both together.
    /// </summary>
    private readonly List<Toggle> toggles = new List<Toggle>();
    private readonly List<Func<bool>> toggleGets = new List<Func<bool>>();
    private VisualElement page, body;
    private DarkDropdown axisDrop, faceDrop;

    /// <summary>
    /// Does nothing until the page exists. SetValueWithoutNotify keeps a refresh from calling the
    /// setters and Saved again. A tick box is only restyled when its value actually changed.
    /// </summary>
    public void Refresh() {
        if (page == null || settings == null) return;
        SidebarSliderRow.RefreshAll(sliders);
        for (int i = 0; i < toggles.Count; i++) {
            bool v = toggleGets[i]();
            if (toggles[i].value != v) { toggles[i].SetValueWithoutNotify(v); CheckboxToggle.Refresh(toggles[i], theme); }
        }
        // The axis dropdown is compared with the clamped Axis(), while faceDown is compared as
        // stored.
        if (axisDrop != null && axisDrop.GetIndex() != settings.Axis()) axisDrop.SetIndex(settings.Axis());
        if (faceDrop != null && faceDrop.GetIndex() != settings.faceDown) faceDrop.SetIndex(settings.faceDown);
    }

    /// <summary>
    /// Without a tool, the settings are still written to PlayerPrefs, so an edit is never just
    /// dropped.
    /// </summary>
    private void Saved() {
        if (tool != null) tool.SettingsChanged(); else if (settings != null) settings.Save();
    }

    private void EnsureBuilt() {
        // A non-null page means the sidebar is built. Missing inputs return early without setting
        // it, so a later call tries again.
        if (page != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null || settings == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement,
            "printslice-options-sidebar", "printslice-options-body");
        // If BuildCollapsible returns null, page stays null and the next call rebuilds from the
        // start.
        if (page == null) return;

        // ---- Slice --------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Slice").Content;
        Note("Cuts the whole model into pieces with flat cuts and closes every cut, so each piece is a solid your slicer accepts. " +
             "The orange sheets show where the cuts will go. Slice again with another Cut direction to cut the pieces again. " +
             "Ctrl+Z undoes a slice.");
        axisDrop = Dropdown("Cut", new List<string>(PrintSliceSettings.AxisNames), new List<string>(PrintSliceSettings.AxisTips),
            settings.Axis(), i => { settings.axis = Mathf.Clamp(i, 0, 2); Saved(); });
        // The value is rounded and then clamped to 2..piecesMax; a drag to 3.6 stores 4.
        Slider("Pieces", 2f, settings.piecesMax, () => settings.pieces,
            v => { settings.pieces = Mathf.Clamp(Mathf.RoundToInt(v), 2, settings.piecesMax); Saved(); },
            v => Mathf.RoundToInt(v).ToString(), "How many pieces along the Cut direction. The cuts are evenly spaced.");
        // Snaps to half percents: 12.3 becomes round(24.6) = 25, times 0.5 = 12.5. The label adds
        // a "+" only to positive values.
        Slider("Position", -45f, 45f, () => settings.offsetPct,
            v => { settings.offsetPct = Mathf.Round(v * 2f) * 0.5f; Saved(); },
            v => (v > 0 ? "+" : "") + v.ToString("0.#") + "%",
            "Slides every cut along the Cut direction, in % of the model's length. Use it to miss a detail or cut at a seam.");
        // Whole percents only, from 0 to 40.
        Slider("Spread", 0f, 40f, () => settings.spreadPct,
            v => { settings.spreadPct = Mathf.Round(v); Saved(); },
            v => Mathf.RoundToInt(v) + "%",
            "How far the pieces move apart after a Slice (% of the model's size), so the cut shows. 0 = they stay touching. Lay Flat ignores it.");
        Tick("Show Cut Planes", "The orange sheets that show where the cuts will go.",
            () => settings.showPlanes, v => { settings.showPlanes = v; Saved(); });
        body.Add(MakeButton("Slice", "Cuts the whole model at the orange sheets.",
            () => { if (tool != null) tool.Slice(); }));

        // ---- Lay Flat -----------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Lay Flat").Content;
        Note("Turns every piece onto a flat face and sets the pieces out in rows on the bed. Sizes are millimeters at the model's export size " +
             "(Measure / Calibrate sets it for imported models).");
        faceDrop = Dropdown("Face Down", new List<string>(PrintSliceSettings.FaceNames), new List<string>(PrintSliceSettings.FaceTips),
            settings.faceDown, i => { settings.faceDown = Mathf.Clamp(i, 0, 2); Saved(); });
        Tick("Turn To Fit", "Each piece is also turned on the bed to its tightest box, long side across.",
            () => settings.alignLong, v => { settings.alignLong = v; Saved(); });
        Slider("Gap", 0f, 30f, () => settings.gapMm,
            v => { settings.gapMm = Mathf.Round(v); Saved(); }, v => Mathf.RoundToInt(v) + " mm", "The space left between pieces on the bed.");
        Tick("Use Bed Size", "Rows wrap at the bed width, and pieces too big for the bed are reported. Off: one roughly square block.",
            () => settings.useBed, v => { settings.useBed = v; Saved(); });
        // Snaps to multiples of 5 mm: 223 becomes round(44.6) = 45, times 5 = 225.
        Slider("Bed Width", 100f, 500f, () => settings.bedWidthMm,
            v => { settings.bedWidthMm = Mathf.Round(v / 5f) * 5f; Saved(); }, v => Mathf.RoundToInt(v) + " mm", "Your printer's bed, left to right.");
        Slider("Bed Depth", 100f, 500f, () => settings.bedDepthMm,
            v => { settings.bedDepthMm = Mathf.Round(v / 5f) * 5f; Saved(); }, v => Mathf.RoundToInt(v) + " mm", "Your printer's bed, front to back.");
        body.Add(MakeButton("Lay Flat", "Lays out the pieces the model has now.", () => { if (tool != null) tool.LayFlat(); }));
        body.Add(MakeButton("Slice + Lay Flat", "Slice, then Lay Flat, in one press (one undo).",
            () => { if (tool != null) tool.SliceAndLayFlat(); }));

        // ---- Export -------------------------------------------------------
        body = ToolOptionsSidebarPage.AddSection(page, "Export").Content;
        Note("STL is millimeters. The pieces are written as they lie, so they arrive in the slicer already on the bed.");
        body.Add(MakeButton("Export STL...", "The Export window with STL picked.", () => { if (tool != null) tool.OpenExportStl(); }));

        // Brings every control into line with the settings once all sections exist.
        Refresh();
    }

    /// <summary>
    /// The handle is kept so that RefreshAll can update this row later.
    /// </summary>
    private void Slider(string label, float min, float max, Func<float> get, Action<float> set, Func<float, string> format, string explanation) {
        sliders.Add(SidebarSliderRow.Build(body, label, min, max, get, set, format, explanation));
    }

    private void Tick(string label, string tooltip, Func<bool> get, Action<bool> set) {
        var tog = new Toggle(label); tog.tooltip = tooltip; tog.style.marginTop = 6;
        // The first value is set without notify, so building the row does not call the setter or
        // Saved.
        tog.SetValueWithoutNotify(get());
        CheckboxToggle.Attach(tog, theme);
        // Only user changes reach here, because Refresh uses SetValueWithoutNotify.
        tog.RegisterValueChangedCallback(e => set(e.newValue));
        body.Add(tog);
        toggles.Add(tog);
        toggleGets.Add(get);
    }

    private DarkDropdown Dropdown(string label, List<string> choices, List<string> tips, int index, Action<int> onPick) {
        var row = new VisualElement(); row.AddToClassList("slider-row");
        var head = new VisualElement(); head.AddToClassList("slider-head");
        var l = new Label(label); l.AddToClassList("slider-label"); head.Add(l);
        row.Add(head);
        var d = new DarkDropdown();
        d.theme = theme;
        d.SetChoices(choices);
        if (tips != null) d.SetRowTooltips(tips);
        // The starting index is set before the handler is attached, so it does not call onPick.
        d.SetIndex(index);
        d.onIndexChanged += i => onPick(i);
        row.Add(d);
        body.Add(row);
        return d;
    }

    private void Note(string text) {
        // Normal white-space lets long notes wrap across several lines.
        var n = new Label(text); n.AddToClassList("tint-note"); n.style.whiteSpace = WhiteSpace.Normal;
        body.Add(n);
    }

    private Button MakeButton(string text, string tooltip, Action onClick) {
        var b = new Button(); b.text = text; b.tooltip = tooltip; b.AddToClassList("tbtn");
        b.style.height = 28; b.style.marginTop = 6;
        // Wraps the callback in a new delegate; the action is registered on the button's click
        // event here.
        b.clicked += new Action(onClick);
        AccentHoverButton.AttachAll(theme, b);
        return b;
    }
}
