/*
 * Describes tube-shaped pieces of a cable and builds their mesh. CableStrand is a polyline with a
 * radius per point, an up hint, cap flags and an integer role; Sleeve fills one with a short
 * cylinder whose ends are beveled. CableSweep.Sweep turns such a point list into triangles in a
 * TubeMeshBuffer: it merges near-duplicate points, computes a tangent and miter stretch per point,
 * carries a reference direction along the path, adds one vertex ring per point, stitches
 * neighbouring rings and can close the ends with discs. The scratch lists at the bottom are static
 * and reused by every call, so they hold data only for the duration of one Sweep.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CableStrand
{
    public const int RoleBody = 0;
    public const int RoleFlange = 1;
    public const int RoleBoot = 2;
    public const int RoleSleeve = 3;
    public const int RoleCollar = 4;
    public const int RoleSupport = 5;

    public List<Vector3> pos = new List<Vector3>();
    public List<float> rad = new List<float>();
    public Vector3 up = Vector3.up;
    public bool capStart;
    public bool capEnd;
    public int role;

    public int Count { get { return pos.Count; } }

    public CableStrand() { }
    public CableStrand(int role) { this.role = role; }

    public void Add(Vector3 p, float r)
    {
        pos.Add(p); rad.Add(r);
    }

    public float Length()
    {
        // Sum of segment lengths; zero with fewer than two points.
        float s = 0;
        for (int i = 1; i < pos.Count; i++) s += (pos[i] - pos[i - 1]).magnitude;
        return s;
    }

    public static CableStrand Sleeve(int role, Vector3 center, Vector3 axis,
                                     float length, float r, float bevel, Vector3 up)
    {
        CableStrand st = new CableStrand(role);
        // A near-zero axis falls back to world up.
        Vector3 a = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.up;
        float half  = Mathf.Max(1e-7f, length * 0.5f);
        // The bevel is capped at 45% of the half length so the inner points stay on their own side
        // of the center. Example: length 2, r 0.5, bevel 0.3 gives radius 0.2 at -1 and +1 and
        // radius 0.5 at -0.7 and +0.7 along the axis; with no bevel only the two end points are
        // added.
        float bev   = Mathf.Clamp(bevel, 0f, half * 0.45f);
        st.Add(center - a * half, Mathf.Max(1e-7f, r - bev));
        if (bev > 1e-7f) st.Add(center - a * (half - bev), r);
        if (bev > 1e-7f) st.Add(center + a * (half - bev), r);
        st.Add(center + a * half, Mathf.Max(1e-7f, r - bev));
        st.capStart = st.capEnd = true;
        st.up = up;
        return st;
    }
}

public static class CableSweep
{
    /// <summary>
    /// A point closer than this fraction of its radius to the previous kept point is merged into
    /// it.
    /// </summary>
    public static float mergeFraction = 0.02f;

    public static int Sweep(TubeMeshBuffer buf, int submesh, List<Vector3> pos, List<float> radius,
                            Vector3 up, int sides, float tile, float vStart,
                            bool capStart, bool capEnd)
    {
        // Same as the full overload with the texture wrapped once around the tube.
        return Sweep(buf, submesh, pos, radius, up, sides, tile, 1f, vStart, capStart, capEnd);
    }

    public static int Sweep(TubeMeshBuffer buf, int submesh, List<Vector3> pos, List<float> radius,
                            Vector3 up, int sides, float tile, float uRepeat, float vStart,
                            bool capStart, bool capEnd)
    {
        // Rounded to a whole number of at least one, so the seam's u values 0 and uRepeat meet at
        // a whole repeat.
        uRepeat = Mathf.Max(1f, Mathf.Round(uRepeat));
        if (buf == null || pos == null || radius == null || pos.Count < 2) return 0;
        sides = Mathf.Clamp(sides, 3, 48);
        // A zero or negative tile would divide by zero in the v coordinate, so it falls back to 1.
        if (tile <= 1e-9f) tile = 1f;

        axis.Clear(); rad.Clear();
        int n = Mathf.Min(pos.Count, radius.Count);
        for (int i = 0; i < n; i++)
        {
            float r = Mathf.Max(1e-7f, radius[i]);
            // Example: with r 0.5 and mergeFraction 0.02, a point within 0.01 of the last kept one
            // is skipped and only widens that point's radius to the larger of the two.
            if (axis.Count > 0 &&
                (pos[i] - axis[axis.Count - 1]).magnitude < Mathf.Max(1e-7f, r * mergeFraction))
            { rad[rad.Count - 1] = Mathf.Max(rad[rad.Count - 1], r); continue; }
            axis.Add(pos[i]); rad.Add(r);
        }
        int m = axis.Count;
        // Fewer than two distinct points leave no segment, so nothing is added.
        if (m < 2) return 0;

        tangent.Clear(); miter.Clear(); miterAxis.Clear();
        for (int i = 0; i < m; i++)
        {
            Vector3 tg; float s = 1f; Vector3 bx = Vector3.zero;
            if (i == 0)        tg = (axis[1] - axis[0]).normalized;
            else if (i == m-1) tg = (axis[m-1] - axis[m-2]).normalized;
            else
            {
                Vector3 a = (axis[i] - axis[i-1]).normalized;
                Vector3 b = (axis[i+1] - axis[i]).normalized;
                // Interior tangents bisect the incoming and outgoing directions; a full reversal,
                // where they cancel, keeps the incoming one.
                tg = a + b;
                if (tg.sqrMagnitude < 1e-8f) tg = a;
                else
                {
                    tg.Normalize();
                    float cos = Vector3.Dot(a, tg);
                    // Widens the ring across the bend so the tube keeps its width at the joint.
                    // Example: a 90 degree turn gives cos 0.707 and s about 1.41; minMiterCos caps
                    // s near 3.33 at sharp turns.
                    s = 1f / Mathf.Max(minMiterCos, cos);
                    // The part of the incoming direction across the tangent, which is the
                    // direction the ring is stretched along; zero means no stretch.
                    bx = a - tg * Vector3.Dot(a, tg);
                    if (bx.sqrMagnitude > 1e-10f) bx.Normalize();
                    else { bx = Vector3.zero; s = 1f; }
                }
            }
            if (tg.sqrMagnitude < 1e-12f) tg = i > 0 ? tangent[i-1] : Vector3.forward;
            tangent.Add(tg); miter.Add(s); miterAxis.Add(bx);
        }

        // The first reference direction is up with its tangent component removed, or any
        // perpendicular when up runs along the tangent.
        Vector3 c = up - tangent[0] * Vector3.Dot(up, tangent[0]);
        if (c.sqrMagnitude < 1e-10f) c = TubeSweep.AnyPerpendicular(tangent[0]);
        c.Normalize();

        // One extra vertex per ring: the last repeats the first position with u at uRepeat to
        // carry the texture seam.
        int ring = sides + 1;
        int vert0 = buf.VertexCount;
        float v = 0f, ang = Mathf.PI * 2f;

        Vector3 capU0 = c, capS0 = Vector3.zero, capU1 = c, capS1 = Vector3.zero;
        for (int i = 0; i < m; i++)
        {
            Vector3 t = tangent[i];
            if (i > 0)
            {
                // Each later ring reuses the previous direction projected onto its own plane,
                // which keeps rings from twisting between points.
                c = c - t * Vector3.Dot(c, t);
                if (c.sqrMagnitude < 1e-10f) c = TubeSweep.AnyPerpendicular(t);
                c.Normalize();
                // v grows by arc length, so vv repeats the texture once every tile units.
                v += (axis[i] - axis[i-1]).magnitude;
            }
            Vector3 side = Vector3.Cross(t, c);
            if (side.sqrMagnitude < 1e-12f) side = TubeSweep.AnyPerpendicular(t);
            else side.Normalize();

            // The first and last frames are kept so each cap's rim vertices sit at the same angles
            // as the tube ring beside it.
            if (i == 0) { capU0 = c; capS0 = side; }
            capU1 = c; capS1 = side;

            float r = rad[i];
            float vv = vStart + v / tile;
            float cosMit = miter[i]; Vector3 mb = miterAxis[i];
            Vector3 ap = axis[i];
            for (int s = 0; s < ring; s++)
            {
                float a = ang * s / sides;
                Vector3 u = (-Mathf.Cos(a) * c + Mathf.Sin(a) * side);
                Vector3 py = u;
                // Only the component along mb is scaled by the miter factor; the normal stays the
                // unstretched u, and factors barely above 1 are skipped.
                if (cosMit > 1.0001f) py = u + mb * (Vector3.Dot(u, mb) * (cosMit - 1f));
                buf.Add(ap + py * r, u, new Vector2((float)s / sides * uRepeat, vv));
            }
        }

        int tris = 0;
        for (int i = 0; i < m - 1; i++)
        {
            // Ring i starts at vert0 + i*ring because rings were added in order; each side quad
            // becomes two triangles, 2*sides*(m-1) in all.
            int a = vert0 + i * ring, b = a + ring;
            for (int s = 0; s < sides; s++)
            {
                buf.Tri(submesh, a + s,     b + s,     a + s + 1);
                buf.Tri(submesh, a + s + 1, b + s,     b + s + 1);
                tris += 2;
            }
        }

        // The start cap faces back along the first tangent, the end cap forward along the last.
        if (capStart) tris += Cap(buf, submesh, axis[0],   -tangent[0], capU0, capS0, rad[0],   sides, tile, false);
        if (capEnd)   tris += Cap(buf, submesh, axis[m-1],  tangent[m-1], capU1, capS1, rad[m-1], sides, tile, true);
        return tris;
    }

    static int Cap(TubeMeshBuffer buf, int submesh, Vector3 c, Vector3 normal,
                   Vector3 u, Vector3 side, float r, int sides, float tile, bool atEnd)
    {
        float ang = Mathf.PI * 2f;
        // Cap UVs form a disc around (0.5, 0.5) scaled by radius over tile, held between 0.05 and
        // 1; e.g. r 0.1 and tile 1 give 0.2.
        float distort = Mathf.Clamp(2f * r / tile, 0.05f, 1f);
        // Caps get their own vertices with the flat normal instead of sharing the tube rings.
        int center = buf.Add(c, normal, new Vector2(0.5f, 0.5f));
        int ring0 = buf.VertexCount;
        for (int s = 0; s <= sides; s++)
        {
            float a = ang * s / sides;
            Vector3 dir = -Mathf.Cos(a) * u + Mathf.Sin(a) * side;
            buf.Add(c + dir * r, normal, new Vector2(
                0.5f + 0.5f * Mathf.Sin(a) * distort,
                0.5f - 0.5f * Mathf.Cos(a) * distort));
        }
        for (int s = 0; s < sides; s++)
        {
            // Winding is reversed here because the end cap's normal points the opposite way to the
            // start cap's.
            if (atEnd) buf.Tri(submesh, center, ring0 + s + 1, ring0 + s);
            else       buf.Tri(submesh, center, ring0 + s,     ring0 + s + 1);
        }
        // One fan triangle per side.
        return sides;
    }

    static readonly List<Vector3> axis = new List<Vector3>();
    static readonly List<float> rad = new List<float>();
    static readonly List<Vector3> tangent = new List<Vector3>();
    static readonly List<float> miter = new List<float>();
    static readonly List<Vector3> miterAxis = new List<Vector3>();

    /// <summary>
    /// Lowest cosine used for the miter stretch, which bounds how far a ring can widen at a sharp
    /// bend.
    /// </summary>
    public static float minMiterCos = 0.3f;
}
