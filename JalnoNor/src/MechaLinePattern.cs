using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One of the linear patterns: a few parallel lines per lane walking down a long thin track.
/// The lines run straight, square off with corner jogs, and now and then split round a hexagon.
/// Everything is laid out in units across the track and scaled to texels at the end.
/// The result is a height map (grey = ground) and a coverage mask (white = where the marker goes).
/// </summary>
public static class MechaLinePattern
{
    /// <summary>The longest the texture may run along the track, in texels.</summary>
    public const int MaxAlong = 16384;

    /// <summary>The fewest texels across the track once the along size has to be capped.</summary>
    public const int MinAcross = 16;

    const int TPad = 1;
    const int TDot = 2;
    const int TSquare = 3;
    const int TBar = 4;
    const int TArrow = 5;

    /// <summary>
    /// The width of the track in units: every lane reserves room for its lines, a jog either
    /// way and a unit to spare.
    /// </summary>
    public static float UnitsAcross(MechaLineSettings s)
    {
        // Each lane's width is its spread of lines, room to jog a full jogSize either way, and a
        // spare unit. For example, 3 lines at spacing 2 with jogSize 2 give 4 + 4 + 1 = 9 units
        // per lane.
        float lead = (s.lines - 1) * s.spacing + 2f * s.jogSize + 1f;
        return Mathf.Max(1f, s.lanes * lead);
    }

    public static Result Build(MechaLineSettings s, int seed, float aspect)
        => Build(s, seed, aspect, false);

    /// <summary>
    /// loop: the track runs round into a loop, so the walk is closed back onto its start
    /// and no end marks are drawn.
    /// </summary>
    public static Result Build(MechaLineSettings s, int seed, float aspect, bool loop)
    {
        Result r = new Result();
        if (s == null) { r.problem = "no settings"; return r; }
        s.Clamp();
        aspect = Mathf.Clamp(aspect, 0.25f, 4000f);
        int across = s.detail;
        // The texture runs along the track, so along is across scaled by aspect. When that would
        // pass MaxAlong, across shrinks instead, but never below MinAcross.
        int along = Mathf.RoundToInt(across * aspect);
        if (along > MaxAlong)
        {
            // For example, detail 64 at aspect 2000 gives 128000 along, which is too long. Across
            // becomes max(16, floor(16384 / 2000) = 8) = 16, and along becomes min(16384, 32000) =
            // 16384.
            across = Mathf.Max(MinAcross, Mathf.FloorToInt(MaxAlong / aspect));
            along = Mathf.Min(MaxAlong, Mathf.RoundToInt(across * aspect));
        }
        // The floor of 8 covers very small aspects after rounding.
        along = Mathf.Max(8, along);
        r.w = along; r.h = across;

        float unitsAcross = UnitsAcross(s);
        // u is texels per unit. The whole layout is done in units and multiplied by u only in ToPx
        // and the raster calls.
        float u = across / unitsAcross;
        float along4 = along / u;
        r.unitPx = u;
        r.unitsAlong = along4;
        MechaLineRaster.Image img = new MechaLineRaster.Image(along, across);
        img.profile = s.profile;

        float lane = unitsAcross / s.lanes;
        bool closed = s.ends != 0 && !loop;        // a loop runs off both ends
        float baseHw = Mathf.Max(0.6f, 0.11f * u * s.weight);
        MechaLineRules.Zone zone = MechaLineRules.MakeZone(seed, along4, s.focus);
        // Erasing at line ends is only used for end style 7. That style draws no terminals and
        // hands eraseP to the rule drawing instead.
        float eraseP = closed && s.ends == 7 ? Mathf.Max(3f, 1.5f * u) : 0f;

        // the thinnest line drawn, in texels
        float floor = float.MaxValue;
        for (int l = 0; l < s.lanes; l++)
        {
            // Every lane has its own seeded generator, so a lane's shape depends only on seed and
            // lane index. Adding lanes leaves earlier lanes unchanged.
            System.Random rnd = new System.Random(seed * 7919 + l * 104729 + 17);
            // how many lines this lane wants - 1 to `lines`
            int n = s.lines;
            if (s.vary && s.lines > 1)
            {
                // With vary on, a lane holds from ceil(lines / 2) to lines lines. For example,
                // lines = 5 gives 3 to 5.
                n = RandInt(rnd, Mathf.Max(1, (s.lines + 1) / 2), s.lines);
            }

            float spc = s.spacing;                  // units across between lines
            float span = (n - 1) * spc * 0.5f;      // from the centre to the outermost line
            // the room the walk's centre has inside its lane
            float cellLo = l * lane + span + 0.5f, cellHi = (l + 1) * lane - span - 0.5f;
            // The lane is too narrow for its lines plus half-unit margins, so the walk is pinned
            // to the lane centre with no room to jog.
            if (cellHi < cellLo) { cellLo = cellHi = (l + 0.5f) * lane; }
            // The start is scattered up to 30% of the free room either side of centre. It is
            // rounded to a whole unit so that whole-unit jogs stay on the unit grid.
            float c0 = Mathf.Round((cellLo + cellHi) * 0.5f
                            + (float)(rnd.NextDouble() - 0.5) * (cellHi - cellLo) * 0.6f);
            c0 = Mathf.Clamp(c0, cellLo, cellHi);

            // Closed ends stop 1.2 units inside the track to leave room for the end marks. Open
            // ends run a unit past both edges so the lines leave the image cleanly.
            float a0 = closed ? 1.2f : -1f;
            float a1 = closed ? (along4 - 1.2f) : along4 + 1f;
            if (a1 - a0 < 1f) { continue; }

            // one walk for the lane: the other lines are this one shifted across
            List<List<Vector2>> holes = new List<List<Vector2>>();
            List<Vector3> spans = new List<Vector3>();
            int lJogs, lHexes;
            // A loop reserves the lane's full swing plus 2 units at the far end, so CloseLoop can
            // step back to c0 with a 45-degree corner.
            float ab = loop ? cellHi - cellLo + 2f : 0f;
            float a1r = loop && a1 - ab > a0 + 2f ? a1 - ab : a1;   // leave room to close the loop
            List<Vector2> jogEnds = new List<Vector2>();
            System.Random stepRnd = s.stepShape == 3 ? new System.Random(seed * 271 + l * 53 + 9) : null;
            List<Vector2> pp = Walk(rnd, c0, a0, a1r, cellLo, cellHi, s.jogs, s.hexSplits,
                                n == 1, s.jogSize, Mathf.Max(1, s.straights / 3), s.straights,
                                holes, spans, out lJogs, out lHexes, s.stepShape,
                                stepRnd, s.flow, zone, jogEnds);
            if (pp.Count < 2) { continue; }
            if (loop && a1r < a1)
            {
                CloseLoop(pp, c0, a1r, a1);
                for (int i = holes.Count - 1; i >= 0; i--)
                {
                    // Hexagon halves that start or end in the reserved closing stretch are
                    // dropped, because the walk there is replaced by the closing run.
                    if (holes[i].Count > 0 && holes[i][holes[i].Count - 1].x > a1r) { holes.RemoveAt(i); }
                }
            }
            r.jogs += lJogs;
            r.hexes += lHexes;
            r.lanesDrawn++;

            // line weights: 2 = a heavy centre between two light lines, 1 = one heavy line
            int style = 0;
            if (s.vary)
            {
                if (n == 3 && Chance(rnd, 0.5f)) { style = 2; }
                else if (n == 1 && Chance(rnd, 0.3f)) { style = 1; }
            }
            float[] weights = new float[n];
            float[] inks = new float[n];
            System.Random mixRnd = new System.Random(seed * 31 + l * 7919 + 3);
            for (int i = 0; i < n; i++)
            {
                if (style == 2) { weights[i] = i != 1 ? 0.7f : 2.2f; }
                else if (style == 1) { weights[i] = 2.2f; }
                else { weights[i] = 1f; }
                inks[i] = style == 2 && i != 1 ? 0.7f : 1f;
                if (s.mix > 0f)
                {
                    double roll = mixRnd.NextDouble();
                    // Each line rolls once. Below 0.4 * mix it is heavy, below mix it is thin, and
                    // otherwise only its ink is capped at 0.85. For example, mix = 0.5 gives 20%
                    // heavy, 30% thin and 50% dimmed.
                    if (roll < s.mix * 0.4f)
                    {
                        weights[i] = 2f; inks[i] = 1f; r.heavy++;
                    }
                    else if (roll < s.mix)
                    {
                        weights[i] = 0.55f; inks[i] = 0.5f; r.thin++;
                    }
                    else
                    {
                        inks[i] = Mathf.Min(inks[i], 0.85f);
                    }
                }
            }
            // a mixed bundle with no heavy line may get one
            if (s.mix > 0f && n >= 2 && style == 0)
            {
                bool anyHeavy = false;
                for (int i = 0; i < n; i++)
                {
                    if (weights[i] >= 2f) { anyHeavy = true; }
                }
                if (!anyHeavy && mixRnd.NextDouble() < s.mix * 1.4f)
                {
                    int pick = mixRnd.Next(0, n);
                    // A thin line promoted to heavy is taken back out of the thin count, so the
                    // counts match what is drawn.
                    if (weights[pick] < 1f) { r.thin--; }
                    weights[pick] = 2f; inks[pick] = 1f; r.heavy++;
                }
            }

            int treatment = MechaLineRules.PickTreatment(s.treatment, seed, l);
            // each line's walk, in units - the same walk shifted across, so the
            // jogs all fall together and the lines never cross
            List<List<Vector2>> line = new List<List<Vector2>>();
            for (int i = 0; i < n; i++)
            {
                // Lines are centred on the walk. For example, n = 3 with spacing 2 gives offsets
                // -2, 0 and +2.
                float dOff = (i - (n - 1) * 0.5f) * spc;
                List<Vector2> shifted = n == 1 ? pp : Offset(pp, dOff);
                if (n > 1 && spans.Count > 0 && Mathf.Abs(dOff) > 0.0001f)
                {
                    // round any hexagon the walk passes, not across it
                    for (int z = 0; z < spans.Count; z++)
                    {
                        // A line bows out to the side it is already offset to, so it rounds the
                        // hexagon on the outside and never crosses its neighbour.
                        float sgn = dOff > 0f ? 1f : -1f;
                        shifted = BowOut(shifted, spans[z].x, spans[z].y, spans[z].z, sgn);
                    }
                }
                img.ink = inks[i];
                float hw = baseHw * weights[i];
                List<Vector2> px = ToPx(shifted, u);
                if (treatment == 0 && eraseP <= 0f)
                {
                    MechaLineRaster.Polyline(img, px, hw);
                }
                else
                {
                    MechaLineRules.DrawLine(img, px, MechaLineRules.BaseWidths(shifted, treatment, hw), eraseP);
                    float accHw = hw * (treatment == 2 ? 1.8f : 2.2f);
                    // With several lines, an accent's half width stays below half the gap less
                    // 0.75 texel, so accents on neighbouring lines don't merge. It never drops
                    // below the line's own half width.
                    if (n > 1) { accHw = Mathf.Min(accHw, Mathf.Max(hw, spc * u * 0.5f - 0.75f)); }
                    accHw = Mathf.Min(accHw, Mathf.Max(hw, 0.45f * u));
                    r.accents += MechaLineRules.DrawAccents(img, px, MechaLineRules.AccentFlags(shifted, treatment),
                                                            accHw, eraseP > 0f);
                }
                // Treatment 2 draws lines narrower, at 0.65 of their width, so the thinnest-line
                // report scales the same way.
                floor = Mathf.Min(floor, 2f * hw * (treatment == 2 ? 0.65f : 1f));
                line.Add(shifted);
                r.linesDrawn++;
            }

            if (treatment == 3)
            {
                img.ink = 1f;
                r.nubs += MechaLineRules.DrawNubs(img, pp, jogEnds, n, spc, u, baseHw, l * lane, (l + 1) * lane);
            }

            if (s.swells > 0f)
            {
                // swell the heaviest line, preferring the outer ones
                System.Random swellRnd = new System.Random(seed * 131 + l * 977 + 5);
                int best = 0;
                double bestScore = -1d;
                for (int i = 0; i < n; i++)
                {
                    // The score is the weight, plus 0.5 for an outer line, plus up to 0.3 of
                    // jitter. A 2.2 heavy line therefore always beats a 1.0 outer line, whose
                    // score is at most 1.8.
                    double score = weights[i] + (i == 0 || i == n - 1 ? 0.5 : 0d) + swellRnd.NextDouble() * 0.3;
                    if (score > bestScore) { bestScore = score; best = i; }
                }
                float swellHw = baseHw * weights[best];
                // The room toward a neighbour is the spacing less the neighbour's half width and a
                // 0.2-unit gap. With no neighbour on that side, only the lane edge limits the
                // swell.
                float nbPlus = best < n - 1 ? spc * u - baseHw * weights[best + 1] - 0.2f * u : float.MaxValue;
                float nbMinus = best > 0 ? spc * u - baseHw * weights[best - 1] - 0.2f * u : float.MaxValue;
                img.ink = inks[best];
                r.swells += DrawSwells(img, swellRnd, s.swells, line[best], holes, spans, u, swellHw,
                                       l * lane, (l + 1) * lane, nbPlus, nbMinus, zone);
            }

            // the hexagons' other halves, drawn like the first line
            img.ink = inks[0];
            // Hexagon halves drawn here take the first line's weight and ink.
            for (int i = 0; i < holes.Count; i++)
                MechaLineRaster.Polyline(img, ToPx(holes[i], u), baseHw * weights[0]);
            img.ink = 1f;

            if (closed && s.ends != 7)
            {
                int startKind = s.ends;
                int endKind = s.ends;
                if (s.ends == 6)
                {
                    // Random ends: the start mark is drawn from pad to bar, and the end mark from
                    // pad to arrow.
                    startKind = RandInt(rnd, 1, 4);
                    endKind = RandInt(rnd, 1, 5);
                }
                for (int i = 0; i < line.Count; i++)
                {
                    List<Vector2> lp = line[i];
                    if (lp.Count < 2) { continue; }
                    img.ink = inks[i];
                    // The end marks use a weight clamped to 0.7–1.6, so heavy and thin lines get
                    // marks of similar size.
                    float tHw = baseHw * Mathf.Clamp(weights[i], 0.7f, 1.6f);
                    Terminal(img, lp[0], lp[1] - lp[0], false, startKind, n, u, tHw);
                    Terminal(img, lp[lp.Count - 1], lp[lp.Count - 1] - lp[lp.Count - 2], true, endKind, n, u, tHw);
                    img.ink = 1f;
                    r.terminals += 2;
                }
            }

            if (n == 1 && s.vias > 0f)
            {
                img.ink = inks[0];
                // Only interior corners can carry a via. The ends are left for the end marks.
                for (int i = 1; i < pp.Count - 1; i++)
                {
                    if (!Chance(rnd, s.vias * MechaLineRules.Busy(zone, pp[i].x))) { continue; }
                    Vector2 centre = pp[i] * u;
                    float rad = Mathf.Max(baseHw * 1.6f, 0.28f * u);
                    // The centre is erased before the ring is drawn, so the via reads as hollow
                    // where it sits on the line.
                    MechaLineRaster.Erase(img, centre, rad - baseHw);
                    MechaLineRaster.Ring(img, centre, rad, baseHw * 0.8f);
                    r.vias++;
                }
                img.ink = 1f;
            }
        }
        if (r.lanesDrawn == 0) { r.problem = "the track is too short for the line ends"; }
        r.thinnestPx = floor < float.MaxValue ? floor : 0f;

        // height: a ridge stands proud (white), a gutter drops (black). grey = ground.
        r.height = new Color32[along * across];
        r.mask = new Color32[along * across];
        for (int px = 0; px < along * across; px++)
        {
            float h = img.prof[px];
            // h = 1 maps to 255 when raised and 0 when sunk. h = 0 maps to about 128, the ground
            // level.
            byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(
                (s.raised ? (0.5f + 0.5f * h) : (0.5f - 0.5f * h)) * 255f), 0, 255);
            // coverage: the marker goes where the ink is
            byte m = (byte)Mathf.Clamp(Mathf.RoundToInt(img.cov[px] * 255f), 0, 255);
            r.height[px] = new Color32(v, v, v, 255);
            r.mask[px] = new Color32(m, m, m, 255);
        }
        return r;
    }

    /// <summary>
    /// The walk: steps along the track; occasionally a jog (a corner out, a run, a corner in),
    /// occasionally a hexagon, otherwise a straight. After a jog or a hexagon comes a straight
    /// of at least two steps, so corners stay apart.
    /// </summary>
    static List<Vector2> Walk(System.Random rnd, float c0, float a0, float a1, float cMin, float cMax,
                              float jog, float hex, bool singleLine, int jogMax, int runMin, int runMax,
                              List<List<Vector2>> branches, List<Vector3> hexSpans,
                              out int jogs, out int hexes,
                              int stepShape, System.Random stepRnd, bool flow,
                              MechaLineRules.Zone zone, List<Vector2> jogEnds)
    {
        jogs = 0; hexes = 0;
        float a = a0, c = c0;
        // Flow starts jogging toward whichever side of the start has more room.
        float along = c0 - cMin <= cMax - c0 ? 1f : -1f;    // the side with more room
        List<Vector2> pp = new List<Vector2>();
        pp.Add(new Vector2(a, c));
        int safety = 0; bool afterJog = false;
        // The iteration cap bounds the loop even if steps stop advancing a.
        while (a < a1 && safety++ < 4000)
        {
            bool jogGo = false, hexGo = false;
            if (!afterJog)
            {
                float busy = MechaLineRules.Busy(zone, a);
                hexGo = hex > 0f && rnd.NextDouble() < hex * busy;
                if (!hexGo) { jogGo = rnd.NextDouble() < jog * busy; }
            }
            if (jogGo)
            {
                float j = RandInt(rnd, 1, jogMax);
                // flow keeps jogging the same way until that side runs out of room
                float dir = Chance(rnd, 0.5f) ? 1f : -1f;
                if (flow) { dir = along; }
                // If the chosen direction would leave the lane, the other one is tried. The 0.001
                // tolerance lets a jog land exactly on the edge.
                if (c + dir * j > cMax + 0.001f || c + dir * j < cMin - 0.001f) { dir = -dir; }
                if (c + dir * j > cMax + 0.001f || c + dir * j < cMin - 0.001f)
                {
                    // no room either way: step on instead
                    a += 1f; pp.Add(new Vector2(a, c));
                }
                else
                {
                    if (flow) { along = dir; }
                    // A jog advances a by j times StepAlong, which sets the corner's slant. The
                    // line moves across by j in the same step.
                    c += dir * j; a += j * MechaLineRules.StepAlong(stepShape, stepRnd); pp.Add(new Vector2(a, c));
                    if (jogEnds != null) { jogEnds.Add(new Vector2(a, c)); }
                    jogs++; afterJog = true;
                }
            }
            else if (hexGo)
            {
                // a hexagon: the line splits to either side by `side` and runs `arm` along
                float side = RandInt(rnd, 1, 2);
                float arm = RandInt(rnd, 2, 6);
                float a0x = a;
                // If a 2-unit split won't fit, a 1-unit split is tried before giving up.
                if (c - side < cMin - 0.001f || c + side > cMax + 0.001f) { side = 1f; }
                if (c - side < cMin - 0.001f || c + side > cMax + 0.001f)
                {
                    a += 1f; pp.Add(new Vector2(a, c));
                }
                else if (singleLine)
                {
                    pp.Add(new Vector2(a0x + side, c - side));
                    pp.Add(new Vector2(a0x + side + arm, c - side));
                    pp.Add(new Vector2(a0x + 2f * side + arm, c));
                    // the hexagon's other half, drawn as a branch
                    List<Vector2> bp = new List<Vector2>();
                    bp.Add(new Vector2(a0x, c));
                    bp.Add(new Vector2(a0x + side, c + side));
                    bp.Add(new Vector2(a0x + side + arm, c + side));
                    bp.Add(new Vector2(a0x + 2f * side + arm, c));
                    branches.Add(bp);
                    // A single line rejoins at the far point of the hexagon and then steps one
                    // more unit before the next feature.
                    a = a0x + 2f * side + arm + 1f; pp.Add(new Vector2(a, c));
                    hexes++; afterJog = true;
                }
                else
                {
                    // several lines: the walk runs straight and the shifted lines bow out round it
                    hexSpans.Add(new Vector3(a0x, side, arm));
                    a = a0x + 2f * side + arm + 1f; pp.Add(new Vector2(a, c));
                    hexes++; afterJog = true;
                }
            }
            else
            {
                int run = RandInt(rnd, runMin, runMax);
                // After a jog or hexagon, the straight is at least 2 units, so corners never
                // touch.
                if (afterJog) { run = Mathf.Max(run, 2); }
                // flow: leave room after a jog before the next one
                if (flow && afterJog) { run = Mathf.Max(run, Mathf.Max(3, 2 * jogMax)); }
                float calm = MechaLineRules.Calm(zone, a);
                // When Calm is exactly 1, the run is used as it is. Otherwise the scaled run is
                // rounded to a whole number of units.
                a += calm == 1f ? run : Mathf.Round(run * calm);
                pp.Add(new Vector2(a, c));
                afterJog = false;
            }
        }
        // The walk is cut at a1 first, then tidied, so the cut point can merge with its straight.
        return Clean(Trim(pp, a1));
    }

    /// <summary>
    /// Adds swells - flat-topped bulges to one side - along the straight runs of a line,
    /// away from hexagons and within the room its lane and neighbours leave. Returns how many.
    /// </summary>
    static int DrawSwells(MechaLineRaster.Image img, System.Random rnd, float chance, List<Vector2> pp,
                          List<List<Vector2>> branches, List<Vector3> hexSpans, float u, float hw,
                          float laneLo, float laneHi, float nbPlus, float nbMinus, MechaLineRules.Zone zone)
    {
        int count = 0;
        float minT = Mathf.Max(1.2f, hw * 0.8f);
        for (int i = 1; i < pp.Count; i++)
        {
            Vector2 p0 = pp[i - 1], p1 = pp[i];
            // Swells only go on straight runs, with no change across, that are at least 3 units
            // long.
            if (Mathf.Abs(p1.y - p0.y) > 0.001f || p1.x - p0.x < 3f) { continue; }
            if (!Chance(rnd, chance * MechaLineRules.Busy(zone, (p0.x + p1.x) * 0.5f))) { continue; }

            bool blocked = false;
            for (int b = 0; b < branches.Count && !blocked; b++)
            {
                List<Vector2> bp = branches[b];
                if (bp.Count == 0) { continue; }
                // A run is skipped if any hexagon, including a 0.5-unit margin, overlaps it along
                // the track.
                if (bp[bp.Count - 1].x >= p0.x - 0.5f && bp[0].x <= p1.x + 0.5f) { blocked = true; }
            }
            for (int h = 0; h < hexSpans.Count && !blocked; h++)
            {
                Vector3 hs = hexSpans[h];
                if (hs.x + 2f * hs.y + hs.z >= p0.x - 0.5f && hs.x <= p1.x + 0.5f) { blocked = true; }
            }
            if (blocked) { continue; }

            // The room is limited by both the lane edge less 0.1 unit and the neighbour's
            // clearance, less this line's own half width.
            float roomPlus = Mathf.Min((laneHi - p0.y) * u - 0.1f * u, nbPlus) - hw;
            float roomMinus = Mathf.Min((p0.y - laneLo) * u - 0.1f * u, nbMinus) - hw;
            if (roomPlus < minT && roomMinus < minT) { continue; }
            float sgn;
            if (roomPlus < minT) { sgn = -1f; }
            else if (roomMinus < minT) { sgn = 1f; }
            else { sgn = Chance(rnd, 0.5f) ? 1f : -1f; }
            float room = sgn > 0f ? roomPlus : roomMinus;

            float cy = p0.y * u;
            float x0 = p0.x * u + 0.8f * u;
            float x1 = p1.x * u - 0.8f * u;
            // Each end of the run is inset 0.8 unit to keep swells clear of the corners.
            if (x1 - x0 < 1.5f * u) { continue; }
            int pieces = x1 - x0 > 7f * u && Chance(rnd, 0.4f) ? 2 : 1;
            float piece = (x1 - x0) / pieces;
            for (int k = 0; k < pieces; k++)
            {
                float start = x0 + piece * k;
                float t = Mathf.Min(room, hw * Range(rnd, 1.2f, 2.4f));
                if (t < minT) { continue; }
                // The length is 35–80% of the piece, but at least 3t + 2 so both 45-degree flanks
                // fit, and never more than the piece.
                float len = Mathf.Min(piece, Mathf.Max(piece * Range(rnd, 0.35f, 0.8f), 3f * t + 2f));
                if (len < 2f * t + 2f) { continue; }
                float sx = start + (piece - len) * (float)rnd.NextDouble();
                Swell(img, sx, sx + len, cy, sgn, hw, t);
                count++;
                // sometimes a second, taller step on top of the first
                if (len > 5f * t && room > t * 1.4f && Chance(rnd, 0.35f))
                {
                    float t2 = Mathf.Min(room, t * Range(rnd, 1.6f, 2f));
                    float len2 = len * Range(rnd, 0.3f, 0.5f);
                    float sx2;
                    float roll = (float)rnd.NextDouble();
                    if (roll < 0.35f) { sx2 = sx; }
                    else if (roll < 0.7f) { sx2 = sx + len - len2; }
                    else { sx2 = sx + (len - len2) * (float)rnd.NextDouble(); }
                    Swell(img, sx2, sx2 + len2, cy, sgn, hw, t2);
                }
            }
        }
        return count;
    }

    /// <summary>One swell: a flat-topped bulge of height t off the line's edge, with 45deg flanks.</summary>
    static void Swell(MechaLineRaster.Image img, float x0, float x1, float cy, float sgn, float hw, float t)
    {
        // Two flanks of t each plus a texel are needed, or the top would have no flat part.
        if (x1 - x0 < 2f * t + 1f) { return; }
        float edge = cy + sgn * hw;
        float top = cy + sgn * (hw + t);
        List<Vector2> poly = new List<Vector2>(6);
        // The polygon starts on the centreline, so the swell overlaps the line body without a
        // seam.
        poly.Add(new Vector2(x0, cy));
        poly.Add(new Vector2(x0, edge));
        poly.Add(new Vector2(x0 + t, top));
        poly.Add(new Vector2(x1 - t, top));
        poly.Add(new Vector2(x1, edge));
        poly.Add(new Vector2(x1, cy));
        MechaLineRaster.FillConvex(img, poly, hw);
    }

    static float Range(System.Random r, float lo, float hi) { return lo + (hi - lo) * (float)r.NextDouble(); }

    /// <summary>
    /// Moves a line round a hexagon it passes on a straight run: out by hw on the given side,
    /// along hl, and back.
    /// </summary>
    public static List<Vector2> BowOut(List<Vector2> pp, float x0, float hw, float hl, float sgn)
    {
        float x1 = x0 + 2f * hw + hl;
        for (int i = 0; i + 1 < pp.Count; i++)
        {
            Vector2 a = pp[i], b = pp[i + 1];
            if (Mathf.Abs(b.y - a.y) > 0.001f) { continue; }
            // Only a straight segment that spans the whole hexagon is bowed, and only the first
            // such segment. If none qualifies, the same list is returned.
            if (a.x > x0 + 0.001f || b.x < x1 - 0.001f) { continue; }

            float y = a.y;
            List<Vector2> outPp = new List<Vector2>(pp.Count + 4);
            for (int j = 0; j <= i; j++) { outPp.Add(pp[j]); }
            if (x0 - a.x > 0.001f) { outPp.Add(new Vector2(x0, y)); }
            outPp.Add(new Vector2(x0 + hw, y + sgn * hw));
            outPp.Add(new Vector2(x0 + hw + hl, y + sgn * hw));
            if (b.x - x1 > 0.001f) { outPp.Add(new Vector2(x1, y)); }
            for (int j = i + 1; j < pp.Count; j++) { outPp.Add(pp[j]); }
            return outPp;
        }
        return pp;
    }

    /// <summary>
    /// Brings the far end of a loop back to the height it began at, within the room
    /// reserved at the end of the track.
    /// </summary>
    static void CloseLoop(List<Vector2> walk, float c0, float xFrom, float xTo)
    {
        Vector2 last = walk[walk.Count - 1];
        float drop = c0 - last.y;
        if (Mathf.Abs(drop) > 0.001f)
        {
            // The closing corner is 45 degrees, taking |drop| along the track. It begins a unit
            // after the last point, or earlier if xTo would be passed.
            float x = Mathf.Min(last.x + 1f, xTo - Mathf.Abs(drop));
            if (x > last.x + 0.001f) { walk.Add(new Vector2(x, last.y)); }
            walk.Add(new Vector2(x + Mathf.Abs(drop), c0));
        }
        walk.Add(new Vector2(xTo, c0));
    }

    /// <summary>Keeps the walk on the track: clips anything that would run past it.</summary>
    static List<Vector2> Trim(List<Vector2> pts, float xEnd)
    {
        List<Vector2> outPts = new List<Vector2>();
        for (int i = 0; i < pts.Count; i++)
        {
            if (pts[i].x <= xEnd) { outPts.Add(pts[i]); continue; }
            if (i <= 0) { break; }
            Vector2 p = pts[i - 1], q = pts[i];
            // This guards the division when the cut segment has no length along the track.
            float t = (xEnd - p.x) / Mathf.Max(1e-6f, q.x - p.x);
            outPts.Add(Vector2.Lerp(p, q, Mathf.Clamp01(t)));
            break;
        }
        return outPts;
    }

    /// <summary>Drops repeated points and any point that only continues a straight run.</summary>
    static List<Vector2> Clean(List<Vector2> pts)
    {
        List<Vector2> outPts = new List<Vector2>();
        for (int i = 0; i < pts.Count; i++)
        {
            // Points within 1e-4 of the last kept point are dropped.
            if (outPts.Count > 0 && (pts[i] - outPts[outPts.Count - 1]).sqrMagnitude < 1e-8f) { continue; }
            if (outPts.Count >= 2)
            {
                Vector2 d1 = (outPts[outPts.Count - 1] - outPts[outPts.Count - 2]).normalized;
                Vector2 d2 = (pts[i] - outPts[outPts.Count - 1]).normalized;
                // A point that continues the same direction replaces the previous one, so only
                // corners remain.
                if (Vector2.Dot(d1, d2) > 0.9999f) { outPts[outPts.Count - 1] = pts[i]; continue; }
            }
            outPts.Add(pts[i]);
        }
        return outPts;
    }

    /// <summary>
    /// The width-uniform offset of a line from the walk down its middle. At a corner the
    /// offset point sits on the bisector, scaled by the miter so the line stays parallel.
    /// </summary>
    public static List<Vector2> Offset(List<Vector2> pts, float off)
    {
        List<Vector2> outPts = new List<Vector2>(pts.Count);
        int count = pts.Count;
        for (int i = 0; i < count; i++)
        {
            Vector2 dIn = Vector2.zero, dOut = Vector2.zero;
            if (i > 0) { dIn = Perp((pts[i] - pts[i - 1]).normalized); }
            if (i < count - 1) { dOut = Perp((pts[i + 1] - pts[i]).normalized); }
            Vector2 normal;
            if (i == 0) { normal = dOut; }
            else if (i == count - 1) { normal = dIn; }
            else
            {
                Vector2 sum = dIn + dOut;
                if (sum.sqrMagnitude < 1e-6f) { normal = dIn; }        // a u-turn: keep the incoming side
                else
                {
                    sum.Normalize();
                    // The offset grows by 1 / cos of half the turn. A right angle gives the dot ≈
                    // 0.707, so the normal is about 1.41 long. The 0.35 floor caps it at about
                    // 2.86.
                    float miter = Mathf.Max(0.35f, Vector2.Dot(sum, dIn)); // limits the miter on sharp corners
                    normal = sum / miter;
                }
            }
            outPts.Add(pts[i] + normal * off);
        }
        return outPts;
    }

    static Vector2 Perp(Vector2 t) { return new Vector2(-t.y, t.x); }

    static List<Vector2> ToPx(List<Vector2> pts, float u)
    {
        List<Vector2> outPts = new List<Vector2>(pts.Count);
        for (int i = 0; i < pts.Count; i++) { outPts.Add(pts[i] * u); }
        return outPts;
    }

    /// <summary>
    /// The mark at a line's end: a pad (ring), a dot, a square, a bar across the line,
    /// or an arrow. Marks are smaller when the lane holds several lines.
    /// </summary>
    static void Terminal(MechaLineRaster.Image img, Vector2 pUnits, Vector2 dirUnits, bool atEnd, int kind, int k, float u, float hw)
    {
        Vector2 p = pUnits * u;
        // With several lines in a lane, marks shrink to 0.7 of a unit so they don't collide.
        float size = u * (k > 1 ? 0.7f : 1f);
        // A zero-length end segment falls back to pointing along the track.
        Vector2 dir = dirUnits.sqrMagnitude > 1e-8f ? dirUnits.normalized : Vector2.right;
        Vector2 side = Perp(dir);
        switch (kind)
        {
            case TPad:
            {
                float rad = Mathf.Max(hw * 1.8f, 0.45f * size);
                MechaLineRaster.Erase(img, p, rad - hw);
                MechaLineRaster.Ring(img, p, rad, hw);
                return;
            }
            case TDot:
                MechaLineRaster.Disc(img, p, Mathf.Max(hw * 1.5f, 0.3f * size));
                return;
            case TSquare:
            {
                float half = Mathf.Max(hw * 1.8f, 0.35f * size);
                // The inside of the square is erased so it reads as an outline.
                MechaLineRaster.Erase(img, p, half - hw);
                Vector2 c0 = p + new Vector2(-half, -half);
                Vector2 c1 = p + new Vector2(half, -half);
                Vector2 c2 = p + new Vector2(half, half);
                Vector2 c3 = p + new Vector2(-half, half);
                MechaLineRaster.Segment(img, c0, c1, hw);
                MechaLineRaster.Segment(img, c1, c2, hw);
                MechaLineRaster.Segment(img, c2, c3, hw);
                MechaLineRaster.Segment(img, c3, c0, hw);
                return;
            }
            case TBar:
                MechaLineRaster.Segment(img, p - side * 0.8f * size, p + side * 0.8f * size, hw * 1.5f);
                return;
            default:
            {
                // TArrow
                List<Vector2> tri = new List<Vector2>();
                tri.Add(p + dir * 0.2f * size);
                tri.Add(p - dir * 0.6f * size + side * 0.5f * size);
                tri.Add(p - dir * 0.6f * size - side * 0.5f * size);
                MechaLineRaster.FillConvex(img, tri, hw * 1.5f);
                return;
            }
        }
    }

    static bool Chance(System.Random r, float p) { return r.NextDouble() < p; }
    /// <summary>
    /// The range is inclusive at both ends. When hi is not above lo, lo is returned without drawing
    /// from the generator.
    /// </summary>
    static int RandInt(System.Random r, int lo, int hi) { return hi > lo ? r.Next(lo, hi + 1) : lo; }

    public class Result
    {
        public int w, h;
        public Color32[] height;   // grayscale: mid = ground, high = ridge, low = gutter
        public Color32[] mask;     // grayscale: the marker applies where this is bright
        public float unitPx;
        public float unitsAlong;
        public int lanesDrawn, linesDrawn, jogs, hexes, terminals,
                   vias, heavy, thin, swells, accents, nubs;
        public float thinnestPx;
        public string problem = "";
    }
}
