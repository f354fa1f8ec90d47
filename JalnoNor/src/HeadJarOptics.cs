using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Refraction through the jar's glass wall, seen from above. Rays from the eye (at the viewing
/// distance from the jar's axis; 0 means infinitely far, parallel rays) enter the outer surface of
/// the front wall, bend in the glass, leave its inner surface and land on the paper lining the
/// inside of the back wall. For each landing point the Map keeps the paper angle (0 at the back
/// centre) and where the eye believes it sees it: the original ray's crossing of the plane
/// through the axis.
/// </summary>
public static class HeadJarOptics
{
    public const float GlassIndex = 1.5f;

    public class Map
    {
        /// <summary>The largest paper angle a ray through the front wall reaches, in degrees.</summary>
        public float usableHalfAngleDeg;
        public float[] paperAngleDeg;
        public float[] apparentXmm;

        /// <summary>Apparent position (mm across the centre plane) of a paper angle; NaN beyond the usable arc.</summary>
        public float ApparentX(float angleDeg)
        {
            if (paperAngleDeg == null || paperAngleDeg.Length < 2 || Mathf.Abs(angleDeg) > usableHalfAngleDeg) return float.NaN;
            int hi = Array.BinarySearch(paperAngleDeg, angleDeg);
            if (hi >= 0) return apparentXmm[hi];
            hi = ~hi;
            if (hi <= 0) return apparentXmm[0];
            if (hi >= paperAngleDeg.Length) return apparentXmm[paperAngleDeg.Length - 1];
            float t = (angleDeg - paperAngleDeg[hi - 1]) / Mathf.Max(1e-6f, paperAngleDeg[hi] - paperAngleDeg[hi - 1]);
            return Mathf.Lerp(apparentXmm[hi - 1], apparentXmm[hi], t);
        }
    }

    public static Map Solve(HeadJarSpec jar, float viewDistanceMm, int rays)
    {
        if (jar == null) return null;
        float ri = jar.InnerRadiusMm, ro = jar.OuterRadiusMm;
        if (ri <= 0f || ro < ri) return null;
        bool parallel = viewDistanceMm <= 0f;
        if (!parallel && viewDistanceMm <= ro) return null;
        rays = Mathf.Max(3, rays);
        var hits = new List<KeyValuePair<float, float>>();
        for (int k = 0; k < rays; k++)
        {
            float s = Mathf.Lerp(-1f, 1f, (k + 0.5f) / rays);
            Vector2 origin, dir;
            float apparent;
            if (parallel)
            {
                origin = new Vector2(s * ro * 0.9999f, -ro * 2f);
                dir = new Vector2(0f, 1f);
                apparent = origin.x;
            }
            else
            {
                float a = Mathf.Asin(ro / viewDistanceMm) * s * 0.9999f;
                origin = new Vector2(0f, -viewDistanceMm);
                dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                apparent = viewDistanceMm * Mathf.Tan(a);
            }
            if (!Trace(origin, dir, ri, ro, out Vector2 paper)) continue;
            hits.Add(new KeyValuePair<float, float>(Mathf.Atan2(paper.x, paper.y) * Mathf.Rad2Deg, apparent));
        }
        if (hits.Count < 2) return null;
        hits.Sort((p, q) => p.Key.CompareTo(q.Key));
        Map map = new Map { paperAngleDeg = new float[hits.Count], apparentXmm = new float[hits.Count] };
        for (int i = 0; i < hits.Count; i++)
        {
            map.paperAngleDeg[i] = hits[i].Key;
            map.apparentXmm[i] = hits[i].Value;
            map.usableHalfAngleDeg = Mathf.Max(map.usableHalfAngleDeg, Mathf.Abs(hits[i].Key));
        }
        return map;
    }

    static bool Trace(Vector2 o, Vector2 d, float ri, float ro, out Vector2 paper)
    {
        paper = Vector2.zero;
        if (!Hit(o, d, ro, false, out Vector2 p1)) return false;
        if (!Refract(d, p1.normalized, 1f / GlassIndex, out Vector2 d1)) return false;
        if (!Hit(p1 + d1 * 1e-4f, d1, ri, false, out Vector2 p2)) return false;
        if (!Refract(d1, p2.normalized, GlassIndex, out Vector2 d2)) return false;
        return Hit(p2 + d2 * 1e-4f, d2, ri, true, out paper);
    }

    /// <summary>First (or, from inside, the exit) crossing of a ray with a circle about the origin.</summary>
    static bool Hit(Vector2 o, Vector2 d, float r, bool far, out Vector2 p)
    {
        p = Vector2.zero;
        float b = Vector2.Dot(o, d), c = o.sqrMagnitude - r * r;
        float disc = b * b - c;
        if (disc < 0f) return false;
        float sq = Mathf.Sqrt(disc);
        float t = far ? -b + sq : -b - sq;
        if (t < 0f) return false;
        p = o + d * t;
        return true;
    }

    /// <summary>Snell's law with the surface normal n (any side) and eta = n1 / n2; false on total internal reflection.</summary>
    static bool Refract(Vector2 d, Vector2 n, float eta, out Vector2 t)
    {
        if (Vector2.Dot(n, d) > 0f) n = -n;
        float cosi = -Vector2.Dot(n, d);
        float k = 1f - eta * eta * (1f - cosi * cosi);
        t = Vector2.zero;
        if (k < 0f) return false;
        t = (eta * d + (eta * cosi - Mathf.Sqrt(k)) * n).normalized;
        return true;
    }
}
