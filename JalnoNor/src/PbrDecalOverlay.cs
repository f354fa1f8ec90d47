using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/*
 * Draws the decals onto the model: where each one lands, how big it really is.
 *
 * A decal is a flat stamp, so we trace the rectangle it projects onto whatever is under
 * it. A decal that folds over an edge keeps going on the other side, so its outline
 * comes in pieces - still one rectangle, just folded.
 *
 * The lines go through Painter2D onto one layer above the viewport, and NotesProjection
 * maps world points onto that layer.
 */
public class PbrDecalOverlay : MonoBehaviour
{
    public UIDocument uiDocument;
    public PbrDecalTool tool;
    public UIThemeController theme;

    public Color lineColor = new Color(0.92f, 0.94f, 1f, 0.55f);
    public Color handleFill = new Color(0.06f, 0.08f, 0.1f, 1f);
    public float lineWidth = 1.5f;
    public float selectedWidth = 2f;
    public float handleRadius = 5f;
    public float ringRadius = 6.5f;
    public float backFacingAlpha = 0.22f; // a surface turned away from the camera

    // A translucent copy of the decal being made, riding the cursor - so a decal that has
    // no size of its own already shows how big it will land, before it is placed. Only
    // while the decal tool is handling the mouse, and only when a decal is actually up
    // to be painted.
    public bool showGhost = true;

    public VisualElement layer;
    public bool shown;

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

    // Asks for a redraw while the overlay is shown.
    public void MarkDirty()
    {
        if (layer != null && shown) layer.MarkDirtyRepaint();
    }

    // ----------------------------------------------------------------- plumbing

    void EnsureLayer()
    {
        if (layer != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        // the scene layer if there is one, else the viewport overlay or the root
        VisualElement host = ViewportLayers.SceneLayer(uiDocument.rootVisualElement);
        if (host == null)
            host = uiDocument.rootVisualElement.Q("viewport-overlay") ?? uiDocument.rootVisualElement;

        layer = new VisualElement();
        layer.name = "pbrdecal-overlay";
        layer.pickingMode = PickingMode.Ignore; // the viewport under it must keep the mouse
        layer.style.position = Position.Absolute;
        layer.style.left = 0;
        layer.style.top = 0;
        layer.style.right = 0;
        layer.style.bottom = 0;
        layer.generateVisualContent += Draw;
        host.Add(layer);
    }

    /// <summary>
    /// Unhooks the draw callback and detaches the layer, so the UI tree keeps no element whose
    /// drawing points at a destroyed component.
    /// </summary>
    void OnDestroy()
    {
        if (layer != null)
        {
            layer.generateVisualContent -= Draw;
            if (layer.parent != null) layer.parent.Remove(layer);
        }
    }

    // ----------------------------------------------------------------- drawing

    readonly Vector3[] corners = new Vector3[4];
    readonly Vector2[] screen = new Vector2[4];
    readonly List<Vector3[]> pieces = new List<Vector3[]>();

    void Draw(MeshGenerationContext ctx)
    {
        // Nothing is drawn while hidden or before the tool, store, camera and model root exist.
        // The layer stays empty in that case.
        if (!shown || tool == null || tool.store == null) return;
        Camera cam = tool.ResolveCamera();
        Transform root = tool.ModelRoot();
        if (cam == null || root == null) return;

        Painter2D p = ctx.painter2D;
        p.lineCap = LineCap.Round;
        p.lineJoin = LineJoin.Round;

        // The theme is looked up lazily, including inactive objects. When none exists, a fixed
        // accent colour stands in.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccentVivid() : new Color(0.2f, 0.9f, 0.8f, 1f);
        Vector3 camPos = cam.transform.position;

        PbrDecalStore store = tool.store;
        for (int i = 0; i < store.items.Count; i++)
        {
            PbrDecalData d = store.items[i];
            // the selected one is the last drawn, so its outline sits on top
            if (d == null || d == tool.selected) continue;
            // Decals under the cursor use the accent colour at 0.7 alpha. All other unselected
            // decals use lineColor.
            Color col = d == tool.hover ? new Color(accent.r, accent.g, accent.b, 0.7f) : lineColor;
            DrawFootprint(p, cam, root, d, col, lineWidth, camPos);
        }

        PbrDecalData sel = tool.selected;
        if (sel != null)
        {
            DrawFootprint(p, cam, root, sel, accent, selectedWidth, camPos);
            DrawHandles(p, cam, root, sel, accent, camPos);
        }

        // What a new decal would look like here. Only while the cursor is on the model and
        // nothing is hovered or dragged - not over a shown decal, that would be two
        // rectangles at once.
        if (showGhost && tool.cursorOnModel && tool.hover == null
            && tool.hoverHandle == 0 && tool.dragKind == 0)
        {
            DrawGhost(p, cam, root, accent);
        }
    }

    /// <summary>
    /// Returns false for a point that cannot be mapped onto the layer. Every caller skips that
    /// shape rather than draw to a bad point.
    /// </summary>
    bool Project(Camera cam, Vector3 w, out Vector2 s)
    {
        return NotesProjection.WorldToLayer(cam, layer, w, out s);
    }

    // 1.0 on a face looking at the camera, a dark fraction on one turned away.
    // Nothing else in the world draws through a model, so without this the outlines on
    // the back of it stand out as much as the ones at the front.
    float Facing(PbrDecalBaker.Frame f, Vector3 camPos)
    {
        // The frame's forward points into the surface, so its negation faces outward. A camera on
        // the outward side (dot >= 0) counts as facing. For example, a dot of -0.3 gives
        // backFacingAlpha.
        Vector3 outward = -f.forward;
        float d = Vector3.Dot(outward, camPos - f.origin);
        return d >= 0f ? 1f : backFacingAlpha;
    }

    void DrawFootprint(Painter2D p, Camera cam, Transform root, PbrDecalData d, Color col, float width, Vector3 camPos)
    {
        PbrDecalBaker.Frame f = tool.FrameOf(d, root);
        if (f == null) return;
        float facing = Facing(f, camPos);
        // The facing fraction scales the caller's alpha. A back-facing outline in lineColor ends
        // up at 0.55 * 0.22 ≈ 0.12.
        p.strokeColor = new Color(col.r, col.g, col.b, col.a * facing);
        p.lineWidth = width;

        // ----- around a tube: two rails and two caps
        if (d.wrapMode == 3 && f.around.found)
        {
            DrawWrapBand(p, cam, f, col, camPos);
            return;
        }

        // Outline refills the shared pieces list on each call. Each piece is four corners in
        // drawing order.
        PbrDecalFold.Outline(f.origin, f.right, f.up, f.halfW, f.halfH,
            d.wrapMode, f.foldPlus, f.foldMinus, pieces);

        for (int k = 0; k < pieces.Count; k++)
        {
            Vector3[] c = pieces[k];
            // A piece with any corner that fails to project is dropped whole, so no rectangle is
            // ever drawn half-projected.
            bool ok = true;
            for (int i = 0; i < 4 && ok; i++) ok = Project(cam, c[i], out screen[i]);
            if (!ok) continue;
            p.BeginPath();
            p.MoveTo(screen[0]);
            for (int i = 1; i < 4; i++) p.LineTo(screen[i]);
            p.ClosePath();
            p.Stroke();
        }

        // a tick on the top edge, so the user can tell which way is up
        Vector2 a, b, left;
        if (tool.Corners(d, root, corners)
            && Project(cam, corners[2], out a) && Project(cam, corners[3], out b)
            && Project(cam, corners[0], out left))
        {
            // The tick starts at the top edge's midpoint and points 6 px back toward the middle of
            // the left edge, i.e. into the decal. The left-edge midpoint comes from corners 0 and
            // 2.
            Vector2 mid = (a + b) * 0.5f;
            Vector2 edge = (left + a) * 0.5f;
            Vector2 n = (mid - edge).normalized;
            p.BeginPath();
            p.MoveTo(mid - n * 6f);
            p.LineTo(mid);
            p.Stroke();
        }
    }

    void DrawWrapBand(Painter2D p, Camera cam, PbrDecalBaker.Frame f, Color col, Vector3 camPos)
    {
        PbrDecalWrapAround.Path pth = f.around;
        int segs = pth.Segments;
        for (int s = 0; s < segs; s++)
        {
            pth.Segment(s, out Vector3 mid, out Vector3 nrm, out float arc);
            // Half the band height along this segment's up direction gives the two rails, one
            // above and one below the path points.
            Vector3 up = pth.SegmentUp(s) * f.halfH;
            Vector3 a = pth.points[s], b = pth.points[s + 1];

            // A segment counts as back-facing unless the dot is >= 0. A NaN dot therefore also
            // dims the segment.
            bool back = !(Vector3.Dot(nrm, camPos - ((a + b) * 0.5f)) >= 0f);
            p.strokeColor = new Color(col.r, col.g, col.b, col.a * (back ? backFacingAlpha : 1f));

            Segment(p, cam, a + up, b + up);
            Segment(p, cam, a - up, b - up);
            // An open band gets end caps only on its first and last segments. A closed loop needs
            // none.
            if (!pth.closed && s == 0) Segment(p, cam, a - up, a + up);
            if (!pth.closed && s == segs - 1) Segment(p, cam, b - up, b + up);
        }

        // top mark at the seam
        Vector3 seamTop = f.origin + f.up * f.halfH;
        if (Project(cam, seamTop, out Vector2 t) && Project(cam, f.origin, out Vector2 c))
        {
            Vector2 n = (t - c).normalized;
            p.strokeColor = new Color(col.r, col.g, col.b, col.a * Facing(f, camPos));
            p.BeginPath();
            p.MoveTo(t - n * 6f);
            p.LineTo(t);
            p.Stroke();
        }
    }

    void Segment(Painter2D p, Camera cam, Vector3 a, Vector3 b)
    {
        if (!Project(cam, a, out Vector2 sa) || !Project(cam, b, out Vector2 sb)) return;
        p.BeginPath();
        p.MoveTo(sa);
        p.LineTo(sb);
        p.Stroke();
    }

    void DrawHandles(Painter2D p, Camera cam, Transform root, PbrDecalData d, Color col, Vector3 camPos)
    {
        PbrDecalBaker.Frame f = tool.FrameOf(d, root);
        // Both the frame and the four corners are required. Without either, no handles are drawn.
        if (f == null || !tool.Corners(d, root, corners)) return;

        float facing = Facing(f, camPos);

        // nine-slice borders are drawn as lines across the decal, so the user can see
        // what part of the art will move when they stretch it
        if (d.nineSlice) DrawSliceLines(p, cam, f, d, new Color(col.r, col.g, col.b, 0.45f * facing));

        // corners drag the size
        Color ring = new Color(col.r, col.g, col.b, facing);
        for (int i = 0; i < 4; i++)
        {
            if (!Project(cam, corners[i], out Vector2 s)) continue;
            // Handle ids: 1 is the ring and 2 to 5 are corners 0 to 3. A corner lights up while
            // hovered or while it is being dragged.
            bool active = tool.hoverHandle == 2 + i
                || (tool.dragKind == PbrDecalTool.DragScale && tool.dragCorner == i);
            p.fillColor = active ? ring : new Color(handleFill.r, handleFill.g, handleFill.b, facing);
            p.strokeColor = ring;
            p.lineWidth = 2f;
            p.BeginPath();
            // Active handles are drawn 1.3 times larger. With the default radius of 5, that is 6.5
            // px.
            p.Arc(s, active ? handleRadius * 1.3f : handleRadius, Angle.Turns(0f), Angle.Turns(1f));
            p.Fill();
            p.Stroke();
        }

        // the ring handle on its stick
        if (tool.RingPoint(d, root, out Vector3 rim, out Vector3 top)
            && Project(cam, rim, out Vector2 r) && Project(cam, top, out Vector2 knob))
        {
            p.strokeColor = ring;
            p.lineWidth = 1.5f;
            p.BeginPath(); p.MoveTo(knob); p.LineTo(r); p.Stroke();

            bool active = tool.hoverHandle == 1 || tool.dragKind == PbrDecalTool.DragRotate;
            p.fillColor = active ? ring : new Color(handleFill.r, handleFill.g, handleFill.b, facing);
            p.lineWidth = 2f;
            p.BeginPath();
            p.Arc(r, active ? ringRadius * 1.3f : ringRadius, Angle.Turns(0f), Angle.Turns(1f));
            p.Fill();
            p.Stroke();
        }
    }

    void DrawSliceLines(Painter2D p, Camera cam, PbrDecalBaker.Frame f, PbrDecalData d, Color c)
    {
        // Borders come in world units on the decal plane. Each line is then measured inward from
        // the matching edge.
        Vector4 b = PbrDecalSlice.BorderWorld(d, f.decal, f.halfW, f.halfH);
        // border order is (left, right, bottom, top) for (-X, +X, -Y, +Y)
        float left = d.flipX ? b.y : b.x, right = d.flipX ? b.x : b.y;
        float bottom = d.flipY ? b.w : b.z, top = d.flipY ? b.z : b.w;

        float[] xs = { -f.halfW + left, f.halfW - right };
        float[] ys = { -f.halfH + bottom, f.halfH - top };

        p.strokeColor = c;
        p.lineWidth = 1f;
        for (int i = 0; i < 2; i++)
        {
            // Vertical slice lines run the full height at each x. The loop below draws the
            // horizontal ones across the full width.
            if (Project(cam, f.origin + f.right * xs[i] - f.up * f.halfH,
                            out Vector2 a) &&
                Project(cam, f.origin + f.right * xs[i] + f.up * f.halfH, out Vector2 z))
            { p.BeginPath(); p.MoveTo(a); p.LineTo(z); p.Stroke(); }
            if (Project(cam, f.origin + f.up * ys[i] - f.right * f.halfW,
                            out Vector2 a2) &&
                Project(cam, f.origin + f.up * ys[i] + f.right * f.halfW, out Vector2 z2))
            { p.BeginPath(); p.MoveTo(a2); p.LineTo(z2); p.Stroke(); }
        }
    }

    // ----------------------------------------------------------------- ghost

    // A decal with no size of its own takes the asset's default size, shaped by its aspect.
    void DrawGhost(Painter2D p, Camera cam, Transform root, Color accent)
    {
        PbrDecal asset = tool.CurrentDecal();
        if (asset == null) return;

        // what Place would bake right now: the active defaults, the asset, this placement
        PbrDecalData ghost = tool.next.Clone();
        ghost.decalName = asset.decalName;
        ghost.localPos = root.InverseTransformPoint(tool.cursorWorld);
        ghost.localNormal = root.InverseTransformDirection(tool.cursorNormal).normalized;
        // The camera's right axis orients the ghost, so it appears upright on screen.
        ghost.SetRightFromHint(root.InverseTransformDirection(cam.transform.right));

        if (ghost.width <= 0f || ghost.height <= 0f)
        {
            // The longer side gets defaultSize. For example, with size 1 and aspect 2 the ghost is
            // 1 × 0.5, and with aspect 0.5 it is 0.5 × 1.
            float a = asset.Aspect();
            ghost.width = asset.defaultSize * (a >= 1f ? 1f : a);
            ghost.height = asset.defaultSize * (a >= 1f ? 1f / a : 1f);
        }

        DrawFootprint(p, cam, root, ghost, new Color(accent.r, accent.g, accent.b, 0.45f), 1f,
            cam.transform.position);
    }
}
