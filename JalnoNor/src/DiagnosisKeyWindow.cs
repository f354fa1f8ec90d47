/*
 * Lazily builds, on the first Open, a floating panel holding the colour key, one button per
 * PaintDiagnosisController check, and a label that receives each report through OnReport. Close
 * only hides the panel, so later Opens reuse the same elements and the same subscription.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Diagnostic Paint window: the key to the Diagnose tool's colours (what green, amber and red
/// marks mean), a button for each whole-model check of PaintDiagnosisController, and the last
/// check's report, which says what its colours mean. Esc or the X closes it.
/// </summary>
public class DiagnosisKeyWindow : MonoBehaviour
{
    public PaintDiagnosisController diagnosis;

    /// <summary>
    /// Set by Initialize; if it is still null, Build falls back to the first UIDocument in the
    /// scene.
    /// </summary>
    UIDocument uiDocument;
    VisualElement window;
    Label result;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    void Build()
    {
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        // With no document or root, window stays null and Open returns without showing anything.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        window = new VisualElement { name = "diagnosis-key-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.right = 24; window.style.top = 80;
        window.style.width = 320;
        // Focusable so the Escape handler receives key events once Open focuses the window.
        window.focusable = true;
        // StopPropagation keeps the same Escape press from reaching other handlers.
        window.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); } });

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close the key"));
        var title = new Label("Diagnostic Paint");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        // The swatches use the overlay's own colour constants, so the key always matches the dots
        // drawn on the mesh.
        Row(DiagnosisMeshOverlay.PaintableColor, "Paintable: a stroke lands here.");
        Row(DiagnosisMeshOverlay.LimitedColor, "Limited: outside the selected parts, beyond the brush angle cutoff, or cut out.");
        Row(DiagnosisMeshOverlay.BlockedColor, "Blocked: the part is hidden or locked.");

        // The true argument includes inactive objects, so a controller on a disabled object is
        // still found.
        if (diagnosis == null) diagnosis = FindObjectOfType<PaintDiagnosisController>(true);
        var checks = new VisualElement { name = "diagnosis-checks" };
        checks.style.flexDirection = FlexDirection.Row;
        checks.style.flexWrap = Wrap.Wrap;
        checks.style.marginTop = 6;
        // Each button's tooltip is that check's colour legend, and the check's report then appears
        // in the result label.
        Check(checks, "paint-issues-btn", "Mesh Diagnostics", "Faults per polygon: red bad geometry, magenta no UVs, orange UV overlap, cyan flipped, yellow open edges.", c => c.PaintIssues());
        Check(checks, "paint-hidden-btn", "Paint Hidden", "Black: polygons that cannot be seen from outside, in part or whole.", c => c.PaintHidden());
        Check(checks, "paint-unlit-btn", "Paint Unlit", "Black: polygons no light in the scene reaches.", c => c.PaintUnlit());
        Check(checks, "paint-unpainted-btn", "Paint Unpainted", "Green: polygons no paint layer has written a texel of.", c => c.PaintUnpainted());
        Check(checks, "paint-density-btn", "Paint Texel Density", "Blue stretched thin, green even, red dense.", c => c.PaintTexelDensity());
        Check(checks, "paint-normal-faults-btn", "Paint Normal Map Faults", "Blue not normal data, purple pointing into the surface.", c => c.PaintNormalFaults());
        Check(checks, "paint-normal-directions-btn", "Paint Normal Directions", "With the normal map: green up, yellow level, red down.", c => c.PaintNormalDirections());
        Check(checks, "paint-surface-directions-btn", "Paint Surface Directions", "From the geometry alone: green up, yellow level, red down.", c => c.PaintSurfaceDirections());
        Check(checks, "paint-normal-noise-btn", "Paint Normal Noise", "White smooth, amber a few degrees, red ten or more.", c => c.PaintNormalNoise());
        Check(checks, "diagnosis-clear-btn", "Clear Diagnosis", "The Diagnosis layer goes white and the markings on the mesh are removed.", c => c.Clear());
        window.Add(checks);
        result = new Label { name = "diagnosis-result" };
        result.style.whiteSpace = WhiteSpace.Normal;
        result.style.marginTop = 6;
        window.Add(result);
        // Reports arrive through this event rather than through each check's bool return. The
        // window is then placed under the "app" element when one exists, or otherwise directly
        // under the root.
        if (diagnosis != null) diagnosis.OnReport += text => { if (result != null) result.text = text; };
        (root.Q("app") ?? root).Add(window);
    }

    void Check(VisualElement row, string name, string text, string tip, System.Func<PaintDiagnosisController, bool> run)
    {
        var button = new Button(() =>
        {
            // Looked up again at click time, so a controller that appears after the window was
            // built is still used.
            if (diagnosis == null) diagnosis = FindObjectOfType<PaintDiagnosisController>(true);
            if (diagnosis != null) run(diagnosis);
        }) { name = name, text = text, tooltip = tip };
        row.Add(button);
    }

    /// <summary>
    /// Appends straight to window, so it must run after Build has created the window.
    /// </summary>
    void Row(Color c, string text)
    {
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 4; row.style.marginBottom = 4;
        var swatch = new VisualElement();
        swatch.style.width = 14; swatch.style.height = 14;
        swatch.style.marginRight = 8;
        swatch.style.flexShrink = 0;
        swatch.style.backgroundColor = c;
        row.Add(swatch);
        var label = new Label(text);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.flexShrink = 1;
        row.Add(label);
        window.Add(row);
    }

    public void Open()
    {
        if (window == null) Build();
        if (window == null) return;
        window.style.display = DisplayStyle.Flex;
        // BringToFront puts the window above sibling panels, and Focus lets Escape close it right
        // away.
        window.BringToFront();
        window.Focus();
    }

    void Close()
    {
        if (window != null) window.style.display = DisplayStyle.None;
    }
}
