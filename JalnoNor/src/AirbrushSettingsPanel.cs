/*
 * Adds one slider per airbrush setting under the airbrush settings section of a UIDocument. Each
 * change writes its field through a setter and saves the settings at once.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The airbrush's settings: size, flow, softness, spacing, build-up and grain sliders over
/// AirbrushSettings, saved as they change. Built in code into the airbrush settings section.
/// </summary>
public class AirbrushSettingsPanel : MonoBehaviour
{
    public AirbrushController airbrush;
    public AirbrushSettings settings;

    private VisualElement body;

    public void Initialize(UIDocument doc, AirbrushController tool, AirbrushSettings airbrushSettings)
    {
        airbrush = tool;
        settings = airbrushSettings;
        // Without explicit settings the tool's own settings are used; with neither, or with no
        // document root, no panel is built.
        if (settings == null && airbrush != null) settings = airbrush.settings;
        if (settings == null || doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Two element names are tried; for a CollapsibleSection the sliders go into its Content
        // rather than the section itself.
        VisualElement host = root.Q("section-airbrush-settings") ?? root.Q("airbrush-settings");
        CollapsibleSection section = host as CollapsibleSection;
        if (section != null) host = section.Content;
        if (host == null) return;
        body = new VisualElement();
        body.name = "airbrush-settings-panel";
        host.Add(body);
        Add("Size", 0.25f, 4f, settings.sizeMultiplier, v => settings.sizeMultiplier = v);
        Add("Flow", 0f, 1f, settings.flow, v => settings.flow = v);
        Add("Softness", 0f, 1f, settings.softness, v => settings.softness = v);
        Add("Spacing", 0f, 1f, settings.spacing, v => settings.spacing = v);
        Add("Build-up", 0f, 1f, settings.buildUp, v => settings.buildUp = v);
        Add("Grain", 0f, 1f, settings.grain, v => settings.grain = v);
    }

    void Add(string label, float min, float max, float value, System.Action<float> set)
    {
        Slider s = new Slider(label, min, max);
        // Setting the start value without a notification keeps building the panel from triggering
        // a save.
        s.SetValueWithoutNotify(value);
        s.RegisterValueChangedCallback(evt =>
        {
            set(evt.newValue);
            // A save runs on every value change, including each step of a slider drag.
            settings.Save();
        });
        body.Add(s);
    }
}
