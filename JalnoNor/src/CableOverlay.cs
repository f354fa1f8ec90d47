/*
 * Draws the cable and pipe markers of the tool's runs as a 2D overlay on a UI Toolkit layer,
 * projecting model-space dots and route axes into layer coordinates. SetShown and
 * SetOverlayOpacity build the layer on first use. Draw is attached as the layer's
 * generateVisualContent callback, so it runs whenever the layer repaints, and MarkDirty asks for
 * that repaint. All drawing state is read from the tool: the store, the selection, routes, cursor
 * flags and the hovered host. Opacity is persisted through UserPreferences and clamped to
 * [minOverlayOpacity, 1].
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class CableOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public CableTool tool;
    public UIThemeController theme;
    public VisualElement layer;
    public bool shown;
    /// <summary>
    /// Reset at the start of every Draw and incremented only by DrawAxis, so it counts stroked axis
    /// segments, not dots.
    /// </summary>
    public int segmentsDrawn;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.7f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.10f, 1f);
    public float dotRadius = 4.5f;
    /// <summary>
    /// Alpha multiplier for dots for which tool.DotVisible returns false, so hidden dots stay
    /// faintly visible instead of vanishing.
    /// </summary>
    public float backFacingAlpha = 0.25f;
    public float axisWidth = 1.2f;
    public float minOverlayOpacity = 0.05f;

    public void SetShown(bool on)
    {
        shown = on;
        // The layer can still be null here if the UIDocument root is not ready; in that case only
        // the flag is recorded, and Draw checks it once the layer exists.
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.style.opacity = GetOverlayOpacity();
            layer.MarkDirtyRepaint();
        }
    }
    /// <summary>
    /// The clamp keeps the overlay from becoming fully invisible; a stored 0 reads back as 0.05.
    /// </summary>
    public float GetOverlayOpacity() { return Mathf.Clamp(UserPreferences.GetTrackOverlayOpacity(1f), minOverlayOpacity, 1f); }
    public void SetOverlayOpacity(float v)
    {
        // The value is clamped before saving, so the stored preference always stays in range.
        float c = Mathf.Clamp(v, minOverlayOpacity, 1f);
        UserPreferences.SaveTrackOverlayOpacity(c);
        EnsureLayer();
        if (layer != null)
        {
            layer.style.opacity = c;
            layer.MarkDirtyRepaint();
        }
    }
    /// <summary>
    /// Does nothing while the overlay is hidden or before the layer has been built.
    /// </summary>
    public void MarkDirty() { if (layer != null && shown) layer.MarkDirtyRepaint(); }

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Prefers the scene layer, then an element named "viewport-overlay", then the document
        // root itself.
        VisualElement parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement) ?? uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;

        layer = new VisualElement();
        layer.name = "cablepipe-overlay";
        // Ignoring picking lets pointer events pass through the overlay to the viewport
        // underneath.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        layer.style.opacity = GetOverlayOpacity();
        // Every repaint of the layer calls Draw; OnDestroy removes this handler and detaches the
        // layer.
        layer.generateVisualContent += Draw;
        parent.Add(layer);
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
        // The counter is reset before the early returns, so a frame that draws nothing reports 0.
        segmentsDrawn = 0;
        if (!shown || tool == null || tool.store == null) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;
        Painter2D p = ctx.painter2D; p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
        // The theme is looked up lazily, including inactive objects. Without one, a fixed teal
        // accent is used.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);

        CableStore store = tool.store;
        // Unselected runs are drawn first and the selected run last, so the selection paints on
        // top.
        for (int i = 0; i < store.items.Count; i++)
        {
            CableData c = store.items[i];
            if (c == null || c == tool.selected) continue;
            DrawDots(p, cam, root, c, lineColor, false, -1);
        }
        CableData s = tool.selected;
        if (s != null)
        {
            CableRoute rt = tool.GetRoute(s);
            DrawAxis(p, cam, rt, accent);
            DrawDots(p, cam, root, s, accent, true, tool.selectedDot);
            // The rubber-band preview line appears only while placing, with at least one dot, a
            // valid cursor target and no drag in progress.
            if (tool.placing && s.Count > 0 && (tool.cursorOnModel || tool.floatCursor || tool.hoverHost) && tool.dragKind == 0)
            {
                // The route's world position is used only when the route has exactly one entry per
                // dot; otherwise the last model-local point is converted directly.
                Vector3 last = rt != null && rt.dotWorld.Count == s.Count ? rt.dotWorld[s.Count - 1] : NotesProjection.ModelLocalToWorld(root, s.dots.points[s.Count - 1]);
                if (NotesProjection.WorldToLayer(cam, layer, last, out Vector2 l) && ScreenToLayer(tool.cursorScreen, out Vector2 c))
                {
                    p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.5f); p.lineWidth = 1.5f;
                    p.BeginPath(); p.MoveTo(l); p.LineTo(c); p.Stroke();
                }
            }
        }
        // A hovered host is marked with a ring at twice the dot radius around a filled diamond.
        if (tool.hoverHost && NotesProjection.WorldToLayer(cam, layer, tool.hoverHostWorld, out Vector2 h))
        {
            p.strokeColor = accent; p.lineWidth = 2f;
            p.BeginPath(); p.Arc(h, dotRadius * 2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
            DrawDiamond(p, h, dotRadius, accent, true);
        }
    }

    void DrawAxis(Painter2D p, Camera cam, CableRoute r, Color accent)
    {
        if (r == null || r.axis.Count < 2) return;
        // The accent is blended halfway toward white at 0.6 alpha; an accent of (0.2, 0.9, 0.8)
        // becomes (0.6, 0.95, 0.9).
        Color c = new Color(Mathf.Lerp(accent.r, 1f, 0.5f), Mathf.Lerp(accent.g, 1f, 0.5f), Mathf.Lerp(accent.b, 1f, 0.5f), 0.6f);
        p.strokeColor = c; p.lineWidth = axisWidth;
        Vector2 prev = Vector2.zero; bool hp = false;
        for (int i = 0; i < r.axis.Count; i++)
        {
            bool h = NotesProjection.WorldToLayer(cam, layer, r.axis[i], out Vector2 sp);
            // A segment is stroked only when both of its ends project, so an unprojectable point
            // breaks the line instead of bridging across it.
            if (h && hp) { p.BeginPath(); p.MoveTo(prev); p.LineTo(sp); p.Stroke(); segmentsDrawn++; }
            prev = sp; hp = h;
        }
    }

    void DrawDots(Painter2D p, Camera cam, Transform root, CableData d, Color col, bool selectedRun, int hotDot)
    {
        CableRoute r = tool.GetRoute(d);
        for (int i = 0; i < d.Count; i++)
        {
            // The fallback is chosen per index, so a route shorter than the dot list still places
            // its remaining dots from model-local points.
            Vector3 w = r != null && i < r.dotWorld.Count ? r.dotWorld[i] : NotesProjection.ModelLocalToWorld(root, d.dots.points[i]);
            if (!NotesProjection.WorldToLayer(cam, layer, w, out Vector2 s)) continue;
            float fade = tool.DotVisible(cam, root, d, i) ? 1f : backFacingAlpha;
            bool floating = d.dots.IsFloating(i), attached = d.IsAttached(i);
            Color c = new Color(col.r, col.g, col.b, col.a * fade);
            // Unselected runs use small shapes: diamonds for attached dots, outlined circles for
            // floating dots, and filled circles for all others.
            if (!selectedRun)
            {
                if (attached) { DrawDiamond(p, s, dotRadius * 0.8f, c, true); continue; }
                p.BeginPath(); p.Arc(s, dotRadius * 0.7f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                if (floating) { p.strokeColor = c; p.lineWidth = 1.5f; p.Stroke(); }
                else { p.fillColor = c; p.Fill(); }
            }
            else
            {
                // The hot dot is enlarged by 1.3×, so a 4.5 radius becomes 5.85.
                bool hot = i == hotDot; float rr = dotRadius * (hot ? 1.3f : 1f);
                // In the selected run the colour's own alpha is dropped and only fade is applied.
                if (attached) { DrawDiamond(p, s, rr * 1.2f, new Color(col.r, col.g, col.b, fade), hot); continue; }
                p.fillColor = hot ? new Color(col.r, col.g, col.b, fade) : new Color(dotFill.r, dotFill.g, dotFill.b, fade);
                p.strokeColor = new Color(col.r, col.g, col.b, fade); p.lineWidth = 2f;
                p.BeginPath();
                // Sharp dots are drawn as squares only on runs whose kind is 1.
                if (d.dots.IsSharp(i) && d.kind == 1)
                {
                    p.MoveTo(s + new Vector2(-rr, -rr));
                    p.LineTo(s + new Vector2(rr, -rr));
                    p.LineTo(s + new Vector2(rr, rr));
                    p.LineTo(s + new Vector2(-rr, rr));
                    p.ClosePath();
                }
                else p.Arc(s, rr, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                // Floating dots stay hollow unless they are the hot dot.
                if (!floating || hot) p.Fill();
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// Sets its own stroke colour and 2 px width, overwriting the painter state left by the caller.
    /// </summary>
    static void DrawDiamond(Painter2D p, Vector2 c, float r, Color col, bool fill)
    {
        p.BeginPath();
        p.MoveTo(c + new Vector2(0f, -r)); p.LineTo(c + new Vector2(r, 0f)); p.LineTo(c + new Vector2(0f, r)); p.LineTo(c + new Vector2(-r, 0f));
        p.ClosePath(); p.strokeColor = col; p.lineWidth = 2f;
        if (fill) { p.fillColor = col; p.Fill(); }
        p.Stroke();
    }

    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        // Screen y counts up from the bottom while panel y counts down, so y is flipped before
        // conversion.
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panel);
        return true;
    }
}
