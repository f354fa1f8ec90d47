using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Leaf
{
    // Ear-clipping triangulation of a simple polygon (a leaf outline or a
    // piece of one). Triangles come out as index triples into the polygon,
    // wound the same way as the polygon.
    public static class LeafTriangulator
    {
        // The z of the 2D cross product: > 0 when b turns left of a.
        public static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        // forced counts the ears cut with no valid ear left (a self-touching
        // or degenerate outline); each such triangle may overlap others.
        public static List<int> Triangulate(List<Vector2> poly, out int forced)
        {
            return Clip(poly, 0, out forced);
        }

        // Tries several starting corners and keeps the cut with the fewest
        // forced ears, then the fattest thinnest triangle. missed is the
        // forced count of the kept cut.
        public static List<int> TriangulateBest(List<Vector2> poly, out int missed)
        {
            missed = 0;
            if (poly == null || poly.Count < 3) return new List<int>();
            int n = poly.Count;
            int tries = Mathf.Min(n, 16);
            List<int> best = null;
            int bestForced = int.MaxValue;
            float bestAngle = -1f;
            for (int k = 0; k < tries; k++)
            {
                int start = k * n / tries;
                int forced;
                List<int> tris = Clip(poly, start, out forced);
                float angle = MinAngle(poly, tris);
                if (forced < bestForced || (forced == bestForced && angle > bestAngle))
                {
                    best = tris;
                    bestForced = forced;
                    bestAngle = angle;
                }
                if (bestForced == 0 && bestAngle > 25f) break;
            }
            missed = bestForced;
            return best;
        }

        static List<int> Clip(List<Vector2> poly, int start, out int forced)
        {
            forced = 0;
            var tris = new List<int>();
            if (poly == null || poly.Count < 3) return tris;
            int n = poly.Count;
            float area = 0f;
            for (int i = 0; i < n; i++) area += Cross(poly[i], poly[(i + 1) % n]);
            float orient = area >= 0f ? 1f : -1f;

            var idx = new List<int>(n);
            for (int i = 0; i < n; i++) idx.Add((start + i) % n);
            int guard = 0;
            while (idx.Count > 3 && guard++ < n * n)
            {
                int m = idx.Count;
                int ear = -1;
                for (int i = 0; i < m; i++)
                {
                    if (IsEar(poly, idx, i, orient)) { ear = i; break; }
                }
                if (ear < 0)
                {
                    // No clean ear: cut the corner that is least reflex.
                    float bestTurn = float.MinValue;
                    for (int i = 0; i < m; i++)
                    {
                        Vector2 a = poly[idx[(i + m - 1) % m]], b = poly[idx[i]], c = poly[idx[(i + 1) % m]];
                        float turn = orient * Cross(b - a, c - b);
                        if (turn > bestTurn) { bestTurn = turn; ear = i; }
                    }
                    forced++;
                }
                int mm = idx.Count;
                tris.Add(idx[(ear + mm - 1) % mm]);
                tris.Add(idx[ear]);
                tris.Add(idx[(ear + 1) % mm]);
                idx.RemoveAt(ear);
            }
            if (idx.Count == 3)
            {
                tris.Add(idx[0]);
                tris.Add(idx[1]);
                tris.Add(idx[2]);
            }
            return tris;
        }

        static bool IsEar(List<Vector2> poly, List<int> idx, int i, float orient)
        {
            int m = idx.Count;
            int ia = idx[(i + m - 1) % m], ib = idx[i], ic = idx[(i + 1) % m];
            Vector2 a = poly[ia], b = poly[ib], c = poly[ic];
            if (orient * Cross(b - a, c - b) <= 1e-9f) return false;
            for (int k = 0; k < m; k++)
            {
                int ip = idx[k];
                if (ip == ia || ip == ib || ip == ic) continue;
                Vector2 p = poly[ip];
                if (p == a || p == b || p == c) continue;
                if (orient * Cross(b - a, p - a) >= 0f && orient * Cross(c - b, p - b) >= 0f && orient * Cross(a - c, p - c) >= 0f)
                    return false;
            }
            return true;
        }

        static float MinAngle(List<Vector2> poly, List<int> tris)
        {
            float min = 180f;
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                Vector2 a = poly[tris[t]], b = poly[tris[t + 1]], c = poly[tris[t + 2]];
                min = Mathf.Min(min, Vector2.Angle(b - a, c - a));
                min = Mathf.Min(min, Vector2.Angle(a - b, c - b));
                min = Mathf.Min(min, Vector2.Angle(a - c, b - c));
            }
            return min;
        }
    }
}
