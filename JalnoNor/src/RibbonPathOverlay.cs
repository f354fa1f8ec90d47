/*
 * Draws every ribbon path over the model by painting, on each repaint, onto one overlay element
 * that EnsureLayer creates lazily under the viewport's scene layer and hooks to Draw. Draw reads
 * the tool's store, selection, camera and drag state, paints unselected paths as a plain curve
 * with dots, then paints the selected path on top in the theme accent with its ribbon edges, kit
 * outlines, grips, tangent arms, tight-bend rings and dots. Every shape is projected from world
 * space into layer space through NotesProjection.WorldToLayer, and a segment is drawn only when
 * its ends project. Strokes on the far side of the surface fade through Facing. Overlay opacity
 * comes from user preferences, clamped, and kit pieces are cached between repaints by path,
 * revision and curve.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Renders ribbon-path curves over the model on a viewport overlay layer. Unselected paths show
/// their curve and dots; the selected path also shows its ribbon edges, tile ticks, kit pieces,
/// move grips, tangent arms and tight-bend marks.
/// </summary>
public class RibbonPathOverlay : MonoBehaviour
{
    /// <summary>
    /// Source of the root element that EnsureLayer hangs the overlay under; while it or its root is
    /// missing, no layer exists and nothing is drawn.
    /// </summary>
    public UIDocument uiDocument;
    /// <summary>
    /// Supplies the path store, selection, camera, model root, curves and drag state; Draw returns
    /// at once when it or its store is null.
    /// </summary>
    public RibbonPathTool tool;
    public UIThemeController theme;
    public VisualElement layer;
    /// <summary>
    /// Gates both Draw and MarkDirty, so a hidden overlay neither paints nor asks for repaints.
    /// </summary>
    public bool shown;
    bool opacityLoaded;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.75f);
    public Color dotFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public Color pinchColor = new Color(1f, 0.25f, 0.2f, 1f);
    public float lineWidth = 2f;
    public float selectedWidth = 2.5f;
    public float dotRadius = 4.5f;
    /// <summary>
    /// Alpha multiplier for samples whose normal points away from the camera, and for dots the tool
    /// reports as not visible.
    /// </summary>
    public float backFacingAlpha = 0.25f;
    /// <summary>
    /// Samples per piece for each ribbon edge strip; DrawRibbon raises values below 8 to 8.
    /// </summary>
    public int edgeSteps = 64;
    /// <summary>User overlay opacity, persisted in the user preferences.</summary>
    public float overlayOpacity = 1f;
    /// <summary>
    /// Lower bound of the opacity clamp, so a positive value here keeps the overlay from going
    /// fully transparent.
    /// </summary>
    public float minOverlayOpacity = 0.05f;
    /// <summary>
    /// Per-repaint total of across-strand ticks for the selected path, shared by all its pieces
    /// rather than given to each.
    /// </summary>
    public int maxTileTicks = 160;
    public bool showTileTicks = true;
    /// <summary>
    /// Reused buffer that TightBends fills with sample indices, which are read back as indices into
    /// the curve's pos array.
    /// </summary>
    readonly List<int> tight = new List<int>();
    /// <summary>Last frame's tight-bend count.</summary>
    public int tightBends;

    /// <summary>Draws outlines of the generated kit pieces for the selected path.</summary>
    public bool showKitPieces = true;
    /// <summary>Last frame's drawn kit-piece outlines.</summary>
    public int lastKitOutlines;
    public Color kitEndColor = new Color(0.45f, 0.95f, 0.55f, 1f);
    public Color kitCornerColor = new Color(1f, 0.72f, 0.28f, 1f);
    public Color kitAccentColor = new Color(0.55f, 0.75f, 1f, 1f);

    /// <summary>
    /// Kit cache key: the path, its revision and its curve; kitCacheFor starts null, so the first
    /// DrawKit call always builds.
    /// </summary>
    RibbonPathData kitCacheFor;
    RibbonPathCurve kitCacheCurve;
    /// <summary>
    /// Reused between repaints and cleared only before a rebuild, so an unchanged path keeps its
    /// pieces without rebuilding.
    /// </summary>
    readonly List<RibbonKitPiece> kitScratch = new List<RibbonKitPiece>();
    readonly List<Vector2> kitRangeScratch = new List<Vector2>();
    int kitCacheRevision = -1;

    /// <summary>
    /// If the UI root is not ready yet, EnsureLayer creates nothing, shown is still stored, and a
    /// later call retries; opacity is re-read from preferences on every call.
    /// </summary>
    public void SetShown(bool on)
    {
        shown = on;
        EnsureLayer();
        if (layer != null)
        {
            layer.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            layer.style.opacity = GetOverlayOpacity();
            layer.MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// Reads the stored preference, passing the current field as its fallback, clamps it into
    /// [minOverlayOpacity, 1] and writes it back; a stored 0.01 comes back as 0.05 with the default
    /// minimum.
    /// </summary>
    public float GetOverlayOpacity()
    {
        opacityLoaded = true;
        overlayOpacity = Mathf.Clamp(UserPreferences.GetTrackOverlayOpacity(overlayOpacity), minOverlayOpacity, 1f);
        return overlayOpacity;
    }

    /// <summary>
    /// Clamps before saving, so the preference only ever holds an in-range value: 1.4 is saved as
    /// 1, 0 as minOverlayOpacity.
    /// </summary>
    public void SetOverlayOpacity(float v)
    {
        opacityLoaded = true;
        overlayOpacity = Mathf.Clamp(v, minOverlayOpacity, 1f);
        UserPreferences.SaveTrackOverlayOpacity(overlayOpacity);
        EnsureLayer();
        if (layer != null) layer.style.opacity = overlayOpacity;
    }

    /// <summary>
    /// Called after edits to request a repaint; does nothing while hidden or before the layer
    /// exists.
    /// </summary>
    public void MarkDirty()
    {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    /// <summary>
    /// Parent fallback order: the viewport scene layer, then an element named viewport-overlay,
    /// then the root itself.
    /// </summary>
    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        var sceneLayer = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (sceneLayer == null)
            sceneLayer = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;
        layer = new VisualElement();
        layer.name = "ribbonpath-overlay";
        // Ignoring picking lets pointer events pass through to the viewport beneath, and the zero
        // insets stretch the layer over its parent.
        layer.pickingMode = PickingMode.Ignore;
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        layer.style.opacity = GetOverlayOpacity();
        layer.generateVisualContent += Draw;
        sceneLayer.Add(layer);
    }

    /// <summary>
    /// Unhooks Draw and detaches the layer so the panel stops calling back into a destroyed
    /// component.
    /// </summary>
    void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    /// <summary>
    /// Paint order gives the stacking order: unselected paths first, then the selected path's
    /// layers, then the axis guide and the placement rubber band on top.
    /// </summary>
    void Draw(MeshGenerationContext ctx)
    {
        if (!shown || tool == null || tool.store == null) return;
        var cam = tool.ResolveCamera();
        var root = tool.ModelRoot();
        if (cam == null || root == null) return;
        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // Looked up once, including inactive objects; without a theme a fixed accent colour is
        // used.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);
        var camPos = cam.transform.position;

        var store = tool.store;
        for (int i = 0; i < store.items.Count; i++)
        {
            var d = store.items[i];
            // The selected path is skipped here so it is painted last, above the others, in the
            // accent colour.
            if (d == null || d == tool.selected) continue;
            var c = tool.GetCurve(d);
            DrawCurve(p, cam, c, lineColor, lineWidth, camPos);
            DrawDots(p, cam, root, d, lineColor, false, -1, camPos);
        }

        var sel = tool.selected;
        // Reset before the selection check, so it reads 0 with nothing selected or when the
        // selected curve is not usable.
        tightBends = 0;
        if (sel == null) return;
        var curve = tool.GetCurve(sel);
        DrawCurve(p, cam, curve, accent, selectedWidth, camPos);

        // Ribbon edges, kit, grips and bend marks need a usable curve; tangent arms and dots only
        // need the control points.
        if (curve != null && curve.Usable)
        {
            DrawRibbon(p, cam, sel, curve, accent, camPos);
            if (showKitPieces && sel.HasKit) DrawKit(p, cam, sel, curve, camPos);
            if (!tool.placing) DrawHandles(p, cam, sel, curve, accent, camPos);
            DrawTightBends(p, cam, sel, curve);
        }
        if (!tool.placing) DrawTangents(p, cam, root, sel, accent);
        DrawDots(p, cam, root, sel, accent, true, tool.selectedDot, camPos);

        // axis-lock guide
        if (tool.axisLocked && tool.angleSnap != null)
            tool.angleSnap.DrawGuide(p, layer, accent);

        // rubber band to cursor while placing
        if (tool.placing && sel.Count > 0 && (tool.cursorOnModel || tool.floatCursor) && tool.dragKind != RibbonPathTool.DragPlace)
        {
            // Rubber band from the last placed point to the cursor; it is skipped while a
            // placement drag is in progress and when both endpoints cannot be resolved.
            Vector3 lastW = NotesProjection.ModelLocalToWorld(root, sel.points[sel.Count - 1]);
            if (NotesProjection.WorldToLayer(cam, layer, lastW, out var from)
                && ScreenToLayer(tool.cursorScreen, out var to))
            {
                p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.5f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(from);
                p.LineTo(to);
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// Each segment is stroked on its own so its alpha can follow facing; a segment is skipped when
    /// either end fails to project, which breaks the line there, and curves with fewer than two
    /// samples draw nothing.
    /// </summary>
    void DrawCurve(Painter2D p, Camera cam, RibbonPathCurve c, Color col, float width, Vector3 camPos)
    {
        if (c == null || c.Count < 2) return;
        Vector2 prev = Vector2.zero;
        bool prevVis = false;
        for (int i = 0; i < c.Count; i++)
        {
            bool vis = NotesProjection.WorldToLayer(cam, layer, c.pos[i], out var sp);
            if (vis && prevVis)
            {
                // The segment's fade uses the normal of its later sample.
                float alpha = Facing(c.pos[i], c.nrm[i], camPos);
                p.strokeColor = new Color(col.r, col.g, col.b, col.a * alpha);
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(prev);
                p.LineTo(sp);
                p.Stroke();
            }
            prev = sp;
            prevVis = vis;
        }
    }

    /// <summary>Two offset boundary strips per piece plus across-strand ticks at each tile
    /// (starting after the cap, capped by maxTileTicks).</summary>
    void DrawRibbon(Painter2D p, Camera cam, RibbonPathData d, RibbonPathCurve c, Color accent, Vector3 camPos)
    {
        // Without a matching brush there is no layout, so no edges or ticks are drawn.
        var brush = tool.library != null ? tool.library.Find(d.brushName) : null;
        if (brush == null) return;
        float w = RibbonPathBaker.WidthWorld(d, c);
        bool inset = brush.pbrControls;
        // pbr-controls bands: one edge on the path, the other toward the inside
        float inside = inset ? RibbonPathFillRenderer.InsideSign(c) : 0f;
        int budget = inset ? 0 : maxTileTicks;   // pbr-controls: no tick budget
        for (int i = 0; i < c.pieceFrom.Count; i++)
        {
            // Pieces with no layout are skipped; the strips span only the piece's run [runStart,
            // runStart + RunLength].
            var L = RibbonPathBaker.PieceLayout(d, brush, c, i);
            if (L == null) continue;
            float a0 = L.runStart;
            float a1 = L.runStart + L.RunLength;
            int steps = Mathf.Max(8, edgeSteps);
            // boundary strips
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -0.5f : 0.5f;
                if (inset) s = side == 0 ? 0f : inside;
                Vector2 prev = Vector2.zero;
                bool prevOk = false;
                for (int k = 0; k <= steps; k++)
                {
                    // steps+1 evenly spaced samples per strip: with edgeSteps 64 that is 65
                    // samples and up to 64 stroked segments per side.
                    float arc = Mathf.Lerp(a0, a1, k / (float)steps);
                    c.Evaluate(arc, out var pos, out var nrm, out var tan);
                    float half = inset
                        ? w * s
                        : w * RibbonPathBaker.TaperAt(d, c, arc) * s;
                    // Up(tan, nrm) is the across-ribbon direction, so half moves the sample
                    // sideways off the centreline.
                    Vector3 bw = pos + RibbonPathCurve.Up(tan, nrm) * half;
                    bool ok = NotesProjection.WorldToLayer(cam, layer, bw, out var sp);
                    if (ok && prevOk)
                    {
                        float alpha = Facing(pos, nrm, camPos);
                        p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.45f * alpha);
                        p.lineWidth = 1f;
                        p.BeginPath();
                        p.MoveTo(prev);
                        p.LineTo(sp);
                        p.Stroke();
                    }
                    prev = sp;
                    prevOk = ok;
                }
            }
            // across-strand ticks along each repeated run
            if (!showTileTicks || inset || L.tileCount <= 0f) continue;   // pbr-controls: no across-strand ticks
            // The small epsilon keeps float error from losing a tile: a tileCount of 2.99995
            // floors to 3, not 2.
            int per = Mathf.FloorToInt(L.tileCount + 0.0001f);
            // Ticks at per+1 tile boundaries, each spending one budget unit; with a gap, an extra
            // tick marks each tile's end before the last boundary. For per 3 with a gap that is 4
            // + 3 = 7 ticks, as long as the budget lasts.
            for (int j = 0; j <= per && budget > 0; j++, budget--)
            {
                // Boundaries start after the cap, one Period apart.
                float arc = L.runStart + L.capS + j * L.Period;
                Tick(p, cam, c, d, arc, w, accent, camPos);
                if (L.tileGap > 1e-6f && j < per && budget > 1)
                {
                    budget--;
                    Tick(p, cam, c, d, arc + L.tileLen, w, accent, camPos);
                }
            }
        }
    }

    /// <summary>
    /// Outlines each generated kit piece: end pieces green, accent pieces blue, the rest orange.
    /// The kit is rebuilt only when the path, its revision or its curve changes.
    /// </summary>
    void DrawKit(Painter2D p, Camera cam, RibbonPathData d, RibbonPathCurve c, Vector3 camPos)
    {
        var kit = tool.baker != null ? tool.baker.kit : null;
        if (kit == null) return;
        // Rebuilds only when the path object, its revision or its curve instance differs from the
        // cached key.
        if (kitCacheFor != d || kitCacheRevision != d.revision || kitCacheCurve != c)
        {
            kitScratch.Clear();
            kitRangeScratch.Clear();
            kit.Build(d, c, kitScratch, kitRangeScratch);
            kitCacheFor = d; kitCacheRevision = d.revision; kitCacheCurve = c;
        }
        // Counts only what this repaint outlines.
        lastKitOutlines = 0;
        var buf = kitScratch;
        for (int i = 0; i < buf.Count; i++)
        {
            var piece = buf[i];
            Color col = piece.kind == 4 ? kitAccentColor
                : (piece.kind == 0 || piece.kind == 1) ? kitEndColor : kitCornerColor;
            OutlinePiece(p, cam, piece.curve, col, camPos);
            lastKitOutlines++;
        }
    }

    /// <summary>One kit piece: both offset strips plus the end bars, faded by the facing at
    /// the piece's midpoint.</summary>
    void OutlinePiece(Painter2D p, Camera cam, RibbonPathCurve pc, Color col, Vector3 camPos)
    {
        // Sample count is twice the piece's sample count clamped to 4..32, e.g. 5 samples give 10
        // steps and 20 samples give 32.
        if (pc == null || !pc.Usable) return;
        float half = pc.stampWidth * 0.5f;
        int steps = Mathf.Clamp(pc.Count * 2, 4, 32);
        var uv = new Vector2[steps + 1];
        var lv = new Vector2[steps + 1];
        var vis = new bool[steps + 1];
        float mid = 1f;
        for (int k = 0; k <= steps; k++)
        {
            pc.Evaluate(pc.length * k / steps, out var pos, out var tan, out var nrm);
            var up = RibbonPathCurve.Up(nrm, tan);
            // The non-short-circuit & runs both projections so both arrays are written; a sample
            // counts as visible only when both its edges project.
            vis[k] = NotesProjection.WorldToLayer(cam, layer, pos + up * half, out uv[k])
                   & NotesProjection.WorldToLayer(cam, layer, pos - up * half, out lv[k]);
            // One fade for the whole outline, taken at the middle sample; it stays 1 if that
            // sample is never reached.
            if (k == steps / 2) mid = Facing(pos, tan, camPos);
        }
        p.strokeColor = new Color(col.r, col.g, col.b, 0.85f * mid);
        p.lineWidth = 1.5f;
        // All strands go into one path and are stroked once with a single colour.
        p.BeginPath();
        // upper strip, forward
        bool first = false;
        for (int k = 0; k <= steps; k++)
        {
            // Each break starts a new subpath at the next visible sample, so gaps are not bridged.
            if (!vis[k]) { first = false; continue; }   // break strand at occluded samples
            if (!first) { p.MoveTo(uv[k]); first = true; }
            else p.LineTo(uv[k]);
        }
        // lower strip, backward
        first = false;
        for (int k = steps; k >= 0; k--)
        {
            if (!vis[k]) { first = false; continue; }
            if (!first) { p.MoveTo(lv[k]); first = true; }
            else p.LineTo(lv[k]);
        }
        // End bars are drawn only where the end sample's two edges both projected.
        if (vis[0]) { p.MoveTo(uv[0]); p.LineTo(lv[0]); }
        if (vis[steps]) { p.MoveTo(uv[steps]); p.LineTo(lv[steps]); }
        p.Stroke();
    }

    /// <summary>
    /// Full-width across line scaled by taper; if either end fails to project the tick is dropped
    /// entirely.
    /// </summary>
    void Tick(Painter2D p, Camera cam, RibbonPathCurve c, RibbonPathData d, float arc, float w,
        Color accent, Vector3 camPos)
    {
        c.Evaluate(arc, out var pos, out var nrm, out var tan);
        Vector3 across = RibbonPathCurve.Up(tan, nrm);
        float half = w * 0.5f * RibbonPathBaker.TaperAt(d, c, arc);
        if (!NotesProjection.WorldToLayer(cam, layer, pos - across * half, out var a)) return;
        if (!NotesProjection.WorldToLayer(cam, layer, pos + across * half, out var b)) return;
        p.strokeColor = new Color(accent.r, accent.g, accent.b, 0.28f * Facing(pos, nrm, camPos));
        p.lineWidth = 1f;
        p.BeginPath();
        p.MoveTo(a);
        p.LineTo(b);
        p.Stroke();
    }

    /// <summary>Move grips: across-width drag bars at both ends (open paths only) and a
    /// diamond at the middle.</summary>
    void DrawHandles(Painter2D p, Camera cam, RibbonPathData d, RibbonPathCurve c, Color accent,
        Vector3 camPos)
    {
        // HandleArcs yields the start, end and middle arc positions that the grips sit at.
        tool.HandleArcs(d, c, out float a0, out float a1, out float am);
        float w = RibbonPathBaker.WidthWorld(d, c);
        // A closed loop has no ends, so only the middle diamond is drawn.
        if (!c.IsClosedLoop())
        {
            EndBar(p, cam, c, a0, w, accent, camPos, tool.dragKind == RibbonPathTool.DragStart);
            EndBar(p, cam, c, a1, w, accent, camPos, tool.dragKind == RibbonPathTool.DragEnd);
        }
        c.Evaluate(am, out var pos, out var nrm, out _);
        if (!NotesProjection.WorldToLayer(cam, layer, pos, out var sp)) return;
        bool hot = tool.dragKind == RibbonPathTool.DragSlide;
        // Half-diagonal of the diamond in pixels, larger while the slide drag is active.
        float k = hot ? 8f : 6.5f;
        p.fillColor = dotFill;
        p.strokeColor = accent;
        p.lineWidth = 2f;
        p.BeginPath();
        p.MoveTo(sp + new Vector2(0, -k));
        p.LineTo(sp + new Vector2(k, 0));
        p.LineTo(sp + new Vector2(0, k));
        p.LineTo(sp + new Vector2(-k, 0));
        p.ClosePath();
        p.Fill();
        p.Stroke();
    }

    /// <summary>Across-width drag bar centred at the arc; always at least ~16 px on screen so a
    /// thin ribbon on a distant model can't squeeze its own grip.</summary>
    void EndBar(Painter2D p, Camera cam, RibbonPathCurve c, float arc, float w,
        Color accent, Vector3 camPos, bool hot)
    {
        c.Evaluate(arc, out var pos, out var nrm, out var tan);
        var across = RibbonPathCurve.Up(tan, nrm);
        if (!NotesProjection.WorldToLayer(cam, layer, pos - across * (w * 0.5f), out var e0))
            return;
        if (!NotesProjection.WorldToLayer(cam, layer, pos + across * (w * 0.5f), out var e1))
            return;
        if (!NotesProjection.WorldToLayer(cam, layer, pos, out var c2)) return;
        const float MinL = 16f;
        var dir = e1 - e0;
        // Short bars are stretched about their midpoint to MinL: a 6 px projection becomes 16 px
        // in the same direction, and a zero-length one falls back to vertical.
        if (dir.magnitude < MinL)
        {
            Vector2 u = dir.sqrMagnitude > 1e-6f ? dir.normalized : new Vector2(0f, -1f);
            Vector2 m = (e0 + e1) * 0.5f;
            e0 = m - u * (MinL * 0.5f);
            e1 = m + u * (MinL * 0.5f);
        }
        // Alpha is the facing value alone, so the bar is opaque on the front side.
        p.strokeColor = new Color(accent.r, accent.g, accent.b, Facing(pos, nrm, camPos));
        p.lineWidth = hot ? 4f : 3f;
        p.BeginPath();
        p.MoveTo(e0);
        p.LineTo(e1);
        p.Stroke();
        p.fillColor = accent;
        p.BeginPath();
        // A dot marks the centre of the bar at the arc position.
        p.Arc(c2, hot ? 5f : 4f, Angle.Degrees(0f), Angle.Degrees(360f));
        p.Fill();
    }

    /// <summary>Tangent arms for the points the tool shows them on: a line to each present arm
    /// end and a grip dot, filled for explicit handles, hollow for automatic ones.</summary>
    void DrawTangents(Painter2D p, Camera cam, Transform root, RibbonPathData d, Color accent)
    {
        for (int i = 0; i < d.Count; i++)
        {
            if (!tool.ShowsTangents(i)) continue;
            // Gives world-space arm ends and whether each arm exists; they are projected directly
            // with WorldToLayer.
            RibbonPathCurve.AutoHandles(d, root, i, out var c1p, out var c2p, out var hasIn, out var hasOut);
            var atti = NotesProjection.ModelLocalToWorld(root, d.points[i]);
            // If the point itself does not project, both of its arms are skipped.
            if (!NotesProjection.WorldToLayer(cam, layer, atti, out var spA)) continue;
            bool explicitH = d.HasHandles(i);
            // Explicit handles draw at 0.9 alpha, automatic ones at 0.45.
            float a = explicitH ? 0.9f : 0.45f;
            for (int side = 0; side < 2; side++)
            {
                if (side == 0 ? !hasIn : !hasOut) continue;
                if (!NotesProjection.WorldToLayer(cam, layer, side == 0 ? c1p : c2p, out var gp)) continue;
                // Only the arm currently being dragged, matched by point index and side, gets the
                // larger grip.
                bool hot = tool.dragKind == RibbonPathTool.DragTangent
                           && tool.tangentDot == i && tool.tangentSide == side;
                p.strokeColor = new Color(accent.r, accent.g, accent.b, a);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(spA);
                p.LineTo(gp);
                p.Stroke();
                p.BeginPath();
                p.Arc(gp, hot ? 5.5f : 4f, Angle.Degrees(0f), Angle.Degrees(360f));
                if (explicitH)
                {
                    p.fillColor = new Color(accent.r, accent.g, accent.b, 1f);
                    p.Fill();
                }
                else
                {
                    p.fillColor = new Color(dotFill.r, dotFill.g, dotFill.b, 0.8f);
                    p.Fill();
                    p.strokeColor = new Color(accent.r, accent.g, accent.b, a);
                    p.lineWidth = 1.5f;
                    p.Stroke();
                }
            }
        }
    }

    /// <summary>
    /// Flags bends whose radius is below half the ribbon's world width; the count includes marks
    /// that fail to project and are not drawn.
    /// </summary>
    void DrawTightBends(Painter2D p, Camera cam, RibbonPathData d, RibbonPathCurve c)
    {
        float minR = RibbonPathBaker.WidthWorld(d, c) * 0.5f;
        c.TightBends(minR, tight);
        tightBends = tight.Count;
        for (int i = 0; i < tight.Count; i++)
        {
            if (NotesProjection.WorldToLayer(cam, layer, c.pos[tight[i]], out var sp))
            {
                p.strokeColor = pinchColor;
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(sp, 5f, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// Unselected paths get small dots at 0.7·dotRadius, filled or ring-only when floating; the
    /// selected path gets dark-filled outlined dots, the hot one enlarged 1.3× and filled in the
    /// path colour. Side alpha comes from the tool's DotVisible, not from Facing.
    /// </summary>
    void DrawDots(Painter2D p, Camera cam, Transform root, RibbonPathData d, Color col, bool selectedPath, int hotDot, Vector3 camPos)
    {
        for (int i = 0; i < d.Count; i++)
        {
            var worldPos = NotesProjection.ModelLocalToWorld(root, d.points[i]);
            if (!NotesProjection.WorldToLayer(cam, layer, worldPos, out var sp)) continue;
            bool visibleSide = tool.DotVisible(cam, root, d, i);
            float alpha = visibleSide ? 1f : backFacingAlpha;
            bool sharp = d.IsSharp(i);
            bool floating = d.IsFloating(i);
            if (!selectedPath)
            {
                Shape(p, sp, dotRadius * 0.7f, sharp);
                if (floating)
                {
                    // floating point: ring only
                    p.strokeColor = new Color(col.r, col.g, col.b, col.a * alpha);
                    p.lineWidth = 1.5f;
                    p.Stroke();
                }
                else
                {
                    p.fillColor = new Color(col.r, col.g, col.b, col.a * alpha);
                    p.Fill();
                }
            }
            else
            {
                bool hot = i == hotDot;
                // On the selected path alpha replaces col.a instead of multiplying it.
                p.fillColor = hot ? new Color(col.r, col.g, col.b, alpha) : new Color(dotFill.r, dotFill.g, dotFill.b, alpha);
                p.strokeColor = new Color(col.r, col.g, col.b, alpha);
                p.lineWidth = 2f;
                Shape(p, sp, hot ? dotRadius * 1.3f : dotRadius, sharp);
                if (!floating || hot) p.Fill();
                p.Stroke();
            }
        }
    }

    /// <summary>
    /// Only builds the path: a circle, or a square with half-side r; the caller fills and/or
    /// strokes it.
    /// </summary>
    static void Shape(Painter2D p, Vector2 s, float r, bool square)
    {
        p.BeginPath();
        if (!square)
        {
            p.Arc(s, r, Angle.Degrees(0f), Angle.Degrees(360f));
            return;
        }
        // sharp point: square grip
        p.MoveTo(s + new Vector2(-r, -r));
        p.LineTo(s + new Vector2(r, -r));
        p.LineTo(s + new Vector2(r, r));
        p.LineTo(s + new Vector2(-r, r));
        p.ClosePath();
    }

    /// <summary>
    /// Binary fade: a normal pointing toward the camera, including exactly sideways, gives 1;
    /// otherwise backFacingAlpha.
    /// </summary>
    float Facing(Vector3 w, Vector3 n, Vector3 camPos)
    {
        return Vector3.Dot(n, camPos - w) >= 0f ? 1f : backFacingAlpha;
    }

    /// <summary>
    /// Screen y is flipped before ScreenToPanel to turn the bottom-left screen origin into the
    /// panel's top-left; returns false until the layer is attached to a panel.
    /// </summary>
    bool ScreenToLayer(Vector2 screen, out Vector2 local)
    {
        local = Vector2.zero;
        if (layer == null || layer.panel == null) return false;
        var panelPos = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        local = layer.WorldToLocal(panelPos);
        return true;
    }
}
