using System;
using CW.Common;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Gradient window: a small draggable window holding the Gradient tab's section and a big preview
/// of the gradient shape.
///
/// Nothing in it changes the gradient the tools use. The window edits a DRAFT (a second
/// GradientManager living under this object), and only Use copies the draft over. That makes the window
/// safe to leave open while you try things.
///
/// The controls are the SAME ones the Gradient tab shows: the tab's "gradient-section" element is moved
/// into the window's left column, and GradientPanel is told to work on the draft instead of the real
/// gradient. So there is one set of mode buttons and one stop row, with no duplicated widgets to keep in
/// step.
/// </summary>
public class GradientWindowController : MonoBehaviour
{
    // Where everything is, wired by name in Create.cs.
    public GradientManager gradientManager;  // the tools' gradient; only Use touches it
    public GradientManager draft;            // the copy the window edits; what the preview shows
    public GradientPanel gradientPanel;      // drives the section's buttons and stop row
    public GradientPartFill partFill;        // the Fill Layer button's target
    public GradientModelFill modelFill;      // the Fill Model button's target
    public StatusBarController statusBar;    // messages from the buttons go to the bar's left text
    public GradientStopColorEditor stopEditor;  // the window's own color picker, under Stops
    public ColorSwatchController colorSwatch;
    public ColorFavoritesController colorFavorites;  // Use adds what you just tried as a swatch

    public bool isOpen;

    public VisualElement window;       // the window shell
    public VisualElement header;       // the strip you drag, with the close X at its left
    public VisualElement body;         // the two columns under the header
    public VisualElement controlsCol;  // left: the moved-in Gradient section
    public VisualElement previewCol;   // right: the big shape preview and its note
    public Button previewBtn;          // "Hide Preview" / "Show Preview", on the header bar; saved across runs
    public VisualElement section;      // the Gradient tab's section, while it is inside the window
    public GradientShapePreview shapePreview;
    public Label footNote;             // the gradient help note, under the preview
    public Label howNote;              // the mode hint, under the mode buttons
    public VisualElement brushLengthRow;
    public UnityEngine.UIElements.Slider brushLengthSlider;
    public Label brushLengthValue;
    public VisualElement footerRow;    // the bottom bar of the window
    public Label useNote;              // says whether the draft is what the tools already paint with
    public Button useBtn;
    public Button fillBtn;             // Use, fill the selected part on the current layer, and close
    public Button fillModelBtn;        // Use, fill every part on the current layer, and close

    // Set while pressing Use, so the copy is not read back as someone else changing the real gradient.
    public bool applyingUse;

    // The column widths, named, so the window and its preview stay in step.
    public float controlsColumnWidth = 336f;
    public float previewColumnWidth = 340f;
    public float columnGap = 16f;
    public float windowSidePadding = 14f;  // the window's padding-left/right, for the window's width

    // The preview column can be hidden from the header bar's "Hide Preview" button. Hidden, the window
    // is just the controls; shown, it is the two columns. Saved in UserPreferences, shown by default.
    public bool previewShown = true;

    private bool wantCenter = true;  // center on first open
    private VisualElement root;  // the UI Document's root
    private VisualElement host;  // the color popover's container, where the window lives

    public void Initialize(UIDocument doc, GradientManager gradient, GradientPanel panel, ColorSwatchController swatch)
    {
        // Without a root there is nowhere to host the window, so nothing is built.
        if (doc == null || doc.rootVisualElement == null) return;
        // A second call does nothing once the window exists, so the section is never moved twice
        // and the hooks are never doubled.
        if (window != null) return;
        gradientManager = gradient;
        gradientPanel = panel;
        colorSwatch = swatch;
        root = doc.rootVisualElement;

        // The draft first: the panel wiring and the stop picker both need a manager.
        BuildDraft();

        // The window lives in the same container as the color popover, so it shares its coordinate
        // space. (It must not be a CHILD of the popover, which would hide it with the popover.)
        VisualElement palette = root.Q<VisualElement>("color-popover");
        // Falls back to the root when there is no popover or it has no parent, so the window
        // always has a host.
        host = palette != null && palette.parent != null ? palette.parent : root;

        BuildWindow();
        // Added before the section is moved, so MoveSectionIntoWindow works inside an element
        // already in the tree.
        host.Add(window);

        // Move the tab's Gradient section in and point it at the DRAFT instead of the real gradient.
        section = root.Q<VisualElement>("gradient-section");
        if (section == null)
        {
            Debug.LogWarning("[GradientWindowController] No 'gradient-section' in the UXML, so the Gradient window is empty. Renamed?");
        }
        else
        {
            MoveSectionIntoWindow();
        }

        // Both gradients raise OnGradientChanged, and the preview follows the draft's. The real
        // gradient's hook keeps the draft and the Use line in step with it.
        if (gradientManager != null) gradientManager.OnGradientChanged += OnLiveChanged;
        if (draft != null) draft.OnGradientChanged += OnGradientChanged;
        // The panel is pointed at the draft only when both exist; otherwise the section's controls
        // keep driving the real gradient.
        if (gradientPanel != null && draft != null) gradientPanel.SetManager(draft);

        // Fill's message line: the bar at the bottom of the screen. Optional; a null is checked before use.
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);

        // Apply the saved preview choice without writing it back: sets the column's display and the
        // window's width.
        bool prefVal = UserPreferences.GetGradientPreviewShown(true);
        // save=false: a value read from UserPreferences is not written straight back.
        SetPreviewShown(prefVal, false);

        // Runs once while closed to fill the mode note and the Use line; the preview itself only
        // redraws when open.
        OnGradientChanged();
        // Also hides the window, so it starts closed whatever BuildWindow set.
        SetOpen(false);
    }

    private void OnDestroy()
    {
        // Unhooks both events so a destroyed controller is not called by a manager that outlives
        // it.
        if (gradientManager != null) gradientManager.OnGradientChanged -= OnLiveChanged;
        if (draft != null) draft.OnGradientChanged -= OnGradientChanged;
        // The preview's textures are freed here; nothing else in this class releases them.
        if (shapePreview != null) shapePreview.ReleaseTextures();
    }

    // Hooked to the real gradient only.
    private void OnLiveChanged()
    {
        // Agreement is checked on the stop text and the fill mode first, before SameAs, so a live
        // change that only repeats what the draft already holds leaves the draft alone.
        bool agreed = draft != null && draft.StopsText() == gradientManager.StopsText() && draft.fillMode == gradientManager.fillMode;
        // Skipped while applyingUse is set: Use's own CopyFrom raises this event, and reading it
        // back would overwrite the draft with itself and reset gradientOn.
        if (!applyingUse && draft != null && !agreed && !draft.SameAs(gradientManager))
        {
            // Someone changed the ACTUAL gradient by a route that is not "Use": realign the draft to it,
            // so the preview and the stop picker show the new gradient instead of the old one.
            draft.CopyFrom(gradientManager);
            // After realigning, the draft is switched on again, even when the live gradient is
            // off, so the preview keeps showing a gradient to edit.
            draft.gradientOn = true;
        }

        // Runs on every live change, realigned or not, because the "In use" line compares draft
        // and live and either side may have moved.
        RefreshUseRow();
    }

    // ---- Building ----------------------------------------------------------------

    // A stop-for-stop copy of the tools' gradient, switched ON so the preview draws it at once.
    private void BuildDraft()
    {
        if (gradientManager == null) return;
        GameObject go = new GameObject("GradientDraft");
        go.transform.SetParent(transform, false);
        draft = go.AddComponent<GradientManager>();
        // Must be set before CopyFrom; if it came after, loading saved settings could overwrite
        // the copied stops.
        draft.isDraft = true;  // before CopyFrom: loading saved settings would fight the copy
        draft.CopyFrom(gradientManager);
        // Start the copy as a gradient; Off is one click away on the Gradient section.
        draft.gradientOn = true;
    }

    // The shell and its two columns, empty until MoveSectionIntoWindow fills the left one.
    private void BuildWindow()
    {
        window = new VisualElement();
        window.name = "gradient-window";
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        // Starts at the width with the preview; Initialize then applies the saved choice.
        window.style.width = WindowWidthFor(true);
        window.style.display = DisplayStyle.None;  // shut until something opens it

        // The header strip you drag, with Close at its left and the title filling the rest.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.style.borderTopLeftRadius = 8f;
        header.style.borderTopRightRadius = 8f;

        Button close = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Gradient window");
        header.Add(close);

        Label title = WindowTitleBar.CreateTitle("Gradient");
        title.style.flexGrow = 1f;
        header.Add(title);

        // The preview column can be hidden from the header bar's right end.
        previewBtn = new Button(TogglePreview);
        previewBtn.text = "Hide Preview";
        previewBtn.AddToClassList("stamp-action-btn");
        previewBtn.style.flexGrow = 0f;
        previewBtn.style.flexShrink = 0f;
        previewBtn.style.width = 108f;  // wide enough for the longer label
        previewBtn.style.height = 22f;
        previewBtn.style.marginTop = 0f;
        previewBtn.style.marginBottom = 0f;
        previewBtn.style.marginLeft = 6f;
        previewBtn.style.marginRight = 3f;
        previewBtn.style.paddingTop = 0f;
        previewBtn.style.paddingBottom = 0f;
        previewBtn.tooltip = "Show or hide the big gradient preview. Hidden, the window is just the controls.";
        header.Add(previewBtn);

        window.Add(header);

        // The two columns under the header: controls on the left, preview on the right.
        body = new VisualElement();
        body.style.flexDirection = FlexDirection.Row;
        body.style.alignItems = Align.FlexStart;
        body.style.marginLeft = 2f;
        body.style.marginRight = 2f;
        body.style.marginTop = 8f;  // distance from the header bar to the controls
        window.Add(body);

        controlsCol = new VisualElement();
        controlsCol.style.width = controlsColumnWidth;
        controlsCol.style.flexShrink = 0f;
        controlsCol.style.minWidth = 0f;
        body.Add(controlsCol);

        previewCol = new VisualElement();
        previewCol.style.width = previewColumnWidth;
        previewCol.style.flexShrink = 0f;
        previewCol.style.marginLeft = columnGap;
        body.Add(previewCol);

        // The brush's length sits with the controls. Built first so the mode note is placed under it.
        BuildBrushLengthRow();

        // The mode hint, under the mode buttons. Filled by RefreshModeHelp.
        howNote = new Label("");
        howNote.AddToClassList("tint-note");
        howNote.pickingMode = PickingMode.Ignore;
        howNote.style.whiteSpace = WhiteSpace.Normal;
        howNote.style.marginTop = 10f;
        howNote.style.marginLeft = 2f;
        howNote.style.marginRight = 2f;
        controlsCol.Add(howNote);

        // The help note lives under the preview.
        footNote = new Label("Click Start, End or a marker, then set its color with the picker under the stops. Nothing paints with this gradient until Use.");
        footNote.AddToClassList("tint-note");
        footNote.pickingMode = PickingMode.Ignore;
        footNote.style.whiteSpace = WhiteSpace.Normal;
        footNote.style.marginTop = 10f;
        footNote.style.marginLeft = 2f;
        footNote.style.marginRight = 2f;
        previewCol.Add(footNote);

        // The bottom bar: the Use note, with the buttons under it.
        footerRow = new VisualElement();
        footerRow.style.flexDirection = FlexDirection.Column;
        footerRow.style.marginTop = 12f;
        footerRow.style.marginLeft = 2f;
        footerRow.style.marginRight = 2f;

        useNote = new Label("");
        useNote.AddToClassList("tint-note");
        useNote.pickingMode = PickingMode.Ignore;
        useNote.style.whiteSpace = WhiteSpace.Normal;
        useNote.style.marginBottom = 6f;  // so the text sits clear above the button row
        footerRow.Add(useNote);

        // One row below the note: [Fill Model] [Fill Layer] [Use], pushed to the row's end.
        // Fill Model: use this gradient and fill every visible part on the current layer.
        // Fill Layer: use it and fill the selected part. Use: paint with it.
        VisualElement center = new VisualElement();
        center.style.flexDirection = FlexDirection.Row;
        center.style.alignItems = Align.Center;
        center.style.justifyContent = Justify.FlexEnd;
        footerRow.Add(center);

        fillModelBtn = new Button(FillModel);
        fillModelBtn.text = "Fill Model";
        fillModelBtn.AddToClassList("stamp-action-btn");
        fillModelBtn.style.flexShrink = 0f;
        fillModelBtn.style.marginRight = 6f;  // space between the Fill Model, Fill Layer, and Use buttons
        fillModelBtn.style.marginBottom = 0f;  // no gap under, so the button row hugs the bottom bar
        fillModelBtn.tooltip = "Use this gradient and fill EVERY visible part on the current layer with it at once, laid on in 3D (triplanar) so it runs straight across part edges and UV seams. Linear: left to right across the whole model as you see it; Radial: from the model's middle out. Adds a swatch and closes the window. One undo step.";
        center.Add(fillModelBtn);

        fillBtn = new Button(FillLayer);
        fillBtn.text = "Fill Layer";
        fillBtn.AddToClassList("stamp-action-btn");
        fillBtn.style.flexShrink = 0f;
        fillBtn.style.marginRight = 6f;  // space between the Fill Model, Fill Layer, and Use buttons
        fillBtn.style.marginBottom = 0f;  // no gap under, so the button row hugs the bottom bar
        fillBtn.tooltip = "Use this gradient, fill the selected part on the current layer with it (Linear: left to right across the part as you see it; Radial: from its middle out), add a swatch for it and close the window. One undo step.";
        center.Add(fillBtn);

        // Paint with this gradient, drop a swatch for what you just tried and close the window, in one click.
        useBtn = new Button(UseAndClose);
        useBtn.text = "Use";
        useBtn.AddToClassList("stamp-action-btn");
        useBtn.AddToClassList("btn-green");
        useBtn.style.minWidth = 64f;
        useBtn.style.marginRight = 0;
        useBtn.style.marginBottom = 0f;
        useBtn.style.flexShrink = 0f;
        useBtn.tooltip = "Paint with this gradient, add a swatch for it and close the window. Enter does the same. Picking a color or a material later puts the gradient down.";
        center.Add(useBtn);

        // Enter does what Use does and closes the window. Only when focus is NOT in one of the window's
        // own text boxes: there Enter means "apply what I typed".
        window.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            // Walks from the event target up to the window, so Enter typed in any text field,
            // however deeply nested, is left to the field.
            for (var f = e.target as VisualElement; f != null; f = f.parent)
            {
                if (f is TextField) return;  // let the field's own Enter go through
            }
            UseAndClose();
            // Stopped so Enter does not reach handlers above the window after Use has already run.
            e.StopPropagation();
        });
        window.Add(footerRow);

        FloatingWindowDrag.Attach(window, header);
        // TrickleDown: the window comes to the front before a child, such as a button, handles the
        // press.
        window.RegisterCallback<PointerDownEvent>(_ => window.BringToFront(), TrickleDown.TrickleDown);
        window.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // Geometry is often zero when the window first opens, so centering is retried on each
            // layout change until CenterWindow succeeds.
            if (wantCenter && isOpen) CenterWindow();
        });
    }

    // The brush length row. Writes the DRAFT, like the mode buttons and the stop markers.
    private void BuildBrushLengthRow()
    {
        brushLengthRow = new VisualElement();
        brushLengthRow.style.marginTop = 12f;
        brushLengthRow.style.marginLeft = 2f;
        brushLengthRow.style.marginRight = 2f;
        VisualElement head = new VisualElement();
        head.AddToClassList("slider-head");
        Label lbl = new Label("Brush length");
        lbl.AddToClassList("slider-label");
        head.Add(lbl);
        brushLengthValue = new Label("");
        brushLengthValue.AddToClassList("slider-value");
        head.Add(brushLengthValue);
        brushLengthRow.Add(head);
        // When there is no real gradient the slider starts at 600 px, inside its 50 to 4000 range.
        float startVal = gradientManager != null ? gradientManager.brushLengthPx : 600f;
        brushLengthSlider = new UnityEngine.UIElements.Slider(50f, 4000f, SliderDirection.Horizontal);
        // Without notify, so setting the start value does not write the draft.
        brushLengthSlider.SetValueWithoutNotify(startVal);
        brushLengthSlider.tooltip = "Brush with Linear: how far a stroke travels (screen pixels) to go from Start to End. It then runs back to Start, and so on.";
        brushLengthSlider.RegisterValueChangedCallback(e =>
        {
            // Only the draft is written; the real gradient changes only through Use.
            if (draft != null) draft.SetBrushLength(e.newValue);
        });
        brushLengthRow.Add(brushLengthSlider);
        controlsCol.Add(brushLengthRow);
    }

    // The Gradient tab's section, out of the sidebar and into the window.
    private void MoveSectionIntoWindow()
    {
        section.RemoveFromHierarchy();
        section.style.marginTop = 0f;
        section.style.paddingTop = 0f;
        section.style.borderTopWidth = 0f;  // the sidebar's grouping line
        // Inserted at 0 here; the head is then inserted at 0 as well, so the final order is head,
        // section, brush length row, mode note.
        controlsCol.Insert(0, section);

        // The section's Color mode button is hidden inside the window.
        Button fillBtn = section.Q<Button>("gradient-mode-color-btn");
        // The local named fillBtn is the section's Color mode button, not the window's Fill Layer
        // field.
        if (fillBtn != null) fillBtn.style.display = DisplayStyle.None;
        Button radialBtn = section.Q<Button>("gradient-mode-radial-btn");
        if (radialBtn != null) radialBtn.tooltip = "Radial: Start in the middle, End at the rim.";
        Button linearBtn = section.Q<Button>("gradient-mode-linear-btn");
        if (linearBtn != null) linearBtn.tooltip = "Linear: Start to End along a line you drag.";

        // The preview takes the right column.
        shapePreview = new GradientShapePreview();
        // Falls back to the real gradient only when no draft could be built.
        shapePreview.manager = draft != null ? draft : gradientManager;
        shapePreview.circleSize = 300;
        // The preview is 8 px narrower than its column: 340 - 8 = 332.
        shapePreview.rectWidth = (int)previewColumnWidth - 8;
        shapePreview.rectHeight = 220;

        // The section's head moves to the top of the left column.
        VisualElement head = section.Q(null, "gradient-head");
        if (head != null)
        {
            controlsCol.Insert(0, head);
            head.style.marginBottom = 10f;
        }

        previewCol.Insert(0, shapePreview);

        // The per-stop color picker, placed under the section's note row (or at the section's end).
        GameObject pickerGo = new GameObject("GradientStopPicker");
        pickerGo.transform.SetParent(transform, false);
        stopEditor = pickerGo.AddComponent<GradientStopColorEditor>();
        VisualElement pickerRow = stopEditor.Build(draft != null ? draft : gradientManager);
        VisualElement noteRow = section.Q(null, "gradient-note-row");
        // The picker goes right after the note row only when that row is a direct child of the
        // section; otherwise it is appended at the end.
        int at = (noteRow != null && noteRow.parent == section) ? section.IndexOf(noteRow) + 1 : section.childCount;
        section.Insert(at, pickerRow);
    }

    // ---- Sizing and the preview toggle -------------------------------------------

    // The window's pixel width for whether the preview column is shown. Used by BuildWindow and by the
    // Hide/Show button, so both widths live in one place.
    public float WindowWidthFor(bool withPreview)
    {
        // Example with the defaults: 336 + 8 + 2 × 14 = 372 without the preview; adding 16 + 340
        // gives 728 with it.
        float w = controlsColumnWidth + 8f + 2f * windowSidePadding;
        if (withPreview) w += columnGap + previewColumnWidth;
        return w;
    }

    // The user's toggle: flip and save.
    public void TogglePreview()
    {
        SetPreviewShown(!previewShown, true);
    }

    // Shows or hides the preview COLUMN and resizes the window to match. save=false re-applies a
    // saved value without writing it back (the Initialize path). Hidden is display:None, so the
    // column collapses out of the row instead of leaving blank space behind.
    public void SetPreviewShown(bool on, bool save)
    {
        previewShown = on;
        if (save) UserPreferences.SaveGradientPreviewShown(on);
        // display:None takes the column out of the row so the window shrinks with it; only
        // changing the width would leave a gap.
        if (previewCol != null) previewCol.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (previewBtn != null) previewBtn.text = on ? "Hide Preview" : "Show Preview";
        if (window != null) window.style.width = WindowWidthFor(on);
        // The draft may have changed while the preview was hidden, so redraw now.
        if (on && shapePreview != null && isOpen) shapePreview.Refresh();
    }

    // ---- Open / close ------------------------------------------------------------

    public void Toggle() { SetOpen(!isOpen); }

    public void SetOpen(bool open)
    {
        // Set before the null check, so the flag is right even before the window is built.
        isOpen = open;
        if (window == null) return;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (open)
        {
            window.BringToFront();
            // Centers only until the first success; after that the window stays where the user
            // dragged it.
            if (wantCenter) CenterWindow();
            // Refreshes on opening, because the preview skips redraws while the window is closed.
            OnGradientChanged();
        }
    }

    // Centered over the host container, positioned by left/top.
    private void CenterWindow()
    {
        if (window == null || host == null) return;
        float w = window.layout.width;
        float h = window.layout.height;
        float pw = host.contentRect.width;
        float ph = host.contentRect.height;
        // A NaN or near-zero size means layout has not run; wantCenter stays set so the geometry
        // callback tries again.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;  // no real geometry yet; try again later
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        // Clears right so only left and top place the window.
        window.style.right = StyleKeyword.Null;
        // Cleared only after a real placement.
        wantCenter = false;
    }

    // ---- Use ---------------------------------------------------------------------

    // Copies the draft onto the gradient the tools use.
    public void Use()
    {
        if (gradientManager == null || draft == null) return;
        applyingUse = true;  // the copy's change event must not be read back into the draft
        // try/finally so applyingUse is always cleared, even if CopyFrom throws; left set, it
        // would stop the draft following later live changes.
        try { gradientManager.CopyFrom(draft); }
        finally
        {
            applyingUse = false;
        }
        // Only a gradient that is on counts as a change in what gets drawn; using an Off draft
        // says nothing to MaterialBrushRelease.
        if (gradientManager.gradientOn)
        {
            MaterialBrushRelease.UserChangedWhatIsDrawn("you used a gradient");
        }
        OnGradientChanged();
    }

    public void UseAndClose()
    {
        Use();
        // The swatch is taken from the real gradient after Use, so it records what the tools now
        // paint.
        AddSwatch();
        SetOpen(false);
    }

    // Adds the gradient now in use as a swatch.
    public void AddSwatch()
    {
        if (colorFavorites == null) colorFavorites = FindObjectOfType<ColorFavoritesController>(true);
        if (colorFavorites == null || gradientManager == null) return;
        colorFavorites.AddGradient(gradientManager);
    }

    // ---- Fill Layer --------------------------------------------------------------

    // Use, then fill the selected part on the current layer with the gradient. On success it adds a
    // swatch and closes; a refusal keeps the window open with the reason in its line.
    public void FillLayer()
    {
        // An Off draft is refused before Use, so a failed fill never switches the tools to the
        // flat color.
        if (draft != null && !draft.gradientOn) { Say("Fill Layer needs a gradient: pick Radial or Linear first."); return; }
        // Use runs before the fill, so the fill paints with the draft's gradient; if the fill then
        // fails, the tools still keep the new gradient.
        Use();
        if (partFill == null) partFill = FindObjectOfType<GradientPartFill>(true);
        if (partFill == null) { Say("Fill Layer is not wired."); return; }

        int n = partFill.FillSelectedPart();
        Say(n > 0
            ? "The gradient filled the selected part on the current layer."
            : partFill.lastRefusal);

        // Zero or less means refused: the window stays open showing lastRefusal, with no swatch
        // added.
        if (n <= 0) return;
        AddSwatch();
        SetOpen(false);
    }

    // Use, then fill every visible part on the current layer with the gradient. Adds a swatch and
    // closes, like Fill Layer and Use.
    public void FillModel()
    {
        if (draft != null && !draft.gradientOn) { Say("Fill Model needs a gradient: pick Radial or Linear first."); return; }
        Use();
        if (modelFill == null) modelFill = FindObjectOfType<GradientModelFill>(true);
        if (modelFill == null) { Say("Fill Model is not wired."); return; }

        int n = modelFill.FillWholeModel();
        if (n <= 0) { Say(modelFill.lastRefusal); return; }
        // Example: 1 gives "1 part", 3 gives "3 parts".
        string msg = "The gradient filled " + n + (n == 1 ? " part" : " parts") + " on the current layer.";
        // Parts not paintable yet are reported but do not stop the fill from counting as a
        // success.
        if (modelFill.lastPartsWaiting > 0)
        {
            msg += " " + modelFill.lastPartsWaiting + " not paintable yet were left out.";
        }

        Say(msg);
        AddSwatch();
        SetOpen(false);
    }

    // Shows a message on the status bar and in the window's own line.
    private void Say(string msg)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>(true);
        // Empty or null messages are skipped, so a blank refusal leaves both lines as they were.
        if (statusBar != null && !string.IsNullOrEmpty(msg)) statusBar.SetStatus(msg);
        if (useNote != null && !string.IsNullOrEmpty(msg)) useNote.text = msg;
    }

    private void OnGradientChanged()
    {
        if (shapePreview != null && isOpen) shapePreview.Refresh();
        RefreshModeHelp();
        RefreshUseRow();
    }

    // The line above Use, saying whether the draft is what the tools already paint with, and the Use
    // button going quiet when it is.
    private void RefreshUseRow()
    {
        if (useNote == null || draft == null || gradientManager == null) return;
        bool same = draft.SameAs(gradientManager);
        string mode = draft.fillMode == GradientManager.FillMode.Radial ? "Radial" : "Linear";
        if (same)
        {
            useNote.text = gradientManager.gradientOn
                ? "In use: the tools paint this " + mode + " gradient."
                : "In use: the tools paint the flat color.";
        }
        else
        {
            useNote.text = draft.gradientOn
                ? "Use paints with this " + mode + " gradient."
                : "Use turns the gradient off; the tools paint the flat color.";
        }
        // Opacity only: when the draft already matches, Use stays clickable and simply copies the
        // same gradient again.
        if (useBtn != null) useBtn.style.opacity = same ? 0.55f : 1f;
    }

    private void RefreshModeHelp()
    {
        // The draft is preferred, so the hints describe what is being edited, not what is in use.
        GradientManager m = draft != null ? draft : gradientManager;
        if (m == null) return;
        bool on = m.gradientOn;
        bool radial = m.fillMode == GradientManager.FillMode.Radial;
        // Brush length only applies to Linear, so the row shows only when the gradient is on and
        // not Radial.
        if (brushLengthRow != null) brushLengthRow.style.display = on && !radial ? DisplayStyle.Flex : DisplayStyle.None;
        if (brushLengthValue != null) brushLengthValue.text = Mathf.RoundToInt(m.brushLengthPx) + " px";
        // Without notify, so syncing the slider to the draft does not write the draft again and
        // raise another change.
        if (brushLengthSlider != null) brushLengthSlider.SetValueWithoutNotify(m.brushLengthPx);
        if (howNote == null) return;
        if (!on)
        {
            howNote.text = "Off: with Use, every tool goes back to the flat brush color. Pick Radial or Linear to build a gradient.";
            return;
        }
        if (radial)
        {
            howNote.text = "Brush: each dab is Start in the middle, End at the edge (stamps change color along the stroke). Bucket, Seed Fill, Region Fill: bursts out from where you click.";
        }
        else
        {
            howNote.text = "Brush: Start to End along each stroke, over Brush length. Bucket, Seed Fill, Region Fill, Line: drag to set the direction.";
        }
    }
}
