using System.Collections.Generic;
using UnityEngine;

// The line's vertical design: ground under it, elevation along it, how
// crossings are settled, which parts stand on a structure, and where the
// normal cut next to a structure ends. Everything is written into the
// lines' curves.
public static class TerrainRoadProfiler
{
    // Samples the ground under the line and builds its bare profile. Water
    // falls with the ground so it keeps draining; other lines are smoothed
    // and held to their maximum grade.
    public static void BaseProfile(TerrainRoad r, TerrainRoadSpace sp, float[] baseField, TerrainRoadDesign d)
    {
        TerrainRoadCurve cu = r.curve;
        if (cu == null || !cu.Usable()) return;
        int n = cu.Count;

        for (int i = 0; i < n; i++)
        {
            cu.ground[i] = sp.SampleMeters(baseField, sp.ClampPlan(cu.pos[i]));
            cu.crown[i] = 1f;
            cu.structure[i] = false;
            cu.noStripe[i] = false;
            cu.noPave[i] = false;
            cu.cutDist[i] = 1e9f;
            cu.cutWing[i] = 0f;
        }

        // Ground is smoothed before any grade limit, so a single spike in the sampled heights
        // can't set the grade of the whole line.
        float[] raw = MovingAverage(cu.ground, d.smoothWindow, cu.ds, cu.closed);
        float[] g = raw;

        if (r.IsWater())
        {
            // A closed line is level at its lowest point; an open one never
            // climbs along its direction. The surface sits below the ground
            // and the crown turns into a bed of the water's depth.
            if (cu.closed)
            {
                float lo = float.MaxValue;
                for (int i = 0; i < n; i++) lo = Mathf.Min(lo, g[i]);
                for (int i = 0; i < n; i++) g[i] = lo;
            }
            else for (int i = 1; i < n; i++) g[i] = Mathf.Min(g[i], g[i - 1]);

            float half = r.HalfPaved(d);
            float depth = r.WaterDepth(d) + d.waterFreeboard;
            for (int i = 0; i < n; i++)
            {
                cu.z[i] = g[i] + r.raise - d.waterBelowGround;
                // Crown is given as a multiple of the cross slope. A negative value makes the
                // centre sit depth below the edges, which gives the bed. With no cross slope or no
                // width the crown is 0.
                cu.crown[i] = d.crossSlope > 0.00001f && half > 0.001f ? -depth / (d.crossSlope * half) : 0f;
            }
            return;
        }

        GradeLimit(g, r.MaxGrade(d), cu.ds, cu.closed);
        if (r.IsRail())
            for (int i = 0; i < n; i++) cu.crown[i] = 0f;
        if (r.IsDirt() && d.crossSlope > 0.0001f)
            for (int i = 0; i < n; i++) cu.crown[i] = d.dirtCrossSlope / d.crossSlope;

        // A fixed 12 m smoothing after the grade limit rounds off the corners the clamp leaves. It
        // can shift the profile slightly off the grade limit.
        g = MovingAverage(g, 12f, cu.ds, cu.closed);
        for (int i = 0; i < n; i++)
        {
            cu.z[i] = g[i] + r.raise;
        }
    }

    // Box average along the line; closed lines wrap.
    public static float[] MovingAverage(float[] src, float window, float ds, bool closed)
    {
        int n = src.Length;
        float[] dst = new float[n];
        int half = Mathf.Max(0, Mathf.RoundToInt((window * 0.5f) / Mathf.Max(0.0001f, ds)));
        if (half == 0 || n < 3)
        {
            System.Array.Copy(src, dst, n);
            return dst;
        }

        if (closed)
        {
            // The window is capped so no sample is counted twice around a closed loop. With n = 9,
            // half is at most 4.
            half = Mathf.Min(half, (n - 1) / 2);
            double sum = 0;
            for (int i = -half; i <= half; i++)
                sum += src[((i % n) + n) % n];
            int count = 2 * half + 1;
            for (int i = 0; i < n; i++)
            {
                dst[i] = (float)(sum / count);
                // Running sum: the sample leaving the window drops out and the next one comes in,
                // so the loop costs O(n) for any window size.
                sum -= src[((i - half) % n + n) % n];
                sum += src[(i + half + 1) % n];
            }
            return dst;
        }

        double[] pre = new double[n + 1];
        for (int i = 0; i < n; i++) pre[i + 1] = pre[i] + src[i];
        for (int i = 0; i < n; i++)
        {
            // Near the ends of an open line the window is cut short and the mean uses fewer
            // samples rather than wrapping.
            int a = Mathf.Max(0, i - half);
            int b = Mathf.Min(n - 1, i + half);
            dst[i] = (float)((pre[b + 1] - pre[a]) / (b - a + 1));
        }
        return dst;
    }

    public static void GradeLimit(float[] z, float grade, float ds, bool closed)
    {
        int n = z.Length;
        if (n < 2) return;
        // Step limit per sample: a grade of 0.06 at ds 2 m lets neighbours differ by at most 0.12
        // m.
        float limit = Mathf.Max(0.001f, grade) * ds;
        // A closed line takes two passes because a change pushed across the join in one pass can
        // break a step the other sweep already settled.
        int passes = closed ? 2 : 1;
        for (int pass = 0; pass < passes; pass++)
        {
            for (int i = 1; i < (closed ? n + 1 : n); i++)
            {
                // Index i runs to n on a closed line, so i0 wraps to 0 and the join is held to the
                // grade like any other step.
                int i0 = i % n, i1 = (i - 1) % n;
                z[i0] = Mathf.Clamp(z[i0], z[i1] - limit, z[i1] + limit);
            }
            // The backward sweep starts at n on a closed line, which wraps to index 0 and compares
            // it with index 1.
            for (int i = (closed ? n : n - 2); i >= 0; i--)
            {
                int i0 = i % n, i1 = (i + 1) % n;
                z[i0] = Mathf.Clamp(z[i0], z[i1] - limit, z[i1] + limit);
            }
        }
    }

    // ---- crossings ---------------------------------------------------------

    // Which way a crossing goes: junctions are level, water always passes
    // under the other line, and two other lines only get a structure when
    // one sits a lot higher where they meet.
    public static void AutoMode(TerrainRoadCrossing c, TerrainRoadDesign d)
    {
        c.zA = c.roadA.curve.ZAt(c.sA);
        c.zB = c.roadB.curve.ZAt(c.sB);
        if (c.junction) { c.mode = TerrainRoadCrossing.ModeLevel; return; }
        bool wA = c.roadA.IsWater(), wB = c.roadB.IsWater();
        if (wA != wB) { c.mode = wA ? TerrainRoadCrossing.ModeSecondOver : TerrainRoadCrossing.ModeFirstOver; return; }
        // A crossing whose mode was picked by hand keeps it, but its heights were still refreshed
        // above.
        if (c.chosen) return;
        float drop = Mathf.Abs(c.zA - c.zB);
        float need = Mathf.Min(c.roadA.ClearanceUnder(d), c.roadB.ClearanceUnder(d));
        // A structure is chosen only when the height gap covers three quarters of the clearance
        // plus the deck depth. With 5 m clearance and a 1 m deck, a gap above 4.5 m gives over or
        // under; a smaller gap gives a level crossing.
        if (drop > (need + d.StructureDepth()) * 0.75f)
            c.mode = c.zA > c.zB ? TerrainRoadCrossing.ModeFirstOver : TerrainRoadCrossing.ModeSecondOver;
        else
            c.mode = TerrainRoadCrossing.ModeLevel;
    }

    public static void ApplyCrossings(List<TerrainRoadCrossing> crossings, TerrainRoadDesign d)
    {
        if (crossings == null) return;
        for (int i = 0; i < crossings.Count; i++)
        {
            TerrainRoadCrossing c = crossings[i];
            if (!c.IsOver()) ApplyLevel(c, d);
        }
        // Two passes because raising one upper line can lift a lower line of another crossing, and
        // that one then needs more height.
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < crossings.Count; i++)
                if (crossings[i].IsOver()) ApplyOver(crossings[i], d);
        // Heights are read again after every change, so the stored values match the final profile.
        for (int i = 0; i < crossings.Count; i++)
        {
            TerrainRoadCrossing c = crossings[i];
            c.zA = c.roadA.curve.ZAt(c.sA);
            c.zB = c.roadB.curve.ZAt(c.sB);
        }
    }

    // Level crossing: both lines are pulled to a common height, at a
    // junction only the branch onto the trunk. A road crossing a rail line
    // is set to the top of the rail.
    private static void ApplyLevel(TerrainRoadCrossing c, TerrainRoadDesign d)
    {
        TerrainRoadCurve ca = c.roadA.curve, cb = c.roadB.curve;
        float zA = ca.ZAt(c.sA), zB = cb.ZAt(c.sB);
        float sin = Mathf.Max(d.minSkewSine, c.sine);
        // Length along the line that both decks take at this skew.
        float pad = (c.roadA.HalfPaved(d) + c.roadB.HalfPaved(d)) / sin + 3f;
        bool rA = c.roadA.IsRail(), rB = c.roadB.IsRail();
        if (rA != rB)
        {
            // A road meeting a rail line is set to the rail top less 5 mm, so the road surface
            // sits just below the railhead.
            float top = TerrainRailBuilder.TopOfRail(d) - 0.005f;
            TerrainRoad moved = rA ? c.roadA : c.roadB;
            // At a junction only roadA moves. When roadA is the rail line, it is set below the
            // road by the rail top.
            if (c.junction && moved == c.roadA)
                Pull(ca, c.sA, zB - top, pad, c.roadA.MaxGrade(d));
            else if (rA)
                Pull(cb, c.sB, zA + top, pad, c.roadB.MaxGrade(d));
            else
                Pull(ca, c.sA, zB + top, pad, c.roadA.MaxGrade(d));
            return;
        }
        float target = c.junction ? zB : (zA + zB) * 0.5f;
        Pull(ca, c.sA, target, pad, c.roadA.MaxGrade(d));
        if (!c.junction)
            Pull(cb, c.sB, target, pad, c.roadB.MaxGrade(d));
    }

    // Brings the line to the target height within pad of the crossing and
    // blends it back to its own profile over a run its grade allows.
    private static void Pull(TerrainRoadCurve c, float sc, float target, float pad, float grade)
    {
        float z0 = c.ZAt(sc);
        // The blend run is at least 25 m and uses 70% of the grade for slack. A 3 m rise at a
        // grade of 0.05 needs 3 / 0.035, about 86 m.
        float length = Mathf.Max(25f, Mathf.Abs(target - z0) / Mathf.Max(0.005f, grade * 0.7f));
        for (int i = 0; i < c.Count; i++)
        {
            float dist = c.ArcDistance(c.s[i], sc);
            float blend;
            if (dist <= pad) blend = 1f;
            else if (dist >= pad + length) continue;
            else { float u = (dist - pad) / length; blend = 1f - u * u * (3f - 2f * u); }
            c.z[i] = Mathf.Lerp(c.z[i], target, blend);
            // The crown is flat at the crossing and comes back over 10 m.
            float fade = dist <= pad ? 0f : Mathf.Clamp01((dist - pad) / 10f);
            // A crown is only ever lowered here, so when crossings overlap the flattest one wins.
            if (fade < c.crown[i]) c.crown[i] = fade;
        }
    }

    private static void ApplyOver(TerrainRoadCrossing c, TerrainRoadDesign d)
    {
        TerrainRoad upper = c.Upper(), lower = c.Lower();
        TerrainRoadCurve cu = upper.curve;
        // The extra 0.3 m is margin above the required clearance and deck depth.
        float need = lower.curve.ZAt(c.LowerS()) + lower.ClearanceUnder(d)
                   + d.StructureDepth() + 0.3f;
        float grade = Mathf.Max(0.005f, upper.MaxGrade(d) * 0.9f);
        float curve = Mathf.Max(10f, upper.VerticalCurve(d));
        float sc = c.UpperS();
        for (int i = 0; i < cu.Count; i++)
        {
            float dist = cu.ArcDistance(cu.s[i], sc);
            // A parabolic crest of length curve around the crossing, followed by a straight slope
            // at grade. Both parts meet at dist = curve/2 with the same height and slope. Points
            // are only raised, never lowered.
            float req = dist < curve * 0.5f
                ? need - grade / curve * dist * dist
                : need - grade * curve * 0.25f - grade * (dist - curve * 0.5f);
            if (req > cu.z[i]) cu.z[i] = req;
        }
    }

    // ---- structures --------------------------------------------------------

    // Which parts of a line stand on a structure: fills higher than allowed
    // and the span of an upper line over a lower one. Short runs and gaps
    // are cleaned up, then the cut reach and the cut ends are marked.
    public static void MarkStructure(List<TerrainRoad> roads, List<TerrainRoadCrossing> crossings,
                                     TerrainRoadDesign d, TerrainRoadSpace sp, float[] baseField)
    {
        var forcedBy = new Dictionary<TerrainRoad, bool[]>();
        for (int i = 0; i < roads.Count; i++)
        {
            TerrainRoadCurve cu = roads[i].curve;
            if (cu == null || !cu.Usable()) continue;
            for (int k = 0; k < cu.Count; k++)
                cu.structure[k] = !roads[i].IsWater() && cu.z[k] - cu.ground[k] > d.maxFillHeight;
            forcedBy[roads[i]] = new bool[cu.Count];
        }

        if (crossings != null)
        {
            for (int i = 0; i < crossings.Count; i++)
            {
                TerrainRoadCrossing c = crossings[i];
                if (!c.IsOver()) continue;
                TerrainRoad u = c.Upper(), low = c.Lower();
                TerrainRoadCurve cu = u.curve;
                float sin = Mathf.Max(d.minSkewSine, c.sine);
                float cos = Mathf.Sqrt(Mathf.Max(0f, 1f - sin * sin));
                // Distance along the upper line over which the span covers
                // the lower line at this skew, plus a little.
                float reach = low.ClearHalfWidth(d) / sin
                            + (u.HalfPaved(d) + d.barrierBase) * cos / sin + 1f;
                forcedBy.TryGetValue(u, out bool[] f);
                float sc = c.UpperS();
                for (int k = 0; k < cu.Count; k++)
                {
                    if (cu.ArcDistance(cu.s[k], sc) > reach) continue;
                    cu.structure[k] = true;
                    if (f != null) f[k] = true;
                }
            }
        }

        for (int i = 0; i < roads.Count; i++)
        {
            TerrainRoad r = roads[i];
            TerrainRoadCurve cu = r.curve;
            if (cu == null || !cu.Usable()) continue;
            forcedBy.TryGetValue(r, out bool[] forced);
            Cleanup(cu, forced, d);
            MarkReach(r, cu, sp, baseField, d);
            MarkCuts(r, cu, d);
        }
    }

    // Runs of a flag along a line, each as {start, length}. On a closed
    // line the scan starts just after a point without the flag, so a run
    // across the join isn't split in two.
    public static List<int[]> Runs(bool[] flags, bool want, bool closed)
    {
        var runs = new List<int[]>();
        int n = flags.Length;
        if (n == 0) return runs;

        bool all = true;
        for (int k = 0; k < n; k++) if (flags[k] != want) { all = false; break; }
        if (all) { runs.Add(new[] { 0, n }); return runs; }

        int origin = 0;
        if (closed)
            for (int k = 0; k < n; k++)
                if (flags[k] != want) { origin = (k + 1) % n; break; }

        int k0 = 0;
        while (k0 < n)
        {
            int k = (origin + k0) % n;
            // On an open line, points before origin are skipped. For an open line origin stays 0,
            // so nothing is skipped.
            if (flags[k] != want || (!closed && k < origin)) { k0++; continue; }
            int len = 0;
            while (k0 + len < n && flags[(origin + k0 + len) % n] == want)
            {
                if (!closed && origin + k0 + len >= n) break;
                len++;
            }
            runs.Add(new[] { k, len });
            k0 += len;
        }
        return runs;
    }

    private static void Cleanup(TerrainRoadCurve c, bool[] forced, TerrainRoadDesign d)
    {
        int n = c.Count;

        // Short gaps between structures are bridged over.
        List<int[]> gaps = Runs(c.structure, false, c.closed);
        for (int i = 0; i < gaps.Count; i++)
        {
            int start = gaps[i][0], len = gaps[i][1];
            // A gap that covers the whole line has no structure at either side to join.
            if (len >= n) continue;
            if (!c.closed && (start == 0 || start + len >= n)) continue; // end of the line, not between structures
            if (len * c.ds >= 20f) continue;
            // Gaps are bridged before short runs are dropped, so two short pieces with a small gap
            // between them are joined and kept as one structure.
            for (int k = 0; k < len; k++) c.structure[(start + k) % n] = true;
        }

        // Runs too short to be a structure are dropped, unless a crossing
        // forced them.
        List<int[]> runs = Runs(c.structure, true, c.closed);
        for (int i = 0; i < runs.Count; i++)
        {
            int start = runs[i][0], len = runs[i][1];
            if (len * c.ds >= 10f) continue;
            bool meaningful = false;
            if (forced != null)
                for (int k = 0; k < len && !meaningful; k++)
                    if (forced[(start + k) % n]) meaningful = true;
            if (meaningful) continue;
            for (int k = 0; k < len; k++) c.structure[(start + k) % n] = false;
        }
    }

    // Marks, next to each end of a structure, how far along the line the
    // normal cut is cut back and how long the end's wing wall is. Also
    // counts the structures and their length.
    private static void MarkCuts(TerrainRoad road, TerrainRoadCurve c, TerrainRoadDesign d)
    {
        int n = c.Count;
        for (int i = 0; i < n; i++) { c.cutDist[i] = 1e9f; c.cutWing[i] = 0f; }
        List<int[]> runs = Runs(c.structure, true, c.closed);
        int count = 0;
        float meters = 0f;
        float half = road.HalfPaved(d);
        float along = half + d.barrierBase + 0.3f;
        for (int i = 0; i < runs.Count; i++)
        {
            int start = runs[i][0], len = runs[i][1];
            // A closed line that is a structure all the way round has no ends and is not counted.
            if (len >= n && c.closed) continue;
            count++;
            meters += len * c.ds;

            for (int side = 0; side < 2; side++)
            {
                int k0 = side == 0 ? start : (start + len - 1) % n;
                // The ends of an open line need no wall.
                if (!c.closed && ((side == 0 && k0 == 0) || (side == 1 && k0 == n - 1))) continue;
                // The end sits half a sample past the last structure point, on the boundary
                // between samples.
                float s0 = side == 0 ? c.s[k0] - c.ds * 0.5f : c.s[k0] + c.ds * 0.5f;
                float dir = side == 0 ? -1f : 1f;
                Vector2 ep = c.PosAt(c.WrapS(s0));
                Vector2 ep2 = c.TanAt(c.WrapS(s0)) * -dir;
                float wing = 2f;
                // Walk out until the flared wall reaches past the fill's
                // edge at that distance.
                for (float acc = 0f; acc <= d.wingwallMaxLength; acc += 1f)
                {
                    float s1 = s0 + dir * acc;
                    float fillH = Mathf.Max(0f, c.ZAt(s1) - c.GroundAt(s1));
                    float fillReach = half + FillReach(road, fillH, d);
                    wing = acc;
                    // Loop stops at the first distance where the flared wall passes the fill's
                    // outer edge. If it never does, wing stays at the largest step reached.
                    if (along + acc * d.wingwallFlare >= fillReach) break;
                }
                wing = Mathf.Clamp(wing, 2f, d.wingwallMaxLength);

                float maxDist = Mathf.Max(wing + 2f, half + c.maxReach + 2f);
                for (int k = 0; k < n; k++)
                {
                    if (c.structure[k]) continue;
                    float d0 = c.ArcDelta(c.s[k], s0) * dir;
                    // Each ground point keeps the nearest structure end it lies beyond. Points
                    // behind the end, or farther than maxDist, are left alone.
                    if (d0 < 0f || d0 > maxDist || d0 >= c.cutDist[k]) continue;
                    c.cutDist[k] = d0;
                    c.cutWing[k] = wing;
                    c.cutPoint[k] = ep;
                    c.cutInto[k] = ep2;
                }
            }
        }
        road.bridgeRuns = count;
        road.bridgeMeters = meters;
    }

    // How far past the road edge the sideslope keeps working: on each side,
    // out to where the cross section meets the undisturbed ground, plus a
    // margin for roughness, never past the larger of the edge and cut reach.
    private static void MarkReach(TerrainRoad road, TerrainRoadCurve c, TerrainRoadSpace sp,
                                  float[] baseField, TerrainRoadDesign d)
    {
        float half = road.HalfPaved(d);
        float baseReach = road.EdgeReach(d);
        float maxReach = Mathf.Max(baseReach, d.cutReach);
        float probe = Mathf.Max(0.5f, sp != null ? sp.cellMeters : 1f);
        c.maxReach = 0f;
        for (int i = 0; i < c.Count; i++)
        {
            // The minimum reach is the edge reach or 2 m, whichever is smaller. Structure points
            // and missing ground data stay at this value.
            float reach = Mathf.Min(baseReach, 2f);
            if (sp != null && baseField != null && !c.structure[i])
            {
                Vector2 t = c.tan[i];
                Vector2 pn = new Vector2(t.y, -t.x);
                float deckZ = c.z[i] - d.crossSlope * c.crown[i] * half - road.SurfaceLift(d, true);
                for (int sgn = -1; sgn <= 1; sgn += 2)
                {
                    float reachOut = maxReach;
                    for (float acc = probe; acc <= maxReach; acc += probe)
                    {
                        Vector2 p = c.pos[i] + pn * (sgn * (half + acc));
                        float baseZ = sp.SampleMeters(baseField, sp.ClampPlan(p));
                        // The side slope ends where the raw cross section comes within 2 cm of the
                        // ground. If it never does, the side uses the full maxReach.
                        if (Mathf.Abs(TerrainRoadStamper.CrossSectionRaw(road, acc, deckZ, baseZ, d) - baseZ) < 0.02f)
                        {
                            reachOut = acc;
                            break;
                        }
                    }
                    // Margin: 2 m plus twice the roughness, never past maxReach. The wider of the
                    // two sides is used.
                    reach = Mathf.Max(reach, Mathf.Min(maxReach, reachOut + 2f + Mathf.Max(0f, d.cutRoughness) * 2f));
                }
            }
            c.reach[i] = reach;
            if (reach > c.maxReach) c.maxReach = reach;
        }
    }

    // How far past the road edge an embankment or trench's shoulder keeps
    // reaching out, depending on which kind of edge it is.
    public static float FillReach(TerrainRoad road, float height, TerrainRoadDesign d)
    {
        switch (road.edge)
        {
            case TerrainRoad.EdgeNone: return d.noneBlend;
            case TerrainRoad.EdgeGutter:
                // Channel edge reach is the foreslope over the gutter depth, plus the gutter
                // bottom, plus a side slope for any height above the gutter. It is capped at the
                // edge reach.
                return Mathf.Min(road.EdgeReach(d), d.foreslopeRun * d.gutterDepth + d.gutterBottom
                                                  + Mathf.Max(0f, height - d.gutterDepth) * d.sideSlopeRun);
            default:
                return Mathf.Min(d.bankReach, height * d.sideSlopeRun);
        }
    }
}
