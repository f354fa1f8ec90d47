/*
 * Paints the reference gizmo's handles for one frame into a Painter2D from a precomputed
 * ReferenceGizmoGeometry.Frame, with all positions in panel coordinates. Draw picks one handle set
 * by mode (axis arrows for Move, axis rings for Turn, otherwise the uniform size box) and then
 * adds the origin dot. Straight segments go through StrokeLine as filled quads rather than
 * Painter2D strokes, and ColorFor decides each axis's highlight from the hovered and grabbed
 * handles. The class holds no fields, so nothing carries over between calls.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shared triad/ring/box drawing for the reference gizmo, painting into a Painter2D.
/// Pure drawing functions; segments are drawn as filled quads.
/// </summary>
public static class GizmoFramePainter
{
    /// <summary>Draws the handles for the current mode (arrows, rings or size box), then the
    /// origin dot.</summary>
    public static void Draw(Painter2D p, ReferenceGizmoGeometry.Frame f,
        ReferenceGizmoGeometry.Mode mode,
        ReferenceGizmoGeometry.HandleId hovered, ReferenceGizmoGeometry.HandleId grabbed,
        Color highlight, float shaftWidth, float headLength, float headWidth,
        float ringWidth, float sizeBoxHalf, float originDotRadius,
        float backHalfDim, float degenerateDim)
    {
        // A missing painter, a missing frame or an invalid frame draws nothing at all, not even
        // the origin dot.
        if (p == null || f == null || !f.valid)
        {
            return;
        }
        if (mode == ReferenceGizmoGeometry.Mode.Move)
        {
            DrawArrows(p, f, hovered, grabbed, highlight, shaftWidth, headLength, headWidth, degenerateDim);
        }
        else if (mode == ReferenceGizmoGeometry.Mode.Turn)
        {
            DrawRings(p, f, hovered, grabbed, highlight, ringWidth, backHalfDim);
        }
        else
        {
            DrawSizeBox(p, f, hovered, grabbed, highlight, sizeBoxHalf);
        }
        // Drawn after the handles so the dot sits on top of them.
        DrawOriginDot(p, f, originDotRadius);
    }

    static void DrawArrows(Painter2D p, ReferenceGizmoGeometry.Frame f,
        ReferenceGizmoGeometry.HandleId hovered, ReferenceGizmoGeometry.HandleId grabbed,
        Color highlight, float shaftWidth, float headLength, float headWidth, float degenerateDim)
    {
        // shaft stops head_len short of the tip so the triangle tip lands exactly on tip coords
        for (int axis = 0; axis < 3; axis++)
        {
            Color color = ColorFor(axis, hovered, grabbed, highlight);
            // Degenerate arrows are faded rather than hidden, by scaling alpha with degenerateDim;
            // e.g. alpha 1 and a dim of 0.35 gives 0.35.
            if (f.arrowDegenerate[axis])
            {
                color.a *= degenerateDim;
            }
            Vector2 origin = f.originPanel;
            Vector2 tip = f.arrowTip[axis];
            Vector2 direction = tip - origin;
            // A tip within 0.01 px of the origin has no direction to normalize, so that arrow is
            // skipped entirely.
            if (direction.sqrMagnitude < 0.0001f)
            {
                continue;
            }
            direction.Normalize();
            Vector2 stop = tip - direction * headLength;
            StrokeLine(p, origin, stop, color, shaftWidth);
            // The normal is the direction turned 90 degrees, so the head's base is centred on
            // stop; e.g. headWidth 10 puts its corners 5 px to either side.
            Vector2 normal = new Vector2(-direction.y, direction.x);
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(tip);
            p.LineTo(stop + normal * (headWidth * 0.5f));
            p.LineTo(stop - normal * (headWidth * 0.5f));
            p.ClosePath();
            p.Fill();
        }
    }

    static void DrawRings(Painter2D p, ReferenceGizmoGeometry.Frame f,
        ReferenceGizmoGeometry.HandleId hovered, ReferenceGizmoGeometry.HandleId grabbed,
        Color highlight, float ringWidth, float backHalfDim)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            Vector2[] points = f.ringPoints[axis];
            bool[] behind = f.ringPointBehind[axis];
            if (points == null || behind == null)
            {
                continue;                               // degenerate ring — skipped
            }
            Color color = ColorFor(axis, hovered, grabbed, highlight);
            for (int index = 0; index < points.Length; index++)
            {
                // The modulo closes the ring: the last point joins back to point 0.
                int nextIndex = (index + 1) % points.Length;
                Color segmentColor = color;
                // A segment is dimmed only when both of its ends are behind, so a segment crossing
                // from front to back keeps full alpha.
                if (behind[index] && behind[nextIndex])
                {
                    segmentColor.a *= backHalfDim;      // back half is dimmed
                }
                StrokeLine(p, points[index], points[nextIndex], segmentColor, ringWidth);
            }
        }
    }

    static void DrawSizeBox(Painter2D p, ReferenceGizmoGeometry.Frame f,
        ReferenceGizmoGeometry.HandleId hovered, ReferenceGizmoGeometry.HandleId grabbed,
        Color highlight, float sizeBoxHalf)
    {
        // Unlike ColorFor, hovering Uniform highlights the box even while another handle is
        // grabbed.
        Color color = (hovered == ReferenceGizmoGeometry.HandleId.Uniform || grabbed == ReferenceGizmoGeometry.HandleId.Uniform)
            ? highlight
            : new Color(0.86f, 0.86f, 0.88f, 1f);
        // The connector from the origin to the box uses the box's hue at 0.45 alpha and a fixed
        // 1.6 width.
        StrokeLine(p, f.originPanel, f.sizeBoxPanel, new Color(color.r, color.g, color.b, 0.45f), 1.6f);
        Vector2 c = f.sizeBoxPanel;
        // h is half the side, so the box is a 2h square centred on sizeBoxPanel.
        float h = sizeBoxHalf;
        p.fillColor = color;
        p.BeginPath();
        p.MoveTo(new Vector2(c.x - h, c.y - h));
        p.LineTo(new Vector2(c.x + h, c.y - h));
        p.LineTo(new Vector2(c.x + h, c.y + h));
        p.LineTo(new Vector2(c.x - h, c.y + h));
        p.ClosePath();
        p.Fill();
    }

    static void DrawOriginDot(Painter2D p, ReferenceGizmoGeometry.Frame f, float radius)
    {
        p.fillColor = new Color(0.92f, 0.92f, 0.94f, 0.85f);
        p.BeginPath();
        p.Arc(f.originPanel, radius, Angle.Degrees(0f), Angle.Degrees(360f));
        p.ClosePath();
        p.Fill();
    }

    public static Color ColorFor(int axisIndex, ReferenceGizmoGeometry.HandleId hovered, ReferenceGizmoGeometry.HandleId grabbed, Color highlight)
    {
        // The axis index is cast straight to HandleId, so the three axis handles must have the
        // values 0, 1 and 2 used by the axis loops.
        ReferenceGizmoGeometry.HandleId self = (ReferenceGizmoGeometry.HandleId)axisIndex;
        // A grab wins over hover: while any handle is grabbed, hover is ignored and only the
        // grabbed axis highlights.
        if (grabbed == self || (grabbed == ReferenceGizmoGeometry.HandleId.None && hovered == self))
        {
            return highlight;
        }
        return ReferenceGizmoGeometry.AxisColor(axisIndex);
    }

    /// <summary>Draws the segment a-b as a filled quad of the given width.</summary>
    public static void StrokeLine(Painter2D p, Vector2 a, Vector2 b, Color c, float width)
    {
        Vector2 direction = b - a;
        // Segments shorter than 0.001 px are skipped, because a zero direction cannot be
        // normalized.
        if (direction.sqrMagnitude < 1e-6f)
        {
            return;
        }
        direction.Normalize();
        // The normal is scaled to half the width, so the quad reaches width/2 to each side; e.g. a
        // horizontal segment of width 4 has corners 2 px above and below it.
        Vector2 normal = new Vector2(-direction.y, direction.x) * (width * 0.5f);
        p.fillColor = c;
        p.BeginPath();
        p.MoveTo(a + normal);
        p.LineTo(b + normal);
        p.LineTo(b - normal);
        p.LineTo(a - normal);
        p.ClosePath();
        p.Fill();
    }
}
