/*
 * Builds a floating UI Toolkit panel for choosing which of six surface channels a layer's
 * brightness is baked into. Its controls write straight into the bake backend's per-target
 * settings, and the Bake button then calls the backend's Bake for the current layer. Initialize
 * must run first: it stores the references, builds the element tree into the viewport overlay and
 * subscribes to the paint-cleared and layers-changed events, which OnDestroy unsubscribes. Open
 * fills the controls from the backend, with the suppress flag set so that filling them does not
 * write back. The header drags the window within its parent, and until the user drags it the
 * window is centered each time it opens.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small window that bakes a layer's brightness into other surface channels. It sits on
/// the viewport overlay so it can stay open while other panels are in use. It has a glyph
/// close box at the left and a header you move with the mouse.
/// </summary>
public class LayerChannelBakeWindow : MonoBehaviour
{
    /// <summary>
    /// Backend whose targetOn, invert, low and high arrays and its normal and emissive fields are
    /// edited in place by the controls, all indexed by target 0 to 5.
    /// </summary>
    public LayerChannelBake bake;
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public UIThemeController theme;

    public Color textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
    public Color textDimColor = new Color(0.62f, 0.65f, 0.72f, 1f);
    public Color bandColor = new Color(0.10196079f, 0.11764706f, 0.14901961f, 1f);
    public Color lineColor = new Color(0.17254902f, 0.19607843f, 0.24313726f, 1f);

    /// <summary>
    /// Layer being edited, or -1 for none; Open sets it only after a range check, and a paint clear
    /// resets it.
    /// </summary>
    public int layerIndex = -1;

    /// <summary>
    /// Controls per target, indexed like the backend arrays; invertToggles[5] stays null because
    /// target 5 gets no Invert toggle, so the loops check for null.
    /// </summary>
    private readonly Toggle[] onToggles = new Toggle[6];
    private readonly Toggle[] invertToggles = new Toggle[6];
    private readonly VisualElement[] detailBoxes = new VisualElement[6];

    VisualElement host;
    VisualElement window;
    VisualElement header;
    public Button closeBox;
    Label titleLabel;
    Label footerSentence;
    public Button bakeButton;

    bool open;
    /// <summary>
    /// While true, toggle and slider callbacks do not write to the backend, so controls can be set
    /// from the settings without echoing.
    /// </summary>
    bool suppress;
    bool dragging;
    /// <summary>
    /// Set by the first drag and never cleared, so once moved the window is no longer
    /// auto-centered.
    /// </summary>
    bool userMoved;
    /// <summary>
    /// A pending centering request, kept until the layout has real sizes and the centering actually
    /// happens.
    /// </summary>
    bool wantCenter;
    /// <summary>
    /// Pointer that started the drag; move and up events from other pointers are ignored.
    /// </summary>
    int dragPointerId = -1;

    public void Initialize(UIDocument doc, LayerChannelBake backend, LayerManager manager, PaintEngine engine)
    {
        bake = backend;
        layerManager = manager;
        paintEngine = engine;

        VisualElement root = doc.rootVisualElement;
        // Falls back to the root when there is no "app" element, and to the app when there is no
        // overlay, so the window always has a host here.
        VisualElement app = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? app;

        // The true argument lets FindObjectOfType also return an inactive theme controller.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        BuildWindow();

        if (paintEngine != null) paintEngine.OnPaintCleared += HandlePaintCleared;
        if (layerManager != null) layerManager.OnLayersChanged += HandleLayersChanged;

        // Registered in the trickle-down phase, so the root sees Escape before the focused child
        // does.
        app.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // Starts hidden; because open is false, no centering is requested yet.
        SetOpen(false);
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= HandlePaintCleared;
        if (layerManager != null) layerManager.OnLayersChanged -= HandleLayersChanged;
    }

    /// <summary>Open the window for a layer. Does nothing if that layer is not there.</summary>
    public void Open(int index)
    {
        if (bake == null || layerManager == null) return;
        // An out-of-range index returns early and leaves the previous layer and open state as they
        // were.
        if (index < 0 || index >= layerManager.GetLayerCount()) return;

        layerIndex = index;
        RefreshTitle();
        // Fills the controls before showing the window, so it never appears with another layer's
        // values.
        FillFromSettings();
        SetOpen(true);
    }

    public bool IsOpen() => open;

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Centering is tried at once; if the layout is not resolved yet, CenterWindow returns with
        // wantCenter still true and the GeometryChangedEvent callback retries it.
        if (open && !userMoved)
        {
            wantCenter = true;
            CenterWindow();
        }
    }

    public void Close() => SetOpen(false);

    void HandlePaintCleared()
    {
        // Cleared first so that no later call uses an index from the cleared paint.
        layerIndex = -1;
        if (open) SetOpen(false);
    }

    void HandleLayersChanged()
    {
        if (!open) return;
        // The layer might have been deleted while the window was open.
        if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount())
        {
            SetOpen(false);
            return;
        }
        // The layer may have been renamed, and the footer text depends on the layer index.
        RefreshTitle();
        RefreshFooter();
    }

    void RefreshTitle()
    {
        if (titleLabel == null) return;
        // An empty name (no layer, or an unnamed one) gives the plain title without a dash.
        string name = layerManager != null && layerIndex >= 0 ? layerManager.GetLayerName(layerIndex) : "";
        titleLabel.text = string.IsNullOrEmpty(name) ? "Bake To Channels" : "Bake To Channels - " + name;
    }

    public void DoBake()
    {
        if (bake == null) return;
        // Passes layerIndex without checking it; the footer is refreshed afterwards because the
        // backend's refusal text may change.
        bake.Bake(layerIndex);
        RefreshFooter();
    }

    // ------------------------------------------------------------------- construction

    void BuildWindow()
    {
        // Removes an earlier window, so a second call replaces it instead of adding a copy to the
        // host.
        if (window != null) window.RemoveFromHierarchy();

        window = new VisualElement { name = "layer-channel-bake-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = 380f;
        window.style.display = DisplayStyle.None;

        // Header: close box, title, drag surface.
        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(Close, "Close (what you baked stays on the layer)");
        header.Add(closeBox);

        titleLabel = new Label("Bake To Channels");
        titleLabel.AddToClassList("mesh-panel-title");
        // The title and spacer ignore picking, so a press on them reaches the header and starts a
        // drag.
        titleLabel.pickingMode = PickingMode.Ignore;
        header.Add(titleLabel);

        var headerSpacer = new VisualElement();
        headerSpacer.AddToClassList("spacer");
        headerSpacer.pickingMode = PickingMode.Ignore;
        header.Add(headerSpacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        var body = new VisualElement();
        body.style.marginLeft = 12f; body.style.marginRight = 12f;
        body.style.marginTop = 8f; body.style.marginBottom = 0f;
        window.Add(body);

        var intro = new Label("Turns this layer's brightness into the channels you tick, only where the layer is painted. White is high, black is low.");
        intro.style.fontSize = 10f;
        intro.style.color = textDimColor;
        intro.style.whiteSpace = WhiteSpace.Normal;
        intro.style.marginBottom = 6f;
        intro.pickingMode = PickingMode.Ignore;
        body.Add(intro);

        // Builds the six targets in order 0 to 5, so the row order matches the backend indices.
        for (int t = 0; t < 6; t++) BuildTarget(body, t);

        // Footer: the sentence plus a Bake button that does it.
        var footer = new VisualElement();
        footer.style.flexDirection = FlexDirection.Row;
        footer.style.justifyContent = Justify.SpaceBetween;
        footer.style.alignItems = Align.Center;
        footer.style.marginTop = 10f;
        footer.style.paddingLeft = 12f; footer.style.paddingRight = 12f;
        footer.style.paddingTop = 10f; footer.style.paddingBottom = 12f;
        footer.style.backgroundColor = bandColor;
        footer.style.borderTopWidth = 1f;
        footer.style.borderTopColor = lineColor;
        footer.style.borderBottomLeftRadius = 8f;
        footer.style.borderBottomRightRadius = 8f;

        footerSentence = new Label("");
        footerSentence.style.fontSize = 11f;
        footerSentence.style.color = textColor;
        footerSentence.style.flexShrink = 1f; footerSentence.style.flexGrow = 1f;
        footerSentence.style.whiteSpace = WhiteSpace.Normal;
        footerSentence.style.marginRight = 10f;
        footerSentence.pickingMode = PickingMode.Ignore;
        footer.Add(footerSentence);

        bakeButton = new Button(DoBake) { text = "Bake" };
        bakeButton.AddToClassList("mesh-btn-row");
        bakeButton.style.flexShrink = 0f;
        bakeButton.tooltip = "Write the ticked channels from this layer's brightness. One undo step.";
        footer.Add(bakeButton);
        window.Add(footer);

        // Fires after each layout pass and retries centering only while a request is still
        // pending.
        window.RegisterCallback<GeometryChangedEvent>(_ => { if (wantCenter) CenterWindow(); });
        // Without a host the window is never attached, and CenterWindow then returns because the
        // parent is null.
        if (host != null) host.Add(window);
    }

    void BuildTarget(VisualElement body, int t)
    {
        // Copy used by the lambdas below so each one writes its own target's slot.
        int ti = t;

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 2f;

        var on = MakeToggle(LayerChannelBake.TargetNames[t], TargetTip(t));
        on.style.flexGrow = 1f;
        on.RegisterValueChangedCallback(evt =>
        {
            if (suppress || bake == null) return;
            // Ticking a target writes the backend flag, rebuilds or hides its sliders and updates
            // the footer's target list.
            bake.targetOn[ti] = evt.newValue;
            ShowDetail(ti);
            RefreshFooter();
        });
        row.Add(on);
        onToggles[t] = on;

        // Target 5 is emissive, target 0 is normal.
        if (t != 5)
        {
            // Target 0 (normal) gets wording about raising; the other channels get wording about
            // high values.
            var invert = MakeToggle("Invert", t == 0
                ? "Dark paint is raised instead of light paint"
                : "Dark paint gives the high value instead of light paint");
            // Writes the invert flag only; the footer is not refreshed here.
            invert.RegisterValueChangedCallback(evt => { if (!suppress && bake != null) bake.invert[ti] = evt.newValue; });
            row.Add(invert);
            invertToggles[t] = invert;
        }
        body.Add(row);

        var detail = new VisualElement();
        detail.style.marginLeft = 22f;
        detail.style.marginBottom = 4f;
        detailBoxes[t] = detail;
        body.Add(detail);
    }

    /// <summary>
    /// Maps a target index to its tooltip; any index other than 0 to 4 gets the emissive text meant
    /// for target 5.
    /// </summary>
    static string TargetTip(int t)
    {
        switch (t)
        {
            case 4: return "Light paint becomes raised height, dark becomes low";
            case 0: return "A normal map built from the brightness, as if it were a height map";
            case 1: return "Light paint becomes metal, dark stays non-metal";
            case 2: return "Light paint becomes rough, dark becomes glossy";
            case 3: return "Dark paint becomes shadowed ambient occlusion";
            default: return "Copies this layer's color as self-lit color (stored and exported; not drawn on the model yet)";
        }
    }

    /// <summary>Show a target's adjustment sliders while it is ticked, or hide them.</summary>
    void ShowDetail(int t)
    {
        VisualElement detail = detailBoxes[t];
        if (detail == null) return;
        // Cleared on every call, so repeated calls rebuild the sliders instead of adding to them.
        detail.Clear();

        if (bake == null || !bake.targetOn[t])
        {
            detail.style.display = DisplayStyle.None;
            return;
        }
        detail.style.display = DisplayStyle.Flex;

        int ti = t;
        // Raises suppress while the rows are built and then restores the caller's value, so it
        // works both from a toggle callback and from FillFromSettings.
        bool saved = suppress;
        suppress = true;
        if (t == 0)
        {
            SliderRow(detail, "Strength", 0f, 20f, bake.normalStrength, "0.0", v => bake.normalStrength = v);
            SliderRow(detail, "Softness", 0f, 8f, bake.normalSoftness, "0.0", v => bake.normalSoftness = v);
        }
        else if (t == 5)
        {
            // The backend keeps a 0 to 1 fraction and the slider shows percent: 0.35 shows as 35,
            // and moving the slider to 50 stores 0.5.
            SliderRow(detail, "Brightness", 0f, 100f, bake.emissiveBrightness * 100f, "0", v => bake.emissiveBrightness = v / 100f);
        }
        else
        {
            // Same percent scaling for this target's low and high values; the lambdas use ti, so
            // each row edits its own target.
            SliderRow(detail, "Black ->", 0f, 100f, bake.low[t] * 100f, "0", v => bake.low[ti] = v / 100f);
            SliderRow(detail, "White ->", 0f, 100f, bake.high[t] * 100f, "0", v => bake.high[ti] = v / 100f);
        }
        suppress = saved;
    }

    /// <summary>Copy the bake settings into the controls. Does not bake.</summary>
    void FillFromSettings()
    {
        if (bake == null) return;

        suppress = true;
        for (int t = 0; t < 6; t++)
        {
            // SetValueWithoutNotify raises no change event, so CheckboxToggle.Refresh is called to
            // update the checkbox with its theme.
            if (onToggles[t] != null) { onToggles[t].SetValueWithoutNotify(bake.targetOn[t]); CheckboxToggle.Refresh(onToggles[t], theme); }
            if (invertToggles[t] != null) { invertToggles[t].SetValueWithoutNotify(bake.invert[t]); CheckboxToggle.Refresh(invertToggles[t], theme); }
        }
        suppress = false;

        // Runs after suppress is cleared; ShowDetail hides the boxes of unticked targets and
        // builds sliders for ticked ones.
        for (int t = 0; t < 6; t++) ShowDetail(t);
        RefreshFooter();
    }

    void RefreshFooter()
    {
        if (footerSentence == null || bake == null) return;
        // A non-empty refusal string replaces the sentence and is shown dimmed; an empty one shows
        // the list of ticked targets instead.
        string refusal = bake.Refusal(layerIndex);
        if (refusal.Length > 0)
        {
            footerSentence.text = refusal;
            footerSentence.style.color = textDimColor;
            return;
        }
        footerSentence.style.color = textColor;
        footerSentence.text = "Writing " + bake.TargetsOnList() + " for this layer from its brightness. Replaces what it had there.";
    }

    Toggle MakeToggle(string label, string tip)
    {
        var t = new Toggle { label = label };
        t.tooltip = tip;
        t.style.marginLeft = 0f;
        t.style.marginTop = 2f;
        t.style.marginBottom = 2f;
        // The first Label inside the Toggle is its text label, which gets the window's colors.
        var field = t.Q<Label>();
        if (field != null)
        {
            field.style.color = textColor;
            field.style.fontSize = 11f;
            field.style.minWidth = 0f;
            field.style.marginRight = 6f;
        }
        CheckboxToggle.Attach(t, theme);
        return t;
    }

    void SliderRow(VisualElement parent, string label, float min, float max, float value, string format, Action<float> onChange)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 2f;

        var l = new Label(label);
        l.style.width = 68f;
        l.style.fontSize = 11f;
        l.style.color = textColor;
        l.pickingMode = PickingMode.Ignore;
        row.Add(l);

        // The last argument is the page size; 0 gives no page step.
        var slider = new Slider(min, max, SliderDirection.Horizontal, 0f);
        // Only the slider is clamped to the range; the backend keeps its value until the slider
        // moves, and the label below shows the unclamped value.
        slider.value = Mathf.Clamp(value, min, max);
        slider.style.flexGrow = 1f;
        row.Add(slider);

        var valueLabel = new Label(value.ToString(format));
        valueLabel.style.width = 34f;
        valueLabel.style.fontSize = 11f;
        valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        valueLabel.style.color = textDimColor;
        valueLabel.pickingMode = PickingMode.Ignore;
        row.Add(valueLabel);

        slider.RegisterValueChangedCallback(evt =>
        {
            // The readout updates even while suppress is set; only the write to the backend is
            // skipped.
            valueLabel.text = evt.newValue.ToString(format);
            if (!suppress) onChange(evt.newValue);
        });

        parent.Add(row);
    }

    // ------------------------------------------------------------------- drag + layout

    void OnHeaderDown(PointerDownEvent evt)
    {
        // The close box at the left keeps its own click; do not start a drag over it.
        if (evt.target is VisualElement target && (target == closeBox || target.parent == closeBox)) return;

        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events coming to the header after the pointer
        // leaves it, so fast drags do not drop.
        PointerCaptureHelper.CapturePointer(header, evt.pointerId);
        // Stops the press from reaching elements under the window, such as the viewport.
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        // deltaPosition is the movement since the last pointer event, so the window follows the
        // pointer step by step.
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (PointerCaptureHelper.HasPointerCapture(header, evt.pointerId))
            PointerCaptureHelper.ReleasePointer(header, evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        userMoved = true;

        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // The resolved left and top are NaN before they are first set, so the position falls back
        // to the laid-out position.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;

        VisualElement parent = window.parent;
        if (parent != null)
        {
            // With a 1000-wide parent and a 380-wide window, left is kept between 0 and 620; a
            // window wider than its parent gets a maximum of 0 and is pinned to the left edge.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }

        window.style.left = left;
        window.style.top = top;
    }

    void CenterWindow()
    {
        if (window == null || userMoved || !wantCenter) return;
        VisualElement parent = window.parent;
        if (parent == null) return;

        float w = window.layout.width;
        float h = window.layout.height;
        float pw = parent.contentRect.width;
        float ph = parent.contentRect.height;
        // Waits until both the window and the parent have real sizes; returning here keeps
        // wantCenter set so a later layout pass retries.
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f || pw <= 1f || ph <= 1f) return;

        // With a 1000 by 700 parent and a 380 by 300 window, left becomes 310 and top 200; a
        // window larger than its parent is placed at 0.
        window.style.left = Mathf.Max(0f, (pw - w) * 0.5f);
        window.style.top = Mathf.Max(0f, (ph - h) * 0.5f);
        // Cleared so that later size changes, such as detail sliders appearing, do not recenter a
        // window the user is working in.
        wantCenter = false;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Since this runs on the app in the trickle-down phase, Escape closes the window wherever
        // focus is inside the app, and stopping propagation keeps the key from the focused
        // element.
        if (!open || evt.keyCode != KeyCode.Escape) return;
        Close();
        evt.StopPropagation();
    }
}
