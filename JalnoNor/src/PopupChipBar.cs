// The project's value chips for tool option bars: a label and value that drag to change, with a slider popup on click.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds value chips ("Size 42%") for option bars. Dragging a chip sideways changes its value;
/// a click opens one shared popup with a slider under the chip. Values are pulled from the
/// getter on RefreshValues and every Tick, so changes made elsewhere show up. A curve exponent
/// maps the chip's 0..1 travel to the range (t^curve), and a snap step rounds the result.
/// </summary>
public class PopupChipBar
{
    /// <summary>
    /// Per-chip state. get and set link the chip to the value it edits. min may be larger than max,
    /// because ToTravel divides by the signed span and the snap clamp uses Min/Max.
    /// </summary>
    private class Chip
    {
        public VisualElement root;
        public Label label;
        public Label value;
        public VisualElement fill;
        public float min, max;
        public Func<float> get;
        public Action<float> set;
        public Func<float, string> format;
        /// <summary>
        /// Zero means no rounding. SetChipSnapStep never stores a negative step.
        /// </summary>
        public float snap;
        /// <summary>
        /// Exponent between travel and range. 1 is linear, and SetChipCurve keeps it at 0.01 or
        /// more so the Pow calls stay defined both ways.
        /// </summary>
        public float curve = 1f;
        public bool grayed;
        /// <summary>
        /// Last value written to the labels. It starts as NaN, and NaN never equals any value, so
        /// the first non-forced Pull always draws.
        /// </summary>
        public float shown = float.NaN;
    }

    /// <summary>
    /// These settings are read only inside BuildChip. Changing them afterwards affects chips built
    /// later, not the existing ones.
    /// </summary>
    public float chipWidth = 120f;
    public bool useValueBar;
    public bool compactChip;
    public float compactPaddingLeft = 8f;
    public float compactPaddingRight = 8f;
    /// <summary>
    /// Horizontal pixels that sweep the full 0..1 travel. With 200, a 50 px drag moves the travel
    /// by 0.25.
    /// </summary>
    public float dragPixelsForRange = 200f;

    private readonly UIDocument uiDocument;
    private readonly UIThemeController theme;
    private readonly List<Chip> chips = new List<Chip>();
    /// <summary>
    /// Maps each chip's root element back to its Chip, so the public setters can take the element
    /// that BuildChip returned.
    /// </summary>
    private readonly Dictionary<VisualElement, Chip> byElement = new Dictionary<VisualElement, Chip>();

    private VisualElement popup;
    private Label popupLabel;
    private Slider popupSlider;
    /// <summary>
    /// The chip the shared popup is editing. It is null while the popup is closed.
    /// </summary>
    private Chip popupChip;
    /// <summary>
    /// Press tracking: the chip under the pointer, whether movement has passed the drag threshold,
    /// the press x, and the travel at press time.
    /// </summary>
    private Chip pressChip;
    private bool dragged;
    private float pressX;
    private float pressT;

    public PopupChipBar(UIDocument uiDocument, UIThemeController theme)
    {
        this.uiDocument = uiDocument;
        this.theme = theme;
    }

    public VisualElement BuildChip(string label, float min, float max, Func<float> get, Action<float> set,
        Func<float, string> format, string tooltip = null)
    {
        // Builds the chip's elements and registers its pointer handlers. A forced Pull then shows
        // the getter's value right away.
        Chip c = new Chip { min = min, max = max, get = get, set = set, format = format };
        c.root = new VisualElement();
        c.root.AddToClassList("popup-chip");
        c.root.tooltip = tooltip;
        c.root.style.flexDirection = FlexDirection.Row;
        c.root.style.alignItems = Align.Center;
        c.root.style.width = chipWidth;
        c.root.style.height = compactChip ? 22f : 26f;
        c.root.style.paddingLeft = compactChip ? compactPaddingLeft : 8f;
        c.root.style.paddingRight = compactChip ? compactPaddingRight : 8f;
        c.root.style.borderTopLeftRadius = c.root.style.borderTopRightRadius = 4f;
        c.root.style.borderBottomLeftRadius = c.root.style.borderBottomRightRadius = 4f;
        c.root.style.backgroundColor = new Color(1f, 1f, 1f, 0.06f);
        c.root.style.overflow = Overflow.Hidden;

        if (useValueBar)
        {
            c.fill = new VisualElement();
            // The fill ignores picking and is absolutely positioned behind the labels, so pointer
            // events always reach the chip root.
            c.fill.pickingMode = PickingMode.Ignore;
            c.fill.style.position = Position.Absolute;
            c.fill.style.left = 0f;
            c.fill.style.top = 0f;
            c.fill.style.bottom = 0f;
            c.fill.style.width = Length.Percent(0f);
            c.root.Add(c.fill);
        }
        c.label = new Label(label);
        c.label.pickingMode = PickingMode.Ignore;
        c.label.style.flexGrow = 1f;
        c.label.style.color = new Color(0.8f, 0.8f, 0.82f, 1f);
        c.root.Add(c.label);
        c.value = new Label();
        c.value.pickingMode = PickingMode.Ignore;
        c.value.style.unityTextAlign = TextAnchor.MiddleRight;
        c.value.style.color = Color.white;
        c.root.Add(c.value);

        c.root.RegisterCallback<PointerDownEvent>(e => OnDown(c, e));
        c.root.RegisterCallback<PointerMoveEvent>(e => OnMove(c, e));
        c.root.RegisterCallback<PointerUpEvent>(e => OnUp(c, e));

        chips.Add(c);
        byElement[c.root] = c;
        Pull(c, true);
        ApplyTheme(c);
        return c.root;
    }

    public void SetChipSnapStep(VisualElement chip, float step)
    {
        Chip c;
        // A negative step becomes 0, which turns snapping off.
        if (chip != null && byElement.TryGetValue(chip, out c)) c.snap = Mathf.Max(0f, step);
    }

    public void SetChipCurve(VisualElement chip, float curve)
    {
        Chip c;
        if (chip != null && byElement.TryGetValue(chip, out c)) c.curve = Mathf.Max(0.01f, curve);
    }

    public void SetChipEnabled(VisualElement chip, bool enabled)
    {
        if (chip == null) return;
        chip.SetEnabled(enabled);
        Chip c;
        // Disabling the chip that owns the open popup closes the popup, so its slider can no
        // longer edit that value.
        if (!enabled && byElement.TryGetValue(chip, out c) && popupChip == c) ClosePopup();
    }

    /// <summary>Dims a chip that has no effect in the current mode; it still takes input.</summary>
    public void SetChipGrayed(VisualElement chip, bool grayed)
    {
        Chip c;
        if (chip == null || !byElement.TryGetValue(chip, out c)) return;
        c.grayed = grayed;
        // Only the opacity changes. OnDown checks enabledInHierarchy, not grayed, so a grayed chip
        // still drags and opens the popup.
        chip.style.opacity = grayed ? 0.45f : 1f;
    }

    public void EnsurePopup()
    {
        // Created once and hidden, on the document root so it can sit over any bar. If the root is
        // missing, nothing is created and OpenPopup returns.
        if (popup != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        popup = new VisualElement();
        popup.name = "popup-chip-slider";
        popup.style.position = Position.Absolute;
        popup.style.display = DisplayStyle.None;
        popup.style.width = 200f;
        popup.style.paddingLeft = popup.style.paddingRight = 8f;
        popup.style.paddingTop = popup.style.paddingBottom = 6f;
        popup.style.backgroundColor = new Color(0.13f, 0.13f, 0.15f, 0.97f);
        popup.style.borderTopLeftRadius = popup.style.borderTopRightRadius = 6f;
        popup.style.borderBottomLeftRadius = popup.style.borderBottomRightRadius = 6f;
        popupLabel = new Label();
        popupLabel.style.color = Color.white;
        popup.Add(popupLabel);
        popupSlider = new Slider(0f, 1f);
        // The slider works in travel space (0..1). Each change is mapped to a value through
        // FromTravel and pushed to the chip the popup currently edits.
        popupSlider.RegisterValueChangedCallback(e =>
        {
            if (popupChip != null) Push(popupChip, FromTravel(popupChip, e.newValue));
        });
        popup.Add(popupSlider);
        uiDocument.rootVisualElement.Add(popup);
    }

    public void ClosePopup()
    {
        // popupChip is cleared as well as hiding the popup, so a later slider change has no chip
        // to write to.
        popupChip = null;
        if (popup != null) popup.style.display = DisplayStyle.None;
    }

    public void RefreshValues()
    {
        // Forced, so every label is redrawn even when the getter's value has not changed.
        for (int i = 0; i < chips.Count; i++) Pull(chips[i], true);
    }

    public void RefreshTheme()
    {
        for (int i = 0; i < chips.Count; i++) ApplyTheme(chips[i]);
        // Only the popup border takes the accent. The chips' fills get their colour from
        // ApplyTheme.
        if (popupSlider != null && theme != null) theme.SetBorderColor(popup, theme.GetAccent());
    }

    /// <summary>Per-frame upkeep: re-pulls values and closes the popup when its bar is hidden or detached.</summary>
    public void Tick(VisualElement barRoot)
    {
        // Non-forced: a label is rewritten only when the getter returns a value different from the
        // one shown.
        for (int i = 0; i < chips.Count; i++) Pull(chips[i], false);
        if (popupChip == null) return;
        // The bar counts as hidden when it is null, detached from a panel, or set to display none.
        // The popup also closes if its own chip has been detached.
        bool barShown = barRoot != null && barRoot.panel != null && barRoot.resolvedStyle.display != DisplayStyle.None;
        if (!barShown || popupChip.root.panel == null) ClosePopup();
    }

    private void OnDown(Chip c, PointerDownEvent e)
    {
        // Only the primary button on an enabled chip starts a press. The travel at press time is
        // kept so dragging is relative to where the value started.
        if (e.button != 0 || !c.root.enabledInHierarchy) return;
        pressChip = c;
        dragged = false;
        pressX = e.position.x;
        pressT = ToTravel(c, c.get != null ? c.get() : c.min);
        // Capturing the pointer keeps move and up events coming to this chip while the pointer is
        // outside it.
        c.root.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    private void OnMove(Chip c, PointerMoveEvent e)
    {
        if (pressChip != c) return;
        float dx = e.position.x - pressX;
        // Movement under 3 px before a drag starts still counts as a click. Once dragged is set,
        // it stays set until the next press.
        if (!dragged && Mathf.Abs(dx) < 3f) return;
        dragged = true;
        // Example: pressT 0.3 and dx 50 with 200 px per range give travel 0.55. Clamp01 stops the
        // travel at either end.
        Push(c, FromTravel(c, Mathf.Clamp01(pressT + dx / Mathf.Max(1f, dragPixelsForRange))));
        e.StopPropagation();
    }

    private void OnUp(Chip c, PointerUpEvent e)
    {
        if (pressChip != c) return;
        pressChip = null;
        if (c.root.HasPointerCapture(e.pointerId)) c.root.ReleasePointer(e.pointerId);
        // A press without a drag is a click. Clicking the popup's own chip closes it; clicking any
        // other chip moves the popup to that chip.
        if (!dragged)
        {
            if (popupChip == c) ClosePopup();
            else OpenPopup(c);
        }
        e.StopPropagation();
    }

    private void OpenPopup(Chip c)
    {
        EnsurePopup();
        if (popup == null) return;
        popupChip = c;
        popupLabel.text = c.label.text;
        // Set without notify so opening the popup does not push a value back to the chip.
        popupSlider.SetValueWithoutNotify(ToTravel(c, c.get != null ? c.get() : c.min));
        Rect wb = c.root.worldBound;
        VisualElement root = uiDocument.rootVisualElement;
        // Places the popup 4 px below the chip's bottom-left corner, converted from world
        // coordinates into the root's local space.
        Vector2 p = root.WorldToLocal(new Vector2(wb.xMin, wb.yMax + 4f));
        popup.style.left = p.x;
        popup.style.top = p.y;
        popup.style.display = DisplayStyle.Flex;
        popup.BringToFront();
    }

    private static float ToTravel(Chip c, float v)
    {
        float span = c.max - c.min;
        // A zero span has no travel; it maps to 0 instead of dividing by zero.
        if (Mathf.Abs(span) < 1e-9f) return 0f;
        float t = Mathf.Clamp01((v - c.min) / span);
        // Inverse of FromTravel. Example: range 0..100 with curve 2, value 25 gives t 0.25, and
        // 0.25^(1/2) = 0.5.
        return c.curve != 1f ? Mathf.Pow(t, 1f / c.curve) : t;
    }

    private static float FromTravel(Chip c, float t)
    {
        t = Mathf.Clamp01(t);
        // Example: travel 0.5 with curve 2 gives 0.25, which is 25 on a 0..100 range.
        if (c.curve != 1f) t = Mathf.Pow(t, c.curve);
        float v = c.min + (c.max - c.min) * t;
        // Snapping counts steps from min, then clamps back into the range. Example: min 0, step 5,
        // value 27.3 gives 5.46 steps, rounded to 5, so the result is 25.
        if (c.snap > 0f) v = Mathf.Clamp(c.min + Mathf.Round((v - c.min) / c.snap) * c.snap, Mathf.Min(c.min, c.max), Mathf.Max(c.min, c.max));
        return v;
    }

    private void Push(Chip c, float v)
    {
        // The setter runs first. A forced Pull then re-reads the getter, so the chip shows
        // whatever value the owner actually kept, for example after the owner clamps it.
        if (c.set != null) c.set(v);
        Pull(c, true);
        // The open slider is re-synced from the stored value without notify, so the change does
        // not come back through the slider callback.
        if (popupChip == c && popupSlider != null) popupSlider.SetValueWithoutNotify(ToTravel(c, c.get != null ? c.get() : v));
    }

    private void Pull(Chip c, bool force)
    {
        float v = c.get != null ? c.get() : c.min;
        if (!force && v == c.shown) return;
        c.shown = v;
        // Without a formatter, the value is shown with at most two decimals.
        c.value.text = c.format != null ? c.format(v) : v.ToString("0.##");
        if (c.fill != null) c.fill.style.width = Length.Percent(ToTravel(c, v) * 100f);
    }

    private void ApplyTheme(Chip c)
    {
        if (c.fill == null) return;
        // Only chips with a value bar use the theme. Without a theme controller, a fixed fallback
        // fill colour is used.
        c.fill.style.backgroundColor = theme != null ? theme.GetAccentFill() : new Color(0.1f, 0.6f, 0.9f, 0.28f);
    }
}
