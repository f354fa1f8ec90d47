/*
 * Works on 2D outlines stored as vertex arrays. SignedArea gives orientation, Ccw flips a
 * clockwise outline, and Triangulate clips ears to return a flat list of index triples into the
 * original array. Triangulate's convexity test assumes counter-clockwise order, which Ccw
 * supplies.
 */
using System.Collections.Generic;
using UnityEngine;

// Small polygon helpers for the road pavement builder. Triangulate() is ear clipping
// over a counter-clockwise outline; reflex corners are skipped as ears.
public static class TerrainRoadPolygon
{
    public static float SignedArea(Vector2[] p)
    {
        float a = 0f;
        for (int i = 0; i < p.Length; i++)
        {
            Vector2 u = p[i], v = p[(i + 1) % p.Length];
            a += u.x * v.y - v.x * u.y;
        }
        // Shoelace sum halved, positive for counter-clockwise with y up; the unit square
        // (0,0),(1,0),(1,1),(0,1) gives 1.
        return a * 0.5f;
    }

    public static Vector2[] Ccw(Vector2[] p)
    {
        // Null input, fewer than three points, or an outline already counter-clockwise (zero area
        // included) returns the same array; otherwise a reversed copy.
        if (p == null || p.Length < 3 || SignedArea(p) >= 0f) return p;
        Vector2[] rev = new Vector2[p.Length];
        for (int i = 0; i < p.Length; i++) rev[i] = p[p.Length - 1 - i];
        return rev;
    }

    public static List<int> Triangulate(Vector2[] p)
    {
        List<int> tris = new List<int>();
        if (p == null || p.Length < 3) return tris;
        List<int> idx = new List<int>();
        for (int i = 0; i < p.Length; i++) idx.Add(i);
        int guard = 0;
        while (idx.Count > 3 && guard++ < 10000)
        {
            bool moved = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int a = idx[(i - 1 + idx.Count) % idx.Count];
                int b = idx[i];
                int c = idx[(i + 1) % idx.Count];
                Vector2 A = p[a], B = p[b], C = p[c];
                // Collinear corners fail this test too, so they are never clipped.
                if (Cross(B - A, C - B) <= 1e-9f) continue;          // reflex — skip
                bool ear = true;
                for (int j = 0; j < idx.Count; j++)
                {
                    int v = idx[j];
                    if (v == a || v == b || v == c) continue;
                    // InTri counts edges as inside, so a vertex on the candidate's boundary also
                    // blocks it.
                    if (InTri(p[v], A, B, C)) { ear = false; break; }
                }
                if (!ear) continue;
                tris.Add(a); tris.Add(b); tris.Add(c);
                idx.RemoveAt(i);
                moved = true;
                break;
            }
            if (!moved) break;                                       // no ear found — bail
        }
        // For the unit square, the first pass clips corner 0 as triangle 3,0,1, leaving 1,2,3 for
        // here. If the loop bailed with more than three vertices left, only part of the outline is
        // covered.
        if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
        return tris;
    }

    static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

    static bool InTri(Vector2 q, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = Cross(b - a, q - a);
        float d2 = Cross(c - b, q - b);
        float d3 = Cross(a - c, q - c);
        return d1 >= 0f && d2 >= 0f && d3 >= 0f;
    }
}
