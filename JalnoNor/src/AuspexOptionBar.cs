using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Top bar of the Auspex Trium tool, shown while the tool is selected: the next step, and buttons
/// for the photo window, picking the two points on the model, the options, and the measured STL
/// export. Selecting the tool turns model picking on; leaving it turns it off.
/// </summary>
public class AuspexOptionBar : MonoBehaviour
{
    public AuspexOptionsPanel optionsPanel;
    public AuspexMeasurement measurement;
    public AuspexImageWindow imageWindow;
    public AuspexModelPickController modelPick;
    public AuspexScaledExporter exporter;

    private VisualElement barRoot;
    private Label stepLabel;
    private ToolsPanel toolsPanel;
    static Texture2D iconFallback;

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        toolsPanel = tools;
        if (toolsPanel != null) toolsPanel.OnToolChanged += HandleToolChanged;
        if (measurement != null) measurement.OnChanged += Refresh;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement { name = "auspex-options-bar" };
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;
        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.backgroundColor = new Color(0.11f, 0.12f, 0.14f, 0.96f);
        bar.style.paddingLeft = 10;
        bar.style.paddingRight = 10;
        Label name = new Label("Auspex Trium");
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        name.style.marginRight = 10;
        bar.Add(name);
        AddButton(bar, "Photo...", "Open the measure photo window.", () => { if (imageWindow != null) imageWindow.SetOpen(true); });
        AddButton(bar, "Pick on Model", "Click the same two points on the model.", () => { if (modelPick != null) modelPick.SetActive(true); });
        AddButton(bar, "More...", "Known object, real length and exports.", () => { if (optionsPanel != null) optionsPanel.SetOpen(!optionsPanel.IsOpen); });
        AddButton(bar, "Export STL...", "Export the model at its measured size, in millimetres.", () => { if (exporter != null) exporter.ExportStl(); });
        stepLabel = new Label("");
        stepLabel.style.marginLeft = 10;
        bar.Add(stepLabel);
        barRoot.Add(bar);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    static void AddButton(VisualElement bar, string text, string tip, System.Action click)
    {
        Button b = new Button(click);
        b.text = text;
        b.tooltip = tip;
        b.focusable = false;
        b.AddToClassList("tbtn");
        bar.Add(b);
    }

    void HandleToolChanged(string tool)
    {
        bool on = tool == ToolsPanel.ToolAuspex;
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (modelPick != null) modelPick.SetActive(on);
        if (!on && optionsPanel != null && optionsPanel.IsOpen) optionsPanel.SetOpen(false);
        if (on) Refresh();
    }

    void Refresh()
    {
        if (stepLabel == null || measurement == null) return;
        string step = measurement.StepStatus();
        stepLabel.text = step.Length > 0 ? step : (exporter != null ? exporter.SizeText() : "");
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= HandleToolChanged;
        if (measurement != null) measurement.OnChanged -= Refresh;
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    /// <summary>64x64 toolbar glyph: the Resources PNG when present, else a painted calliper of three points.</summary>
    public static Texture2D AuspexIcon()
    {
        Texture2D png = Resources.Load<Texture2D>("Icons/auspex");
        if (png != null) return png;
        if (iconFallback != null) return iconFallback;
        const int S = 64;
        Color32[] px = new Color32[S * S];
        Vector2[] points = { new Vector2(12, 14), new Vector2(52, 14), new Vector2(32, 50) };
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                float a = 0f;
                for (int i = 0; i < 3; i++)
                {
                    Vector2 q = points[i], r = points[(i + 1) % 3];
                    float t = Mathf.Clamp01(Vector2.Dot(p - q, r - q) / (r - q).sqrMagnitude);
                    a = Mathf.Max(a, Mathf.Clamp01(2f - Vector2.Distance(p, q + (r - q) * t)));
                    a = Mathf.Max(a, Mathf.Clamp01(5.5f - Vector2.Distance(p, q)));
                }
                px[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        iconFallback = new Texture2D(S, S, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }
}
