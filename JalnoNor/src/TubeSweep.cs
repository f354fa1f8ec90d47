using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sweeps a polygon ring along a 3D path. The mesh half of the hair and fur tool.
///
/// A hair strand is not a stick and not a quad strip. It is a tube: a circle of vertices
/// walking down the strand, bent into its curve, tapering from root to tip. Two such tubes
/// side by side are what let one strand hide behind another as the view turns, which is the
/// whole point of doing any of this in 3D rather than in screen space.
///
/// Static and allocation-light by design. The caller thinks about a strand tens of thousands
/// of times while the brush drags, so nothing here holds state between calls beyond four
/// lists it reuses.
/// </summary>
public static class TubeSweep
{
    /// <summary>
    /// Two path points closer together than this fraction of the local radius are treated as
    /// the same point and the second is dropped. Without it the stroke sampler can hand over
    /// runs of near-duplicates while the mouse is still, and the Frenet frame then divides by
    /// nothing.
    /// </summary>
    public static float mergeFraction = 0.05f;

    // Reused across calls. The tool sweeps thousands of strands per stroke, and allocating
    // these per call is the difference between a editor that scribbles smoothly and one that
    // hitches.
    static readonly List<Vector3> axis = new List<Vector3>();
    /// <summary>
    /// Parallel to axis: one radius per kept point, already floored at 1e-7 so a zero or negative
    /// input radius never yields a collapsed ring.
    /// </summary>
    static readonly List<float> rad = new List<float>();
    /// <summary>
    /// Parallel to axis; holds Vector3.zero where no surface normal was given, which the root frame
    /// seeding treats as "no constraint".
    /// </summary>
    static readonly List<Vector3> snorm = new List<Vector3>();
    static readonly List<Vector3> tangent = new List<Vector3>();

    /// <summary>
    /// Appends one tube to <paramref name="buf"/>.
    /// </summary>
    /// <param name="pos">Path points for this strand, root first.</param>
    /// <param name="radius">Tube radius at each path point, same count as <paramref name="pos"/>.</param>
    /// <param name="surfaceNormal">
    /// World-space surface normal at each path point. Optional but worth supplying: it pins the
    /// twist of the tube around its own axis, so a strand that hugs a seam keeps its shape
    /// instead of corkscrewing. Pass null and the frame is chosen by minimum rotation, which is
    /// still seam-stable, just less intuitive to reason about.
    /// </param>
    /// <param name="sides">Ring resolution, clamped to 3..32.</param>
    /// <param name="tile">
    /// World units per V repeat, so the texture flows along the strand rather than stretching to
    /// fit it. Pass the texture height so a 512 px band tiles every 512 units.
    /// </param>
    /// <param name="capTip">A small fan closing the last segment, for a rounded-off point.</param>
    /// <param name="color">
    /// Per-vertex colour (RGB brightness, A density) written on every vertex of the tube. Used
    /// for the pile: the depth engraving and the two normal variants both ride here, and they
    /// must be constant along one strand. Null leaves the buffer's own default in place.
    /// </param>
    /// <returns>Triangle count added.</returns>
    public static int Sweep(
        TubeMeshBuffer buf,
        int submesh,
        List<Vector3> pos,
        List<float> radius,
        List<Vector3> surfaceNormal,
        int sides,
        float tile,
        bool capTip,
        Color32? color = null)
    {
        // Fewer than two points gives no segment, so nothing is appended and the buffer is left
        // untouched.
        if (buf == null || pos == null || radius == null || pos.Count < 2)
            return 0;

        // Sides below 3 cannot enclose a tube; the upper bound caps vertices per ring at 33
        // including the seam copy.
        sides = Mathf.Clamp(sides, 3, 32);
        // A zero or negative tile would divide V by nothing, so it falls back to one world unit
        // per repeat.
        if (tile <= 1e-9f) tile = 1f;

        // Drop near-duplicate points first. Everything downstream - tangent, rotation minimising
        // frame, twist along length - is undefined at a zero-length segment, and the result there
        // was either a NaN or, worse, a kink that snapped the frame 180 degrees and flipped every
        // ring behind it inside out.
        axis.Clear(); rad.Clear(); snorm.Clear();
        int n;
        {
            // Mismatched list lengths are tolerated by sweeping only the shorter common prefix.
            int sn = Mathf.Min(pos.Count, radius.Count);
            var lastKept = Vector3.zero;
            for (int i = 0; i < sn; i++)
            {
                float r = Mathf.Max(1e-7f, radius[i]);
                // The merge distance is measured from the last kept point, not the previous input
                // point, so a slow drift of tiny steps still gets through once it adds up.
                // Example: r = 2 and mergeFraction 0.05 drops points within 0.1 of the last kept
                // one.
                if (axis.Count > 0 && (pos[i] - lastKept).magnitude < Mathf.Max(1e-7f, r * mergeFraction))
                    continue;
                axis.Add(pos[i]); rad.Add(r);
                // Surface normals may be shorter than pos; missing entries become zero rather than
                // throwing.
                Vector3 sn2 = surfaceNormal != null && i < surfaceNormal.Count ? surfaceNormal[i] : Vector3.zero;
                snorm.Add(sn2);
                lastKept = pos[i];
            }
        }
        n = axis.Count;
        // Merging can reduce a moving path to a single point, which again has no segment to sweep.
        if (n < 2) return 0;

        // Tangent at each ring: central difference, so the tube bends smoothly rather than
        // kinking at every sample the cursor reports.
        tangent.Clear();
        for (int i = 0; i < n; i++)
        {
            Vector3 tg;
            // Ends use one-sided differences because there is no neighbour on the far side.
            if (i == 0) tg = axis[1] - axis[0];
            else if (i == n - 1) tg = axis[n - 1] - axis[n - 2];
            else tg = axis[i + 1] - axis[i - 1];
            if (tg.sqrMagnitude < 1e-16f)
                // A path that doubles back gives a zero central difference. Reuse the last
                // tangent rather than NaN.
                tg = i > 0 ? tangent[i - 1] : Vector3.forward;
            tangent.Add(tg.normalized);
        }

        // Rotation-minimising frame, transported along the path. Seeded from the surface normal
        // at the root so the U=0 side of the tube faces the way the stroke was struck; without
        // the seed the first ring's twist is arbitrary and every strand has a different one.
        var normal = snorm[0];
        // Projects the seed normal into the plane of the first tangent so the frame starts
        // orthogonal.
        normal -= tangent[0] * Vector3.Dot(normal, tangent[0]);
        // A missing or tangent-parallel surface normal projects to nearly zero; fall back to a
        // fixed perpendicular.
        if (normal.sqrMagnitude < 1e-10f) normal = AnyPerpendicular(tangent[0]);
        normal.Normalize();

        // Example: sides = 8 gives 9 vertices per ring, the ninth sitting on the first with U = 1
        // instead of 0.
        int ringLen = sides + 1;                       // seam vertex repeated for clean U
        int baseVert = buf.VertexCount;

        // --- vertices
        float arc = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector3 t = tangent[i];
            if (i > 0)
            {
                // Remove the along-path component, then renormalise. Equivalent to a full
                // double-reflection transport for the shallow curves a strand makes, and it
                // cannot accumulate a twist error over a long root-to-tip sweep the way naive
                // cross-product transport does.
                normal -= t * Vector3.Dot(normal, t);
                if (normal.sqrMagnitude < 1e-10f) normal = AnyPerpendicular(t);
                normal.Normalize();
                // Arc length accumulates over kept points only, so merged duplicates add no V.
                arc += (axis[i] - axis[i - 1]).magnitude;
            }
            Vector3 binormal = Vector3.Cross(t, normal);
            if (binormal.sqrMagnitude < 1e-12f)
                binormal = AnyPerpendicular(t);
            else
                binormal.Normalize();

            float r = rad[i];
            // Tile in world units past here, not in samples. Two strands of the same 30 units
            // then wrap the same way, which is what keeps a sheared crown looking woven rather
            // than herringboned.
            float v = arc / tile;
            Vector3 center = axis[i];

            for (int s = 0; s < ringLen; s++)
            {
                float a = (2f * Mathf.PI) * s / sides;
                // At s = 0 the direction is minus the normal, so the U=0 seam lies on the side
                // opposite the surface normal.
                Vector3 dir = -Mathf.Cos(a) * normal + Mathf.Sin(a) * binormal;
                var place = new Vector2((float)s / sides, v);
                if (color.HasValue)
                    buf.Add(center + dir * r, dir, place, color.Value);
                else
                    buf.Add(center + dir * r, dir, place);
            }
        }

        // --- quads
        int tris = 0;
        for (int i = 0; i < n - 1; i++)
        {
            // Indices rely on every ring having been appended in order with exactly ringLen
            // vertices after baseVert.
            int r0 = baseVert + i * ringLen;
            int r1 = r0 + ringLen;
            for (int s = 0; s < sides; s++)
            {
                // Each quad between rings i and i+1 becomes two triangles; s + 1 reaches the seam
                // copy, so no wrap-around index is needed.
                buf.Tri(submesh, r0 + s, r1 + s, r0 + s + 1);
                buf.Tri(submesh, r0 + s + 1, r1 + s, r1 + s + 1);
                tris += 2;
            }
        }

        // --- cap
        if (capTip)
        {
            int last = baseVert + (n - 1) * ringLen;
            Vector3 tg = tangent[n - 1];
            // The tip sits 0.6 radii beyond the last centre along the tangent, and its V continues
            // the same world-unit tiling.
            Vector3 tipPos = axis[n - 1] + tg * rad[n - 1] * 0.6f;
            var tipPlace = new Vector2(0.5f, (arc / tile) + rad[n - 1] * 0.6f / tile);
            int tipIdx = color.HasValue
                ? buf.Add(tipPos, tg, tipPlace, color.Value)
                : buf.Add(tipPos, tg, tipPlace);
            for (int s = 0; s < sides; s++)
            {
                // Fans from the last ring to a single tip vertex, adding one triangle per side.
                buf.Tri(submesh, last + s, tipIdx, last + s + 1);
                tris++;
            }
        }

        return tris;
    }

    /// <summary>
    /// Any unit vector perpendicular to t. Used when no surface normal constrains the
    /// frame, and so deliberately arbitrary but stable for a given t.
    /// </summary>
    public static Vector3 AnyPerpendicular(Vector3 t)
    {
        // Cross against whichever world axis is least parallel to t.
        Vector3 p = Vector3.Cross(t, Vector3.up);
        // Falls through to further axes only when t is nearly parallel to the previous one; a zero
        // t still returns zero.
        if (p.sqrMagnitude < 1e-10f) p = Vector3.Cross(t, Vector3.right);
        if (p.sqrMagnitude < 1e-10f) p = Vector3.Cross(t, Vector3.forward);
        return p.normalized;
    }
}
