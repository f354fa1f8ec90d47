/*
 * Builds a row of channel chips in the viewport overlay of a UI Toolkit document, one column per
 * entry in ChannelWriteMask.AllChannels, and keeps that row in step with the write mask, the
 * PlainStrokeChannels values and the PBR mode. Initialize must run first. It creates the bar, the
 * chips and a floating slider popup, then subscribes Refresh to the source row's OnRefreshed. A
 * press on a column's toggle area changes the mask, and a press on its lower area aims the channel
 * and opens its slider or the color picker. Double presses reset values to their defaults, and
 * every change ends in PushRefresh. Update closes the popup when a press lands outside the bar and
 * popup.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

public class ViewportChannelBar : MonoBehaviour
{
    /// <summary>
    /// Per-channel write state. The toggle handler flips or solos it, and Refresh reads it to light
    /// the toggles. Initialize returns early without it.
    /// </summary>
    public ChannelWriteMask mask;
    /// <summary>
    /// Holds the per-channel scalar values. Resets, slider drags and the popup drawing are skipped
    /// when it is null.
    /// </summary>
    public PlainStrokeChannels plainStroke;
    public PaintEngine paintEngine;
    public PbrPaintMode pbrMode;
    public ChannelMaskRow sourceRow;
    public UIThemeController theme;
    public ViewportPbrTab pbrTab;
    public ViewportChannelBarSlide slide;
    public ColorSwatchController colorSwatch;

    // panel geometry

    public float fullWidth = 484f;
    public float collapsedWidth = 146f;
    public float sliderLength = 360f;
    public float trackThickness = 24f;

    /// <summary>
    /// popupChannel is the channel the slider edits. Refresh also treats it as the selected channel
    /// when there is no sourceRow.
    /// </summary>
    public bool popupOpen;
    public PaintChannel popupChannel = PaintChannel.Rough;

    /// <summary>
    /// Kept so IsOverOwnUI can reach the panel for hit testing.
    /// </summary>
    private UIDocument doc;
    private VisualElement overlay, bar, popup, popFill, popThumb;
    private Label popLabel;

    /// <summary>
    /// Five parallel lists in AllChannels order, filled together by BuildChips. The Albedo slot
    /// holds a swatch and a null value label, and every other slot holds the reverse, so Refresh
    /// can index them all with one i.
    /// </summary>
    private readonly List<VisualElement> cols = new List<VisualElement>();
    private readonly List<VisualElement> chips = new List<VisualElement>();
    private readonly List<VisualElement> toggles = new List<VisualElement>();
    private readonly List<Label> valueLabels = new List<Label>();
    private readonly List<VisualElement> swatches = new List<VisualElement>();

    // Two quick presses on the same channel reset its value to the default. A single press on the number still only opens its slider.

    public float doubleClickSeconds = 0.35f;
    /// <summary>
    /// The timers start at -10 so a first press can never pair with an earlier one. After a double
    /// they are reset to -10, so a third quick press starts a new pair instead of counting as
    /// another double.
    /// </summary>
    private float lastLowDownTime = -10f;
    private PaintChannel lastLowDownChannel;
    private float lastTogDownTime = -10f;
    private PaintChannel lastTogDownChannel;
    /// <summary>
    /// The popup keeps no channel for its timer: any two quick presses on it count as a double.
    /// </summary>
    private float lastPopDownTime = -10f;

    /// <summary>
    /// If the document, its root, the mask or the "viewport-overlay" element is missing, this
    /// returns with no chips built, and Refresh then does nothing.
    /// </summary>
    public void Initialize(UIDocument uiDoc)
    {
        doc = uiDoc;
        if (doc == null || doc.rootVisualElement == null) return;
        if (mask == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = doc.rootVisualElement;
        overlay = root.Q<VisualElement>("viewport-overlay");
        if (overlay == null) return;

        bar = new VisualElement();
        bar.name = "viewport-channel-bar";
        bar.AddToClassList("vpch-bar");
        overlay.Add(bar);

        // BuildChips must run before the height matching and the slide setup, because both read
        // the chips and cols lists it fills.
        BuildChips();
        MatchColorChipHeight();

        // The slide owns the bar width: the bar grows wide when PBR turns on and the PBR-only columns hide when it turns off.

        if (slide != null)
        {
            slide.fullWidth = fullWidth;
            slide.collapsedWidth = collapsedWidth;
            slide.SetBar(bar);
            PaintChannel[] all = ChannelWriteMask.AllChannels;
            // cols shares its index with AllChannels. Every column except Albedo and Opacity is
            // handed to the slide as a PBR column.
            for (int i = 0; i < all.Length && i < cols.Count; i++)
            {
                if (all[i] == PaintChannel.Albedo || all[i] == PaintChannel.Opacity) continue;
                slide.AddPbrColumn(cols[i]);
            }
        }

        if (pbrTab != null)
        {
            pbrTab.pbrMode = pbrMode;
            pbrTab.Build(bar);
        }

        BuildPopup(root);
        // The subscription is removed again in OnDestroy.
        if (sourceRow != null) sourceRow.OnRefreshed += Refresh;
        Refresh();
    }

    void OnDestroy()
    {
        if (sourceRow != null) sourceRow.OnRefreshed -= Refresh;
    }

    /// <summary>
    /// For each channel this builds a column holding a toggle and a chip. The chip holds a name
    /// label and a lower area with either a color swatch (Albedo) or a value label.
    /// </summary>
    void BuildChips()
    {
        PaintChannel[] all = ChannelWriteMask.AllChannels;
        for (int i = 0; i < all.Length; i++)
        {
            PaintChannel ch = all[i];
            PaintChannel captured = ch;
            string name = ch.ToString().ToLowerInvariant();

            VisualElement col = new VisualElement();
            col.name = "vpch-col-" + name;
            col.AddToClassList("chmask-col");
            col.AddToClassList("vpch-col");

            VisualElement tog = new VisualElement();
            tog.name = "vpch-tog-" + name;
            tog.AddToClassList("chmask-tog");
            tog.tooltip = "Turn " + ChannelWriteMask.ShortNameOf(ch) + " on or off for the next stroke. Ctrl+click for that channel alone.";
            col.Add(tog);
            col.tooltip = tog.tooltip;
            // The handler sits on the whole column, so presses on the toggle, the name and the
            // chip all reach it. The lower area stops propagation, so its presses never toggle the
            // channel.
            col.RegisterCallback<PointerDownEvent>(e => OnTogglePointerDown(e, captured), TrickleDown.NoTrickleDown);

            VisualElement chip = new VisualElement();
            chip.name = "vpch-chip-" + name;
            chip.AddToClassList("chmask-chip");
            chip.AddToClassList("vpch-chip");
            chip.tooltip = ch == PaintChannel.Emissive
                ? "Emit - paints the brush color as LIGHT (not shaded, glows on the dark side). Click the name or the bar to switch it on and off; click the number for its Strength. Starts at 0 (no light). Double-click it to reset to 0."
                : ch == PaintChannel.Albedo
                    ? "Color. Click the name or the bar to switch it on and off; click the swatch to open the color picker."
                    : PlainStrokeChannels.HasScalar(ch)
                        ? ChannelWriteMask.ShortNameOf(ch) + ". Click the name or the bar to switch it on and off; click the number to pop out its slider. Double-click it to reset it to its default."
                        : ChannelWriteMask.ShortNameOf(ch) + ". Click the name or the bar to switch it on and off.";
            Label nameLbl = new Label(ChannelWriteMask.ShortNameOf(ch));
            nameLbl.AddToClassList("chmask-name");
            nameLbl.AddToClassList("chmask-name-" + name);
            // The label ignores picking so presses fall through to the chip and column.
            nameLbl.pickingMode = PickingMode.Ignore;
            chip.Add(nameLbl);

            VisualElement low = new VisualElement();
            low.name = "vpch-low-" + name;
            low.AddToClassList("vpch-low");
            chip.Add(low);

            if (ch == PaintChannel.Albedo)
            {
                VisualElement sw = new VisualElement();
                sw.name = "vpch-swatch-" + name;
                sw.AddToClassList("chmask-swatch");
                sw.pickingMode = PickingMode.Ignore;
                low.Add(sw);
                swatches.Add(sw);
                // The null entry keeps valueLabels aligned with the other lists.
                valueLabels.Add(null);
            }
            else
            {
                Label val = new Label(string.Empty);
                val.AddToClassList("chmask-value");
                val.pickingMode = PickingMode.Ignore;
                low.Add(val);
                valueLabels.Add(val);
                swatches.Add(null);
            }
            if (ch == PaintChannel.Albedo) low.AddToClassList("vpch-low-swatch");
            low.RegisterCallback<PointerDownEvent>(e => OnLowPointerDown(e, captured, chip), TrickleDown.NoTrickleDown);

            col.Add(chip);
            bar.Add(col);
            cols.Add(col);
            chips.Add(chip);
            toggles.Add(tog);
        }
    }

    /// <summary>
    /// Finds the Albedo chip and the first non-Albedo chip. Whenever that reference chip's layout
    /// changes, its height is copied onto the Albedo chip.
    /// </summary>
    void MatchColorChipHeight()
    {
        PaintChannel[] all = ChannelWriteMask.AllChannels;
        VisualElement colorChip = null, refChip = null;
        for (int i = 0; i < all.Length && i < chips.Count; i++)
        {
            if (all[i] == PaintChannel.Albedo) colorChip = chips[i];
            else if (refChip == null) refChip = chips[i];
        }
        if (colorChip == null || refChip == null) return;

        // The COLOR chip follows the height of the other chips.

        refChip.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            float h = refChip.layout.height;
            // Heights that are NaN or at most 1 come from an unfinished layout and are skipped.
            // Differences within 0.25 are ignored, so sub-pixel changes don't rewrite the style.
            if (float.IsNaN(h) || h <= 1f) return;
            if (Mathf.Abs(colorChip.style.height.value.value - h) <= 0.25f) return;
            colorChip.style.height = h;
        });
    }

    /// <summary>
    /// Handles left presses only. A plain press toggles the channel, Ctrl or Cmd solos it, and a
    /// double press on a scalar channel resets its value.
    /// </summary>
    void OnTogglePointerDown(PointerDownEvent evt, PaintChannel ch)
    {
        if (mask == null) return;
        if (evt.button != 0) return;
        evt.StopPropagation();

        // A channel shut down while PBR is off has no controls: the click does nothing.

        if (IsShutDown(ch)) return;

        float now = Time.unscaledTime;
        // Ctrl and Cmd presses never count as doubles, so repeated solos stay solos. Example:
        // presses on the same channel at 1.00s and 1.30s differ by 0.30, which is within 0.35, so
        // the second one is a double.
        bool dbl = !evt.ctrlKey && !evt.commandKey && (evt.clickCount == 2 || (ch == lastTogDownChannel && (now - lastTogDownTime) <= doubleClickSeconds));
        lastTogDownTime = dbl ? -10f : now;
        lastTogDownChannel = ch;
        if (dbl && plainStroke != null && PlainStrokeChannels.HasScalar(ch))
        {
            // The first press of the pair already toggled the channel, so toggling again restores
            // its state before the value is reset.
            mask.Toggle(ch);
            plainStroke.SetValueFor(ch, PlainStrokeChannels.DefaultFor(ch));
            Aim(ch);
            ClosePopup();
            PushRefresh();
            return;
        }

        if (evt.ctrlKey || evt.commandKey) mask.Solo(ch);
        else mask.Toggle(ch);
        // Switching COLOR off while PBR is off would leave the stroke nothing to write, so PBR is turned on.
        if (ch == PaintChannel.Albedo && !mask.writeAlbedo && pbrMode != null && !pbrMode.on)
            pbrMode.SetOn(true);
        Aim(ch);
        ClosePopup();
        PushRefresh();
    }

    public void OpenColorPicker()
    {
        if (colorSwatch == null) colorSwatch = FindObjectOfType<ColorSwatchController>(true);
        if (colorSwatch != null) colorSwatch.Open();
    }

    /// <summary>
    /// Handles left presses on a chip's lower area. It selects the channel, then resets the value
    /// on a double press, or opens the slider or color picker on a single press.
    /// </summary>
    void OnLowPointerDown(PointerDownEvent evt, PaintChannel ch, VisualElement chip)
    {
        if (evt.button != 0) return;
        evt.StopPropagation();

        // A shut-down channel only closes the slider. Otherwise a double press resets the value to its default.

        if (IsShutDown(ch))
        {
            ClosePopup();
            return;
        }
        Aim(ch);

        float now = Time.unscaledTime;
        // Unlike the toggle handler, modifier keys do not stop a double press here.
        bool dbl = evt.clickCount == 2 || (ch == lastLowDownChannel && (now - lastLowDownTime) <= doubleClickSeconds);
        lastLowDownTime = dbl ? -10f : now;
        lastLowDownChannel = ch;
        if (dbl && plainStroke != null && PlainStrokeChannels.HasScalar(ch))
        {
            plainStroke.SetValueFor(ch, PlainStrokeChannels.DefaultFor(ch));
            ClosePopup();
            PushRefresh();
            return;
        }

        // Scalar channels get the slider and other channels close it. Albedo also opens the color
        // picker.
        if (PlainStrokeChannels.HasScalar(ch) && plainStroke != null) OpenPopup(ch, chip);
        else ClosePopup();
        if (ch == PaintChannel.Albedo) OpenColorPicker();
        PushRefresh();
    }

    // While PBR is off, every channel but COLOR and OPACITY is shut down and has no controls.

    public bool IsShutDown(PaintChannel ch)
    {
        // When pbrMode is null, no channel is shut down.
        return pbrMode != null && !pbrMode.on && ch != PaintChannel.Albedo && ch != PaintChannel.Opacity;
    }

    void Aim(PaintChannel ch)
    {
        if (sourceRow != null) sourceRow.selected = ch;
    }

    /// <summary>
    /// With a source row, the refresh goes through it, and this bar's Refresh is subscribed to its
    /// OnRefreshed. Without one, the bar refreshes itself directly.
    /// </summary>
    void PushRefresh()
    {
        if (sourceRow != null) sourceRow.Refresh();
        else Refresh();
    }

    /// <summary>
    /// Redraws every column from the mask, the PBR state and the selection. Collapsed means PBR is
    /// off, and then every column but Albedo and Opacity is marked dead. A null mask shows every
    /// channel as writing.
    /// </summary>
    public void Refresh()
    {
        if (chips.Count == 0) return;

        bool collapsed = pbrMode != null && !pbrMode.on;
        PaintChannel selected = sourceRow != null ? sourceRow.selected : popupChannel;
        PaintChannel[] all = ChannelWriteMask.AllChannels;
        for (int i = 0; i < all.Length && i < chips.Count; i++)
        {
            PaintChannel ch = all[i];
            bool writing = mask == null || mask.IsWriting(ch);
            bool dead = collapsed && ch != PaintChannel.Albedo && ch != PaintChannel.Opacity;

            SetClass(cols[i], "chmask-col-muted", dead);
            SetClass(cols[i], "vpch-col-dead", dead);
            // Without a slide, dead columns are hidden here and the bar width is set directly
            // further down.
            if (slide == null) cols[i].style.display = dead ? DisplayStyle.None : DisplayStyle.Flex;
            SetClass(toggles[i], "chmask-tog-on", writing);
            SetClass(chips[i], "chmask-chip-off", !writing);
            SetClass(chips[i], "chmask-chip-sel", ch == selected);

            if (swatches[i] != null && paintEngine != null)
            {
                Color c = paintEngine.brushColor;
                // Alpha is forced to 1 so a transparent brush color still shows in the swatch.
                swatches[i].style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
            }
            if (valueLabels[i] != null) valueLabels[i].text = sourceRow != null ? sourceRow.ValueTextFor(ch) : string.Empty;
        }

        if (slide != null) slide.SetTarget(!collapsed);
        else if (bar != null) bar.style.width = collapsed ? collapsedWidth : fullWidth;

        if (pbrTab != null) pbrTab.Refresh();

        // If the popup's channel was just shut down, the popup closes instead of being redrawn.
        if (popupOpen && IsShutDown(popupChannel)) ClosePopup();
        if (popupOpen) UpdatePopupVisual();
    }

    static void SetClass(VisualElement e, string cls, bool on)
    {
        if (e == null) return;
        if (on) e.AddToClassList(cls); else e.RemoveFromClassList(cls);
    }

    /// <summary>
    /// Builds the capsule slider from inline styles: a track, a fill, a thumb and a label. Example:
    /// trackThickness 24 gives corner radius 12 and thumb 20. The popup is added to the document
    /// root, hidden until OpenPopup.
    /// </summary>
    void BuildPopup(VisualElement root)
    {
        float capsule = trackThickness * 0.5f;

        popup = new VisualElement();
        popup.name = "vpch-popup";
        IStyle s = popup.style;
        s.position = Position.Absolute;
        s.width = sliderLength;
        s.height = trackThickness;
        s.borderTopLeftRadius = capsule; s.borderTopRightRadius = capsule;
        s.borderBottomLeftRadius = capsule; s.borderBottomRightRadius = capsule;
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        s.display = DisplayStyle.None;

        popFill = new VisualElement();
        popFill.pickingMode = PickingMode.Ignore;
        IStyle fs = popFill.style;
        fs.position = Position.Absolute;
        fs.left = 0; fs.top = 0; fs.bottom = 0;
        fs.borderTopLeftRadius = capsule; fs.borderBottomLeftRadius = capsule;
        fs.borderTopRightRadius = capsule; fs.borderBottomRightRadius = capsule;
        popup.Add(popFill);

        // The thumb is 4 smaller than the track, but never under 6.
        float thumb = Mathf.Max(6f, trackThickness - 4f);
        popThumb = new VisualElement();
        popThumb.pickingMode = PickingMode.Ignore;
        IStyle ts = popThumb.style;
        ts.position = Position.Absolute;
        ts.width = thumb; ts.height = thumb;
        ts.top = 1;
        ts.borderTopLeftRadius = thumb * 0.5f; ts.borderTopRightRadius = thumb * 0.5f;
        ts.borderBottomLeftRadius = thumb * 0.5f; ts.borderBottomRightRadius = thumb * 0.5f;
        popup.Add(popThumb);

        popLabel = new Label(string.Empty);
        popLabel.pickingMode = PickingMode.Ignore;
        popLabel.AddToClassList("vpch-pop-label");
        popup.Add(popLabel);

        popup.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.button != 0) return;
            e.StopPropagation();

            float now = Time.unscaledTime;
            // A double press on the popup resets the popup channel to its default instead of
            // starting a drag.
            bool dbl = e.clickCount == 2 || (now - lastPopDownTime) <= doubleClickSeconds;
            lastPopDownTime = dbl ? -10f : now;
            if (dbl && plainStroke != null)
            {
                plainStroke.SetValueFor(popupChannel, PlainStrokeChannels.DefaultFor(popupChannel));
                PushRefresh();
                UpdatePopupVisual();
                return;
            }

            // Capturing the pointer keeps move events coming while dragging outside the popup,
            // until the pointer-up releases it.
            popup.CapturePointer(e.pointerId);
            SetFromPointer(e.position);
        }, TrickleDown.NoTrickleDown);
        popup.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!popup.HasPointerCapture(e.pointerId)) return;
            SetFromPointer(e.position);
            e.StopPropagation();
        });
        popup.RegisterCallback<PointerUpEvent>(e =>
        {
            if (!popup.HasPointerCapture(e.pointerId)) return;
            popup.ReleasePointer(e.pointerId);
            e.StopPropagation();
        });

        root.Add(popup);
    }

    /// <summary>
    /// Shows the slider for a channel just below the bar, centered on that channel's chip.
    /// </summary>
    void OpenPopup(PaintChannel ch, VisualElement chip)
    {
        if (popup == null) return;
        popupChannel = ch;
        popupOpen = true;
        ApplyPopupColors();
        popup.style.display = DisplayStyle.Flex;

        // Open just below the bar, centered on its own chip, kept inside the overlay.

        Rect cr = chip.worldBound;
        Rect ov = overlay.worldBound;
        Rect br = bar.worldBound;
        float left = cr.center.x - sliderLength * 0.5f;
        // Example: chip center x 300 with slider length 360 gives left 120, then clamped into
        // [overlay left + 6, overlay right - 366]. The Max keeps the upper bound from falling
        // below the lower one when the overlay is narrower than the slider.
        left = Mathf.Clamp(left, ov.xMin + 6f, Mathf.Max(ov.xMin + 6f, ov.xMax - sliderLength - 6f));
        popup.style.left = left;
        popup.style.top = br.yMax + 6f;
        popup.BringToFront();
        UpdatePopupVisual();
    }

    public void ClosePopup()
    {
        popupOpen = false;
        if (popup != null) popup.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Maps pointer x across the popup's measured width, less the 1px borders, to a value between
    /// MinFor and MaxFor. Example: popup left 100, width 360, pointer x 280 gives track 358 and t =
    /// 179/358 = 0.5, so the value lands halfway.
    /// </summary>
    void SetFromPointer(Vector2 panelPos)
    {
        if (plainStroke == null) return;
        Rect pr = popup.worldBound;
        float track = Mathf.Max(1f, pr.width - 2f);
        float t = Mathf.Clamp01((panelPos.x - pr.xMin - 1f) / track);
        float lo = PlainStrokeChannels.MinFor(popupChannel);
        float hi = PlainStrokeChannels.MaxFor(popupChannel);
        plainStroke.SetValueFor(popupChannel, Mathf.Lerp(lo, hi, t));
        PushRefresh();
    }

    /// <summary>
    /// Draws the value as the thumb position, fill width and label. It uses the configured
    /// sliderLength rather than the measured width. If hi is not above lo, t is 0.
    /// </summary>
    void UpdatePopupVisual()
    {
        if (popup == null || plainStroke == null) return;
        float lo = PlainStrokeChannels.MinFor(popupChannel);
        float hi = PlainStrokeChannels.MaxFor(popupChannel);
        float v = plainStroke.ValueFor(popupChannel);
        float t = hi > lo ? Mathf.Clamp01((v - lo) / (hi - lo)) : 0f;

        float track = sliderLength - 2f;
        float thumb = Mathf.Max(6f, trackThickness - 4f);
        // Example: sliderLength 360 and trackThickness 24 give track 358 and thumb 20, so travel =
        // 1 + t·336. At t = 0.5, travel is 169 and the fill is 169 + 10 + 1 = 180 wide, reaching
        // the thumb's center.
        float travel = 1f + t * (track - thumb - 2f);
        popThumb.style.left = travel;
        popFill.style.width = travel + thumb * 0.5f + 1f;
        if (popLabel != null) popLabel.text = ChannelWriteMask.ShortNameOf(popupChannel) + "  " + (sourceRow != null ? sourceRow.ValueTextFor(popupChannel) : v.ToString("0.00"));
    }

    /// <summary>
    /// Derives the popup colors from the theme: the fill uses the accent, the border is at 42%
    /// brightness, the background at 26%, and the thumb is less saturated and brighter. Fixed
    /// colors are used when there is no theme. This runs on each open, so theme changes apply the
    /// next time the popup opens.
    /// </summary>
    void ApplyPopupColors()
    {
        Color sel, track, dim, thumb;
        if (theme != null)
        {
            float h = theme.hue, s = theme.saturation, br = theme.brightness;
            sel = theme.GetAccent();
            track = Color.HSVToRGB(h, s, Mathf.Clamp01(br * 0.42f));
            dim = Color.HSVToRGB(h, s, Mathf.Clamp01(br * 0.26f));
            thumb = Color.HSVToRGB(h, Mathf.Min(s, 0.3f), Mathf.Clamp01(br + 0.20f));
        }
        else
        {
            sel = new Color(0.30f, 0.85f, 0.45f, 1f);
            track = new Color(0.14f, 0.34f, 0.20f, 1f);
            dim = new Color(0.09f, 0.22f, 0.13f, 1f);
            thumb = new Color(0.91f, 0.92f, 0.93f, 1f);
        }
        popup.style.backgroundColor = dim;
        popup.style.borderTopColor = track; popup.style.borderBottomColor = track;
        popup.style.borderLeftColor = track; popup.style.borderRightColor = track;
        popFill.style.backgroundColor = sel;
        popThumb.style.backgroundColor = thumb;
    }

    /// <summary>
    /// Polled each frame while the popup is open. A press outside the bar and popup closes it.
    /// </summary>
    void Update()
    {
        if (!popupOpen) return;
        if (!PointerInput.WasPressedThisFrame()) return;

        Vector2 pos = PointerInput.Position();
        if (IsOverOwnUI(pos)) return;
        ClosePopup();
    }

    bool IsOverOwnUI(Vector2 screenPos)
    {
        if (doc == null || doc.rootVisualElement == null) return false;
        IPanel panel = doc.rootVisualElement.panel;
        if (panel == null) return false;
        // The y value is flipped against Screen.height before it is converted to panel space for
        // picking.
        Vector2 p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement hit = panel.Pick(p);
        // Walks up from the picked element, so a hit on any descendant of the bar or popup counts
        // as own UI.
        for (VisualElement v = hit; v != null; v = v.parent)
            if (v == popup || v == bar) return true;
        return false;
    }
}
