/*
 * Draws the live lasso polygon as a UI Toolkit overlay. SetLoop copies the screen points and
 * requests a repaint, and the element's generateVisualContent callback maps each point from screen
 * to element-local coordinates, fills the polygon, then strokes its closed outline. The element is
 * built lazily on the first SetLoop, attached to the scene layer or else the document root, and
 * removed from its parent on destroy. Hide only clears the points and hides the element.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Screen-space outline of the lasso polygon, drawn as an overlay while the
/// stroke is live so the region the marks will be deleted to can be seen
/// before release.
///
/// Kept as its own UI element rather than painted into <see cref="ScalpelHighlight"/>:
/// the overlay contributes no triangles to the model's view.
/// </summary>
public class ScalpelLassoOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public Color lineColor = new Color(1f, 0.3f, 0.25f, 1f);
    public Color fillColor = new Color(1f, 0.2f, 0.15f, 0.18f);
    public float lineWidth = 1.75f;

    public bool shown;
    public int pointCount;

    /// <summary>
    /// Holds its own copy of the points, so the caller may reuse its list after SetLoop returns.
    /// </summary>
    readonly List<Vector2> loop = new List<Vector2>();
    VisualElement overlay;

    public void SetLoop(List<Vector2> screenPts)
    {
        // With no UIDocument or live panel yet, nothing is stored, so the caller must resend the
        // points on a later SetLoop.
        if (!Ensure()) return;
        loop.Clear();
        if (screenPts != null) loop.AddRange(screenPts);
        pointCount = loop.Count;
        shown = true;
        overlay.style.display = DisplayStyle.Flex;
        overlay.MarkDirtyRepaint();
    }

    public void Hide()
    {
        loop.Clear();
        pointCount = 0;
        // Points are cleared even when already hidden; the display change and repaint run only
        // when going from shown to hidden.
        if (!shown) return;
        shown = false;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.None;
            overlay.MarkDirtyRepaint();
        }
    }

    void OnDisable() { Hide(); }

    void OnDestroy()
    {
        if (overlay != null && overlay.parent != null) overlay.parent.Remove(overlay);
    }

    bool Ensure()
    {
        if (overlay != null) return true;
        // The true argument includes inactive objects in the search, and the result is cached in
        // the field for later calls.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null
            || uiDocument.rootVisualElement.panel == null) return false;

        var root = uiDocument.rootVisualElement;
        var layer = ViewportLayers.SceneLayer(root);
        if (layer == null) layer = root;

        overlay = new VisualElement();
        overlay.name = "scalpel-lasso-overlay";
        // Ignoring picking lets pointer input reach the view beneath, and absolute position with
        // zero insets stretches the element over its parent.
        overlay.pickingMode = PickingMode.Ignore;
        overlay.style.position = Position.Absolute;
        overlay.style.left = 0;
        overlay.style.top = 0;
        overlay.style.right = 0;
        overlay.style.bottom = 0;
        overlay.generateVisualContent += OnGenerate;
        layer.Add(overlay);
        return true;
    }

    Vector2 ToLocal(Vector2 s)
    {
        // Screen points arrive top-left, which is what ScreenToPanel takes.
        var panelPt = RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel, s);
        return overlay.WorldToLocal(panelPt);
    }

    void OnGenerate(MeshGenerationContext ctx)
    {
        // A single point draws nothing, and two points draw only a stroke, since the fill needs
        // three.
        if (!shown || loop.Count < 2) return;
        var p = ctx.painter2D;
        p.lineJoin = LineJoin.Round;
        p.lineCap = LineCap.Round;
        if (loop.Count >= 3)
        {
            p.fillColor = fillColor;
            p.BeginPath();
            p.MoveTo(ToLocal(loop[0]));
            for (int i = 1; i < loop.Count; i++) p.LineTo(ToLocal(loop[i]));
            p.ClosePath();
            // With the odd-even rule, parts of a self-crossing loop that are enclosed an even
            // number of times stay unfilled.
            p.Fill(FillRule.OddEven);
        }
        p.strokeColor = lineColor;
        p.lineWidth = lineWidth;
        p.BeginPath();
        p.MoveTo(ToLocal(loop[0]));
        for (int i = 1; i < loop.Count; i++) p.LineTo(ToLocal(loop[i]));
        p.ClosePath();
        p.Stroke();
    }
}
