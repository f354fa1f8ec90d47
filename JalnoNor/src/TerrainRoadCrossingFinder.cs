/*
 * Finds every place where road centrelines meet and clears pavement and stripes there. Find runs
 * two passes over the road list: Intersect records true crossings, including a road crossing
 * itself, and EndsOn then adds open ends that stop on or just short of another road. EndsOn skips
 * any spot already recorded for the same pair, so the intersection pass must run first.
 * MarkPavement then uses the finished list to set each curve's noStripe and noPave flags by arc
 * distance around every crossing.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds where road centrelines meet: crossings (two roads, or one road looping over itself)
/// and T junctions (an open road ending on another), and marks the pavement gaps that level
/// meetings need so one road's surface and stripes do not run through the other's.
/// </summary>
public static class TerrainRoadCrossingFinder
{
    /// <summary>
    /// Segments per bounding box: each pair of boxes is tested before its 32 by 32 segment pairs
    /// are.
    /// </summary>
    const int Chunk = 32;

    public static List<TerrainRoadCrossing> Find(List<TerrainRoad> roads, TerrainRoadDesign d)
    {
        var found = new List<TerrainRoadCrossing>();
        if (roads == null) return found;
        // j starts at i so each road is also paired with itself, which catches a loop or
        // switchback crossing its own path.
        for (int i = 0; i < roads.Count; i++)
            for (int j = i; j < roads.Count; j++)
            {
                TerrainRoad a = roads[i], b = roads[j];
                if (a == null || b == null || a.curve == null || b.curve == null) continue;
                Intersect(a, b, d, found);
            }
        // Ordered pairs are used because either road of a pair can be the branch whose end meets
        // the other.
        for (int i = 0; i < roads.Count; i++)
            for (int j = 0; j < roads.Count; j++)
                if (i != j && roads[i] != null && roads[j] != null && roads[i].curve != null && roads[j].curve != null)
                    EndsOn(roads[i], roads[j], d, found);
        return found;
    }

    // segment-by-segment intersections, culled by the boxes of runs of Chunk segments
    static void Intersect(TerrainRoad ra, TerrainRoad rb, TerrainRoadDesign d, List<TerrainRoadCrossing> found)
    {
        TerrainRoadCurve a = ra.curve, b = rb.curve;
        bool self = ra == rb;
        // Keeps a self-crossing from being found between nearby segments of the same stretch,
        // which touch at shared samples. For example, half paved 5 m and ds 0.5 m give a 12 m gap.
        float selfGap = self ? 2f * ra.HalfPaved(d) + 4f * a.ds : 0f;
        int na = a.SegmentCount, nb = b.SegmentCount;
        for (int ca = 0; ca < na; ca += Chunk)
        {
            Vector2 alo, ahi;
            Box(a, ca, Mathf.Min(na, ca + Chunk), out alo, out ahi);
            for (int cb = self ? ca : 0; cb < nb; cb += Chunk)
            {
                Vector2 blo, bhi;
                Box(b, cb, Mathf.Min(nb, cb + Chunk), out blo, out bhi);
                if (alo.x > bhi.x || blo.x > ahi.x || alo.y > bhi.y || blo.y > ahi.y) continue;
                for (int i = ca; i < Mathf.Min(na, ca + Chunk); i++)
                    for (int k = cb; k < Mathf.Min(nb, cb + Chunk); k++)
                    {
                        // k <= i drops each self pair's mirror and the segment against itself.
                        if (self && (k <= i || a.ArcDistance(a.s[i], a.s[k]) < selfGap)) continue;
                        float u, v;
                        if (!Segments(a.pos[i], a.pos[a.Next(i)], b.pos[k], b.pos[b.Next(k)], out u, out v)) continue;
                        // The crossing's arc positions are sample arc plus the fraction of one
                        // step, folded back onto the curve.
                        float sA = a.WrapS(a.s[i] + u * a.ds), sB = b.WrapS(b.s[k] + v * b.ds);
                        Vector2 p = Vector2.Lerp(a.pos[i], a.pos[a.Next(i)], u);
                        // A hit within 1 m of an earlier one for the same pair is treated as the
                        // same crossing.
                        if (Near(found, ra, rb, p, 1f)) continue;
                        var c = new TerrainRoadCrossing { roadA = ra, roadB = rb, sA = sA, sB = sB, point = p };
                        c.sine = Sine(a.TanAt(sA), b.TanAt(sB));
                        c.mode = TerrainRoadCrossing.ModeLevel;
                        TurnEndIntoJunction(c, d);
                        found.Add(c);
                    }
            }
        }
    }

    // a crossing right at an open road's end is that road meeting the other: a T junction
    static void TurnEndIntoJunction(TerrainRoadCrossing c, TerrainRoadDesign d)
    {
        if (c.roadA == c.roadB) return;
        // If roadA ends within roadB's half pavement plus 2 m of the crossing, it is already the
        // branch; otherwise the roads are swapped when roadB is the one ending, so roadA is always
        // the branch of a junction.
        if (AtEnd(c.roadA, c.sA, c.roadB.HalfPaved(d) + 2f)) { c.junction = true; return; }
        if (AtEnd(c.roadB, c.sB, c.roadA.HalfPaved(d) + 2f))
        {
            TerrainRoad r = c.roadA; c.roadA = c.roadB; c.roadB = r;
            float s = c.sA; c.sA = c.sB; c.sB = s;
            c.junction = true;
        }
    }

    static bool AtEnd(TerrainRoad r, float s, float within)
    {
        // A closed loop has no ends, so it is never a branch.
        return !r.curve.closed && (s <= within || s >= r.curve.length - within);
    }

    // open ends that stop on (or just short of) another road
    static void EndsOn(TerrainRoad branch, TerrainRoad trunk, TerrainRoadDesign d, List<TerrainRoadCrossing> found)
    {
        TerrainRoadCurve c = branch.curve;
        if (c.closed) return;
        for (int e = 0; e < 2; e++)
        {
            float sEnd = e == 0 ? 0f : c.length;
            Vector2 p = c.PosAt(sEnd);
            float sT, across;
            int seg;
            if (!trunk.curve.Nearest(p, out sT, out across, out seg)) continue;
            // The end must lie within the trunk's half pavement plus 1 m of its centreline.
            if (across > trunk.HalfPaved(d) + 1f) continue;
            Vector2 q = trunk.curve.PosAt(sT);
            // A wider radius here, both half pavements plus 2 m, keeps an end that already
            // produced a crossing from being added twice.
            if (Near(found, branch, trunk, q, branch.HalfPaved(d) + trunk.HalfPaved(d) + 2f)) continue;
            var x = new TerrainRoadCrossing { roadA = branch, roadB = trunk, sA = sEnd, sB = sT, point = q, junction = true };
            x.sine = Sine(c.TanAt(sEnd), trunk.curve.TanAt(sT));
            x.mode = TerrainRoadCrossing.ModeLevel;
            found.Add(x);
        }
    }

    /// <summary>
    /// Level meetings: the stripes of both roads stop across the other road; at a junction the
    /// branch's pavement also stops at the trunk's edge, so only the trunk is paved there.
    /// </summary>
    public static void MarkPavement(List<TerrainRoadCrossing> crossings, TerrainRoadDesign d)
    {
        if (crossings == null) return;
        foreach (TerrainRoadCrossing x in crossings)
        {
            if (x == null || x.roadA == null || x.roadB == null || x.IsOver()) continue;
            if (x.roadA.curve == null || x.roadB.curve == null) continue;
            // The sine is floored at minSkewSine so a very shallow angle cannot give an unbounded
            // reach.
            float sin = Mathf.Max(d.minSkewSine, x.sine);
            // Arc length along one road needed to cross the other's half pavement at this angle.
            // With half paved 4 m and sine 0.5, the reach is 8 m.
            float overA = x.roadB.HalfPaved(d) / sin, overB = x.roadA.HalfPaved(d) / sin;
            // Stripes clear 1 m past that reach; only the branch of a junction also loses
            // pavement, and -1 turns that off for roadB.
            Mark(x.roadA.curve, x.sA, overA + 1f, x.junction ? overA : -1f);
            Mark(x.roadB.curve, x.sB, overB + 1f, -1f);
        }
    }

    static void Mark(TerrainRoadCurve c, float s0, float stripeReach, float paveReach)
    {
        for (int i = 0; i < c.Count; i++)
        {
            // ArcDistance takes the shorter way round on a loop, so samples on both sides of the
            // start are covered.
            float dist = c.ArcDistance(c.s[i], s0);
            if (dist <= stripeReach) c.noStripe[i] = true;
            if (paveReach >= 0f && dist < paveReach) c.noPave[i] = true;
        }
    }

    static bool Near(List<TerrainRoadCrossing> found, TerrainRoad a, TerrainRoad b, Vector2 p, float radius)
    {
        foreach (TerrainRoadCrossing c in found)
        {
            bool pair = (c.roadA == a && c.roadB == b) || (c.roadA == b && c.roadB == a);
            if (pair && (c.point - p).sqrMagnitude < radius * radius) return true;
        }
        return false;
    }

    static float Sine(Vector2 ta, Vector2 tb)
    {
        // With unit tangents this is |sin| of the angle between them: 1 square on, 0 parallel.
        return Mathf.Abs(ta.x * tb.y - ta.y * tb.x);
    }

    static void Box(TerrainRoadCurve c, int from, int to, out Vector2 lo, out Vector2 hi)
    {
        // The box covers every segment's both ends via Next, including a loop's closing segment.
        lo = hi = c.pos[from];
        for (int i = from; i < to; i++)
        {
            Vector2 q = c.pos[c.Next(i)];
            lo = Vector2.Min(lo, Vector2.Min(c.pos[i], q));
            hi = Vector2.Max(hi, Vector2.Max(c.pos[i], q));
        }
    }

    // proper intersection of p0-p1 with q0-q1; u and v are the fractions along each
    static bool Segments(Vector2 p0, Vector2 p1, Vector2 q0, Vector2 q1, out float u, out float v)
    {
        u = v = 0f;
        Vector2 r = p1 - p0, s = q1 - q0;
        float den = r.x * s.y - r.y * s.x;
        // Parallel or nearly parallel segments, collinear overlaps included, are not reported.
        if (Mathf.Abs(den) < 1e-9f) return false;
        Vector2 w = q0 - p0;
        // Example: (0,0)-(2,0) against (1,-1)-(1,1) gives den 4, u 0.5 and v 0.5.
        u = (w.x * s.y - w.y * s.x) / den;
        v = (w.x * r.y - w.y * r.x) / den;
        // The upper bounds are exclusive, so a crossing exactly on a shared sample is counted on
        // the segment starting there only.
        return u >= 0f && u < 1f && v >= 0f && v < 1f;
    }
}
