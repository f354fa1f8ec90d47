using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A circular HSV color wheel with a Brightness slider and a hex chip. Picking inside the wheel
/// sets the hue and saturation; the Brightness slider underneath sets the value; the hex field
/// takes a manual value. The block is bound to a color through a get/set pair of delegates.
/// </summary>
public class SidebarColorWheel : MonoBehaviour
{
    // Current HSV — the last hue is kept for desaturated colors.
    public float hue, saturation;
    public float value = 1f;
    public ColorWheel wheel;
    public float minWheelPreview = 0.3f;

    // Counts this UI's own Push() applications.
    public int pushes;

    private Func<Color> getColor;
    private Action<Color> setColor;
    private SidebarSliderRow.Handle brightness;
    private TextField hexField;
    private VisualElement swatch;
    private bool pushing;

    /// <summary>The wheel + brightness + hex block, labeled by the caller's own header/swatch labels.</summary>
    public VisualElement Build(VisualElement parent, Func<Color> get, Action<Color> set, string note)
    {
        getColor = get;
        setColor = set;

        var block = new VisualElement();
        block.style.flexDirection = FlexDirection.Column;
        block.style.marginTop = 6f;

        // Wheel on the left, picked-color swatch + hex chip stacked to its right.
        var wheelRow = new VisualElement();
        wheelRow.AddToClassList("brush-wheel-wrap");
        var wheelEl = new VisualElement();
        wheelEl.AddToClassList("brush-wheel");
        var knob = new VisualElement();
        knob.AddToClassList("brush-knob");
        knob.pickingMode = PickingMode.Ignore;
        wheelEl.Add(knob);
        wheelRow.Add(wheelEl);

        var readout = new VisualElement();
        readout.AddToClassList("wheel-read");
        swatch = new VisualElement();
        swatch.style.height = 18f;
        swatch.style.marginBottom = 6f;
        var edge = new Color(0f, 0f, 0f, 0.6f);
        swatch.style.borderTopWidth = swatch.style.borderBottomWidth = 1f;
        swatch.style.borderLeftWidth = swatch.style.borderRightWidth = 1f;
        swatch.style.borderTopColor = swatch.style.borderBottomColor = edge;
        swatch.style.borderLeftColor = swatch.style.borderRightColor = edge;
        readout.Add(swatch);
        hexField = new TextField();
        // Delayed fields fire on Enter or focus loss, so partial typing is not parsed.
        hexField.isDelayed = true;
        hexField.maxLength = 7;
        hexField.tooltip = "Type a color as #RRGGBB and press Enter.";
        hexField.AddToClassList("tint-hex");
        hexField.RegisterValueChangedCallback(e => TypedHex(e.newValue));
        readout.Add(hexField);
        if (!string.IsNullOrEmpty(note))
        {
            var noteLabel = new Label(note);
            noteLabel.AddToClassList("tint-note");
            noteLabel.style.whiteSpace = WhiteSpace.Normal;
            readout.Add(noteLabel);
        }
        wheelRow.Add(readout);
        block.Add(wheelRow);

        wheel = gameObject.AddComponent<ColorWheel>();
        wheel.Bind(wheelEl, knob);
        // Picking on the wheel changes only hue and saturation; value stays from the Brightness
        // slider.
        wheel.onHueSatChanged = (h, s) => { hue = h; saturation = s; Push(); };

        brightness = SidebarSliderRow.Build(block, "Brightness", 0f, 100f,
            () => value * 100f, v => {
                value = Mathf.Clamp01(v / 100f);
                // Preview brightness is floored at minWheelPreview so the wheel stays readable
                // when value is near 0.
                if (wheel != null) wheel.SetPreviewBrightness(Mathf.Max(minWheelPreview, value));
                Push();
            }, v => Mathf.RoundToInt(v) + "%", null);

        parent?.Add(block);
        Refresh();
        return block;
    }

    /// <summary>Re-read the bound color into the wheel without echoing it back to the setter.</summary>
    public void Refresh()
    {
        // Skips reads triggered by our own setter, which would otherwise re-derive hue from the
        // pushed colour.
        if (pushing || getColor == null) return;
        Color c = getColor();
        Color.RGBToHSV(c, out float h, out float s, out float v);
        // Below the 0.002 threshold hue is undefined, so the stored angle is kept and the knob
        // doesn't snap to red.
        if (s > 0.002f && v > 0.002f) hue = h;        // desaturated colors keep the wheel's last angle
        if (v > 0.002f) saturation = s;               // black keeps its last real saturation
        // Value is always taken, so black still updates Brightness while keeping hue and
        // saturation.
        value = v;
        Show(c);
        if (brightness != null) brightness.Refresh();
        if (wheel != null) wheel.SetPreviewBrightness(Mathf.Max(minWheelPreview, value));
    }

    private void Push()
    {
        var c = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(value));
        // Alpha is forced to 1; any alpha in the bound colour is replaced on every push.
        c.a = 1f;
        Show(c);
        pushes++;
        pushing = true;
        try { setColor?.Invoke(c); }
        finally { pushing = false; }
    }

    private void Show(Color c)
    {
        c.a = 1f;
        if (swatch != null) swatch.style.backgroundColor = c;
        // SetValueWithoutNotify keeps the displayed hex from re-entering TypedHex.
        if (hexField != null) hexField.SetValueWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(c));
        if (wheel != null) wheel.MoveKnob(hue, saturation, Mathf.Max(minWheelPreview, value));
    }

    private void TypedHex(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        string t = text.Trim();
        if (!t.StartsWith("#")) t = "#" + t;
        // An unparseable entry restores the field from the bound colour.
        if (!ColorUtility.TryParseHtmlString(t, out var c)) { Refresh(); return; }
        // Unlike Refresh, typed hex overwrites hue and saturation even for grey or black input.
        Color.RGBToHSV(c, out hue, out saturation, out value);
        if (wheel != null) wheel.SetPreviewBrightness(Mathf.Max(minWheelPreview, value));
        if (brightness != null) brightness.Refresh();
        Push();
    }
}
