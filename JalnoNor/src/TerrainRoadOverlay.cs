using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Vector drawing of road centrelines over the viewport: lines, point dots and
// crossing diamonds, with the selected road drawn on top in the accent colour.

[DisallowMultipleComponent]
public class TerrainRoadOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public TerrainRoadTool tool;
    public UIThemeController theme;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.75f);
    public Color bridgeColor = new Color(0.62f, 0.80f, 1f, 0.95f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.10f, 1f);
    public Color levelColor = new Color(1f, 1f, 1f, 0.95f);
    public Color junctionColor = new Color(0.65f, 0.65f, 0.68f, 0.95f);
    public float lineWidth = 2f;
    public float selectedWidth = 2.5f;
    public float dotRadius = 4.5f;
    // World metres a stroke is nudged up so it reads cleanly against the ground.
    public float lineLift = 0.40f;
    /// <summary>
    /// Caps the drawn curve samples per road; DrawCurve never uses fewer than 16 as the divisor, so
    /// tiny values cannot make the stride explode.
    /// </summary>
    public int maxPointsPerRoad = 900;

    public VisualElement layer;
    public bool shown;

    /// <summary>
    /// Shows or hides the overlay, creating the layer on first use; if the document has no root yet
    /// the flag is still stored and the layer is built on a later call.
    /// </summary>
    public void SetShown(bool on)
    {
        shown = on;
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.MarkDirtyRepaint();
        }
    }

    public void MarkDirty()
    {
        // Repaints only when visible, so edits while hidden cost nothing until SetShown(true).
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    void EnsureLayer()
    {
        // Builds the layer once; later calls are no-ops, so the Draw handler is never attached
        // twice.
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Prefer the scene layer, then the viewport overlay, then the document root.
        VisualElement host = ViewportLayers.SceneLayer(uiDocument.rootVisualElement)
            ?? uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "terrain-road-overlay";
        // Ignores picking so clicks pass through to the viewport and tools underneath.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        host.Add(layer);
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            // Detaches the handler and the element so a destroyed component is not called back by
            // the panel.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    bool W2L(Camera cam, Vector3 world, out Vector2 local)
    {
        return NotesProjection.WorldToLayer(cam, layer, world, out local);
    }

    /// <summary>
    /// Converts a screen position to layer coordinates; false when the layer is not yet in a panel.
    /// </summary>
    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel,
            new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panel);
        return true;
    }

    /// <summary>
    /// Paints roads, crossings and the placement rubber band; nothing is drawn while hidden or
    /// without a camera and space.
    /// </summary>
    void Draw(MeshGenerationContext ctx)
    {
        if (!shown || tool == null || tool.network == null) return;
        Camera cam = tool.Cam();
        TerrainRoadSpace sp = tool.Space();
        if (cam == null || sp == null) return;
        TerrainRoadNetwork net = tool.network;
        TerrainRoadDesign d = net.design;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);

        // Two passes: every unselected road first, then the selected one above them.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int ri = 0; ri < net.roads.Count; ri++)
            {
                TerrainRoad r = net.roads[ri];
                if (r == null) continue;
                bool sel = r == tool.selected;
                // Pass 0 takes only unselected roads and pass 1 only the selected one, so each
                // road is drawn exactly once.
                if ((pass == 1) != sel) continue;
                Color col = sel ? accent : lineColor;
                float wdt = sel ? selectedWidth : lineWidth;
                // The smooth curve is used only while it matches the road's current revision; a
                // stale curve falls back to straight lines between points.
                if (r.curve != null && r.curveRevision == r.revision)
                    DrawCurve(p, cam, sp, r, col, wdt, sel, d);
                else
                    DrawDotsLine(p, cam, sp, r, col, wdt);
                // Dots after the lines, for every road (the selected one on top).
                DrawDots(p, cam, sp, r, col, sel);
            }
        }

        // Crossings — junctions muted, over/under crossings in the accent colour, level ones white.
        TerrainRoadCrossing selCross = tool.SelectedCrossing();
        for (int ci = 0; ci < net.crossings.Count; ci++)
        {
            TerrainRoadCrossing x = net.crossings[ci];
            Vector2 cw;
            if (!W2L(cam, sp.MetersToWorld(new Vector3(x.point.x, x.point.y,
                    Mathf.Max(x.zA, x.zB) + 0.5f)), out cw)) continue;
            Color cc = x.junction ? junctionColor : (x.IsOver() ? accent : levelColor);
            float cs = 6.5f;
            // A dark diamond 1.5 px larger is filled first so the coloured diamond gets an
            // outline.
            p.fillColor = dotFill;
            p.BeginPath();
            p.MoveTo(cw + new Vector2(0, -cs - 1.5f));
            p.LineTo(cw + new Vector2(cs + 1.5f, 0));
            p.LineTo(cw + new Vector2(0, cs + 1.5f));
            p.LineTo(cw + new Vector2(-cs - 1.5f, 0));
            p.ClosePath();
            p.Fill();
            p.fillColor = cc;
            p.BeginPath();
            p.MoveTo(cw + new Vector2(0, -cs));
            p.LineTo(cw + new Vector2(cs, 0));
            p.LineTo(cw + new Vector2(0, cs));
            p.LineTo(cw + new Vector2(-cs, 0));
            p.ClosePath();
            p.Fill();
            // Selection ring around the selected crossing — unmistakable, no need to read the panel.
            if (x == selCross)
            {
                p.strokeColor = accent;
                p.lineWidth = 2f;
                p.BeginPath();
                p.Arc(cw, cs + 5f, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
            }
        }

        // Rubber band while placing.
        TerrainRoad active = tool.selected;
        // The band runs from the last placed point to the cursor, and only while the cursor is
        // over terrain.
        if (tool.placing && active != null && active.Count > 0 && tool.cursorOnTerrain)
        {
            Vector2 a;
            if (W2L(cam, tool.DisplayWorld(sp, active, active.points[active.Count - 1], lineLift),
                    out a) && ScreenToLayer(tool.cursorScreen, out Vector2 b))
            {
                p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.55f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(a);
                p.LineTo(b);
                p.Stroke();
            }
        }
    }

    // The smooth centreline: the spline sampled on screen densely enough for a crisp
    // stroke, with structure spans in their own colour. Selected road adds faint
    // edge lines so the pavement REACH is visible.
    void DrawCurve(Painter2D p, Camera cam, TerrainRoadSpace sp, TerrainRoad r,
                   Color col, float wdt, bool sel, TerrainRoadDesign d)
    {
        TerrainRoadCurve c = r.curve;
        // Max points per road still applies to the drawn curve (perf guardrail).
        int step = Mathf.Max(1, Mathf.CeilToInt((float)c.Count / Mathf.Max(16, maxPointsPerRoad)));
        List<int> idx = new List<int>();
        for (int i = 0; i < c.Count; i += step) idx.Add(i);
        // Always includes the final sample so the stroke reaches the road's end whatever the
        // stride.
        if (idx[idx.Count - 1] != c.Count - 1) idx.Add(c.Count - 1);
        if (c.closed) idx.Add(0);   // close the visible loop with one extra segment
        Vector2 prev = Vector2.zero;
        bool prevOk = false, prevBrg = false;
        for (int k = 0; k < idx.Count; k++)
        {
            int i = idx[k];
            Vector2 a;
            // Project the curve point itself, lifted by lineLift.
            bool ok = W2L(cam, sp.MetersToWorld(
                new Vector3(c.pos[i].x, c.pos[i].y, c.z[i] + lineLift)), out a);
            bool brg = c.structure[i];
            // A segment is drawn only when both ends project; an unprojectable point breaks the
            // line instead of joining across it.
            if (ok && prevOk)
            {
                // A structure span reads in its own colour and a little wider.
                p.strokeColor = (brg && prevBrg) ? bridgeColor : col;
                p.lineWidth = (brg && prevBrg) ? wdt + 1f : wdt;
                p.BeginPath();
                p.MoveTo(prev);
                p.LineTo(a);
                p.Stroke();
            }
            prev = a;
            prevOk = ok;
            prevBrg = brg;
        }
        if (sel && d != null)
        {
            // Pavement reach: the paved edge on each side of the selected road.
            float half = r.HalfPaved(d);
            for (int side = -1; side <= 1; side += 2)
            {
                p.strokeColor = new Color(col.r, col.g, col.b, 0.55f);
                p.lineWidth = 1f;
                p.BeginPath();
                bool any = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int i = idx[k];
                    Vector2 nrm = c.tan[i];
                    // (tan.y, -tan.x) is the tangent turned a quarter turn; side -1 and +1 give
                    // the two paved edges half apart.
                    Vector2 e = c.pos[i] + new Vector2(nrm.y, -nrm.x) * (half * side);
                    Vector2 f;
                    if (!W2L(cam, sp.MetersToWorld(new Vector3(e.x, e.y, c.z[i] + lineLift * 0.5f)), out f))
                    { any = false; continue; }
                    if (!any) { p.MoveTo(f); any = true; }
                    else p.LineTo(f);
                }
                p.Stroke();
            }
        }
    }

    void DrawDotsLine(Painter2D p, Camera cam, TerrainRoadSpace sp, TerrainRoad r,
                      Color col, float wdt)
    {
        if (r.Count < 2) return;
        p.strokeColor = col;
        p.lineWidth = wdt;
        p.BeginPath();
        bool any = false;
        // A closed road visits one index past the end, which wraps to point 0 and closes the loop.
        int n = r.closed ? r.Count + 1 : r.Count;
        for (int i = 0; i < n; i++)
        {
            Vector2 a;
            bool ok = W2L(cam, tool.DisplayWorld(sp, r, r.points[i % r.Count], lineLift), out a);
            if (!ok) { any = false; continue; }
            if (!any) { p.MoveTo(a); any = true; }
            else p.LineTo(a);
        }
        p.Stroke();
    }

    void DrawDots(Painter2D p, Camera cam, TerrainRoadSpace sp, TerrainRoad r,
                  Color col, bool sel)
    {
        for (int i = 0; i < r.Count; i++)
        {
            Vector2 a;
            if (!W2L(cam, tool.DisplayWorld(sp, r, r.points[i], lineLift), out a)) continue;
            bool selDot = sel && i == tool.selectedDot;
            p.fillColor = col;
            p.BeginPath();
            // A ring 1.5 px wider in the road colour is filled first, then the inner dot; the
            // selected dot stays solid.
            p.Arc(a, dotRadius + 1.5f, Angle.Degrees(0), Angle.Degrees(360));
            p.Fill();
            p.fillColor = selDot ? col : dotFill;
            p.BeginPath();
            p.Arc(a, dotRadius, Angle.Degrees(0), Angle.Degrees(360));
            p.Fill();
            // Placing the first point of a loop again is what closes it; the ring is
            // the invitation.
            if (sel && tool.placing && i == 0 && r.Count >= 3)
            {
                p.strokeColor = col;
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(a, dotRadius + 6f, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
            }
        }
    }
}
