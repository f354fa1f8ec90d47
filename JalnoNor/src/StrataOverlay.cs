using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The escape screen for Strata: every shape's outline and corner dots painted over the 3D view (same
/// Painter2D trick as SchematicViewController / NotesOverlay), in the level's colour, plus a level label
/// at each outline's middle. Reads the shape list each repaint, so undo and grid changes show up at once.
/// </summary>
public class StrataOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public StrataTool tool;
    public UIThemeController theme;

    /// <summary>The drawing surface, parented under the scene layer. null until the first SetShown.</summary>
    public VisualElement layer;

    public bool shown;
    public int labelsShown;               // live label count

    public void SetShown(bool on)
    {
        shown = on;
        EnsureLayer();
        // Visibility goes through display, not removal, so the layer and its labels survive
        // hiding; EnsureLayer may still leave layer null if the document is not ready.
        if (layer != null) layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (layer != null) layer.MarkDirtyRepaint();
    }

    /// <summary>Ask for a repaint (tool code: drag, undo, switching shapes, changing the grid).</summary>
    public void MarkDirty()
    {
        // Ignored while hidden; SetShown repaints when the overlay comes back, so no change is
        // missed.
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    /// <summary>The level's colour: a rainbow arc across the level range (teal ground through to red at the top), bright + saturated.</summary>
    public static Color LevelColor(int level, float alpha)
    {
        // Levels map to 0..1 over 0 to 20 and are clamped, so levels above 20 share level 20's
        // colour and negative levels share level 0's. For example level 10 gives hue 0.31.
        float t = Mathf.Clamp01(level / 20f);
        Color c = Color.HSVToRGB(Mathf.Lerp(0.58f, 0.04f, t), 0.62f, 1f);
        c.a = alpha;
        return c;
    }

    // ----- layer -----

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        // Falls back to the named viewport overlay, then the document root, when there is no scene
        // layer.
        if (parent == null) parent = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "strata-overlay";
        // Ignores picking so clicks pass through to the 3D view and the tool under it.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        parent.Add(layer);
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            // Unhooks the draw callback and detaches, so a layer left in a live panel never calls
            // back into a destroyed component.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    Color Accent()
    {
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        return theme != null ? theme.GetAccentVivid() : new Color(0.20f, 0.90f, 0.80f);
    }

    /// plan point to layer-local for Painter2D.
    bool P2L(Vector2 plan, out Vector2 local)
    {
        local = Vector2.zero;
        if (tool == null || layer == null) return false;
        // False when the point cannot be placed on the layer, and callers skip that point, so
        // points the projection rejects are never drawn.
        return NotesProjection.WorldToLayer(tool.Cam(), layer, tool.PlanToWorld(plan), out local);
    }

    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        // Flips y because screen coordinates start at the bottom while panel coordinates start at
        // the top.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panelPos);
        return true;
    }

    // ----- per-frame: labels -----

    void LateUpdate()
    {
        // Labels are positioned every frame, not in Draw, because they are elements and their
        // positions follow the camera.
        if (layer == null) return;
        bool wantCount = shown && tool != null && tool.HasTerrain();
        int n = 0;
        if (wantCount)
        {
            for (int i = 0; i < tool.shapes.Count; i++)
            {
                StrataShape s = tool.shapes[i];
                if (s == null || s.Count < 3) continue;
                Vector2 c;
                if (!P2L(StrataCurve.Centroid(s), out c)) continue;
                // Labels are pooled by index: n counts only shapes that got a label, so indices
                // stay packed and the rest are hidden below.
                Label l = LabelAt(n++);
                string text = s.terrace ? "L" + s.level + " T" + s.terraceSteps : "L" + s.level;
                if (l.text != text) l.text = text;
                bool sel = i == tool.selected;
                l.style.color = sel ? Accent() : LevelColor(s.level, 1f);
                // The offsets roughly centre the tag on the centroid given its 24 px minimum
                // width; longer terrace tags sit slightly off-centre.
                l.style.left = c.x - 12;
                l.style.top = c.y - 9;
                l.style.display = DisplayStyle.Flex;
            }
        }
        for (int i = n; i < labels.Count; i++)
            labels[i].style.display = DisplayStyle.None;
        labelsShown = n;
    }

    Label LabelAt(int k)
    {
        // Grows the pool on demand and never shrinks it; spare labels are only hidden.
        while (labels.Count <= k)
        {
            Label l = new Label();
            l.pickingMode = PickingMode.Ignore;
            IStyle s = l.style;
            s.position = Position.Absolute;
            s.fontSize = 11;
            s.unityFontStyleAndWeight = FontStyle.Bold;
            s.minWidth = 24;
            s.unityTextAlign = TextAnchor.MiddleCenter;
            s.paddingLeft = 3; s.paddingRight = 3; s.paddingTop = 1; s.paddingBottom = 1;
            s.backgroundColor = new Color(0.05f, 0.06f, 0.07f, 0.82f);
            s.borderTopLeftRadius = 3; s.borderTopRightRadius = 3; s.borderBottomLeftRadius = 3; s.borderBottomRightRadius = 3;
            Color bord = new Color(0, 0, 0, 1f);
            s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
            s.borderTopColor = bord; s.borderBottomColor = bord; s.borderLeftColor = bord; s.borderRightColor = bord;
            layer.Add(l);
            labels.Add(l);
        }
        return labels[k];
    }

    // ----- per-repaint: the shapes -----

    /// <summary>Dot fill colour.</summary>
    public Color dotFill = new Color(0.06f, 0.08f, 0.10f, 1f);
    /// <summary>Outline width, non-selected shapes.</summary>
    public float lineWidth = 2f;
    /// <summary>The selected shape's outline width.</summary>
    public float selectedWidth = 2.75f;
    /// <summary>Corner dot radius.</summary>
    public float dotRadius = 4.5f;
    /// <summary>Bend handle radius.</summary>
    public float handleRadius = 3.5f;
    /// <summary>The closing line to the first dot: on-screen dash stride in pixels.</summary>
    public float dashPx = 7f;
    readonly List<Label> labels = new List<Label>();

    void Draw(MeshGenerationContext ctx)
    {
        if (!shown || tool == null || !tool.HasTerrain()) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;
        Color accent = Accent();
        // two passes: non-selected shapes under, the selected one on top
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < tool.shapes.Count; i++)
            {
                StrataShape s = tool.shapes[i];
                if (s == null) continue;
                bool sel = i == tool.selected;
                if ((pass == 1) != sel) continue;
                Color col = sel ? accent : LevelColor(s.level, 0.9f);
                DrawShape(p, s, col, sel ? selectedWidth : lineWidth);
                DrawDots(p, s, col, sel);
            }
        }
        // the selected shape's handles on top of everything
        StrataShape cur = tool.Selected();
        if (cur != null && tool.selectedDot >= 0) DrawHandles(p, cur, accent);

        // while placing: a line from the last dot to the cursor
        Vector2 last, cursor;
        // The rubber band shows only while placing with no drag in progress and the cursor on the
        // plate, and only when both ends map onto the layer.
        if (tool.placing && cur != null && cur.Count > 0 && tool.cursorOnPlate && tool.dragKind == 0
            && P2L(cur.points[cur.Count - 1], out last) && ScreenToLayer(tool.cursorScreen, out cursor))
        {
            p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.55f);
            p.lineWidth = 1.5f;
            p.BeginPath(); p.MoveTo(last); p.LineTo(cursor); p.Stroke();
        }
    }

    void DrawShape(Painter2D p, StrataShape s, Color col, float wdt)
    {
        List<Vector2> pm = StrataCurve.Sample(s);
        if (pm == null || pm.Count < 2) return;
        p.strokeColor = col;
        p.lineWidth = wdt;
        p.BeginPath();
        bool open = false;
        for (int i = 0; i < pm.Count; i++)
        {
            Vector2 lp;
            // A point that fails to project breaks the path; the next good point starts a new
            // subpath, so no line jumps across the gap.
            if (!P2L(pm[i], out lp)) { open = false; continue; }
            if (!open) { p.MoveTo(lp); open = true; }
            else p.LineTo(lp);
        }
        p.Stroke();

        // the closing line back to the first dot, dashed so it reads as "this goes back"; hidden while
        // the selected shape is still being placed
        if (!s.LoopsAsCurve && s.Count >= 3 && !(tool.placing && s == tool.Selected()))
        {
            Vector2 a, b;
            if (P2L(pm[pm.Count - 1], out a) && P2L(pm[0], out b))
            {
                p.strokeColor = new Color(col.r, col.g, col.b, col.a * 0.6f);
                p.lineWidth = 1.25f;
                float len = (b - a).magnitude;
                // About one dash-and-gap per 2 × dashPx pixels, clamped to 1..400. For example 70
                // px gives 5 dashes.
                int steps = Mathf.Clamp(Mathf.FloorToInt(len / (dashPx * 2f)), 1, 400);
                Vector2 dir = len > 1e-4f ? (b - a) / len : Vector2.zero;
                // 2·steps−1 equal pieces make the line start and end on a dash; with 5 steps each
                // piece is 70/9 ≈ 7.8 px.
                float piece = len / (steps * 2f - 1f);   // dash, gap, dash, gap, ... dash
                for (int i = 0; i < steps; i++)
                {
                    Vector2 from = a + dir * (piece * 2f * i);
                    Vector2 to = from + dir * piece;
                    p.BeginPath(); p.MoveTo(from); p.LineTo(to); p.Stroke();
                }
            }
        }
    }

    void DrawDots(Painter2D p, StrataShape s, Color col, bool sel)
    {
        for (int i = 0; i < s.Count; i++)
        {
            Vector2 lp;
            if (!P2L(s.points[i], out lp)) continue;
            bool hotDot = sel && i == tool.selectedDot;
            // Unselected dots are drawn 1 px smaller.
            float r = sel ? dotRadius : dotRadius - 1f;
            bool square = s.IsHard(i);
            p.fillColor = col;                                       // accent outline, dark fill reads as a ring
            // A coloured disc 1.5 px larger under a dark one leaves a ring; the selected dot fills
            // solid with the colour instead.
            Shape(p, lp, r + 1.5f, square);
            p.Fill();
            p.fillColor = hotDot ? col : dotFill;
            Shape(p, lp, r, square);
            p.Fill();
            // The close-target ring appears only from the third dot, when closing would make a
            // valid shape.
            if (sel && tool.placing && i == 0 && s.Count >= 3)     // close-target ring on the first dot
            {
                p.strokeColor = col;
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(lp, r + 6f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }
        }
    }

    static void Shape(Painter2D p, Vector2 c, float r, bool square)
    {
        p.BeginPath();
        if (square)
        {
            p.MoveTo(c + new Vector2(-r, -r));
            p.LineTo(c + new Vector2(r, -r));
            p.LineTo(c + new Vector2(r, r));
            p.LineTo(c + new Vector2(-r, r));
            p.ClosePath();
        }
        else
        {
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
        }
    }

    void DrawHandles(Painter2D p, StrataShape s, Color accent)
    {
        Vector2 tipIn, tipOut;
        bool hasIn, hasOut;
        // Nothing is drawn unless the tool reports handle tips; each tip is drawn only if its own
        // flag is set.
        if (!tool.HandleTips(out tipIn, out tipOut, out hasIn, out hasOut)) return;
        Vector2 anchor;
        if (!P2L(s.points[tool.selectedDot], out anchor)) return;
        // Handles are dimmed at 45% alpha when the dot has no handles of its own.
        Color line = s.HasHandles(tool.selectedDot) ? accent : new Color(accent.r, accent.g, accent.b, 0.45f);
        for (int k = 0; k < 2; k++)
        {
            if (k == 0 ? !hasIn : !hasOut) continue;
            Vector2 tip;
            if (!P2L(k == 0 ? tipIn : tipOut, out tip)) continue;
            p.strokeColor = line;
            p.lineWidth = 1.25f;
            p.BeginPath(); p.MoveTo(anchor); p.LineTo(tip); p.Stroke();
            p.fillColor = line;
            p.BeginPath(); p.Arc(tip, handleRadius + 1f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.fillColor = dotFill;
            p.BeginPath(); p.Arc(tip, handleRadius - 0.5f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
        }
    }
}
