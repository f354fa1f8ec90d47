using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tiny viewport overlay that draws the 3-point picker: the line(s) through the
/// clicked points while you pick, and the finished triangle once the outline
/// has all three. Built with UI Toolkit.
/// It only DRAWS - it doesn't read the mouse, and it doesn't change what gets
/// painted. Leave uiDocument empty and it finds the main UIDocument itself.
/// </summary>
public class PickPointsOverlay : MonoBehaviour
{
    public string layerName = "pick-points-overlay";
    public UIDocument uiDocument;

    public Color outlineColor = new Color(0f, 0f, 0f, 0.75f);
    public Color bandColor = new Color(1f, 1f, 1f, 0.55f);
    public Color arrowColor = new Color(1f, 0.82f, 0.25f, 1f);

    public float lineWidth = 2.5f;
    public float outlineExtra = 2.5f;

    public float dotRadius = 5f;
    public float arrowHeadPx = 12f;

    public string arrowLabel = "";
    public float labelGapPx = 16f;

    /// <summary>Set by Show(): something is on screen.</summary>
    public bool shown;
    /// <summary>How many points are being drawn.</summary>
    public int pointCount;

    private readonly List<Vector2> pts = new List<Vector2>();
    private Color color = Color.white;
    private VisualElement layer;
    private Label label;
    private bool closed;
    private bool band;
    private Vector2 bandEnd;
    private bool arrow;
    private Vector2 arrowA;
    private Vector2 arrowB;

    /// <summary>Set what is on screen. Points are world positions (the paint
    /// hit points). closeTriangle = draw the closing lines too (i.e. the third
    /// point is in). If either end of the arrow is behind the camera the arrow
    /// stays hidden.</summary>
    public void Show(
        Camera cam, List<Vector3> worldPoints, bool closeTriangle,
        bool showBand, Vector3 bandWorld,
        bool showArrow, Vector3 arrowFrom, Vector3 arrowTo, Color c)
    {
        if (cam == null || worldPoints == null || !Ensure()) return;

        pts.Clear();
        for (int i = 0; i < worldPoints.Count; i++)
        {
            Vector3 s = cam.WorldToScreenPoint(worldPoints[i]);
            // Points behind the camera are dropped rather than drawn, so pts can hold fewer
            // entries than worldPoints and its indices no longer match pick order.
            if (s.z <= 0f) continue; // behind the camera
            pts.Add(ToLocal(s.x, s.y));
        }

        // Closing needs three points actually on screen; one pick behind the camera leaves an open
        // polyline even once all are in.
        closed = closeTriangle && pts.Count >= 3;

        band = false;
        // The band starts at the last drawn point, so with no visible points there is nothing to
        // anchor it to.
        if (showBand && pts.Count > 0)
        {
            Vector3 b = cam.WorldToScreenPoint(bandWorld);
            if (b.z > 0f) { band = true; bandEnd = ToLocal(b.x, b.y); }
        }

        arrow = false;
        if (showArrow)
        {
            Vector3 a = cam.WorldToScreenPoint(arrowFrom);
            Vector3 b = cam.WorldToScreenPoint(arrowTo);
            // Both ends must be in front of the camera; a half-projected arrow would point the
            // wrong way.
            if (a.z > 0f && b.z > 0f)
            {
                arrow = true;
                arrowA = ToLocal(a.x, a.y);
                arrowB = ToLocal(b.x, b.y);
            }
        }

        color = c;
        // Runs after arrow is settled, since the label follows the arrow's visibility and
        // direction.
        PlaceLabel();

        pointCount = pts.Count;
        // A band alone never shows the layer, because the band needs a point; an arrow alone does.
        shown = pts.Count > 0 || arrow;
        layer.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        layer.MarkDirtyRepaint();
    }

    /// <summary>Turn it off (between picks, or when the tool goes away).</summary>
    public void Hide()
    {
        // Already hidden means nothing to do; this also makes OnDisable cheap to repeat.
        if (!shown) return;
        shown = false;
        if (layer != null)
        {
            layer.style.display = DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    // Put the arrow's name label just past the head, in the
    // direction the arrow line points.
    private void PlaceLabel()
    {
        if (label == null) return;

        bool show = arrow && !string.IsNullOrEmpty(arrowLabel);
        label.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;

        label.text = arrowLabel;
        label.style.color = arrowColor;

        Vector2 dir = (arrowB - arrowA);
        // A zero-length arrow has no direction, so the label goes straight along +Y instead of
        // dividing by zero.
        Vector2 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
        Vector2 center = arrowB + d * labelGapPx;

        // resolvedStyle is NaN before the first layout pass; treating that as zero size places the
        // label at the centre point until it is measured.
        float w = label.resolvedStyle.width;
        float h = label.resolvedStyle.height;
        if (float.IsNaN(w)) w = 0f;
        if (float.IsNaN(h)) h = 0f;

        label.style.left = center.x - w * 0.5f;
        label.style.top  = center.y - h * 0.5f;
    }

    private void OnDisable() { Hide(); }

    private void OnDestroy()
    {
        if (layer != null && layer.parent != null)
            layer.parent.Remove(layer);
    }

    // ---------------------------------------------------------------- build

    private bool Ensure()
    {
        if (layer != null) return true;
        // The true argument includes inactive objects in the search.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // Without a panel the screen-to-panel mapping in ToLocal has nothing to map to, so
        // building waits for a later call.
        if (uiDocument == null || uiDocument.rootVisualElement == null ||
            uiDocument.rootVisualElement.panel == null) return false;

        VisualElement root = uiDocument.rootVisualElement;
        // The viewport's scene layer, or the root when there is none.
        VisualElement parent = ViewportLayers.SceneLayer(root);
        if (parent == null) parent = root;

        layer = new VisualElement();
        layer.name = layerName;
        // The layer covers the whole viewport, so it must ignore picking or it would swallow every
        // click meant for the model.
        layer.pickingMode = PickingMode.Ignore; // never eats clicks / drags
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        // Drawing happens in OnGenerate on repaint, which is why Show and Hide call
        // MarkDirtyRepaint.
        layer.generateVisualContent += OnGenerate;

        label = new Label();
        label.name = layerName + "-label";
        label.pickingMode = PickingMode.Ignore;
        label.style.position = Position.Absolute;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.fontSize = 13;
        label.style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
        label.style.paddingLeft = 6;
        label.style.paddingRight = 6;
        label.style.paddingTop = 1;
        label.style.paddingBottom = 2;
        label.style.borderTopLeftRadius = 4;
        label.style.borderTopRightRadius = 4;
        label.style.borderBottomLeftRadius = 4;
        label.style.borderBottomRightRadius = 4;
        label.style.display = DisplayStyle.None;
        layer.Add(label);

        parent.Add(layer);
        return true;
    }

    private Vector2 ToLocal(float sx, float sy)
    {
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel, new Vector2(sx, Screen.height - sy));
        return layer.WorldToLocal(panelPos);
    }

    private void OnGenerate(MeshGenerationContext ctx)
    {
        // display None usually stops generation, but this guard also covers a repaint already
        // queued before Hide.
        if (!shown) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // 0 = outline (wide, dark), 1 = the real color on top.
        for (int pass = 0; pass < 2; pass++)
        {
            bool outline = (pass == 0);
            float w = lineWidth + (outline ? outlineExtra : 0f);

            // the finished triangle (or what is picked so far)
            if (pts.Count >= 2)
            {
                p.strokeColor = outline ? outlineColor : color;
                p.lineWidth = w;
                p.BeginPath();
                p.MoveTo(pts[0]);
                for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
                if (closed) p.ClosePath();
                p.Stroke();
            }

            // the hover band from the last picked point to the cursor
            if (band)
            {
                p.strokeColor = outline ? outlineColor : bandColor;
                p.lineWidth = w;
                p.BeginPath();
                p.MoveTo(pts[pts.Count - 1]);
                p.LineTo(bandEnd);
                p.Stroke();
            }

            // the arrow: shaft + head
            if (arrow)
            {
                p.strokeColor = outline ? outlineColor : arrowColor;
                p.lineWidth = w + (outline ? 0.5f : 0.5f);
                Vector2 d = arrowB - arrowA;
                p.BeginPath();
                p.MoveTo(arrowA);
                p.LineTo(arrowB);
                // Heads are only drawn when the shaft is longer than 2 px (squared length 4), so a
                // near-zero arrow shows as a bare stroke.
                if (d.sqrMagnitude > 4f)
                {
                    Vector2 dir = d.normalized;
                    Vector2 side = new Vector2(-dir.y, dir.x);
                    // The head barbs are arrowHeadPx back along the shaft and 0.6 of that to each
                    // side: 12 px back, 7.2 px out with the default.
                    p.MoveTo(arrowB - dir * arrowHeadPx + side * arrowHeadPx * 0.6f);
                    p.LineTo(arrowB);
                    p.LineTo(arrowB - dir * arrowHeadPx - side * arrowHeadPx * 0.6f);
                }
                p.Stroke();
            }

            // dots on the picked points
            for (int i = 0; i < pts.Count; i++)
            {
                p.fillColor = outline ? outlineColor : color;
                p.BeginPath();
                // The outline dot grows by half of outlineExtra, matching the half-width a stroke
                // adds on each side.
                p.Arc(pts[i], dotRadius + (outline ? outlineExtra * 0.5f : 0f),
                      new Angle(0f), new Angle(360f));
                p.Fill();
            }
        }
    }
}
