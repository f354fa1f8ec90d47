/*
 * Connects the bake panel's breakup toggle, three sliders, their value labels and a randomize
 * button, looked up by element name, to a noise effector and to stored user preferences.
 * Initialize must run before any control has an effect. Every control is optional, and each Apply
 * method tolerates a missing effector or label. Each slider starts from its stored value and
 * applies it at once, so effector, label and preference agree; later changes go through the same
 * Apply method.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bake-panel glue for <see cref="BakeBreakupNoise"/>: the breakup controls
/// drive that one effector's fields.
/// </summary>
public class BakeBreakupPanel : MonoBehaviour
{
    public BakeBreakupNoise noise;

    [Tooltip("Theme the enable checkbox's icon is drawn/themed with; falls back " +
             "to FindObjectOfType.")]
    public UIThemeController mpCheckboxTheme;

    Toggle enableToggle;
    Slider amountSlider, grainSlider, contrastSlider;
    Label amountValue, grainValue, contrastValue;
    Button randomizeButton;

    public void Initialize(UIDocument doc, BakeBreakupNoise breakupNoise)
    {
        noise = breakupNoise;
        // noise is stored before this check, so the effector is kept even when there is no
        // document to wire.
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;

        enableToggle = root.Q<Toggle>("breakup-enable");
        if (mpCheckboxTheme == null)
            mpCheckboxTheme = Object.FindObjectOfType<UIThemeController>(true);
        CheckboxToggle.Attach(enableToggle, mpCheckboxTheme);

        amountSlider = root.Q<Slider>("breakup-amount-slider");
        amountValue = root.Q<Label>("breakup-amount-value");
        grainSlider = root.Q<Slider>("breakup-grain-slider");
        grainValue = root.Q<Label>("breakup-grain-value");
        contrastSlider = root.Q<Slider>("breakup-contrast-slider");
        contrastValue = root.Q<Label>("breakup-contrast-value");
        randomizeButton = root.Q<Button>("breakup-seed-btn");

        if (enableToggle != null)
        {
            // Always start off.
            enableToggle.SetValueWithoutNotify(false);
            CheckboxToggle.Refresh(enableToggle, mpCheckboxTheme);
            enableToggle.RegisterValueChangedCallback(e => ApplyEnable(e.newValue));
            // SetValueWithoutNotify raises no change event, so ApplyEnable(false) is called
            // directly to switch breakup off on the effector. The enabled state is never read from
            // or saved to preferences.
            ApplyEnable(false);
        }

        if (amountSlider != null)
        {
            // The effector's current amount is passed as the fallback, or 0.7 when there is no
            // effector; grain and contrast below follow the same pattern.
            float amount = UserPreferences.GetBreakupAmount(noise != null ? noise.amount : 0.7f);
            amountSlider.SetValueWithoutNotify(amount);
            amountSlider.RegisterValueChangedCallback(e => ApplyAmount(e.newValue));
            // Applying here also writes the value back to preferences, even when it was just read
            // from them.
            ApplyAmount(amount);
        }

        if (grainSlider != null)
        {
            float grain = UserPreferences.GetBreakupGrain(noise != null ? noise.grainScale : 0.5f);
            grainSlider.SetValueWithoutNotify(grain);
            grainSlider.RegisterValueChangedCallback(e => ApplyGrain(e.newValue));
            ApplyGrain(grain);
        }

        if (contrastSlider != null)
        {
            float contrast = UserPreferences.GetBreakupContrast(noise != null ? noise.contrast : 1.5f);
            contrastSlider.SetValueWithoutNotify(contrast);
            contrastSlider.RegisterValueChangedCallback(e => ApplyContrast(e.newValue));
            ApplyContrast(contrast);
        }

        // A stored seed is kept across sessions; only a Randomize click
        // replaces it.
        if (noise != null) noise.seed = UserPreferences.GetBreakupSeed(noise.seed);

        if (randomizeButton != null) randomizeButton.clicked += Randomize;
    }

    void ApplyEnable(bool v)
    {
        if (noise != null) noise.useBreakup = v;
    }

    void ApplyAmount(float v)
    {
        if (noise != null) noise.amount = v;
        // The value is shown as a whole percentage, e.g. 0.7 becomes "70%".
        if (amountValue != null) amountValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveBreakupAmount(v);
    }

    void ApplyGrain(float v)
    {
        if (noise != null) noise.grainScale = v;
        if (grainValue != null) grainValue.text = Mathf.RoundToInt(v * 100f) + "%";
        UserPreferences.SaveBreakupGrain(v);
    }

    void ApplyContrast(float v)
    {
        if (noise != null) noise.contrast = v;
        // Shown with one decimal place, e.g. 1.5 appears as "1.5".
        if (contrastValue != null) contrastValue.text = v.ToString("0.0");
        UserPreferences.SaveBreakupContrast(v);
    }

    void Randomize()
    {
        // Random.value lies in [0, 1], so the seed falls between 0 and 1000. It is saved at once
        // so the next session restores it.
        float seed = Random.value * 1000.0f;
        if (noise != null) noise.seed = seed;
        UserPreferences.SaveBreakupSeed(seed);
    }
}
