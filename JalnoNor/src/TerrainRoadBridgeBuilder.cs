using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Carrying a road over ground it cannot cross, as a structure you can walk and
/// drive under: a deck on I girders, cap beam bents on columns or a hammerhead
/// where the pier is tall, and abutments with returned wingwalls at the ends.
///
/// The runs to bridge are decided elsewhere; this only builds what was decided.
/// </summary>
public static class TerrainRoadBridgeBuilder
{
    /// <summary>Polygon edge budget per column: enough for edges to read smooth when turned.</summary>
    public const int ColumnSegments = 20;

    /// <summary>The tallest a returned wing is allowed to stand below its grade, metres.</summary>
    public const float WingMaxBelowGrade = 12f;

    public static int Build(TerrainRoad road, List<TerrainRoad> all, TerrainRoadSpace sp, float[] baseField,
        TerrainRoadDesign d, TerrainRoadMeshBuffer buf, bool pavementOn)
    {
        TerrainRoadCurve c = road.curve;
        if (c == null || !c.Usable()) return 0;
        int n = c.Count;

        // Each run is a start sample and a sample count along the curve.
        List<int[]> runs = TerrainRoadProfiler.Runs(c.structure, true, c.closed);
        int built = 0;
        for (int r = 0; r < runs.Count; r++)
        {
            int s0 = runs[r][0];
            int count = runs[r][1];
            // A run that covers the whole of a closed road is one ring all the way round.
            bool ring = c.closed && count >= n;
            float rs0, rs1;
            if (ring)
            {
                rs0 = 0f;
                rs1 = c.length;
            }
            else
            {
                // Each sample stands for half a step either side, so a run of count samples spans
                // count * ds metres centred on them.
                rs0 = c.s[s0] - c.ds * 0.5f;
                rs1 = rs0 + count * c.ds;
                // An open road cannot extend before zero or past its length; a closed one may, and
                // positions are wrapped later.
                if (!c.closed)
                {
                    rs0 = Mathf.Max(0f, rs0);
                    rs1 = Mathf.Min(c.length, rs1);
                }
            }
            // Runs shorter than 2 m are skipped and not counted in the return value.
            if (rs1 - rs0 < 2f) continue;

            bool startIsEnd = !c.closed && s0 == 0;
            // The run reaches the last sample, so this end of the bridge is also the end of the
            // road.
            bool endIsEnd = !c.closed && s0 + count - 1 >= n - 1;
            BuildRun(road, all, c, sp, baseField, d, buf, pavementOn, rs0, rs1, ring, startIsEnd, endIsEnd);
            built++;
        }
        return built;
    }

    static void BuildRun(TerrainRoad road, List<TerrainRoad> all, TerrainRoadCurve c, TerrainRoadSpace sp, float[] baseField,
        TerrainRoadDesign d, TerrainRoadMeshBuffer buf, bool pavementOn,
        float sStart, float sEnd, bool ring, bool startIsEnd, bool endIsEnd)
    {
        float halfPaved = road.HalfPaved(d);
        bool rail = road.IsRail();
        // Rail sits on sleepers on a level formation; a road deck crowns like its pavement.
        float halfDeck = halfPaved + (rail ? 0.3f : d.barrierBase);
        float lift = road.SurfaceLift(d, pavementOn);
        // The crown drop over half the deck, taken at the middle of the run.
        float slopeAtMid = c.crown[Mathf.Clamp(Mathf.RoundToInt((sStart + sEnd) * 0.5f / Mathf.Max(1e-4f, c.ds)), 0, c.Count - 1)];
        float drop = d.crossSlope * slopeAtMid * halfPaved;
        float deckThick = d.deckThickness;
        // The deck reaches one abutment thickness past each end so it rests on the abutment
        // blocks.
        float overhangStart = ring ? sStart : sStart - d.abutmentThickness;
        float overhangEnd = ring ? sEnd : sEnd + d.abutmentThickness;
        if (!c.closed)
        {
            overhangStart = Mathf.Max(0f, overhangStart);
            overhangEnd = Mathf.Min(c.length, overhangEnd);
        }
        // The frames are lowered by the surface lift so the deck top meets the carried surface.
        List<TerrainRoadFrame> frames = Frames(c, overhangStart, overhangEnd, ring, -lift);

        // Outline of the deck about its own centre, in the transverse plane.
        Vector2[] body =
        {
            new Vector2(-halfDeck, -drop), new Vector2(-halfPaved, -drop), new Vector2(0f, 0f),
            new Vector2(halfPaved, -drop), new Vector2(halfDeck, -drop),
            new Vector2(halfDeck, -drop - deckThick), new Vector2(-halfDeck, -drop - deckThick)
        };
        buf.AddSweep(body, frames, !ring, !ring);

        if (rail)
        {
            // A curb along each deck edge holds the ballast.
            float ballastWall = d.ballastDepth + d.railBridgeCurb;
            buf.AddSweep(new Vector2[]
            {
                new Vector2(halfDeck - 0.3f, -drop), new Vector2(halfDeck, -drop),
                new Vector2(halfDeck, -drop + ballastWall), new Vector2(halfDeck - 0.3f, -drop + ballastWall)
            }, frames, !ring, !ring);
            buf.AddSweep(new Vector2[]
            {
                new Vector2(-halfDeck, -drop), new Vector2(-halfDeck + 0.3f, -drop),
                new Vector2(-halfDeck + 0.3f, -drop + ballastWall), new Vector2(-halfDeck, -drop + ballastWall)
            }, frames, !ring, !ring);
        }
        else
        {
            buf.AddSweep(Barrier(halfDeck, -drop, d, 1f), frames, !ring, !ring);
            buf.AddSweep(Barrier(halfDeck, -drop, d, -1f), frames, !ring, !ring);
        }

        float girderBottomRel = -drop - deckThick - d.haunch;

        // Girders, spread across the deck at no more than the design spacing, never fewer than three.
        List<TerrainRoadFrame> girderFrames = ring ? frames : Frames(c, sStart, sEnd, false, -lift);
        float reach = Mathf.Max(0.3f, halfDeck - d.deckOverhang);
        // Example: 6 m reach and 2.5 m spacing give ceil(12 / 2.5) + 1 = 6 girders.
        int gCount = Mathf.Max(3, Mathf.CeilToInt(2f * reach / Mathf.Max(0.5f, d.girderMaxSpacing)) + 1);
        for (int g = 0; g < gCount; g++)
        {
            float gx = Mathf.Lerp(-reach, reach, gCount == 1 ? 0.5f : (float)g / (gCount - 1));
            buf.AddSweep(Girder(gx, girderBottomRel, d), girderFrames, !ring, !ring);
        }

        // Piers. Slide each one along the run from its even spot until
        // nothing below passes through its column space.
        float pierBase = girderBottomRel - d.girderDepth;
        float len = sEnd - sStart;
        // Example: 70 m run with a 30 m span limit gives 3 spans and so 2 interior piers; the span
        // limit is never taken below 5 m.
        int spans = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(5f, d.maxSpan)));
        if (ring) spans = Mathf.Max(3, spans);
        // Open runs skip index zero because the abutment carries the start; a ring needs a pier
        // there and at least three in all.
        for (int p = ring ? 0 : 1; p < spans; p++)
        {
            float sTarget = sStart + (len * p / spans);
            // Each pier may slide up to 45% of a span either way, so neighbouring piers cannot
            // cross each other.
            float slide = (len / spans) * 0.45f;
            float sPier;
            // When no clear spot is found the pier is simply left out and the span grows.
            if (!FindPierSpot(road, all, c, sp, d, sTarget, slide, halfDeck, pierBase, lift, out sPier)) continue;
            BuildBent(c, sp, d, buf, sPier, halfDeck, pierBase - lift);
        }

        if (ring) return;

        // Abutments at both ends, with wings where the run does not end the road.
        BuildAbutment(road, c, sp, baseField, d, buf, sStart, -1f, halfDeck, halfPaved, -drop - deckThick - lift, !startIsEnd);
        BuildAbutment(road, c, sp, baseField, d, buf, sEnd, 1f, halfDeck, halfPaved, -drop - deckThick - lift, !endIsEnd);
    }

    static List<TerrainRoadFrame> Frames(TerrainRoadCurve c, float s0, float s1, bool ring, float zOffset)
    {
        List<TerrainRoadFrame> f = new List<TerrainRoadFrame>();
        float span = s1 - s0;
        // Steps are at least 0.25 m apart, and there is always at least one, so a frame list has
        // two or more frames.
        int steps = Mathf.Max(1, Mathf.CeilToInt(span / Mathf.Max(0.25f, c.ds)));
        for (int k = 0; k <= steps; k++)
        {
            float s = s0 + span * k / steps;
            float w = c.WrapS(s);
            f.Add(TerrainRoadFrame.OnRoad(c.PosAt(w), c.TanAt(w), c.ZAt(w) + zOffset));
        }
        return f;
    }

    /// <summary>
    /// A concrete traffic barrier section: a vertical outer face, a sloped inner face
    /// with a step, narrower at the top than at the base. Returned in bridge cross-section
    /// coordinates; a negative side mirrors it to the other edge.
    /// </summary>
    public static Vector2[] Barrier(float half, float y0, TerrainRoadDesign d, float side)
    {
        float bh = d.barrierHeight;
        float bb = d.barrierBase;
        float bt = d.barrierTop;
        float foot = 0.076f;   // height of the lowest point of the inner face
        float step = 0.33f;    // height of the step on the inner face
        // How far the step sits out from the top width.
        float inner = Mathf.Max(0f, bb - bt - 0.178f);
        Vector2[] b =
        {
            new Vector2(half - bb, y0), new Vector2(half, y0),
            new Vector2(half, y0 + bh), new Vector2(half - bt, y0 + bh),
            new Vector2(half - bt - inner, y0 + step), new Vector2(half - bb, y0 + foot)
        };
        // Mirroring flips the point order, reversing the winding for the other side.
        if (side < 0f) for (int i = 0; i < b.Length; i++) b[i].x = -b[i].x;
        return b;
    }


    /// <summary>An I girder: top flange, web and bottom flange, in transverse coordinates whose top is yTop.</summary>
    public static Vector2[] Girder(float x, float yTop, TerrainRoadDesign d)
    {
        float depth = d.girderDepth;
        float half = d.girderTopFlange * 0.5f;
        float halfB = d.girderBottomFlange * 0.5f;
        float halfW = d.girderWeb * 0.5f;
        // Flange thickness and the taper down to the web, each a share of the depth with a cap.
        float tf = Mathf.Min(0.2f, depth * 0.15f);
        float tfB = Mathf.Min(0.15f, depth * 0.11f);
        float bf = Mathf.Min(0.2f, depth * 0.15f);
        float bfB = Mathf.Min(0.15f, depth * 0.11f);
        return new Vector2[]
        {
            new Vector2(x - half, yTop), new Vector2(x + half, yTop),
            new Vector2(x + half, yTop - tf),
            new Vector2(x + halfW, yTop - tf - tfB),
            new Vector2(x + halfW, yTop - depth + bf + bfB),
            new Vector2(x + halfB, yTop - depth + bf),
            new Vector2(x + halfB, yTop - depth),
            new Vector2(x - halfB, yTop - depth),
            new Vector2(x - halfB, yTop - depth + bf),
            new Vector2(x - halfW, yTop - depth + bf + bfB),
            new Vector2(x - halfW, yTop - tf - tfB),
            new Vector2(x - half, yTop - tf)
        };
    }

    /// <summary>
    /// Find a spot for a bent where the girders stand clear of the ground and of every road
    /// that runs under this one, stepping out either way from the even spot.
    /// </summary>
    static bool FindPierSpot(TerrainRoad road, List<TerrainRoad> all, TerrainRoadCurve c, TerrainRoadSpace sp, TerrainRoadDesign d,
        float s0, float slide, float half, float girderBottomRel, float lift, out float sPier)
    {
        sPier = s0;
        // Tries offsets of 0, then +1 and -1, then +2 and -2, in whole metres, taking the first
        // spot that passes.
        for (float k = 0f; k <= Mathf.CeilToInt(slide); k++)
        {
            for (int side = 0; side < (k == 0f ? 1 : 2); side++)
            {
                float s = s0 + (side == 0 ? k : -k);
                float w = c.WrapS(s);
                Vector2 p = c.PosAt(w);
                Vector2 t = c.TanAt(w);
                Vector2 right = new Vector2(t.y, -t.x);
                float gb = c.ZAt(w) + girderBottomRel - lift;
                // Girders must stand at least 1.5 m above the current ground here.
                if (gb - sp.TerrainMeters(sp.ClampPlan(p)) < 1.5f) continue;

                // Test points across the whole width of the bent.
                bool clear = true;
                // Test points sit 0.3 m inside each deck edge, matching the bent span.
                float reach = 2f * half - 0.6f;
                for (int i = 0; i <= 4 && clear; i++)
                {
                    Vector2 q = p + right * Mathf.Lerp(-reach * 0.5f, reach * 0.5f, i / 4f);
                    if (InClearZone(road, all, c, w, q, gb, d)) clear = false;
                }
                if (!clear) continue;

                sPier = w;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Is this spot within the clear width of some road that runs below where this bridge's
    /// girders bottom out. The bridge's own road is skipped near the spot itself.
    /// </summary>
    static bool InClearZone(TerrainRoad road, List<TerrainRoad> all, TerrainRoadCurve own, float ownS, Vector2 q, float girderBottom, TerrainRoadDesign d)
    {
        for (int i = 0; i < all.Count; i++)
        {
            TerrainRoad o = all[i];
            if (o == null || o.curve == null || !o.curve.Usable()) continue;
            float oS;
            float oOff;
            int oSeg;
            if (!o.curve.Nearest(q, out oS, out oOff, out oSeg)) continue;
            if (oOff > o.ClearHalfWidth(d)) continue;
            // The bridge's own road counts as passing below only away from this spot, so a self
            // crossing still blocks a pier.
            if (o == road && own.ArcDistance(oS, ownS) < 2f * o.ClearHalfWidth(d) + 5f) continue;
            // Only roads lower than the girder bottom can conflict.
            if (o.curve.ZAt(oS) >= girderBottom) continue;
            return true;
        }
        return false;
    }

    static void BuildBent(TerrainRoadCurve c, TerrainRoadSpace sp, TerrainRoadDesign d, TerrainRoadMeshBuffer buf,
        float sq, float half, float capTopRel)
    {
        TerrainRoadFrame f = TerrainRoadFrame.OnRoad(c.PosAt(sq), c.TanAt(sq), 0f);
        float top = c.ZAt(sq) + capTopRel;
        float span = 2f * half - 0.6f;
        Vector2 origin2 = new Vector2(f.origin.x, f.origin.y);
        Vector2 right2 = new Vector2(f.right.x, f.right.y);
        float groundHere = sp.TerrainMeters(sp.ClampPlan(origin2));
        // A hammerhead is used only when the height from the cap underside to the ground exceeds
        // the design threshold.
        if (top - d.capDepth - groundHere > d.hammerheadHeight)
        {
            // Tall pier: draw a hammerhead on a single stem.
            float stem = Mathf.Clamp(span * 0.3f, 2f, 4.5f);
            float cwx = d.hammerheadThickness;
            float hh = d.hammerheadCapDepth;
            Vector2[] shape =
            {
                new Vector2(-span * 0.5f, top), new Vector2(span * 0.5f, top), new Vector2(span * 0.5f, top - 0.9f),
                new Vector2(stem * 0.5f, top - hh), new Vector2(-stem * 0.5f, top - hh),
                new Vector2(-span * 0.5f, top - 0.9f)
            };
            buf.AddPrism(shape, f, cwx);
            // The stem footing sits 0.3 m below the lowest ground at the stem centre and both
            // faces.
            float footer = Mathf.Min(groundHere, Mathf.Min(sp.TerrainMeters(sp.ClampPlan(origin2 + right2 * stem * 0.5f)), sp.TerrainMeters(sp.ClampPlan(origin2 - right2 * stem * 0.5f)))) - 0.3f;
            float stemTop = top - hh + 0.05f;
            if (stemTop > footer)
                buf.AddBox(f.At(0f, (footer + stemTop) * 0.5f), f.right * (stem * 0.5f), f.fwd * (cwx * 0.42f), f.up * ((stemTop - footer) * 0.5f));
            float fHalf = Mathf.Max(d.footingSize, stem + 1.5f) * 0.5f;
            buf.AddBox(f.At(0f, footer - d.footingDepth * 0.5f), f.right * fHalf, f.fwd * (d.footingSize * 0.6f), f.up * (d.footingDepth * 0.5f));
            return;
        }

        // Cap beam across the bent.
        buf.AddBox(f.At(0f, top - d.capDepth * 0.5f), f.right * (span * 0.5f), f.fwd * (d.capWidth * 0.5f), f.up * (d.capDepth * 0.5f));

        // Columns, evenly spread with a little clear each side, at no more than the
        // design spacing and never fewer than two.
        float colInset = 1f;
        // Example: 12 m span, inset 1 m, spacing 4 m gives ceil(10 / 4) + 1 = 4 columns.
        int cols = Mathf.Max(2, Mathf.CeilToInt((span - 2f * colInset) / Mathf.Max(1f, d.columnMaxSpacing)) + 1);
        for (int i = 0; i < cols; i++)
        {
            float t = Mathf.Lerp(-(span * 0.5f - colInset), span * 0.5f - colInset, i / (float)(cols - 1));
            Vector2 q = origin2 + right2 * t;
            float ground = sp.TerrainMeters(sp.ClampPlan(q)) - 0.3f; // footing buries a little
            float colTop = top - d.capDepth + 0.02f;                 // runs up behind the cap
            // A column too short to show above its ground is skipped, leaving the cap on the
            // others.
            if (colTop <= ground + 0.1f) continue;
            // Columns taller than 10 m take the tall diameter.
            float craftBulk = colTop - ground > 10f ? d.tallColumnDiameter : d.columnDiameter;
            buf.AddCylinder(new Vector3(q.x, q.y, ground), new Vector3(q.x, q.y, colTop), craftBulk * 0.5f, ColumnSegments);
            float footSize = d.footingSize * 0.5f;
            buf.AddBox(new Vector3(q.x, q.y, ground - d.footingDepth * 0.5f), f.right * footSize, f.fwd * footSize, f.up * (d.footingDepth * 0.5f));
        }
    }

    /// <summary>
    /// The deck's abutment: a transverse block from below the ground up to the deck
    /// soffit under the whole deck width, with a returned wing each side when
    /// <paramref name="wings"/> is set. <paramref name="dir"/> is +1 past the deck's
    /// end, -1 past its start.
    /// </summary>
    static void BuildAbutment(TerrainRoad road, TerrainRoadCurve c, TerrainRoadSpace sp, float[] baseField, TerrainRoadDesign d, TerrainRoadMeshBuffer buf,
        float sCut, float dir, float half, float hp, float topRel, bool wings)
    {
        float thick = d.abutmentThickness;
        float sAb = c.WrapS(sCut + dir * thick * 0.5f);
        TerrainRoadFrame f = TerrainRoadFrame.OnRoad(c.PosAt(sAb), c.TanAt(sAb), 0f);
        Vector2 origin2 = new Vector2(f.origin.x, f.origin.y);
        Vector2 right2 = new Vector2(f.right.x, f.right.y);
        float soffit = c.ZAt(sAb) + topRel;
        // Both the base field and the current terrain are sampled so the abutment reaches below
        // whichever is lower.
        float groundMin = float.MaxValue;
        float reach = half + 0.3f;
        for (int i = 0; i <= 6; i++)
        {
            Vector2 q = origin2 + right2 * Mathf.Lerp(-reach, reach, i / 6f);
            groundMin = Mathf.Min(groundMin, sp.SampleMeters(baseField, sp.ClampPlan(q)));
            groundMin = Mathf.Min(groundMin, sp.TerrainMeters(sp.ClampPlan(q)));
        }
        float footer = groundMin - d.abutmentFootingBelow;
        if (soffit > footer)
            buf.AddBox(f.At(0f, (soffit + footer) * 0.5f), f.right * reach, f.fwd * (thick * 0.5f), f.up * ((soffit - footer) * 0.5f));

        if (!wings) return;
        int idx = Mathf.Clamp(Mathf.RoundToInt(c.WrapS(sCut + dir * 1.5f) / Mathf.Max(1e-4f, c.ds)), 0, c.Count - 1);
        float wing = c.cutWing[idx];
        // A wing shorter than a metre is replaced with a 2 m one.
        if (wing < 1f) wing = 2f;
        for (int side = -1; side <= 1; side += 2)
            BuildWing(road, c, sp, baseField, d, buf, sCut, dir, side, reach, hp, wing);
    }

    /// <summary>
    /// One returned wing: a retaining wall running along the road away from the deck,
    /// flaring outward, its top following the fill and its bottom below the ground.
    /// </summary>
    static void BuildWing(TerrainRoad road, TerrainRoadCurve c, TerrainRoadSpace sp, float[] baseField, TerrainRoadDesign d, TerrainRoadMeshBuffer buf,
        float sCut, float dir, int side, float wStart, float hp, float wing)
    {
        int n = Mathf.Max(2, Mathf.CeilToInt(wing));
        List<Vector2> pos = new List<Vector2>();
        List<float> topRel = new List<float>();
        List<float> botRel = new List<float>();
        List<Vector2> planes = new List<Vector2>();

        float flare = 0f;
        for (int i = 0; i <= n; i++)
        {
            float u = wing * i / n;
            float s = c.WrapS(sCut + dir * u);
            Vector2 toe = c.PosAt(s);
            Vector2 tan = c.TanAt(s);
            Vector2 outd = new Vector2(tan.y, -tan.x);
            float off = wStart + u * d.wingwallFlare;
            Vector2 wp = toe + outd * (side * off);

            float cl = off - hp;
            float relHere = c.ZAt(s) - d.crossSlope * c.crown[Mathf.Clamp(Mathf.RoundToInt(s / Mathf.Max(1e-4f, c.ds)), 0, c.Count - 1)] * hp - flare;
            float groundHere = sp.SampleMeters(baseField, sp.ClampPlan(wp));
            float bulk = TerrainRoadStamper.CrossSection(road, cl, relHere, groundHere, d);

            Vector2 in0 = wp - outd * (side * 0.8f);
            Vector2 outer = wp + outd * (side * 0.8f);
            float gIn = sp.TerrainMeters(sp.ClampPlan(in0));
            float gOut = sp.TerrainMeters(sp.ClampPlan(outer));
            float gPeak = sp.TerrainMeters(sp.ClampPlan(wp));

            float tr = Mathf.Max(Mathf.Max(bulk, gIn), groundHere) + 0.3f;
            // The wall top is never more than 0.3 m above the road grade here.
            tr = Mathf.Min(tr, relHere + 0.3f);
            float br = Mathf.Min(Mathf.Min(groundHere, gOut), Mathf.Min(gPeak, gIn)) - 0.6f;
            // The wall bottom is never more than WingMaxBelowGrade below the lower of grade and
            // ground.
            br = Mathf.Max(br, Mathf.Min(relHere, groundHere) - WingMaxBelowGrade);

            pos.Add(wp);
            topRel.Add(tr);
            botRel.Add(br);
            planes.Add(toe);
        }

        float ww = d.wingwallThickness;
        List<TerrainRoadFrame> frames = new List<TerrainRoadFrame>();
        List<Vector2[]> bodies = new List<Vector2[]>();
        for (int i = 0; i < pos.Count; i++)
        {
            Vector2 a = pos[Mathf.Max(0, i - 1)];
            Vector2 b = pos[Mathf.Min(pos.Count - 1, i + 1)];
            Vector2 v = (b - a).sqrMagnitude > 1e-10f ? (b - a).normalized : Vector2.right;
            Vector2 rgt = new Vector2(v.y, -v.x);
            // The frame's right points away from the road centre line whichever way the wall runs.
            if (Vector2.Dot(rgt, pos[i] - planes[i]) < 0f) rgt = -rgt;
            TerrainRoadFrame fr = new TerrainRoadFrame();
            fr.origin = new Vector3(pos[i].x, pos[i].y, 0f);
            fr.fwd = new Vector3(v.x, v.y, 0f);
            fr.right = new Vector3(rgt.x, rgt.y, 0f);
            fr.up = new Vector3(0f, 0f, 1f);
            frames.Add(fr);
            float yB = botRel[i];
            // Keeps at least 0.2 m of wall even where the top sample falls below the bottom.
            float yT = Mathf.Max(topRel[i], botRel[i] + 0.2f);
            bodies.Add(new Vector2[]
            {
                new Vector2(-ww * 0.5f, yB), new Vector2(ww * 0.5f, yB),
                new Vector2(ww * 0.5f, yT), new Vector2(-ww * 0.5f, yT)
            });
        }
        buf.AddSweepVarying(bodies, frames, true, true);
    }
}
