// The streak (drip) brush's settings in the sidebar: how drips run, bead up and drain their source.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Built into the layout's "streak-settings" element as slider rows that read and write the brush's fields directly.
/// </summary>
public class StreakSettingsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public StreakBrushController brush;

    private readonly List<SidebarSliderRow.Handle> rows = new List<SidebarSliderRow.Handle>();

    public void Initialize(UIDocument doc, StreakBrushController streakBrush)
    {
        uiDocument = doc;
        brush = streakBrush;
        if (rows.Count > 0 || brush == null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement.Q("streak-settings");
        if (host == null) return;

        host.Add(SidebarSliderRow.Heading("DRIPS"));
        Row(host, "Speed", 1f, 30f, () => brush.runSpeedRadiiPerSec, v => brush.runSpeedRadiiPerSec = v,
            v => v.ToString("0.#"), "How fast drips run down, in brush radii per second.");
        Row(host, "Drips / Second", 0f, 40f, () => brush.spawnPerSecond, v => brush.spawnPerSecond = v,
            v => v.ToString("0"), "How many drips start while you paint.");
        Row(host, "Tail", 0f, 1f, () => brush.tailThinning, v => brush.tailThinning = v,
            v => Mathf.RoundToInt(v * 100f) + "%", "0: the blob keeps its size all the way; 1: it thins to a point.");
        Row(host, "Bead", 0.5f, 3f, () => brush.beadScale, v => brush.beadScale = v,
            v => v.ToString("0.0"), "Size of the bead a drip leaves where it stops.");
        Row(host, "Gloss", 0f, 1f, () => brush.dripGloss, v => brush.dripGloss = v,
            v => Mathf.RoundToInt(v * 100f) + "%", "Sheen on the running edge.");

        host.Add(SidebarSliderRow.Heading("SOURCE"));
        Row(host, "Drain", 0f, 1f, () => brush.sourceFade, v => brush.sourceFade = v,
            v => Mathf.RoundToInt(v * 100f) + "%", "How much the painted source thins as the drips carry paint away.");
        Row(host, "Keep", 0f, 1f, () => brush.sourceMinThickness, v => brush.sourceMinThickness = v,
            v => Mathf.RoundToInt(v * 100f) + "%", "The least of the source that stays.");
        Row(host, "Drain Time", 0.05f, 3f, () => brush.sourceThinSeconds, v => brush.sourceThinSeconds = v,
            v => v.ToString("0.00") + " s", "How long the source takes to thin.");
    }

    private void Row(VisualElement host, string label, float min, float max, Func<float> get, Action<float> set,
                     Func<float, string> format, string explanation)
    {
        rows.Add(SidebarSliderRow.Build(host, label, min, max, get, set, format, explanation));
    }
}
