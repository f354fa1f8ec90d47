// The project's spray can settings: flow, size, hardness, grain and jitter sliders over SpraySettings.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The spray can's settings: flow, spray size, hardness, grain size, grain and opacity jitter,
/// centre bias and the near/far distances, as sliders over SpraySettings. Built in code into
/// the spray settings section (as AirbrushSettingsPanel does); each value is kept in PlayerPrefs.
/// </summary>
public class SpraySettingsPanel : MonoBehaviour
{
    public SprayCanController sprayTool;
    public SpraySettings settings;

    private VisualElement body;
    const string Prefix = "smp.spray.";

    public void Initialize(UIDocument doc, SprayCanController tool, SpraySettings spraySettings)
    {
        sprayTool = tool;
        settings = spraySettings;
        if (settings == null) return;
        Load();
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("section-spray-settings") ?? root.Q("spray-settings");
        CollapsibleSection section = host as CollapsibleSection;
        if (section != null) host = section.Content;
        if (host == null) return;
        body = new VisualElement { name = "spray-settings-panel" };
        host.Add(body);
        Add("Flow", "flow", 10f, 2000f, () => settings.flow, v => settings.flow = v);
        Add("Size", "radius", 2f, 400f, () => settings.radiusPixels, v => settings.radiusPixels = v);
        Add("Hardness", "hardness", 0f, 1f, () => settings.hardness, v => settings.hardness = v);
        Add("Grain Size", "grain", 0.005f, 1f, () => settings.grainSize, v => settings.grainSize = v);
        Add("Grain Jitter", "grainjitter", 0f, 1f, () => settings.grainSizeJitter, v => settings.grainSizeJitter = v);
        Add("Opacity Jitter", "opacityjitter", 0f, 1f, () => settings.opacityJitter, v => settings.opacityJitter = v);
        Add("Center Bias", "bias", 0f, 2f, () => settings.centerBias, v => settings.centerBias = v);
        Add("Near", "near", 0.01f, 10f, () => settings.nearDistance, v => settings.nearDistance = v);
        Add("Far", "far", 1f, 100f, () => settings.farDistance, v => settings.farDistance = v);
    }

    void Load()
    {
        settings.flow = PlayerPrefs.GetFloat(Prefix + "flow", settings.flow);
        settings.radiusPixels = PlayerPrefs.GetFloat(Prefix + "radius", settings.radiusPixels);
        settings.hardness = PlayerPrefs.GetFloat(Prefix + "hardness", settings.hardness);
        settings.grainSize = PlayerPrefs.GetFloat(Prefix + "grain", settings.grainSize);
        settings.grainSizeJitter = PlayerPrefs.GetFloat(Prefix + "grainjitter", settings.grainSizeJitter);
        settings.opacityJitter = PlayerPrefs.GetFloat(Prefix + "opacityjitter", settings.opacityJitter);
        settings.centerBias = PlayerPrefs.GetFloat(Prefix + "bias", settings.centerBias);
        settings.nearDistance = PlayerPrefs.GetFloat(Prefix + "near", settings.nearDistance);
        settings.farDistance = PlayerPrefs.GetFloat(Prefix + "far", settings.farDistance);
    }

    void Add(string label, string key, float min, float max, System.Func<float> get, System.Action<float> set)
    {
        Slider s = new Slider(label, min, max);
        s.SetValueWithoutNotify(Mathf.Clamp(get(), min, max));
        s.RegisterValueChangedCallback(evt =>
        {
            set(evt.newValue);
            PlayerPrefs.SetFloat(Prefix + key, evt.newValue);
        });
        body.Add(s);
    }
}
