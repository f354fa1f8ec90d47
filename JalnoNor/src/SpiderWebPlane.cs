/*
 * Fits a plane through a loop of 3D points, gives it a 2D basis, and converts points between 3D
 * and that plane's 2D coordinates. Fit chooses the center and the normal, and its center, u and v
 * outputs are the values To2D and To3D take. RayToPolygon works in those 2D coordinates and casts
 * from the origin, which is the fitted center.
 */
using System.Collections.Generic;
using UnityEngine;

public static class SpiderWebPlane
{
    public static bool Fit(List<Vector3> pts, Vector3 hint,
        out Vector3 center, out Vector3 normal, out Vector3 u, out Vector3 v)
    {
        // The outputs are set before any check, so a failed fit still leaves a usable default
        // frame.
        center = Vector3.zero; normal = Vector3.up; u = Vector3.right; v = Vector3.forward;
        if (pts == null || pts.Count < 3) return false;

        for (int i = 0; i < pts.Count; i++) center += pts[i];
        center /= pts.Count;

        // Newell's method: summing over every edge, with the last point wrapping back to the
        // first, gives twice the polygon's area along its normal. For (0,0,0),(1,0,0),(0,1,0) only
        // the edge (1,0,0)->(0,1,0) contributes, so acc.z is 1 and a loop that runs
        // counter-clockwise seen from +z gets a +z normal.
        Vector3 acc = Vector3.zero;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            Vector3 q = pts[(i + 1) % pts.Count];
            acc.x += (p.y - q.y) * (p.z + q.z);
            acc.y += (p.z - q.z) * (p.x + q.x);
            acc.z += (p.x - q.x) * (p.y + q.y);
        }
        // Collinear points, or a loop that folds back on itself, cancel out here. The fallback
        // uses the largest cross product of any two centered points, and the fit fails if even
        // that is near zero.
        if (acc.sqrMagnitude < 1e-14f)
        {
            Vector3 best = Vector3.zero; float bestSq = 0f;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    Vector3 c = Vector3.Cross(pts[i] - center, pts[j] - center);
                    if (c.sqrMagnitude > bestSq) { bestSq = c.sqrMagnitude; best = c; }
                }
            if (bestSq < 1e-14f) return false;
            acc = best;
        }
        acc.Normalize();
        // A near-zero hint keeps the sign that the point order gives; otherwise the normal is
        // flipped to the hint's side.
        if (hint.sqrMagnitude > 1e-10f && Vector3.Dot(acc, hint) < 0f) acc = -acc;
        normal = acc;
        u = TubeSweep.AnyPerpendicular(normal);
        v = Vector3.Cross(normal, u).normalized;
        return true;
    }

    public static Vector2 To2D(Vector3 p, Vector3 center, Vector3 u, Vector3 v)
    {
        Vector3 d = p - center;
        return new Vector2(Vector3.Dot(d, u), Vector3.Dot(d, v));
    }

    public static Vector3 To3D(Vector2 q, Vector3 center, Vector3 u, Vector3 v)
    {
        return center + u * q.x + v * q.y;
    }

    /// <summary>
    /// Casts a ray from the 2D origin at angle radians and returns the nearest positive distance to
    /// an edge, with that edge's index and the fraction t along it. Returns -1 and edge -1 when
    /// nothing is hit or the polygon has fewer than 3 points.
    /// </summary>
    public static float RayToPolygon(List<Vector2> poly, float angle, out int edge, out float t)
    {
        edge = -1; t = 0f;
        if (poly == null || poly.Count < 3) return -1f;
        Vector2 d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        float best = -1f;
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 p0 = poly[i];
            Vector2 seg = poly[(i + 1) % poly.Count] - p0;
            float denom = d.x * seg.y - d.y * seg.x;
            if (Mathf.Abs(denom) < 1e-9f) continue;
            // Solves d*s = p0 + seg*w with 2D cross products. For the edge (1,-1)->(1,1) at angle
            // 0, denom is 2, s is 1 and w is 0.5; edges parallel to the ray were skipped above.
            float s = (p0.x * seg.y - p0.y * seg.x) / denom;
            float w = (p0.x * d.y - p0.y * d.x) / denom;
            if (s <= 0f) continue;
            if (w < 0f || w > 1f) continue;
            if (best < 0f || s < best) { best = s; edge = i; t = w; }
        }
        return best;
    }
}
