/*
 * Ambient occlusion's settings panel. Initialize finds the controls by name, reads the saved
 * values with the baker's fields as defaults, and pushes them into the sliders, labels and baker.
 * Each slider change goes through its Apply method, which clamps into the baker, updates the label
 * and saves. BakeNow runs the baker asynchronously into the active layer; its done callback
 * reports through the dialog and status bar and releases the button.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Ambient Occlusion's Tools Settings panel: Reach/Strength/Falloff/Supersample sliders, a Bake AO
/// button (into the active layer, through the progress dialog when there is one) and a toggle for
/// the bake region window. The values are saved between runs.
/// </summary>
public class AmbientOcclusionPanel : MonoBehaviour
{
    public AmbientOcclusionBaker aoBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public BakeRegionWindow bakeRegionWindow;

    private Slider reachSlider; private Label reachValue;
    private Slider strengthSlider; private Label strengthValue;
    private Slider falloffSlider; private Label falloffValue;
    private SliderInt supersampleSlider; private Label supersampleValue;
    private Button bakeButton;
    private Button regionButton;
    private bool baking;

    public void Initialize(UIDocument doc, AmbientOcclusionBaker baker, LayerManager layers)
    {
        aoBaker = baker;
        layerManager = layers;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        reachSlider = root.Q<Slider>("ao-reach-slider"); reachValue = root.Q<Label>("ao-reach-value");
        strengthSlider = root.Q<Slider>("ao-strength-slider"); strengthValue = root.Q<Label>("ao-strength-value");
        falloffSlider = root.Q<Slider>("ao-falloff-slider"); falloffValue = root.Q<Label>("ao-falloff-value");
        supersampleSlider = root.Q<SliderInt>("ao-supersample-slider"); supersampleValue = root.Q<Label>("ao-supersample-value");
        bakeButton = root.Q<Button>("ao-bake-btn");
        regionButton = root.Q<Button>("ao-region-btn");

        // The baker's current field serves as the default when nothing is saved yet, and a fixed
        // value when there is no baker.
        float reach = UserPreferences.GetAOReach(aoBaker != null ? aoBaker.reachFraction : 0.15f);
        float strength = UserPreferences.GetAOStrength(aoBaker != null ? aoBaker.strength : 1f);
        float falloff = UserPreferences.GetAOFalloff(aoBaker != null ? aoBaker.falloff : 1f);
        int supersample = UserPreferences.GetAOSupersample(aoBaker != null ? aoBaker.supersample : 1);
        // SetValueWithoutNotify avoids firing the callback before it is registered; the Apply
        // calls below push the values into the baker and labels once.
        if (reachSlider != null) { reachSlider.SetValueWithoutNotify(reach); reachSlider.RegisterValueChangedCallback(e => ApplyReach(e.newValue)); }
        if (strengthSlider != null) { strengthSlider.SetValueWithoutNotify(strength); strengthSlider.RegisterValueChangedCallback(e => ApplyStrength(e.newValue)); }
        if (falloffSlider != null) { falloffSlider.SetValueWithoutNotify(falloff); falloffSlider.RegisterValueChangedCallback(e => ApplyFalloff(e.newValue)); }
        if (supersampleSlider != null) { supersampleSlider.SetValueWithoutNotify(supersample); supersampleSlider.RegisterValueChangedCallback(e => ApplySupersample(e.newValue)); }
        ApplyReach(reach);
        ApplyStrength(strength);
        ApplyFalloff(falloff);
        ApplySupersample(supersample);
        if (bakeButton != null) bakeButton.clicked += BakeNow;
        if (regionButton != null) regionButton.clicked += () => { if (bakeRegionWindow != null) bakeRegionWindow.Toggle(); };
    }

    /// <summary>
    /// The baker gets the value clamped to 0.01..1, but the label and the saved value use v as
    /// given; 0.15 shows as "15%".
    /// </summary>
    void ApplyReach(float v) { if (aoBaker != null) aoBaker.reachFraction = Mathf.Clamp(v, 0.01f, 1f); if (reachValue != null) reachValue.text = Mathf.RoundToInt(v * 100f) + "%"; UserPreferences.SaveAOReach(v); }
    void ApplyStrength(float v) { if (aoBaker != null) aoBaker.strength = v; if (strengthValue != null) strengthValue.text = Mathf.RoundToInt(v * 100f) + "%"; UserPreferences.SaveAOStrength(v); }
    void ApplyFalloff(float v) { if (aoBaker != null) aoBaker.falloff = v; if (falloffValue != null) falloffValue.text = v.ToString("0.0"); UserPreferences.SaveAOFalloff(v); }
    /// <summary>
    /// Supersample is clamped to 1..4 for the baker and shown as "x2" for 2.
    /// </summary>
    void ApplySupersample(int v) { if (aoBaker != null) aoBaker.supersample = Mathf.Clamp(v, 1, 4); if (supersampleValue != null) supersampleValue.text = "x" + v; UserPreferences.SaveAOSupersample(v); }

    /// <summary>Bakes AO into the active layer.</summary>
    void BakeNow()
    {
        // The panel's own flag and the baker's isBaking both block a new bake, so double clicks
        // and bakes started elsewhere are refused.
        if (baking || aoBaker == null || layerManager == null || aoBaker.isBaking) return;
        int index = layerManager.GetActiveLayerIndex();
        // A negative index means there is no layer to bake into.
        if (index < 0)
        {
            Say("Load a model before baking ambient occlusion.");
            return;
        }
        baking = true;
        // The button stays disabled until the done callback re-enables it.
        if (bakeButton != null) bakeButton.SetEnabled(false);
        Say("Baking AO...");
        if (bakeProgress != null)
            bakeProgress.Show("Baking Ambient Occlusion",
                "Casting occlusion rays from every textured point on the model. Large models can take a while - you can cancel any time.",
                () => aoBaker.RequestCancel());
        aoBaker.StartBakeAOIntoLayer(index,
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                // A cancel is told apart from a failure by lastBakeCanceled, and a failure shows
                // the baker's lastError.
                string msg = ok ? "AO baked into the active layer."
                    : aoBaker.lastBakeCanceled ? "AO bake canceled." : "AO bake failed (" + aoBaker.lastError + ").";
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                if (bakeButton != null) bakeButton.SetEnabled(true);
                Say(msg);
                // Clearing the flag last, after the messages, lets the next bake start.
                baking = false;
            });
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
