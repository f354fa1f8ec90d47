/*
 * Shows a label in the bottom-right of the overlay with memory figures read from a
 * DeviceMemoryProbe. If none exists, it finds or adds one on this GameObject. The label is redrawn
 * whenever the probe raises OnSampled and whenever visibility changes; Toggle flips the
 * visibility.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small corner readout of the app's memory (the memory probe's footprint, peak and warnings,
/// the limit where one is known), refreshed on every sample; toggled from the feature search.
/// </summary>
public class MemoryHudController : MonoBehaviour
{
    public DeviceMemoryProbe probe;
    public bool visible;

    Label label;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (probe == null) probe = FindObjectOfType<DeviceMemoryProbe>(true);
        // Adding the probe here means the HUD always has a source after Initialize, even with none
        // in the scene.
        if (probe == null) probe = gameObject.AddComponent<DeviceMemoryProbe>();
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("viewport-overlay") ?? root;
        label = new Label();
        label.name = "memory-hud";
        label.pickingMode = PickingMode.Ignore;
        label.style.position = Position.Absolute;
        label.style.right = 8f;
        label.style.bottom = 8f;
        label.style.fontSize = 11;
        label.style.color = new Color(1f, 1f, 1f, 0.85f);
        label.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
        host.Add(label);
        probe.OnSampled += Refresh;
        Apply();
    }

    void OnDestroy()
    {
        if (probe != null) probe.OnSampled -= Refresh;
    }

    public void Toggle()
    {
        visible = !visible;
        Apply();
    }

    void Apply()
    {
        if (label == null) return;
        label.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        Refresh();
    }

    void Refresh()
    {
        // A hidden label skips the work; Apply catches up when the label is shown again.
        if (label == null || !visible || probe == null) return;
        string text = "Memory " + DeviceMemoryProbe.FormatBytes(probe.footprintBytes)
            + "  peak " + DeviceMemoryProbe.FormatBytes(probe.peakFootprintBytes);
        // The limit and percentage appear only when the probe knows a limit; for example, a
        // UsedFraction of 0.427 shows as 43%.
        if (probe.HasLimit) text += "  of " + DeviceMemoryProbe.FormatBytes(probe.LimitBytes) + " (" + Mathf.RoundToInt(probe.UsedFraction * 100f) + "%)";
        if (probe.memoryWarningCount > 0) text += "  warnings " + probe.memoryWarningCount;
        label.text = text;
    }
}
