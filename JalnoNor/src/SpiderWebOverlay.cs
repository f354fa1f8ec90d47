/*
 * The layer is built lazily by EnsureLayer on the first SetShown or SetOverlayOpacity call that
 * finds a live root element, and Draw is hooked to its repaint, so MarkDirty does nothing until
 * then. Each repaint maps world points to layer coordinates with NotesProjection.WorldToLayer and
 * skips anything that fails to map. It then paints the other webs' dots, followed by the selected
 * web's threads, outline, dots, hub and placement guide, in that order so later items sit on top.
 * Opacity is one style value on the whole layer, read from and written to UserPreferences and
 * clamped to minOverlayOpacity..1.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draws the spider-web tool's dots, hub and threads over the viewport with a Painter2D,
/// on a layer that ignores picking and fills the viewport layer it is added to.
/// </summary>
public class SpiderWebOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public SpiderWebTool tool;
    public UIThemeController theme;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.7f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public float dotRadius = 4.5f;
    public float hubRadius = 7f;
    public float threadWidth = 1f;

    // Dots that are not visible fade instead of vanishing.
    public float backFacingAlpha = 0.25f;
    /// <summary>
    /// DrawThreads turns this into a point stride, and values below 100 are treated as 100.
    /// </summary>
    public int maxSegments = 2500;
    public bool showThreads = true;

    // Floor for the global overlay opacity.
    public float minOverlayOpacity = 0.05f;

    /// <summary>
    /// Null until EnsureLayer succeeds; after that it is created once and removed only in
    /// OnDestroy.
    /// </summary>
    public VisualElement layer;
    public bool shown;
    /// <summary>
    /// Reset at the start of every Draw, and counted only for thread segments, not dots or outline.
    /// </summary>
    public int segmentsDrawn; // for the debug probe

    /// <summary>Show or hide the overlay.</summary>
    public void SetShown(bool on)
    {
        shown = on;
        // If uiDocument or its root is missing, the layer stays null and only the flag is kept; a
        // later call can still create it.
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Re-read on every show so that an opacity saved elsewhere takes effect.
            layer.style.opacity = GetOverlayOpacity();
            layer.MarkDirtyRepaint();
        }
    }

    /// <summary>Current global opacity for the overlay (UserPreferences, default 1).</summary>
    public float GetOverlayOpacity()
    {
        // A stored 0 comes back as 0.05 with the default floor, so the overlay can never become
        // fully invisible.
        return Mathf.Clamp(UserPreferences.GetTrackOverlayOpacity(1f), minOverlayOpacity, 1f);
    }

    /// <summary>Live opacity on the whole overlay layer (dots and web lines); saved to UserPreferences.</summary>
    public void SetOverlayOpacity(float v)
    {
        float o = Mathf.Clamp(v, minOverlayOpacity, 1f);
        UserPreferences.SaveTrackOverlayOpacity(o);
        EnsureLayer();
        if (layer != null)
        {
            layer.style.opacity = o;
            layer.MarkDirtyRepaint();
        }
    }

    /// <summary>Repaint after the data changed.</summary>
    public void MarkDirty()
    {
        // Hidden layers are not repainted; SetShown(true) repaints anyway.
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // The host is tried in this order: the scene layer, then an element named
        // "viewport-overlay", then the document root.
        VisualElement host = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (host == null)
        {
            host = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        }

        layer = new VisualElement();
        layer.name = "spiderweb-overlay";
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0;
        layer.style.right = 0; layer.style.bottom = 0;
        layer.style.opacity = GetOverlayOpacity();

        // Draw runs whenever the layer is marked dirty and repainted; OnDestroy unhooks it.
        layer.generateVisualContent += Draw;
        host.Add(layer);
    }

    void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    void Draw(MeshGenerationContext ctx)
    {
        segmentsDrawn = 0;
        // segmentsDrawn is cleared before these early returns, so it reads 0 whenever nothing was
        // painted.
        if (!shown || tool == null || tool.store == null) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // Searched once, including inactive objects, and cached; without a theme a fixed teal
        // accent is used.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);

        // Dots of the other webs, in the plain line colour.
        SpiderWebStore store = tool.store;
        for (int i = 0; i < store.items.Count; i++)
        {
            SpiderWebData w = store.items[i];
            if (w == null || w == tool.selected) continue;
            DrawDots(p, cam, root, w, lineColor, false, -1);
        }

        SpiderWebData sel = tool.selected;
        if (sel == null) return;

        // GetSpin is called again for the hub below, and both calls use the same selected web.
        if (showThreads) DrawThreads(p, cam, sel, tool.GetSpin(sel), accent);

        // The outline and hub are drawn only for webs of kind 0; other kinds get dots only.
        if (sel.kind == 0 && sel.Count >= 2)
            DrawOutline(p, cam, root, sel, accent);

        DrawDots(p, cam, root, sel, accent, true, tool.selectedDot);
        if (sel.kind == 0)
            DrawHub(p, cam, tool.GetSpin(sel), accent, tool.hubHover);

        // The guide from the last placed dot to the cursor.
        if (tool.placing && sel.Count > 0 && (tool.cursorOnModel || tool.floatCursor)
            && tool.dragKind == 0)
        {
            Vector3 last = NotesProjection.ModelLocalToWorld(root, sel.dots.points[sel.Count - 1]);
            Vector2 a, b;
            // Both ends must map; ScreenToLayer fails while the layer has no panel.
            if (NotesProjection.WorldToLayer(cam, layer, last, out a) && ScreenToLayer(tool.cursorScreen, out b))
            {
                p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.5f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(a);
                p.LineTo(b);
                p.Stroke();
            }
        }
    }

    /// <summary>The dashed outline between the selected web's dots.</summary>
    void DrawOutline(Painter2D p, Camera cam, Transform root, SpiderWebData d, Color col)
    {
        int n = d.Count;
        for (int i = 0; i < n; i++)
        {
            // With two dots, i == 1 would go from dot 1 back to dot 0 and redraw the same side.
            if (n == 2 && i == 1) break; // two dots make one side, not two
            Vector3 a = NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
            Vector3 b = NotesProjection.ModelLocalToWorld(root, d.dots.points[(i + 1) % n]);

            // Each side drawn as dashes, each culled on its own.
            const int steps = 12;
            // With 12 steps, s = 0, 2, …, 10 gives six dashes, each 1/12 of the side, with equal
            // gaps between them; a dash is dropped if either of its ends fails to map.
            for (int s = 0; s < steps; s += 2)
            {
                Vector2 p0, p1;
                if (!NotesProjection.WorldToLayer(cam, layer, Vector3.Lerp(a, b, s / (float)steps), out p0)) continue;
                if (!NotesProjection.WorldToLayer(cam, layer, Vector3.Lerp(a, b, (s + 1) / (float)steps), out p1)) continue;
                p.strokeColor = new Color(col.r, col.g, col.b, 0.35f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(p0);
                p.LineTo(p1);
                p.Stroke();
            }
        }
    }

    /// <summary>The web's threads, thinned when a crowded web would otherwise draw
    /// too many segments on every refresh.</summary>
    void DrawThreads(Painter2D p, Camera cam, SpiderWebData d, WebSpinResult s, Color accent)
    {
        if (s == null || s.threads.Count == 0) return;

        int total = Mathf.Max(1, s.SegmentCount());
        // For example, 6000 segments with maxSegments 2500 gives ceil(2.4) = 3, so every third
        // point is used, while 2000 segments gives a stride of 1.
        int skip = Mathf.Max(1, Mathf.CeilToInt(total / (float)Mathf.Max(100, maxSegments)));

        // The accent is blended 60% toward white at alpha 0.55, and every thread shares this
        // colour.
        Color lo = new Color(Mathf.Lerp(accent.r, 1f, 0.6f), Mathf.Lerp(accent.g, 1f, 0.6f),
                              Mathf.Lerp(accent.b, 1f, 0.6f), 0.55f);

        for (int ti = 0; ti < s.threads.Count; ti++)
        {
            WebThread th = s.threads[ti];
            int n = th.Count;
            if (n < 2) continue;
            // Role 0 and role 5 threads are drawn unthinned and a little thicker.
            bool keep = th.role == 0 || th.role == 5;
            int stride = keep ? 1 : skip;

            p.strokeColor = lo;
            p.lineWidth = (th.role == 0 || th.role == 5) ? threadWidth + 0.8f : threadWidth;
            Vector2 prev = Vector2.zero;
            bool have = false;
            for (int i = 0; i < n; i += stride)
            {
                // The last step snaps to the final point, so a thread's end is always reached;
                // with n = 11 and stride 3 the indices are 0, 3, 6 and then 10.
                int j = (i + stride >= n) ? n - 1 : i;
                Vector2 cur;
                bool vis = NotesProjection.WorldToLayer(cam, layer, th.pos[j], out cur);
                // A segment is stroked only when both of its ends mapped, so one failed point
                // removes the segments on either side of it.
                if (vis && have)
                {
                    p.BeginPath();
                    p.MoveTo(prev);
                    p.LineTo(cur);
                    p.Stroke();
                    segmentsDrawn++;
                }
                prev = cur;
                have = vis;
                if (j == n - 1) break;
            }
        }
    }

    void DrawDots(Painter2D p, Camera cam, Transform root, SpiderWebData d, Color col,
                  bool selectedWeb, int hotDot)
    {
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 local = d.dots.points[i];
            Vector3 w = NotesProjection.ModelLocalToWorld(root, local);
            Vector2 scr;
            if (!NotesProjection.WorldToLayer(cam, layer, w, out scr)) continue;

            // Dots that DotVisible rejects are still drawn, with their alpha scaled by
            // backFacingAlpha.
            float hidden = tool.DotVisible(cam, root, d, i) ? 1f : backFacingAlpha;
            bool isFloat = d.dots.IsFloating(i);

            // Other webs get a mark at 0.7 of the dot radius, filled for attached dots and hollow
            // for floating ones.
            if (!selectedWeb)
            {
                // A small mark tells you where the other webs are.
                p.BeginPath();
                p.Arc(scr, dotRadius * 0.7f, Angle.Turns(0), Angle.Turns(1), ArcDirection.Clockwise);
                if (isFloat)
                {
                    p.strokeColor = new Color(col.r, col.g, col.b, col.a * hidden);
                    p.lineWidth = 1.5f;
                    p.Stroke();
                }
                else
                {
                    p.fillColor = new Color(col.r, col.g, col.b, col.a * hidden);
                    p.Fill();
                }
                continue;
            }

            bool hot = i == hotDot;
            // On webs whose kind is not 0, the first dot is enlarged ×1.35 and filled with the
            // accent; if it is also hot it grows by a further ×1.3, about 1.76 in all.
            bool anchor = (i == 0 && d.kind != 0);
            float r = anchor ? dotRadius * 1.35f : dotRadius;
            if (hot) r *= 1.3f;

            p.fillColor = (hot || anchor) ? new Color(col.r, col.g, col.b, hidden)
                                          : new Color(dotFill.r, dotFill.g, dotFill.b, hidden);
            p.strokeColor = new Color(col.r, col.g, col.b, hidden);
            p.lineWidth = 2f;
            p.BeginPath();
            p.Arc(scr, r, Angle.Turns(0), Angle.Turns(1), ArcDirection.Clockwise);
            // Floating dots stay hollow unless hot; the ring is always stroked.
            if (!isFloat || hot) p.Fill();
            p.Stroke();
        }
    }

    void DrawHub(Painter2D p, Camera cam, WebSpinResult s, Color col, bool hot)
    {
        if (s == null || !s.hasHub) return;
        Vector2 scr;
        if (!NotesProjection.WorldToLayer(cam, layer, s.hub, out scr)) return;

        // A hovered hub grows by ×1.25 and gets a thicker ring.
        float r = hot ? hubRadius * 1.25f : hubRadius;
        p.strokeColor = col;
        p.lineWidth = hot ? 2.5f : 2f;
        p.BeginPath();
        p.Arc(scr, r, Angle.Turns(0), Angle.Turns(1), ArcDirection.Clockwise);
        p.Stroke();
        p.fillColor = col;
        p.BeginPath();
        p.Arc(scr, 2f, Angle.Turns(0), Angle.Turns(1), ArcDirection.Clockwise);
        p.Fill();

        // Four ticks so it reads as a centre and not as a dot.
        p.lineWidth = 1.5f;
        // The ticks sit at 0°, 90°, 180° and 270° and run from 2 to 6 units outside the ring.
        for (int i = 0; i < 4; i++)
        {
            float a = i * Mathf.PI * 0.5f;
            Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            p.BeginPath();
            p.MoveTo(scr + dir * (r + 2));
            p.LineTo(scr + dir * (r + 6));
            p.Stroke();
        }
    }

    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        // Screen y counts up from the bottom and panel y counts down from the top, so y is flipped
        // before ScreenToPanel.
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panel);
        return true;
    }
}
