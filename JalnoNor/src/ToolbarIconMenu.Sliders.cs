using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Compact silhouette slider widget used by the icon menus: a label row
/// (name left, live value right), a rounded outlined track whose filled
/// portion shows progress, a draggable round thumb, and a row of preset
/// buttons for quick values. Dragging and presets both commit through the same
/// path (clamp, optional step-snap, then the apply action) so the live label
/// always reports exactly what got applied.
/// </summary>
public class ToolbarIconMenuSlider
{
    public string label;
    public float min;
    public float max;
    public float step;                       // 0 = continuous; otherwise snap interval
    public Func<float> get;                  // live read: whatever owns the value
    public Action<float> set;                // applies the final value
    public Func<float, string> format;       // value -> live label text (e.g. "12")
    public float[] presets;                  // quick-value buttons; null/empty = none

    public VisualElement root;
    public Label nameLabel;
    public Label valueLabel;
    public VisualElement track;
    public VisualElement fill;
    public VisualElement thumb;
    public VisualElement presetRow;
    public float trackThickness = 20f;

    bool dragging;
    float lastShown = float.NaN;

    /// <summary>
    /// Builds the widget at the given track width. <paramref name="textColor"/>
    /// should be whatever the enclosing panel assigns its own labels.
    /// </summary>
    public VisualElement Build(float width, Color textColor)
    {
        root = new VisualElement();
        root.style.flexDirection = FlexDirection.Column;
        root.style.paddingLeft = 8; root.style.paddingRight = 8;
        root.style.paddingTop = 4; root.style.paddingBottom = 6;

        // -------- Label row: name left, live value right --------
        VisualElement labelsRow = new VisualElement();
        labelsRow.style.flexDirection = FlexDirection.Row;
        labelsRow.style.justifyContent = Justify.SpaceBetween;
        labelsRow.style.alignItems = Align.Center;
        labelsRow.style.height = 20;
        labelsRow.style.marginBottom = 4;

        nameLabel = new Label(label);
        nameLabel.style.fontSize = 12;
        nameLabel.style.color = textColor;
        nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        // Explicit per-instance zeroing keeps the name flush with the row's
        // left edge regardless of inherited label insets.
        nameLabel.style.marginLeft = 0;
        nameLabel.style.paddingLeft = 0;
        labelsRow.Add(nameLabel);

        valueLabel = new Label("");
        valueLabel.style.fontSize = 12;
        valueLabel.style.color = Color.white;
        valueLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        valueLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        labelsRow.Add(valueLabel);

        root.Add(labelsRow);

        // -------- Track (empty outline) with its fill and thumb inside --------
        // The empty track is the outlined rail; the filled portion from the left
        // edge to the thumb is a solid bar inside it. Fill and thumb are not
        // pickable, so the track itself always receives the press.
        float r = trackThickness * 0.5f;
        track = new VisualElement();
        track.style.height = trackThickness;
        track.style.width = width;
        track.style.flexShrink = 0f;
        track.style.borderTopLeftRadius = r; track.style.borderTopRightRadius = r;
        track.style.borderBottomLeftRadius = r; track.style.borderBottomRightRadius = r;
        track.style.borderTopWidth = 1f; track.style.borderBottomWidth = 1f;
        track.style.borderLeftWidth = 1f; track.style.borderRightWidth = 1f;
        track.pickingMode = PickingMode.Position;

        fill = new VisualElement();
        fill.pickingMode = PickingMode.Ignore;
        fill.style.position = Position.Absolute;
        fill.style.left = 0; fill.style.top = 0; fill.style.bottom = 0;
        fill.style.borderTopLeftRadius = r; fill.style.borderBottomLeftRadius = r;
        fill.style.borderTopRightRadius = r; fill.style.borderBottomRightRadius = r;
        track.Add(fill);

        float tw = ThumbDiameter();
        thumb = new VisualElement();
        thumb.pickingMode = PickingMode.Ignore;
        thumb.style.position = Position.Absolute;
        // A top of 1 with a diameter of thickness minus 4 leaves it vertically centred inside the
        // bordered track.
        thumb.style.width = tw; thumb.style.height = tw; thumb.style.top = 1f;
        thumb.style.borderTopLeftRadius = tw * 0.5f; thumb.style.borderTopRightRadius = tw * 0.5f;
        thumb.style.borderBottomLeftRadius = tw * 0.5f; thumb.style.borderBottomRightRadius = tw * 0.5f;
        track.Add(thumb);

        track.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Only the primary button starts a drag; other buttons fall through to parent
            // handlers.
            if (evt.button != 0) return;
            // Capture keeps move and up events coming to the track after the pointer leaves it, so
            // a drag can continue off the rail and still end cleanly.
            track.CapturePointer(evt.pointerId);
            dragging = true;
            SetFromPointerX(evt.position.x);
            evt.StopPropagation();
        });
        track.RegisterCallback<PointerMoveEvent>(evt =>
        {
            // Both checks are needed: the flag alone would react to a hover by a second pointer,
            // and capture alone would react after a release on some other path.
            if (!dragging || !track.HasPointerCapture(evt.pointerId)) return;
            SetFromPointerX(evt.position.x);
            evt.StopPropagation();
        });
        track.RegisterCallback<PointerUpEvent>(evt =>
        {
            // Release and the dragging reset happen only for the pointer that owns the capture, so
            // a stray up event cannot end another pointer's drag.
            if (!track.HasPointerCapture(evt.pointerId)) return;
            track.ReleasePointer(evt.pointerId);
            dragging = false;
            evt.StopPropagation();
        });

        root.Add(track);

        // -------- Preset quick values: equal-width silhouette buttons --------
        if (presets != null && presets.Length > 0)
        {
            presetRow = new VisualElement();
            presetRow.style.flexDirection = FlexDirection.Row;
            presetRow.style.justifyContent = Justify.SpaceBetween;
            presetRow.style.marginTop = 6;

            for (int i = 0; i < presets.Length; i++)
            {
                // The value is copied into a loop-local so each button's closure keeps its own
                // preset and not the final one.
                float v = presets[i];
                Button b = new Button(() => Apply(v));
                // This must match the value label's formatting so a chip reads the same as the
                // label after it is pressed.
                b.text = format != null ? format(v) : v.ToString("0");
                b.tooltip = "Set " + label + " to " + b.text;
                b.style.flexGrow = 1f;
                b.style.height = 22;
                b.style.fontSize = 11;
                b.style.marginLeft = i == 0 ? 0 : 3;
                b.style.marginRight = 0;
                // Silhouette chip: a barely-visible wash and a faint outline so
                // the row reads as quick values without competing with the slider.
                b.style.paddingLeft = 0;
                b.style.paddingRight = 0;
                b.style.color = textColor;
                b.style.backgroundColor = new Color(1f, 1f, 1f, 0.05f);
                b.style.borderTopWidth = 1f; b.style.borderBottomWidth = 1f;
                b.style.borderLeftWidth = 1f; b.style.borderRightWidth = 1f;
                Color chipBorder = new Color(1f, 1f, 1f, 0.12f);
                b.style.borderTopColor = chipBorder; b.style.borderBottomColor = chipBorder;
                b.style.borderLeftColor = chipBorder; b.style.borderRightColor = chipBorder;
                b.style.borderTopLeftRadius = 5; b.style.borderTopRightRadius = 5;
                b.style.borderBottomLeftRadius = 5; b.style.borderBottomRightRadius = 5;
                presetRow.Add(b);
            }

            root.Add(presetRow);
        }

        // Forcing the refresh fills the label right away; the thumb placement at this point uses
        // the fallback width until a later refresh runs after layout.
        Refresh(force: true);
        return root;
    }

    /// <summary>
    /// Applies a value (used by both dragging and the preset buttons): clamps
    /// into [min, max], snaps to the step interval when one is set, commits
    /// through the set action, then re-syncs the track and label.
    /// </summary>
    public void Apply(float v)
    {
        v = Mathf.Clamp(v, min, max);
        if (step > 0f)
            v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
        if (set != null)
            set(v);
        Refresh(force: true);
    }

    /// <summary>
    /// Re-reads the live value and updates the fill, thumb and label. Skips
    /// work when nothing changed unless forced.
    /// </summary>
    public void Refresh(bool force)
    {
        // Without a getter the widget shows min, even after set has been called with some other
        // value.
        float v = get != null ? get() : min;
        // lastShown starts as NaN, and NaN never compares as approximately equal to anything, so
        // the first unforced refresh always draws.
        if (!force && Mathf.Approximately(v, lastShown)) return;
        lastShown = v;

        if (valueLabel != null)
            valueLabel.text = format != null ? format(v) : v.ToString("0");

        // A zero or inverted range would divide by zero, so the thumb is parked at the left end
        // instead.
        float t = max > min ? Mathf.Clamp01((v - min) / (max - min)) : 0f;
        float tw = ThumbDiameter();
        // Before the first layout pass resolvedStyle.width is still zero, so the 180 fallback
        // stands in; the 2 taken off matches the track's 1px left and right borders. With a
        // resolved width of 200 and a thumb of 16 the thumb travels over 182px.
        float trackW = (track != null && track.resolvedStyle.width > 1f ? track.resolvedStyle.width : 180f) - 2f;
        float innerMax = Mathf.Max(0f, trackW - tw);
        if (thumb != null)
            thumb.style.left = t * innerMax;
        if (fill != null)
            fill.style.width = t * innerMax + tw * 0.5f;  // reaches the thumb's centre
    }

    /// <summary>
    /// Re-applies the HSV theme to this widget: the filled segment takes the
    /// theme accent, the empty outline track gets a dim accent-derived ring and
    /// wash, and the thumb a light, low-saturation tint of the theme hue.
    /// </summary>
    public void ApplyColors(UIThemeController theme)
    {
        Color accent;
        Color ring;    // empty-track outline: accent dimmed
        Color faint;   // empty-track fill: barely-visible accent wash
        Color knob;    // thumb: light, low-saturation tint

        if (theme != null)
        {
            float hue = theme.hue;
            float sat = theme.saturation;
            float bri = theme.brightness;
            accent = theme.GetAccent();
            // The ring and wash keep the theme hue and only dim its value, so they follow hue
            // changes while staying behind the accent fill.
            ring   = Color.HSVToRGB(hue, sat, Mathf.Clamp01(bri * 0.42f));
            faint  = Color.HSVToRGB(hue, sat, Mathf.Clamp01(bri * 0.26f));
            // Saturation is capped at 0.3 and brightness raised so the thumb stands out against
            // the saturated fill.
            knob   = Color.HSVToRGB(hue, Mathf.Min(sat, 0.3f), Mathf.Clamp01(bri + 0.2f));
        }
        else
        {
            // No theme wired (standalone use): default teal accent.
            accent = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
            ring   = new Color(0.14f, 0.34f, 0.30f, 1f);
            faint  = new Color(0.09f, 0.22f, 0.20f, 1f);
            knob   = new Color(0.91f, 0.92f, 0.93f, 1f);
        }

        if (track != null)
        {
            track.style.backgroundColor = faint;
            track.style.borderTopColor = ring; track.style.borderBottomColor = ring;
            track.style.borderLeftColor = ring; track.style.borderRightColor = ring;
        }
        if (fill != null)
            fill.style.backgroundColor = accent;
        if (thumb != null)
            thumb.style.backgroundColor = knob;
    }

    void SetFromPointerX(float x)
    {
        if (track == null) return;
        Rect b = track.worldBound;
        // Before layout the world bound may have no width; the same 180 fallback as Refresh keeps
        // the division finite.
        float w = b.width > 1f ? b.width : 180f;
        // The pointer maps over the full outer width while the thumb moves over a narrower inner
        // span, so pressing at the far edge gives exactly max but the thumb stops a thumb-width
        // short of that point.
        float t = Mathf.Clamp01((x - b.xMin) / w);
        Apply(Mathf.Lerp(min, max, t));
    }

    /// <summary>
    /// The thumb sits 2px inside the track on each side (top offset 1 plus the 1px border); with
    /// the default thickness of 20 it is 16 wide, and never less than 6.
    /// </summary>
    float ThumbDiameter() => Mathf.Max(6f, trackThickness - 4f);
}
