using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The draw tool's canvas - the plane's points, its ring, the path being
/// drawn and an optional gauge - drawn with Painter2D on one full-screen
/// UI Toolkit layer in explicit colours.
/// </summary>
public class MeshDrawOverlay : MonoBehaviour
{
    public string layerName = "mesh-draw-overlay";
    public UIDocument uiDocument;

    public Color outlineColor = new Color(0f, 0f, 0f, 0.7f);
    public Color planeColor = new Color(0.18f, 0.9f, 0.79f, 0.9f);
    public Color ringColor = new Color(1f, 0.62f, 0.3f, 1f);
    public Color pathColor = new Color(1f, 0.85f, 0.45f, 1f);
    public float lineWidth = 2f;
    public float outlineExtra = 2f;
    public float dotRadius = 4f;
    public int ringSegments = 48;

    /// <summary>
    /// Shows a right-angle gauge beside the ring. Set by the tool before
    /// each <see cref="Show"/>.
    /// </summary>
    public bool gaugeOn;
    /// <summary>
    /// The thickness the gauge measures, in world units; its screen length
    /// becomes <see cref="gaugeGapPx"/>.
    /// </summary>
    public float gaugeThickness;
    /// <summary>
    /// Rotation of the gauge about its own centre, in degrees.
    /// </summary>
    public float gaugeTwistDegrees;
    /// <summary>
    /// The gauge's gap in panel pixels: the screen length of
    /// <see cref="gaugeThickness"/> at the ring centre, capped at
    /// <see cref="gaugeMaxGapPx"/>.
    /// </summary>
    public float gaugeGapPx;

    public bool shown;
    VisualElement layer;
    readonly List<Vector2> tri = new List<Vector2>();
    readonly List<Vector2> ring = new List<Vector2>();
    readonly List<Vector2> path = new List<Vector2>();
    bool erase;
    bool gauge;
    Vector2 gaugeBR;

    public void Show(Camera cam, List<Vector3> planePoints, bool ringOn,
        Vector3 ringCenter, float ringRadius, Vector3 ru, Vector3 rv,
        List<Vector2> screenPath, bool erasing)
    {
        if (cam == null || !Ensure()) return;
        tri.Clear(); ring.Clear(); path.Clear();
        if (planePoints != null)
            for (int i = 0; i < planePoints.Count; i++)
            {
                Vector3 c = cam.WorldToScreenPoint(planePoints[i]);
                // Points behind the camera are dropped, so a partly visible plane shows fewer
                // dots.
                if (c.z > 0f) tri.Add(ToLocal(c.x, c.y));
            }
        if (ringOn && ringRadius > 0f)
        {
            int n = Mathf.Max(12, ringSegments);
            // The ring repeats its first point at i == n so the path closes. One point behind the
            // camera drops the whole ring instead of drawing a torn arc.
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                Vector3 w = ringCenter + (ru * Mathf.Cos(a) + rv * Mathf.Sin(a)) * ringRadius;
                Vector3 c = cam.WorldToScreenPoint(w);
                if (c.z <= 0f) { ring.Clear(); break; }
                ring.Add(ToLocal(c.x, c.y));
            }
        }
        gauge = false;
        if (gaugeOn && ring.Count > 2)
        {
            Vector3 sc = cam.WorldToScreenPoint(ringCenter);
            // The thickness is measured along the camera's right axis at the ring centre, so the
            // gap follows the zoom and the depth.
            Vector3 sr = cam.WorldToScreenPoint(ringCenter + cam.transform.right * Mathf.Max(0f, gaugeThickness));
            if (sc.z > 0f && sr.z > 0f)
            {
                gaugeGapPx = Mathf.Min(gaugeMaxGapPx,
                    Vector2.Distance(ToLocal(sc.x, sc.y), ToLocal(sr.x, sr.y)));
                Vector2 mn = ring[0], mx = ring[0];
                for (int i = 1; i < ring.Count; i++)
                {
                    mn = Vector2.Min(mn, ring[i]); mx = Vector2.Max(mx, ring[i]);
                }
                Vector2 ctr = (mn + mx) * 0.5f;
                float half = Mathf.Max(mx.x - mn.x, mx.y - mn.y) * 0.5f;
                // The gauge's corner sits down and right of the ring's
                // centre, past the ring's diagonal plus the gap and the
                // gauge's own size, and never inside the ring's half-size.
                float arm = Mathf.Max(half, half * 0.7071f + gaugeRingGap + Mathf.Max(gaugeGapPx, gaugeHeightPx));
                gaugeBR = ctr + new Vector2(arm, arm);
                gauge = true;
            }
        }
        if (screenPath != null)
            for (int i = 0; i < screenPath.Count; i++)
                path.Add(ToLocal(screenPath[i].x, screenPath[i].y));
        erase = erasing;
        // At least two points are needed to stroke a ring or a path, but a single plane dot is
        // still worth showing.
        shown = tri.Count > 0 || ring.Count > 1 || path.Count > 1;
        layer.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        layer.MarkDirtyRepaint();
    }

    public void Hide()
    {
        if (!shown) return;
        shown = false;
        if (layer != null) { layer.style.display = DisplayStyle.None; layer.MarkDirtyRepaint(); }
    }

    void OnDisable() { Hide(); }

    void OnDestroy()
    {
        if (layer != null && layer.parent != null) layer.parent.Remove(layer);
    }

    bool Ensure()
    {
        if (layer != null) return true;
        // The search includes inactive objects, so a UIDocument on a disabled object is still
        // found.
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>(true);
        // The layer cannot be built until the panel exists, so Show quietly does nothing until
        // then and tries again next call.
        if (uiDocument == null || uiDocument.rootVisualElement == null
            || uiDocument.rootVisualElement.panel == null) return false;
        VisualElement host = uiDocument.rootVisualElement;
        VisualElement parent = ViewportLayers.SceneLayer(host) ?? host;
        layer = new VisualElement();
        layer.name = layerName;
        // Picking is ignored so the overlay never takes pointer events from the scene or the UI
        // underneath.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0f; layer.style.top = 0f;
        layer.style.right = 0f; layer.style.bottom = 0f;
        layer.generateVisualContent += OnGenerate;
        parent.Add(layer);
        return true;
    }

    Vector2 ToLocal(float sx, float sy)
    {
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel, new Vector2(sx, Screen.height - sy));
        return layer.WorldToLocal(panel);
    }

    Vector2 GaugeTurn(Vector2 q)
    {
        if (Mathf.Abs(gaugeTwistDegrees) < 0.01f) return q;
        // The twist pivots about the middle of the gauge's box, which is gaugeGapPx wide and
        // gaugeHeightPx tall, ending at gaugeBR.
        Vector2 o = new Vector2(gaugeBR.x - gaugeGapPx * 0.5f,
            gaugeBR.y - gaugeHeightPx * 0.5f);
        // The angle is negated because panel y points down, so a positive twist still turns the
        // same way it would in world space.
        float r = -gaugeTwistDegrees * Mathf.Deg2Rad, ca = Mathf.Cos(r), sa = Mathf.Sin(r);
        Vector2 d = q - o;
        return o + new Vector2(d.x * ca - d.y * sa, d.x * sa + d.y * ca);
    }

    void OnGenerate(MeshGenerationContext ctx)
    {
        // A hidden layer paints nothing even if it is asked to repaint.
        if (!shown) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;
        // Two passes: widened dark underneath, colour on top.
        for (int pass = 0; pass < 2; pass++)
        {
            bool under = pass == 0;
            float w = lineWidth + (under ? outlineExtra : 0f);
            if (tri.Count > 0)
            {
                p.strokeColor = under ? outlineColor : planeColor;
                // The plane's outline, drawn thinner than the path.
                p.lineWidth = w * 0.75f;
                p.BeginPath();
                p.MoveTo(tri[0]);
                for (int i = 1; i < tri.Count; i++) p.LineTo(tri[i]);
                // Only three or more points close into an outline; two give a single segment and
                // one only its dot.
                if (tri.Count >= 3) p.ClosePath();
                p.Stroke();
                for (int i = 0; i < tri.Count; i++)
                {
                    p.fillColor = under ? outlineColor : planeColor;
                    p.BeginPath();
                    p.Arc(tri[i], dotRadius + (under ? outlineExtra * 0.5f : 0f), 0f, 360f);
                    p.Fill();
                }
            }
            if (path.Count >= 2)
            {
                p.strokeColor = under ? outlineColor : pathColor;
                p.lineWidth = w;
                p.BeginPath();
                p.MoveTo(path[0]);
                for (int i = 1; i < path.Count; i++) p.LineTo(path[i]);
                p.Stroke();
            }
            if (gauge)
            {
                // Two vertical strokes of gaugeHeightPx, gaugeGapPx apart,
                // both turned by the twist.
                p.strokeColor = under ? outlineColor : gaugeColor;
                p.lineWidth = w;
                p.BeginPath();
                p.MoveTo(GaugeTurn(new Vector2(gaugeBR.x,
                    gaugeBR.y - gaugeHeightPx)));
                p.LineTo(GaugeTurn(gaugeBR));
                // The second stroke only once the gap is at least a pixel.
                if (gaugeGapPx >= 1f)
                {
                    p.MoveTo(GaugeTurn(new Vector2(gaugeBR.x - gaugeGapPx,
                        gaugeBR.y - gaugeHeightPx)));
                    p.LineTo(GaugeTurn(new Vector2(gaugeBR.x - gaugeGapPx,
                        gaugeBR.y)));
                }
                p.Stroke();
            }
            if (ring.Count >= 2)
            {
                p.strokeColor = under ? outlineColor
                    : (erase ? new Color(1f, 0.3f, 0.3f, 1f) : ringColor);
                p.lineWidth = w;
                p.BeginPath();
                p.MoveTo(ring[0]);
                for (int i = 1; i < ring.Count; i++) p.LineTo(ring[i]);
                p.Stroke();
            }
        }
    }
    public Color gaugeColor = new Color(1f, 0.85f, 0.45f, 1f);
    public float gaugeHeightPx = 14f;
    /// <summary>
    /// Extra distance between the ring and the gauge, so the two never blend.
    /// </summary>
    public float gaugeRingGap = 3f;
    public float gaugeMaxGapPx = 400f;
}
