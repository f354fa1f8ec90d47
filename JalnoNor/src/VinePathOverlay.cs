/*
 * Draws the Track tool's paths as 2D strokes on a UI Toolkit layer laid over the scene. SetShown
 * and SetOverlayOpacity create that layer on demand through EnsureLayer, which hooks Draw as its
 * generateVisualContent callback, and MarkDirty asks for a repaint only while it is shown. On each
 * repaint Draw reads the tool's store, camera and model root and projects world points into layer
 * space with NotesProjection. Unselected paths are drawn first; the selected path's growth, guide,
 * dots, angle-snap guide and placing preview follow. Opacity comes from UserPreferences, clamped
 * to [minOverlayOpacity, 1].
 */
using UnityEngine;
using UnityEngine.UIElements;

// =============================================================
// VinePathOverlay - the Track tool's own gizmos.
// Guide curve, dots, and the generated strands and leaves, all
// drawn over the paint with UI Toolkit
// generateVisualContent <-> Painter2D.
// =============================================================
public class VinePathOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public VinePathTool tool;
    /// <summary>
    /// Left empty, this is looked up with FindObjectOfType on the first Draw and kept from then on.
    /// </summary>
    public UIThemeController theme;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.7f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public float guideWidth = 2f;
    public float strandWidth = 1.5f;
    public float dotRadius = 4.5f;
    /// <summary>
    /// Alpha used by Facing for anything whose normal points away from the camera, and by DrawDots
    /// for dots the tool reports as not visible.
    /// </summary>
    public float backFacingAlpha = 0.25f;
    /// <summary>
    /// Stroke budget for DrawVine's stride; values below 100 are treated as 100.
    /// </summary>
    public int maxSegments = 1800;
    public bool showStrands = true;
    public float minOverlayOpacity = 0.05f;

    /// <summary>
    /// Created by EnsureLayer and null until a UIDocument root exists.
    /// </summary>
    public VisualElement layer;
    public bool shown;
    /// <summary>
    /// Reset at the start of every Draw and counting only strand and leaf strokes, not guide dashes
    /// or dots.
    /// </summary>
    public int segmentsDrawn;

    // =========================================================

    public void SetShown(bool on)
    {
        // The flag is stored before the layer exists, because Draw returns at once while it is
        // false.
        shown = on;
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Opacity is read back from preferences here, so a value saved while hidden takes
            // effect on show.
            layer.style.opacity = GetOverlayOpacity();
            layer.MarkDirtyRepaint();
        }
    }

    public float GetOverlayOpacity()
    {
        // With no saved value the default is 1; a saved 0 comes back as 0.05 with the default
        // minimum.
        return Mathf.Clamp(UserPreferences.GetTrackOverlayOpacity(1f), minOverlayOpacity, 1f);
    }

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

    public void MarkDirty()
    {
        // Does nothing until a layer exists and the overlay is shown.
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    private void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        // Parent is chosen in order: the scene layer, then an element named "viewport-overlay",
        // then the document root.
        VisualElement parent = ViewportLayers.SceneLayer(uiDocument.rootVisualElement)
                               ?? uiDocument.rootVisualElement.Q("viewport-overlay")
                               ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "vinepath-overlay";
        // Ignoring picking lets pointer input reach the viewport underneath.
        layer.pickingMode = PickingMode.Ignore;
        // Absolute and pinned to all four edges, so the layer covers its parent and layer
        // coordinates match it.
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        layer.style.opacity = GetOverlayOpacity();
        // Hooked only here; the early return above keeps Draw from being added twice.
        layer.generateVisualContent += Draw;
        parent.Add(layer);
    }

    private void OnDestroy()
    {
        if (layer != null)
        {
            // Unhooks Draw before detaching the layer.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    // =========================================================

    private void Draw(MeshGenerationContext ctx)
    {
        segmentsDrawn = 0;
        // Nothing is drawn when hidden or when the tool has no store.
        if (!shown || tool == null || tool.store == null) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        // Fallback accent when no theme controller is found.
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);
        Vector3 camPos = cam.transform.position;

        // Every path but the selected one, which is drawn after,
        // over the top, so it is obvious.
        for (int i = 0; i < tool.store.items.Count; i++)
        {
            VinePathData d = tool.store.items[i];
            if (d == null || d == tool.selected) continue;
            DrawGuide(p, cam, tool.GetCurve(d), lineColor, guideWidth, camPos);
            DrawDots(p, cam, root, d, lineColor, false, -1, camPos);
        }

        VinePathData sel = tool.selected;
        if (sel == null) return;

        // Strands go down before the guide and dots, so the handles stay on top of the growth.
        if (showStrands) DrawVine(p, cam, sel, tool.GetGrowth(sel), camPos);

        DrawGuide(p, cam, tool.GetCurve(sel), accent, guideWidth, camPos);
        DrawDots(p, cam, root, sel, accent, true, tool.selectedDot, camPos);

        // The angle-snap helper paints into the same painter and layer, after the dots.
        if (tool.angleSnap != null) tool.angleSnap.DrawGuide(p, layer, accent);

        // placing preview: a lighter line from the last dot to the cursor
        if (tool.placing && sel.Count > 0 && (tool.cursorOnModel || tool.floatCursor) && tool.dragKind != 2)
        {
            // The preview needs the last placed dot, the cursor on the model or floating, and no
            // drag of kind 2; the line is skipped if either end cannot be mapped to the layer.
            Vector3 last = NotesProjection.ModelLocalToWorld(root, sel.guide.points[sel.Count - 1]);
            Vector2 a, b;
            if (NotesProjection.WorldToLayer(cam, layer, last, out a) && ScreenToLayer(tool.cursorScreen, out b))
            {
                // Half alpha keeps the preview lighter than the accent guide.
                p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.5f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(a);
                p.LineTo(b);
                p.Stroke();
            }
        }
    }

    // the guide: a dashed polyline over the curve's own samples,
    // every other segment drawn
    private void DrawGuide(Painter2D p, Camera cam, RibbonPathCurve c, Color col, float width, Vector3 camPos)
    {
        // At least two samples are needed to form one dash.
        if (c == null || c.Count < 2) return;
        Vector2 prev = Vector2.zero;
        bool have = false;
        for (int s = 0; s < c.Count; s++)
        {
            Vector2 cur;
            bool visible = NotesProjection.WorldToLayer(cam, layer, c.pos[s], out cur);
            // Only odd samples close a segment, so pairs (0,1), (2,3) and so on are stroked and
            // the gaps make dashes; both ends must project, since have holds the previous sample's
            // visibility.
            if (visible && have && s % 2 == 1)
            {
                // Fading uses the closing sample's position and normal.
                p.strokeColor = new Color(col.r, col.g, col.b, col.a * Facing(c.pos[s], c.nrm[s], camPos));
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(prev);
                p.LineTo(cur);
                p.Stroke();
            }
            // prev and have advance even for samples that were not drawn, so the next pair test
            // stays correct.
            prev = cur;
            have = visible;
        }
    }

    // A lighter copy of a colour, lifted toward white, for the
    // strokes.
    private static Color Lift(Color c, float alpha)
    {
        // Each channel moves 45% of the way to white: red 0.2 becomes 0.2 + 0.8 × 0.45 = 0.56.
        return new Color(Mathf.Lerp(c.r, 1f, 0.45f), Mathf.Lerp(c.g, 1f, 0.45f),
                         Mathf.Lerp(c.b, 1f, 0.45f), alpha);
    }

    // The growth: each strand as a polyline, the trunk a little
    // wider, and only then the leaves.
    //
    // The overlay skips ahead along a strand by a fixed count that
    // keeps a complex vine at no more than about `maxSegments`
    // strokes.
    private void DrawVine(Painter2D p, Camera cam, VinePathData d, VineGrowth g, Vector3 camPos)
    {
        if (g == null || g.strands.Count == 0) return;
        // Example: 4000 points with maxSegments 1800 give step ceil(4000 / 1800) = 3; 50 points
        // give step 1.
        int total = Mathf.Max(1, g.PointCount());
        int step = Mathf.Max(1, Mathf.CeilToInt(total / (float)Mathf.Max(100, maxSegments)));

        Color sc = Lift(d.stemColor, 0.95f);
        for (int s = 0; s < g.strands.Count; s++)
        {
            VineStrand st = g.strands[s];
            int n = st.Count;
            if (n < 2) continue;
            // a tendril is short and every point says how it curls, so
            // it is drawn at every point rather than skipped
            int skip = st.isTendril ? 1 : step;
            Vector2 prev = Vector2.zero;
            bool have = false;
            for (int i = 0; i < n; i += skip)
            {
                // The last stride snaps to the final point so a strand always reaches its end: n =
                // 8 and skip 3 sample points 0, 3 and 7.
                int at = i + skip >= n ? n - 1 : i;
                Vector2 cur;
                bool vis = NotesProjection.WorldToLayer(cam, layer, st.pos[at], out cur);
                if (vis && have)
                {
                    p.strokeColor = new Color(sc.r, sc.g, sc.b,
                                              sc.a * Facing(st.pos[at], st.nrm[at], camPos));
                    // Depth-0 strands that are not tendrils are one unit wider than branches.
                    p.lineWidth = (st.depth == 0 && !st.isTendril) ? strandWidth + 1f : strandWidth;
                    p.BeginPath();
                    p.MoveTo(prev);
                    p.LineTo(cur);
                    p.Stroke();
                    segmentsDrawn++;
                }
                prev = cur;
                have = vis;
                // Stops once the end point is drawn, since i could otherwise step past it.
                if (at == n - 1) break;
            }
        }

        // leaves: their own colour, over the strands they hang from
        Color lc = Lift(d.leafColor, 0.95f);
        for (int i = 0; i < g.leaves.Count; i++)
        {
            VineLeaf lf = g.leaves[i];
            Vector2 b, t;
            // Each leaf is a single line from p0 to p2, dropped if either end fails to project.
            if (!NotesProjection.WorldToLayer(cam, layer, lf.p0, out b)) continue;
            if (!NotesProjection.WorldToLayer(cam, layer, lf.p2, out t)) continue;
            // Leaf fading uses the base point and its normal.
            p.strokeColor = new Color(lc.r, lc.g, lc.b, lc.a * Facing(lf.p0, lf.n0, camPos));
            p.lineWidth = strandWidth + 0.5f;
            p.BeginPath();
            p.MoveTo(b);
            p.LineTo(t);
            p.Stroke();
            segmentsDrawn++;
        }
    }

    // root and hot dot bigger; floating points hollow, pinned ones
    // filled; a sharp knot drawn square. Dots the tool reports as
    // hidden are drawn at reduced alpha, not omitted.
    private void DrawDots(Painter2D p, Camera cam, Transform root, VinePathData d, Color col, bool selectedPath, int hotDot, Vector3 camPos)
    {
        int n = d.Count;
        for (int i = 0; i < n; i++)
        {
            // Guide points are model-local, so they go through the model root before projection.
            Vector3 world = NotesProjection.ModelLocalToWorld(root, d.guide.points[i]);
            Vector2 s;
            if (!NotesProjection.WorldToLayer(cam, layer, world, out s)) continue;
            float alpha = tool.DotVisible(cam, root, d, i) ? 1f : backFacingAlpha;
            bool kept = d.guide.IsFloating(i);
            bool sharp = d.guide.IsSharp(i);
            if (!selectedPath)
            {
                // a path that is not the one being edited: a simple
                // mark, no handles
                Shape(p, s, dotRadius * 0.7f, sharp);
                if (kept)
                {
                    p.strokeColor = new Color(col.r, col.g, col.b, col.a * alpha);
                    p.lineWidth = 1.5f;
                    p.Stroke();
                }
                else
                {
                    p.fillColor = new Color(col.r, col.g, col.b, col.a * alpha);
                    p.Fill();
                }
                continue;
            }

            bool hot = (i == hotDot);
            const float big = 1.35f;
            // With dotRadius 4.5 the first dot is 6.075, a hot ordinary dot 5.85, and a hot first
            // dot 7.8975.
            float r = (i == 0 ? dotRadius * big : dotRadius) * (hot ? 1.3f : 1f);
            // On the selected path, alpha replaces the colour's own alpha instead of scaling it.
            if (hot || i == 0)
                p.fillColor = new Color(col.r, col.g, col.b, alpha);
            else
                p.fillColor = new Color(dotFill.r, dotFill.g, dotFill.b, alpha);
            p.strokeColor = new Color(col.r, col.g, col.b, alpha);
            p.lineWidth = 2f;
            Shape(p, s, r, sharp);
            // Floating dots stay hollow unless hot; every selected-path dot gets an outline.
            if (!kept || hot) p.Fill();
            p.Stroke();
        }
    }

    private static void Shape(Painter2D p, Vector2 s, float r, bool square)
    {
        p.BeginPath();
        if (!square)
        {
            // A full 0–360 degree arc makes the round dot.
            p.Arc(s, r, Angle.Degrees(0f), Angle.Degrees(360f));
            return;
        }
        p.MoveTo(s + new Vector2(-r, -r));
        p.LineTo(s + new Vector2(r, -r));
        p.LineTo(s + new Vector2(r, r));
        p.LineTo(s + new Vector2(-r, r));
        p.ClosePath();
    }

    // screen self-shading: a control fades rather than
    // disappearing when it faces away
    private float Facing(Vector3 w, Vector3 n, Vector3 camPos)
    {
        // Front-facing when the normal points toward the camera; a dot product of exactly zero
        // counts as front.
        bool front = Vector3.Dot(n, camPos - w) >= 0f;
        return front ? 1f : backFacingAlpha;
    }

    private bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        // Screen y runs up from the bottom, so it is flipped before ScreenToPanel, then the panel
        // point is made local to the layer; without a layer or panel the result is false.
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panel);
        return true;
    }
}
