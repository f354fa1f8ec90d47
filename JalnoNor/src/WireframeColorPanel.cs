using UnityEngine;
using UnityEngine.UIElements;

// The colour window: a hue/saturation wheel, the brightness slider, a hex readout
// and a row of presets. Edits the user's saved wireframe colour.
public class WireframeColorPanel : MonoBehaviour
{
    public WireframeOverlay overlay;

    // HSV state, kept here so the wheel / slider / hex preview stay in sync.
    public float hue;
    public float saturation;
    public float value;

    /// <summary>
    /// Initialize adds a ColorWheel to this object only when none is assigned, so an assigned wheel
    /// is reused.
    /// </summary>
    public ColorWheel wheel; // the wheel (built if absent)

    // The eight presets.
    public Color[] presetColors = new Color[]
    {
        new Color(0f, 0f, 0f),                  // black
        new Color(1f, 1f, 1f),                  // white
        new Color(0.5f, 0.5f, 0.5f),            // grey
        new Color(0.18f, 0.902f, 0.788f),       // teal
        new Color(0.2f, 1f, 0.2f),              // green
        new Color(1f, 0.85f, 0.1f),             // yellow
        new Color(1f, 0.541f, 0.365f),          // orange
        new Color(1f, 0.3f, 0.85f)              // pink
    };

    // Minimum wheel brightness: the preview keeps at least this so it never sits
    // invisible against the panel's dark background. Does NOT touch the real value.
    public float minWheelPreview = 0.30f;

    private Slider brightnessSlider;
    private Label hexLabel;
    private VisualElement swatchPreview;

    public void Initialize(UIDocument doc, WireframeOverlay wireframeOverlay)
    {
        overlay = wireframeOverlay;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        // Start from the user's saved wireframe colour.
        Color.RGBToHSV(UserPreferences.GetWireframeColor(presetColors[0]), out hue, out saturation, out value);

        // --- Presets ---
        VisualElement presetsDiv = root.Q<VisualElement>("wireframe-color-presets");
        if (presetsDiv != null) BuildPresets(presetsDiv);

        // --- Wheel ---
        VisualElement wheelEl = root.Q<VisualElement>("wireframe-color-wheel");
        VisualElement knob = root.Q<VisualElement>("wireframe-color-knob");
        if (wheelEl != null && knob != null)
        {
            // The wheel is bound only when both the wheel and the knob elements exist; otherwise
            // wheel stays null and Apply skips it.
            if (wheel == null) wheel = gameObject.AddComponent<ColorWheel>();
            wheel.Bind(wheelEl, knob);
            wheel.onHueSatChanged = OnWheelChanged;
        }

        // --- Value slider + hex preview ---
        brightnessSlider = root.Q<Slider>("wireframe-color-brightness");
        if (brightnessSlider != null)
            brightnessSlider.RegisterValueChangedCallback(evt => OnBrightnessChanged(evt.newValue));

        hexLabel = root.Q<Label>("wireframe-color-hex");
        swatchPreview = root.Q<VisualElement>("wireframe-color-preview");

        // No save on the first Apply: opening the panel shows the stored colour without writing it
        // back.
        Apply(false);
    }

    // Set the working colour (e.g. when the window opens).
    public void SetColor(Color c)
    {
        Color.RGBToHSV(c, out hue, out saturation, out value);
        Apply(true);
    }

    public Color GetColor()
    {
        return Color.HSVToRGB(hue, saturation, value);
    }

    private void BuildPresets(VisualElement container)
    {
        container.Clear();
        foreach (Color c in presetColors)
        {
            VisualElement swatch = new VisualElement();
            swatch.AddToClassList("tint-swatch");
            swatch.style.backgroundColor = c;
            swatch.style.borderTopWidth = 1;
            swatch.style.borderBottomWidth = 1;
            swatch.style.borderLeftWidth = 1;
            swatch.style.borderRightWidth = 1;
            // A border in the swatch's own colour would vanish on the black and white
            // presets. A neutral light outline reads on every swatch, dark ones and
            // light ones alike.
            Color outline = new Color(1f, 1f, 1f, 0.35f);
            swatch.style.borderTopColor = outline;
            swatch.style.borderBottomColor = outline;
            swatch.style.borderLeftColor = outline;
            swatch.style.borderRightColor = outline;
            // A copy per pass, so each swatch's click holds its own colour.
            Color captured = c;
            swatch.RegisterCallback<ClickEvent>(evt => SetColor(captured));
            container.Add(swatch);
        }
    }

    // A click or drag on the wheel: take its hue and saturation, and lift a near-black
    // brightness to full so the pick is visible.
    private void OnWheelChanged(float h, float s)
    {
        hue = h;
        saturation = s;
        // Below 0.05 the colour would be near black whatever the hue, so a wheel pick then sets
        // full brightness; a dim but visible value is left alone.
        if (value < 0.05f) value = 1f; // clicking should give a visible colour
        Apply(true);
    }

    // The value slider, in percent.
    private void OnBrightnessChanged(float sliderValue)
    {
        // The slider runs 0 to 100; 45 gives a value of 0.45, and anything out of range is clamped
        // into 0..1.
        value = Mathf.Clamp01(sliderValue / 100f);
        Apply(true);
    }

    private void Apply(bool save)
    {
        Color c = GetColor();
        if (wheel != null)
        {
            // Only the preview gets the 0.30 floor; at value 0.1 the wheel still draws at 0.3,
            // while hue, saturation and value stay as set.
            wheel.SetPreviewBrightness(Mathf.Max(value, minWheelPreview)); // preview-only floor
            wheel.MoveKnob(hue, saturation, value);                        // knob from the REAL value
        }
        if (brightnessSlider != null)
            brightnessSlider.SetValueWithoutNotify(value * 100f);
        if (hexLabel != null)
            hexLabel.text = "#" + ColorUtility.ToHtmlStringRGB(c);
        if (swatchPreview != null)
            swatchPreview.style.backgroundColor = c;
        if (overlay != null)
            overlay.SetLineColor(c);
        if (save)
            UserPreferences.SaveWireframeColor(c);
    }
}
