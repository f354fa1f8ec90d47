/*
 * Adds a two-option metric/imperial segmented control to the units section and keeps it in step
 * with UnitDisplay both ways. Picking a segment calls SetSystem, and UnitDisplay's OnChanged runs
 * Sync, which reselects the segment from Imperial().
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Settings > Units ("section-units"): metric or imperial for every length the app shows.
/// The choice lives in UnitDisplay, which saves it and tells the readouts.
/// </summary>
public class UnitsSettingsPanel : MonoBehaviour
{
    public UIThemeController theme;

    UnitDisplay units;
    SegmentedControl seg;

    public void Initialize(UIDocument doc, UnitDisplay unitDisplay)
    {
        units = unitDisplay;
        if (doc == null || doc.rootVisualElement == null || units == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement section = doc.rootVisualElement.Q("section-units");
        if (section == null) return;
        VisualElement body = section is CollapsibleSection c ? c.Content : section;
        seg = new SegmentedControl(theme);
        // Any value other than "imperial" maps to metric.
        seg.onChange = v => units.SetSystem(v == "imperial" ? UnitSystem.Imperial : UnitSystem.Metric);
        body.Add(seg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "metric", label = "Metric", tooltip = "Millimetres, centimetres and metres." },
            new SegmentedControl.Option { value = "imperial", label = "Imperial", tooltip = "Inches (to the nearest 1/" + units.fractionDenominator + ") and feet." },
        }, units.Imperial() ? "imperial" : "metric"));
        units.OnChanged += Sync;
    }

    void OnDestroy()
    {
        if (units != null) units.OnChanged -= Sync;
    }

    void Sync()
    {
        // SetValue moves the selection when the system is changed from somewhere else.
        if (seg != null && units != null) seg.SetValue(units.Imperial() ? "imperial" : "metric");
    }
}
