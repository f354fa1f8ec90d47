using System.Collections.Generic;
using UnityEngine;

// Corner wrap: a flat decal that reaches over a corner bends around it, so one segment stays on its
// own surface and a second segment lies on the adjacent one. Every surface query below is a
// physics raycast.
//
// A corner is detected by marching along a wrap axis: at each step the march direction is projected
// onto the current surface and the surface is re-hit a step further on. While the hit normal stays
// within the fold angle of the starting normal the march continues; once it turns past that angle,
// the crease point is located and the second segment's frame is the first one rotated about the
// crease. If the march covers the whole extent without such a turn, no fold is found.
public static class PbrDecalFold
{
    public const int WrapOff = 0;
    public const int WrapAcross = 1;
    public const int WrapAlong = 2;
    public const int WrapAround = 3;

    // March resolution: number of samples per side of the decal.
    public static int stepsPerSide = 32;

    // One rectangle segment, expressed in the same u/v frame the main decal uses.
    public class Fold
    {
        public bool found;
        public float distance;      // distance from the base origin to the fold line
        public Vector3 origin;      // the point on the fold line where this segment starts
        public Vector3 right;       // its u axis (already rotated onto its surface)
        public Vector3 up;          // its v axis
        public Vector3 forward;     // -normal
        public Vector3 along;       // unit direction from the fold line into this segment
        public Vector3 normal;
        public float reach;         // length of this segment beyond the fold line
    }

    // Traces the wrap along the u axis (Across) or v axis (otherwise) from the base decal's center,
    // both ways. `foldAngleDeg` is the wrap angle: hits within that many degrees of the starting
    // normal count as the same surface.
    public static void Find(Vector3 origin, Vector3 normal, Vector3 right, Vector3 up,
        float halfW, float halfH, int wrapMode, float foldAngleDeg, int mask, Fold plus, Fold minus)
    {
        // Both results are reset first, so a caller never sees a fold left over from an earlier
        // call.
        plus.found = false;
        minus.found = false;
        if (wrapMode == WrapOff) return;
        Vector3 axis = wrapMode == WrapAcross ? right : up;
        float extent = wrapMode == WrapAcross ? halfW : halfH;
        // A degenerate extent would produce a zero step and a march that never advances.
        if (extent <= 1e-6f) return;
        March(origin, normal, right, up, axis, extent, foldAngleDeg, mask, plus);
        March(origin, normal, right, up, -axis, extent, foldAngleDeg, mask, minus);
    }

    static void March(Vector3 origin, Vector3 n0, Vector3 right, Vector3 up, Vector3 axis,
        float extent, float foldAngleDeg, int mask, Fold into)
    {
        into.found = false;
        // The step is extent/stepsPerSide, so with a half-width of 0.5 and 32 steps each step is
        // 0.015625.
        float step = extent / Mathf.Max(4, stepsPerSide);
        float overshoot = step;
        // A hit counts as a new surface when dot(newN, n0) is below this value. At 45° that
        // threshold is 0.7071.
        float cosAngle = Mathf.Cos(foldAngleDeg * Mathf.Deg2Rad);

        Vector3 cur = origin;
        Vector3 curN = n0;
        // snap the start onto the surface when it can be hit
        if (Physics.Raycast(origin + n0 * overshoot, -n0, out RaycastHit h0, overshoot * 2f, mask))
        {
            cur = h0.point;
            curN = h0.normal;
        }

        float travelled = 0f;
        for (int i = 0; i < stepsPerSide; i++)
        {
            // the march direction projected onto the current surface
            Vector3 along = axis - curN * Vector3.Dot(axis, curN);
            // If the axis is parallel to the surface normal, there is no in-surface direction to
            // march in.
            if (along.sqrMagnitude < 1e-10f) return;
            along.Normalize();
            Vector3 lookFrom = cur + along * step;

            Vector3 newP, newN;
            float advance;
            // The three probes are tried in order: a wall directly ahead, then the same surface
            // continuing, then a face that drops away behind an outer edge. If none hits, the
            // march ends without a fold.
            if (Physics.Raycast(cur + curN * (step * 0.1f), along, out RaycastHit h1, step * 1.05f, mask))
            {
                newP = h1.point; newN = h1.normal; advance = h1.distance;          // a surface rises ahead
            }
            else if (Physics.Raycast(lookFrom + curN * overshoot, -curN, out RaycastHit h2, overshoot * 2f, mask))
            {
                newP = h2.point; newN = h2.normal; advance = step;                 // surface continues below
            }
            else if (Physics.Raycast(lookFrom - curN * step, -along, out RaycastHit h3, step * 1.5f, mask))
            {
                newP = h3.point; newN = h3.normal; advance = step;                 // edge falls away; surface behind
            }
            else
            {
                return;
            }

            // The comparison is against the starting normal and not the previous one. This lets a
            // gradual curve add up to a fold once its total turn passes the angle.
            if (Vector3.Dot(newN, n0) < cosAngle)
            {
                // the turn: find the crease point, where the second segment's origin sits
                Vector3 turnAxis = Vector3.Cross(n0, newN);
                // Opposite normals have no usable cross product, so no rotation axis can be
                // defined.
                if (turnAxis.sqrMagnitude < 1e-10f) return;
                turnAxis.Normalize();
                float crease = Crease(cur, along, newP, newN, step);

                // the secondary frame is the main one turned about the crease line
                Quaternion turn = Quaternion.AngleAxis(Vector3.SignedAngle(n0, newN, turnAxis), turnAxis);
                into.found = true;
                // Clamping keeps the fold line inside the decal, even though Crease may project up
                // to two steps ahead.
                into.distance = Mathf.Clamp(travelled + crease, 0f, extent);
                into.origin = cur + along * crease;
                into.normal = newN;
                into.right = turn * right;
                into.up = turn * up;
                into.forward = -newN;
                into.along = (turn * axis).normalized;
                // reach is the remainder of the extent past the fold. A fold at 0.3 on an extent
                // of 0.5 leaves a reach of 0.2.
                into.reach = Mathf.Max(0f, extent - into.distance);
                return;
            }

            cur = newP;
            curN = newN;
            travelled += advance;
            // travelled counts real distance along the surface, so curved or stepped paths still
            // stop at the decal's edge.
            if (travelled >= extent) return;    // the whole extent lies on one surface: no fold
        }
    }

    // Distance along the march ray from `c` to the plane through `cn` with normal `nn`,
    // clamped to [0, 2 * step].
    static float Crease(Vector3 c, Vector3 dir, Vector3 cn, Vector3 nn, float step)
    {
        float den = Vector3.Dot(nn, dir);
        // When the ray runs parallel to the new plane there is no intersection, so one full step
        // is used instead.
        if (Mathf.Abs(den) < 1e-6f) return step;
        return Mathf.Clamp(Vector3.Dot(nn, cn - c) / den, 0f, step * 2f);
    }

    // The decal's footprint as quads. With no wrap it is the flat rectangle; with one, the first
    // segment is cut at the fold distances and each found fold adds its own quad.
    public static void Outline(Vector3 origin, Vector3 right, Vector3 up, float halfW, float halfH,
        int wrapMode, Fold plus, Fold minus, List<Vector3[]> into)
    {
        into.Clear();
        bool across = wrapMode == WrapAcross;
        // Fold results are ignored when wrapping is off, even if their found flag was set earlier.
        bool any = wrapMode != WrapOff && ((plus != null && plus.found) || (minus != null && minus.found));
        if (!any)
        {
            into.Add(Quad(origin, right * halfW, up * halfH));
            return;
        }
        float main = across ? halfW : halfH;
        // A side with no fold keeps its full half-extent.
        float d = plus != null && plus.found ? plus.distance : main;
        float d2 = minus != null && minus.found ? minus.distance : main;
        Vector3 mainDir = across ? right : up;
        Vector3 crossDir = across ? up : right;
        float crossHalf = across ? halfH : halfW;

        // segment one spans [-d2, d] along the main axis
        Vector3 center = origin + mainDir * ((d - d2) * 0.5f);
        into.Add(Quad(center, mainDir * ((d + d2) * 0.5f), crossDir * crossHalf));

        if (plus != null && plus.found && plus.reach > 1e-6f)
        {
            Vector3 u2 = across ? plus.up : plus.right;
            into.Add(Quad(plus.origin + plus.along * (plus.reach * 0.5f), plus.along * (plus.reach * 0.5f), u2 * crossHalf));
        }
        if (minus != null && minus.found && minus.reach > 1e-6f)
        {
            Vector3 u2 = across ? minus.up : minus.right;
            into.Add(Quad(minus.origin + minus.along * (minus.reach * 0.5f), minus.along * (minus.reach * 0.5f), u2 * crossHalf));
        }
    }

    static Vector3[] Quad(Vector3 center, Vector3 halfA, Vector3 halfB)
    {
        // Corners run in order around the quad: -A-B, +A-B, +A+B, -A+B.
        return new[] { center - halfA - halfB, center + halfA - halfB, center + halfA + halfB, center - halfA + halfB };
    }
}
