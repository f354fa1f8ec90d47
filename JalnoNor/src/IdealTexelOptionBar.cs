/*
 * Builds the Ideal Texels tool bar and connects its controls to the ruler, calibrator, scanner and
 * painter. The bar follows ToolsPanel.OnToolChanged: choosing ToolIdealTexels shows the bar and
 * the height ruler. Choosing any other tool hides the bar and the 1 m ruler, removes the painter's
 * overlay and ends tuning. Scale and target edits go through the calibrator, whose OnChanged
 * rescans and repaints a shown overlay and updates the target field. Refresh rewrites the summary
 * and the Show/Hide caption, but only while the bar is visible.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Ideal Texels bar, shown while that tool is selected: Ruler (show the 1 m ruler) and Use
/// ruler, the model's real Height, the Target in px/m, Tune (the calibration box), Show (paint
/// the density over the model), Help, and a summary of the last reading. Picking another tool
/// hides the ruler and the overlay.
/// </summary>
public class IdealTexelOptionBar : MonoBehaviour
{
    public IdealTexelRulerOverlay ruler;
    public IdealTexelHeightRulerOverlay heightRuler;
    public IdealTexelScanner scanner;
    public IdealTexelsPainter painter;
    public IdealTexelCalibrator calibrator;
    public ModeController modeController;
    public StatusBarController statusBar;

    ToolsPanel toolsPanel;
    VisualElement bar;
    FloatField heightField, targetField;
    Button showBtn;
    Label summary;
    /// <summary>
    /// Refresh returns early while this is false.
    /// </summary>
    bool visible;
    /// <summary>
    /// Shared by every instance, so the icon is loaded or drawn only once.
    /// </summary>
    static Texture2D rulerIcon;

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        toolsPanel = tools;
        // Falls back to the calibrator's height ruler; this runs before the document check, so it
        // is set even when no UI is built.
        if (heightRuler == null && calibrator != null) heightRuler = calibrator.heightRuler;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the tool settings area, then the viewport overlay, then the document root.
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root;
        bar = new VisualElement { name = "ideal-texel-options" };
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.display = DisplayStyle.None;

        bar.Add(new Button(() => { if (ruler != null) ruler.Toggle(); }) { text = "Ruler", tooltip = "Show the 1 m ruler; drag its ends onto the model over a span that is one metre in real life" });
        bar.Add(new Button(UseRuler) { text = "Use ruler", tooltip = "Take the scale from the ruler's span" });

        heightField = new FloatField("Height m") { tooltip = "The model's real height in metres; Enter sets the scale from it" };
        heightField.style.width = 130f;
        // Every value change goes to UseHeight, which ignores values of zero or less.
        heightField.RegisterValueChangedCallback(e => UseHeight(e.newValue));
        bar.Add(heightField);

        targetField = new FloatField("Target px/m") { tooltip = "The texel density aimed for, in texture pixels per real metre" };
        targetField.style.width = 150f;
        // Shows 1024 when there is no scanner to read a target from.
        targetField.value = scanner != null ? scanner.target : 1024f;
        // With a calibrator, the value goes through SetTarget; without one, only a positive value
        // is written straight to the scanner.
        targetField.RegisterValueChangedCallback(e => { if (calibrator != null) calibrator.SetTarget(e.newValue); else if (scanner != null && e.newValue > 0f) scanner.target = e.newValue; Refresh(); });
        bar.Add(targetField);

        // Flips calibrator.tuning directly; the calibration overlay mirrors that flag to show or
        // hide itself.
        bar.Add(new Button(() => { if (calibrator != null) calibrator.tuning = !calibrator.tuning; }) { text = "Tune", tooltip = "Read a target off your closest and usual views" });
        showBtn = new Button(ToggleShow) { text = "Show", tooltip = "Paint the density over the model: green on target, warm too stretched, cool too dense" };
        bar.Add(showBtn);
        bar.Add(new Button(OpenHelp) { text = "?", tooltip = "What texel density is and how to read the colours" });

        summary = new Label();
        summary.style.marginLeft = 8f;
        bar.Add(summary);
        host.Add(bar);

        // Subscribed only when present; OnDestroy unsubscribes the same handlers.
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
        if (calibrator != null) calibrator.OnChanged += OnCalibrationChanged;
    }

    void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
        if (calibrator != null) calibrator.OnChanged -= OnCalibrationChanged;
    }

    void OnToolChanged(string tool)
    {
        SetVisible(tool == ToolsPanel.ToolIdealTexels);
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (bar != null) bar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        // The height ruler follows the bar both ways, while the 1 m ruler is only ever hidden here
        // and is shown from its own button.
        if (heightRuler != null) heightRuler.SetVisible(on);
        if (!on)
        {
            if (ruler != null) ruler.SetVisible(false);
            if (painter != null) painter.Hide();
            if (calibrator != null) calibrator.tuning = false;
        }
        Refresh();
    }

    void UseRuler()
    {
        bool ok = calibrator != null && calibrator.UseRuler();
        if (!ok && statusBar != null) statusBar.SetWarning("Ideal Texels: put both ends of the ruler on the model first.");
    }

    void UseHeight(float meters)
    {
        // Zero or negative heights, such as a field cleared to 0, are ignored without a warning.
        if (meters <= 0f) return;
        bool ok = calibrator != null && calibrator.UseHeight(meters);
        if (!ok && statusBar != null) statusBar.SetWarning("Ideal Texels: no model to measure.");
    }

    void ToggleShow()
    {
        if (painter == null || scanner == null) return;
        // A second press hides the overlay; showing it always rescans first so the colours use the
        // current scale and target.
        if (painter.IsShowing) { painter.Hide(); Refresh(); return; }
        scanner.Scan();
        painter.Show(scanner);
        Refresh();
    }

    void OpenHelp()
    {
        if (modeController != null) modeController.SetMode(ModeController.UIMode.IdealTexelHelp);
    }

    void OnCalibrationChanged()
    {
        // A new scale or target changes every reading, so a shown overlay is redrawn.
        if (painter != null && painter.IsShowing && scanner != null)
        {
            scanner.Scan();
            painter.Show(scanner);
        }
        // WithoutNotify keeps the field's callback from calling SetTarget again and looping back
        // into OnChanged.
        if (targetField != null && scanner != null) targetField.SetValueWithoutNotify(scanner.target);
        Refresh();
    }

    void Refresh()
    {
        if (!visible || summary == null) return;
        if (showBtn != null) showBtn.text = painter != null && painter.IsShowing ? "Hide" : "Show";
        // A unitsPerMeter of zero or less means no scale is set and is shown as 1:1; 2.5 gives "1
        // m = 2.5 units", and 0.12345 gives "0.123".
        string scale = scanner != null && scanner.unitsPerMeter > 0f
            ? "1 m = " + scanner.unitsPerMeter.ToString("0.###") + " units"
            : "1 unit = 1 m (not measured)";
        summary.text = scale + (scanner != null && scanner.HasScan ? "  |  " + scanner.Summary() : "");
    }

    /// <summary>The tool button's icon: a ruler with a texel grid behind its left end.</summary>
    public static Texture2D RulerIcon()
    {
        // A texture asset under Resources takes precedence; otherwise a 64 x 64 icon is drawn and
        // cached.
        if (rulerIcon != null) return rulerIcon;
        Texture2D asset = Resources.Load<Texture2D>("Icons/ideal-texels");
        if (asset != null) return rulerIcon = asset;
        const int s = 64;
        var px = new Color32[s * s];
        var white = new Color32(255, 255, 255, 255);
        var dim = new Color32(255, 255, 255, 110);
        // The grid fills x 6 to 29 and y 34 to 57, with dim lines where x is a multiple of 6 or y
        // % 6 is 4.
        for (int y = 34; y < 58; y++)
            for (int x = 6; x < 30; x++)
                if (x % 6 == 0 || y % 6 == 4) px[y * s + x] = dim;
        // Two 3 px horizontal edges, at rows 10 to 12 and 26 to 28, run from x 6 to 57; the next
        // loop closes the outline with 3 px sides at x 6 to 8 and 55 to 57.
        for (int x = 6; x < 58; x++) for (int t = 0; t < 3; t++) { px[(10 + t) * s + x] = white; px[(26 + t) * s + x] = white; }
        for (int y = 10; y < 29; y++) for (int t = 0; t < 3; t++) { px[y * s + 6 + t] = white; px[y * s + 55 + t] = white; }
        // Nine ticks at x = 10, 15 up to 50 hang below row 26: ticks with an even k are 9 px long,
        // odd ones 5 px.
        for (int k = 0; k <= 8; k++)
            for (int y = 26 - (k % 2 == 0 ? 9 : 5); y < 26; y++) px[y * s + 10 + k * 5] = white;
        // Built without mipmaps.
        rulerIcon = new Texture2D(s, s, TextureFormat.RGBA32, false);
        rulerIcon.SetPixels32(px);
        rulerIcon.Apply();
        return rulerIcon;
    }
}
