/*
 * Draws the text-path editing overlay with Painter2D inside a UI Toolkit element that fills its
 * parent and ignores clicks. The element is created on the first SetShown call that finds a
 * UIDocument root, under "viewport-overlay" or else the root. MarkDirty requests a repaint only
 * while the overlay is shown. Each repaint reads the tool's store and selection and projects model
 * points into layer space through NotesProjection. It draws the other paths faintly first, then
 * the selected path with its mirror, text band, handles, dots, snap guide and placing rubber band
 * on top. Surfaces that face away and hidden vertices fade to backFacingAlpha.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Text path UI, drawn on the shared "viewport-overlay" layer.
public class TextPathOverlay : MonoBehaviour
{
    // --- wiring -----------------------------------------------------------
    public UIDocument uiDocument;
    public TextPathTool tool;
    public UIThemeController theme;

    /// <summary>
    /// Its alpha is scaled again by otherLayerAlpha for paths off the active layer and by the
    /// facing factor per segment.
    /// </summary>
    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.75f);   // unselected curves
    /// <summary>
    /// Dark interior for the selected path's plain dots, the completion diamond and the hollow
    /// handle dots.
    /// </summary>
    public Color dotFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public float lineWidth = 2f;
    public float selectedWidth = 2.5f;
    /// <summary>
    /// Base radius in layer pixels: backdrop dots use 0.7x and the hot dot 1.3x, so 4.5 gives 3.15
    /// and 5.85.
    /// </summary>
    public float dotRadius = 4.5f;
    /// <summary>
    /// Alpha factor for curve segments facing away and hidden vertices; end bars use it directly as
    /// their alpha.
    /// </summary>
    public float backFacingAlpha = 0.25f;
    // Backdrop paths that are on another layer render faint, so only the
    // editable set is vivid while they are all visible for context.
    public float otherLayerAlpha = 0.28f;

    // --- state ------------------------------------------------------------
    public VisualElement layer;
    /// <summary>
    /// Gates both Draw and MarkDirty, so a hidden overlay produces no geometry even when something
    /// requests a repaint.
    /// </summary>
    public bool shown;

    /// <summary>
    /// The flag is stored before the layer exists, so if the document root is not ready the layer
    /// stays null until a later SetShown call.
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

    /// <summary>
    /// Safe to call on every edit, since it does nothing while hidden or before the layer has been
    /// created.
    /// </summary>
    public void MarkDirty()
    {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    /// <summary>
    /// Idempotent: it builds the layer once and returns without building it when the UIDocument or
    /// its root is missing.
    /// </summary>
    private void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement parent = uiDocument.rootVisualElement.Q("viewport-overlay");
        if (parent == null) parent = uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "textpath-overlay";
        // Lets pointer events fall through to the viewport underneath, so the overlay never blocks
        // clicks.
        layer.pickingMode = PickingMode.Ignore;
        // Absolute with all four edges at zero, so the layer stretches over its parent's whole
        // area.
        layer.style.position = Position.Absolute;
        layer.style.left = 0f; layer.style.top = 0f;
        layer.style.right = 0f; layer.style.bottom = 0f;
        // Draw is subscribed here and removed again in OnDestroy.
        layer.generateVisualContent += Draw;
        parent.Add(layer);
    }

    private void OnDestroy()
    {
        if (layer != null)
        {
            // Detaching the handler and the element keeps a destroyed component from being called
            // back by the panel.
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    // --- drawing ----------------------------------------------------------
    private void Draw(MeshGenerationContext ctx)
    {
        // Returns with nothing drawn if the overlay is hidden or the tool or its store is missing.
        if (!shown || tool == null || tool.store == null) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;
        // The theme lookup includes inactive objects and is cached. If it finds nothing, it runs
        // again on the next repaint and the fixed accent below is used.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid()
            : new Color(0.2f, 0.9f, 0.8f, 1f);
        Vector3 camPos = cam.transform.position;

        // Every other text path shown on the model, so the editable set can
        // be tweaked with the others as the backdrop.
        TextPathStore store = tool.store;
        for (int i = 0; i < store.items.Count; i++)
        {
            TextPathData d = store.items[i];
            // The selected path is skipped here and drawn after the loop, so it paints over the
            // backdrop.
            if (d == null || d == tool.selected) continue;
            TextPathCurve c = tool.GetCurve(d);
            Color col = lineColor;
            // For example, 0.75 alpha times 0.28 gives 0.21 for a path on another layer.
            if (!tool.IsOnActiveLayer(d)) col.a *= otherLayerAlpha;
            DrawCurve(p, cam, c, 0f, float.MaxValue, col, lineWidth, camPos);
            DrawDots(p, cam, root, d, col, false, -1, camPos);
        }

        TextPathData t = tool.selected;
        if (t == null) return;
        TextPathCurve curve = tool.GetCurve(t);
        // The mirror is drawn before the selected curve, at 35% of the accent alpha, so the real
        // curve stays on top.
        TextPathCurve mirror = tool.GetMirrorCurve(t);
        if (mirror != null)
            DrawCurve(p, cam, mirror, 0f, float.MaxValue,
                new Color(accent.r, accent.g, accent.b, accent.a * 0.35f), lineWidth, camPos);
        DrawCurve(p, cam, curve, 0f, float.MaxValue, accent, selectedWidth, camPos);

        // The text band needs a usable curve and is suppressed while points are still being
        // placed.
        if (curve != null && curve.Usable && !tool.placing)
            DrawTextBox(p, cam, t, curve, accent, camPos);

        if (!tool.placing && tool.handles != null)
            DrawTangents(p, cam, root, t, accent);
        DrawDots(p, cam, root, t, accent, true, tool.selectedDot, camPos);

        // Snapped direction guides ride on top of the handles they belong to.
        if (tool.angleSnap != null) tool.angleSnap.DrawGuide(p, layer, accent);

        // Rubber band back to where the cursor is, while placing.
        if (tool.placing && t.Count > 0 && tool.cursorOnModel
            && tool.dragKind != 2)
        {
            // The last placed point goes from model-local space to world space to layer space, and
            // the cursor is mapped from screen space. The line is drawn only when both mappings
            // succeed.
            Vector3 last = NotesProjection.ModelLocalToWorld(root, t.points[t.Count - 1]);
            if (NotesProjection.WorldToLayer(cam, layer, last, out Vector2 lp)
                && ScreenToLayer(tool.cursorScreen, out Vector2 cp))
            {
                p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.5f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(lp); p.LineTo(cp);
                p.Stroke();
            }
        }
    }

    // One path's curve, as segments between projected samples whose arc
    // lies inside fromArc..toArc, faded where the surface faces away.
    private void DrawCurve(Painter2D p, Camera cam, TextPathCurve c,
        float fromArc, float toArc, Color col, float width, Vector3 camPos)
    {
        // Fewer than two samples give no segment.
        if (c == null || c.Count < 2) return;
        Vector2 prevL = Vector2.zero;
        bool prevV = false;
        for (int i = 0; i < c.Count; i++)
        {
            // Each segment joins sample i-1 to sample i. A failed projection still updates prevV,
            // so the line breaks there instead of bridging the gap.
            bool v = NotesProjection.WorldToLayer(cam, layer, c.pos[i], out Vector2 curL);
            // Only sample i's arc is tested. Every caller here passes 0 to float.MaxValue, so
            // every sample is in range.
            bool inRange = c.arc[i] >= fromArc && c.arc[i] <= toArc;
            if (v && prevV && inRange)
            {
                // Each segment's fade uses the normal at its end sample.
                float fac = Facing(c.pos[i], c.nrm[i], camPos);
                p.strokeColor = new Color(col.r, col.g, col.b, col.a * fac);
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(prevL); p.LineTo(curL);
                p.Stroke();
            }
            prevL = curL;
            prevV = v;
        }
    }

    // The text band: its two edge lines along the curve, a bar at each end
    // and the completion mark.
    private void DrawTextBox(Painter2D p, Camera cam, TextPathData d,
        TextPathCurve c, Color accent, Vector3 camPos)
    {
        // s0 and s1 bound the band and its end bars; aEnd places the completion diamond.
        tool.HandleArcs(d, c, out float s0, out float s1, out float aEnd);
        // World height of one line, floored above zero. Example: height 0.05, modelSize 2 and
        // three lines at offset 0 give loOff -0.15 and hiOff 0.15.
        float cs = Mathf.Max(1e-6f, d.height * c.modelSize);
        float halfTot = 0.5f * tool.LinesFor(d);
        float loOff = (d.offset - halfTot) * cs;
        float hiOff = (d.offset + halfTot) * cs;
        // Both edges use 41 evenly spaced arc samples between s0 and s1, independent of the
        // curve's own sample spacing.
        const int K = 40;
        for (int side = 0; side < 2; side++)
        {
            float o = side == 0 ? loOff : hiOff;
            Vector2 prevL = Vector2.zero;
            bool prevV = false;
            for (int k = 0; k <= K; k++)
            {
                float a = Mathf.Lerp(s0, s1, k / (float)K);
                c.Evaluate(a, out Vector3 w, out Vector3 t, out Vector3 n);
                // The edge point is the curve point pushed along the band's up direction by the
                // side's offset.
                Vector3 pt = w + TextPathCurve.Up(n, t) * o;
                bool v = NotesProjection.WorldToLayer(cam, layer, pt, out Vector2 l);
                if (v && prevV)
                {
                    p.strokeColor = new Color(accent.r, accent.g, accent.b,
                        0.45f * Facing(w, t, camPos));
                    p.lineWidth = 1f;
                    p.BeginPath(); p.MoveTo(prevL); p.LineTo(l); p.Stroke();
                }
                prevL = l;
                prevV = v;
            }
        }
        // Bars at both ends, then the diamond marking the completion point.
        EndBar(p, cam, c, s0, loOff, hiOff, accent, camPos, tool.dragKind == 3);
        EndBar(p, cam, c, s1, loOff, hiOff, accent, camPos, tool.dragKind == 4);
        c.Evaluate(aEnd, out Vector3 endPos, out _, out _);
        if (NotesProjection.WorldToLayer(cam, layer, endPos, out Vector2 endL))
        {
            // The diamond grows from 6.5 to 8 pixels while dragKind is 5.
            float r = tool.dragKind == 5 ? 8f : 6.5f;
            p.fillColor = dotFill;
            p.strokeColor = accent;
            p.lineWidth = 2f;
            p.BeginPath();
            p.MoveTo(endL + new Vector2(0f, -r));
            p.LineTo(endL + new Vector2(r, 0f));
            p.LineTo(endL + new Vector2(0f, r));
            p.LineTo(endL + new Vector2(-r, 0f));
            p.ClosePath();
            p.Fill(); p.Stroke();
        }
    }

    // A short bracket across the text band at one end, with the end's draggable dot.
    private void EndBar(Painter2D p, Camera cam, TextPathCurve c, float arc,
        float lo, float hi, Color accent, Vector3 camPos, bool hot)
    {
        c.Evaluate(arc, out Vector3 a, out Vector3 t, out Vector3 n);
        Vector3 up = TextPathCurve.Up(n, t);
        // If any of the three points fails to project, nothing at this end is drawn.
        if (!NotesProjection.WorldToLayer(cam, layer, a + up * lo, out Vector2 lL)) return;
        if (!NotesProjection.WorldToLayer(cam, layer, a + up * hi, out Vector2 hL)) return;
        if (!NotesProjection.WorldToLayer(cam, layer, a, out Vector2 dotL)) return;
        Vector2 dir = hL - lL;
        // A bar shorter than 16 px is replaced by a 16 px one centred on its midpoint, along the
        // same direction. It falls back to vertical when the ends coincide, so 6 px ends become 8
        // px either side of the middle.
        if (dir.magnitude < 16f)   // the band is tiny at this size: keep the bar usable
        {
            Vector2 u = dir.sqrMagnitude > 1e-6f ? dir.normalized : new Vector2(0f, -1f);
            Vector2 mid = (lL + hL) * 0.5f;
            lL = mid - u * 8f; hL = mid + u * 8f;
        }
        p.strokeColor = new Color(accent.r, accent.g, accent.b, Facing(a, t, camPos));
        p.lineWidth = hot ? 4f : 3f;
        p.BeginPath(); p.MoveTo(lL); p.LineTo(hL); p.Stroke();
        p.fillColor = accent;
        p.BeginPath(); p.Arc(dotL, hot ? 5f : 4f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
    }

    // Handle lines of every vertex that shows tangents. Vertices without
    // handles of their own get fainter lines and hollow handle dots.
    private void DrawTangents(Painter2D p, Camera cam, Transform root, TextPathData d, Color accent)
    {
        // Only vertices that the handles object marks as showing tangents are drawn.
        TextPathHandles h = tool.handles;
        for (int i = 0; i < d.Count; i++)
        {
            if (!h.ShowsTangents(i)) continue;
            // tin and tout are projected as world positions; hi and ho say whether each side
            // exists.
            TextPathCurve.AutoHandles(d, root, i, out Vector3 tin, out Vector3 tout, out bool hi, out bool ho);
            if (!NotesProjection.WorldToLayer(cam, layer, NotesProjection.ModelLocalToWorld(root, d.points[i]), out Vector2 vL))
                continue;
            bool active = d.HasHandles(i);
            float depthFade = tool.DotVisible(cam, root, d, i) ? 1f : backFacingAlpha;
            // Example: a vertex without its own handles that is hidden gives line alpha 0.45 x
            // 0.25 = 0.1125.
            float lineA = (active ? 0.9f : 0.45f) * depthFade;
            for (int side = 0; side < 2; side++)
            {
                if (side == 0 ? !hi : !ho) continue;
                Vector3 hw = side == 0 ? tin : tout;
                if (!NotesProjection.WorldToLayer(cam, layer, hw, out Vector2 hL)) continue;
                // The dragged handle is matched by vertex and side, so only one of the two handles
                // enlarges.
                bool handleHot = tool.dragKind == 7 && h.dragDot == i && h.dragSide == side;
                p.strokeColor = new Color(accent.r, accent.g, accent.b, lineA);
                p.lineWidth = 1.5f;
                p.BeginPath(); p.MoveTo(vL); p.LineTo(hL); p.Stroke();
                float r = handleHot ? 5.5f : 4f;
                p.BeginPath(); p.Arc(hL, r, Angle.Degrees(0f), Angle.Degrees(360f));
                if (active) { p.fillColor = new Color(accent.r, accent.g, accent.b, depthFade); p.Fill(); }
                else
                {
                    p.fillColor = new Color(dotFill.r, dotFill.g, dotFill.b, 0.8f * depthFade);
                    p.Fill(); p.strokeColor = new Color(accent.r, accent.g, accent.b, lineA);
                    p.lineWidth = 1.5f; p.Stroke();
                }
            }
        }
    }

    // The vertices: small dots for other paths, ringed dots for the selected one.
    private void DrawDots(Painter2D p, Camera cam, Transform root, TextPathData d,
        Color col, bool selectedPath, int hotDot, Vector3 camPos)
    {
        for (int i = 0; i < d.Count; i++)
        {
            Vector3 wpos = NotesProjection.ModelLocalToWorld(root, d.points[i]);
            if (!NotesProjection.WorldToLayer(cam, layer, wpos, out Vector2 l)) continue;
            // Faded where the vertex is hidden, matching the handles.
            float depthFade = tool.DotVisible(cam, root, d, i) ? 1f : backFacingAlpha;
            // Backdrop dots are plain fills whose colour already carries the off-layer fade.
            if (!selectedPath)
            {
                p.fillColor = new Color(col.r, col.g, col.b, col.a * depthFade);
                p.BeginPath(); p.Arc(l, dotRadius * 0.7f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
                continue;
            }
            // Backdrop calls pass -1, which matches no index. The selected path passes
            // tool.selectedDot.
            bool hot = i == hotDot;
            p.fillColor = hot ? new Color(col.r, col.g, col.b, depthFade)
                              : new Color(dotFill.r, dotFill.g, dotFill.b, depthFade);
            p.strokeColor = new Color(col.r, col.g, col.b, depthFade);
            p.lineWidth = 2f;
            p.BeginPath();
            p.Arc(l, hot ? dotRadius * 1.3f : dotRadius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Fill(); p.Stroke();
        }
    }

    // Full alpha while the face at w is toward the camera.
    private float Facing(Vector3 w, Vector3 n, Vector3 camPos)
    {
        // A zero dot product counts as facing, so surfaces seen edge-on stay at full alpha.
        return Vector3.Dot(n, camPos - w) >= 0f ? 1f : backFacingAlpha;
    }

    // Maps a screen position into the layer's local space.
    private bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        // Returns false until the layer is attached to a panel.
        if (layer == null || layer.panel == null) return false;
        // App coords are bottom-up; UI Toolkit panels are top-down
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(layer.panel,
            new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panelPos);
        return true;
    }
}
