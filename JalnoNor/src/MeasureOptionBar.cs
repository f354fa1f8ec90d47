/*
 * Builds a hidden row in the tool settings area that holds a scale readout and a button toggling
 * the calibrate window. It then follows ToolsPanel's tool changes: the row shows only for the
 * Calibrate and Measure tools, and choosing Calibrate also opens the window. The readout is
 * rebuilt from MeasureState on each tool change, not continuously. Two static 64x64 textures,
 * drawn lazily, supply the tools' icons.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The bar shown with Calibrate and Measure: the scale in use and a button for the calibrate
/// window; also draws the two tools' icons.
/// </summary>
public class MeasureOptionBar : MonoBehaviour
{
    public MeasureState measureState;
    public MeasureCalibrateWindow calibrateWindow;
    public AuspexScaledExporter exporter;
    public StatusBarController statusBar;

    ToolsPanel toolsPanel;
    VisualElement bar;
    Label scaleLabel;
    static Texture2D measureIcon, liveIcon;

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        toolsPanel = tools;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the tool settings area, then the overlay, then the root.
        VisualElement parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root;
        bar = new VisualElement { name = "measure-options" };
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        scaleLabel = new Label();
        scaleLabel.style.marginRight = 8f;
        bar.Add(scaleLabel);
        bar.Add(new Button(() => { if (calibrateWindow != null) calibrateWindow.Toggle(); }) { text = "Calibrate...", tooltip = "Open the calibrate window" });
        bar.style.display = DisplayStyle.None;
        parent.Add(bar);
        // Paired with the unsubscribe in OnDestroy, so a destroyed bar is no longer called back.
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
    }

    void OnToolChanged(string tool)
    {
        bool show = tool == ToolsPanel.ToolCalibrate || tool == ToolsPanel.ToolMeasure;
        if (bar != null) bar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        // Only Calibrate opens the window; switching to Measure or away leaves an open window as
        // it is.
        if (tool == ToolsPanel.ToolCalibrate && calibrateWindow != null) calibrateWindow.SetOpen(true);
        Refresh();
    }

    void Refresh()
    {
        if (scaleLabel == null) return;
        scaleLabel.text = measureState != null && measureState.Calibrated()
            ? "Scale: " + measureState.mmPerUnit.ToString("0.###") + " mm per unit"
            : "Scale: 1 unit = 1.0 m (not calibrated)";
    }

    /// <summary>Calibrate's icon: a rule with tick marks.</summary>
    public static Texture2D MeasureIcon()
    {
        // Drawn once and cached in a static field shared by every instance.
        if (measureIcon == null) measureIcon = DrawIcon(false);
        return measureIcon;
    }

    /// <summary>Measure's icon: the rule with a span arrow above it.</summary>
    public static Texture2D LiveMeasureIcon()
    {
        if (liveIcon == null) liveIcon = DrawIcon(true);
        return liveIcon;
    }

    static Texture2D DrawIcon(bool arrow)
    {
        // Pixels that Dot never touches stay transparent black, since a new Color32 array is all
        // zeros.
        const int s = 64;
        var px = new Color32[s * s];
        // Clips to the texture bounds, so no drawing call can index outside the array.
        void Dot(int x, int y) { if (x >= 0 && y >= 0 && x < s && y < s) px[y * s + x] = new Color32(255, 255, 255, 255); }
        // Two horizontal lines, each 3 px thick and running from x 8 to 55, form the rule's edges;
        // the next line closes the ends with 3 px verticals.
        for (int x = 8; x < 56; x++) for (int t = 0; t < 3; t++) { Dot(x, 20 + t); Dot(x, 34 + t); }
        for (int y = 20; y < 37; y++) for (int t = 0; t < 3; t++) { Dot(8 + t, y); Dot(53 + t, y); }
        // Nine ticks, 5 px apart from x 10 to 50, rise from row 37. Even ticks are 9 rows long and
        // odd ones 5, so k=0 covers rows 28 to 36.
        for (int k = 0; k <= 8; k++) for (int y = 37 - (k % 2 == 0 ? 9 : 5); y < 37; y++) Dot(10 + k * 5, y);
        if (arrow)
        {
            for (int x = 10; x < 54; x++) Dot(x, 48);
            // Two 5 px diagonals at each end form arrowheads, with their tips at x 10 and x 53
            // pointing outwards.
            for (int d = 0; d < 5; d++) { Dot(10 + d, 48 + d); Dot(10 + d, 48 - d); Dot(53 - d, 48 + d); Dot(53 - d, 48 - d); }
        }
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
