/*
 * Builds the pen controls into the pen input section, or the settings content, and binds them to
 * static fields of PointerInput, saving each change through UserPreferences. The toggles write
 * straight through in their callbacks. The sliders go through SetFullAt and SetGamma, which clamp,
 * store, save, write the slider back without notifying and refresh the value tags. Calling those
 * setters from elsewhere has the same effect as moving the slider.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings for the pen: use the pen, use its pressure, the pressure counted as a full press
/// ("Full At") and the curve after it (Gamma), and the Calibrate button that opens the pressure
/// calibration window. Every change goes straight to PointerInput and is saved in UserPreferences.
/// </summary>
public class PenInputSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;

    private Toggle penToggle;
    private Toggle pressureToggle;
    private Slider fullAtSlider;
    private Slider gammaSlider;
    private Label fullAtTag;
    private Label gammaTag;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("section-pen-input");
        CollapsibleSection section = host as CollapsibleSection;
        if (section != null) host = section.Content;
        if (host == null) host = root.Q("settings-content");
        // Without either host nothing is built and the fields stay null; the setters then still
        // update PointerInput and the preferences but skip the UI.
        if (host == null) return;

        penToggle = new Toggle("Use Pen") { tooltip = "Read a tablet pen when one is in use; off reads only the mouse." };
        penToggle.SetValueWithoutNotify(PointerInput.usePen);
        penToggle.RegisterValueChangedCallback(e => { PointerInput.usePen = e.newValue; UserPreferences.SavePenDevice(e.newValue); });
        host.Add(penToggle);

        pressureToggle = new Toggle("Pressure") { tooltip = "Let pen pressure thin and fade the stroke; off paints every dab at full pressure." };
        pressureToggle.SetValueWithoutNotify(PointerInput.usePressure);
        pressureToggle.RegisterValueChangedCallback(e => { PointerInput.usePressure = e.newValue; UserPreferences.SavePenPressure(e.newValue); });
        host.Add(pressureToggle);

        fullAtSlider = AddSlider(host, "Full At", 0.05f, 1f, PointerInput.pressureFullAt,
            "How hard a press counts as full pressure. Lower it if your pen never reaches full strokes.", out fullAtTag);
        fullAtSlider.RegisterValueChangedCallback(e => SetFullAt(e.newValue));

        gammaSlider = AddSlider(host, "Gamma", 0.25f, 4f, PointerInput.pressureGamma,
            "The pressure curve: above 1 needs a harder press for the same stroke, below 1 a lighter one.", out gammaTag);
        gammaSlider.RegisterValueChangedCallback(e => SetGamma(e.newValue));

        // A calibrate button is added only when the layout has none by that name.
        if (root.Q<Button>("pen-calibrate-btn") == null)
        {
            Button calibrate = new Button { name = "pen-calibrate-btn", text = "Calibrate...",
                tooltip = "Press as hard as you paint and set Full At from what the pen reports." };
            host.Add(calibrate);
        }
        RefreshTags();
    }

    /// <summary>Sets the full-press pressure: slider, PointerInput and the saved preference together.</summary>
    public void SetFullAt(float value)
    {
        // A value of 0.02 becomes 0.05.
        float v = Mathf.Clamp(value, 0.05f, 1f);
        PointerInput.pressureFullAt = v;
        UserPreferences.SavePenFullAt(v);
        // Set without notifying, so the callback does not call SetFullAt again.
        if (fullAtSlider != null) fullAtSlider.SetValueWithoutNotify(v);
        RefreshTags();
    }

    public void SetGamma(float value)
    {
        // Kept within 0.25 to 4, the Gamma slider's range.
        float v = Mathf.Clamp(value, 0.25f, 4f);
        PointerInput.pressureGamma = v;
        UserPreferences.SavePenGamma(v);
        if (gammaSlider != null) gammaSlider.SetValueWithoutNotify(v);
        RefreshTags();
    }

    private Slider AddSlider(VisualElement host, string label, float min, float max, float value, string tip, out Label tag)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        Slider s = new Slider(label, min, max) { tooltip = tip };
        s.style.flexGrow = 1f;
        // The starting value is clamped into the slider's range, so an out-of-range stored value
        // shows at one end, while PointerInput keeps its own value until a change.
        s.SetValueWithoutNotify(Mathf.Clamp(value, min, max));
        row.Add(s);
        tag = new Label();
        tag.style.minWidth = 40f;
        row.Add(tag);
        host.Add(row);
        return s;
    }

    // The value tags read the live values; Full At below 100% is tinted in the accent, as it changes the stroke.
    private void RefreshTags()
    {
        if (fullAtTag != null)
        {
            // A value of 0.8 reads "80%".
            fullAtTag.text = Mathf.RoundToInt(PointerInput.pressureFullAt * 100f) + "%";
            // The 0.999 threshold counts values within rounding of 1 as full. StyleKeyword.Null
            // clears the inline color so the stylesheet color applies; without a theme, the tag is
            // never tinted.
            if (theme != null && PointerInput.pressureFullAt < 0.999f) fullAtTag.style.color = theme.GetAccent();
            else fullAtTag.style.color = StyleKeyword.Null;
        }
        // Two decimals, so 1.5 reads "1.50".
        if (gammaTag != null) gammaTag.text = PointerInput.pressureGamma.ToString("0.00");
    }
}
