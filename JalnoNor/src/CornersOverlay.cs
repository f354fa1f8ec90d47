/*
 * Draws line segments, given as pairs of world-space points, on a UI Toolkit layer over the scene.
 * Show projects each pair through the camera into layer-local points and requests a repaint.
 * OnGenerate then strokes the stored segments twice: a wider outline colour first, then the chosen
 * colour. The layer is created lazily by Ensure on the first Show and is attached to the scene
 * layer, or to the root if there is none. Hide and OnDisable hide the layer, and OnDestroy removes
 * it from its parent.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class CornersOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public Color outlineColor = new Color(0f, 0f, 0f, 0.75f);
    public float lineWidth = 2.5f;
    public float pressedWidth = 4f;
    public float outlineExtra = 2.5f;

    public Color color = Color.white;
    readonly List<Vector2> screenPts = new List<Vector2>();

    public bool shown;
    public int segmentCount;
    public bool pressed;

    VisualElement layer;

    public void Show(Camera cam, List<Vector3> worldPairs, Color c, bool isPressed)
    {
        // Ensure must succeed first, because ToLocal needs both the layer and the document's
        // panel.
        if (cam == null || worldPairs == null || !Ensure()) return;
        screenPts.Clear();
        // Points are read two at a time, and an odd last point is ignored: 5 points give 2
        // segments.
        for (int i = 0; i + 1 < worldPairs.Count; i += 2)
        {
            Vector3 a = cam.WorldToScreenPoint(worldPairs[i]);
            Vector3 b = cam.WorldToScreenPoint(worldPairs[i + 1]);
            // A z of zero or less means that end is behind the camera, so the whole segment is
            // dropped rather than clipped.
            if (a.z <= 0f || b.z <= 0f) continue;
            screenPts.Add(ToLocal(a.x, a.y));
            screenPts.Add(ToLocal(b.x, b.y));
        }
        segmentCount = screenPts.Count / 2;
        color = c;
        pressed = isPressed;
        // If no segment survives, shown is false and the layer is hidden instead of painting
        // nothing.
        shown = segmentCount > 0;
        layer.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        layer.MarkDirtyRepaint();
    }

    public void Hide()
    {
        // Once hidden, repeated calls such as OnDisable return without restyling.
        if (!shown) return;
        shown = false;
        if (layer != null)
        {
            layer.style.display = DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    void OnDisable() => Hide();

    void OnDestroy()
    {
        if (layer != null && layer.parent != null) layer.parent.Remove(layer);
    }

    bool Ensure()
    {
        if (layer != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // A root with no panel is not attached yet, so this returns false and the next Show tries
        // again.
        if (uiDocument == null || uiDocument.rootVisualElement == null || uiDocument.rootVisualElement.panel == null)
            return false;
        var root = uiDocument.rootVisualElement;
        var parent = ViewportLayers.SceneLayer(root);
        if (parent == null) parent = root;
        layer = new VisualElement();
        layer.name = "corners-edge-overlay";
        // Ignoring picking keeps the overlay from taking pointer events, and the absolute zero
        // insets stretch it over its parent.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += OnGenerate;
        parent.Add(layer);
        return true;
    }

    Vector2 ToLocal(float sx, float sy)
    {
        // Screen y grows upward while panel y grows downward, hence the flip against
        // Screen.height.
        var panelPos = RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(sx, Screen.height - sy));
        return layer.WorldToLocal(panelPos);
    }

    void OnGenerate(MeshGenerationContext ctx)
    {
        if (!shown || screenPts.Count < 2) return;
        var p = ctx.painter2D;
        float w = pressed ? pressedWidth : lineWidth;
        // Outline pass first, then the coloured line on top.
        p.lineCap = LineCap.Round;
        p.strokeColor = outlineColor;
        // The outline is wider by outlineExtra, so with the defaults it is 5 under a 2.5 line, or
        // 6.5 under a pressed 4.
        p.lineWidth = w + outlineExtra;
        StrokeAll(p);
        p.strokeColor = color;
        p.lineWidth = w;
        StrokeAll(p);
    }

    void StrokeAll(Painter2D p)
    {
        // Each pair gets its own path so that separate segments are never joined.
        for (int i = 0; i + 1 < screenPts.Count; i += 2)
        {
            p.BeginPath();
            p.MoveTo(screenPts[i]);
            p.LineTo(screenPts[i + 1]);
            p.Stroke();
        }
    }
}
