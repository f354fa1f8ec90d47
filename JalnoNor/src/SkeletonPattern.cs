/*
 * Carves a lattice of bars and pockets into a pixel mask and gives each cut pixel a relief depth.
 * Build measures the mask with a distance transform, sizes the bar from the deepest inside point,
 * and lays straight lines for the chosen layout across the kept interior. Pockets then turns the
 * kept pixels away from those lines into pockets, with optional corner rounding. Build labels the
 * pockets, styles each one solid, open or filled, and slopes it from its edge down to a flat
 * floor. All random choices come from one System.Random built from the seed, so the same inputs
 * and seed repeat the same pattern.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The honeycomb: bars through a mask, the pockets between them, and the relief depth and
/// floor of every cut pocket.
/// </summary>
public static class SkeletonPattern
{
    /// <summary>Values of <see cref="SkeletonSettings.layout"/>. 0 = the tool chooses.</summary>
    public const int LayoutRandom = 0, LayoutLadder = 1, LayoutZigzag = 2, LayoutPratt = 3,
        LayoutXBrace = 4, LayoutSpine = 5, LayoutHub = 6, LayoutGrid = 7, LayoutFree = 8,
        LayoutInset = 9;
    /// <summary>
    /// Indexed by the layout constants above, so its order must match their values; LayoutTips runs
    /// parallel to it.
    /// </summary>
    public static readonly string[] LayoutNames = { "Random", "Ladder", "Zigzag", "Pratt",
        "X-Brace", "Spine", "Hub", "Grid", "Free", "Inset" };
    public static readonly string[] LayoutTips = {
        "A different pattern each time you press Generate",
        "Straight rungs across the part",
        "Diagonals that zigzag down the part (a Warren truss)",
        "Rungs plus diagonals (a Pratt truss)",
        "Rungs with an X in every bay",
        "A bar down the middle plus rungs",
        "Spokes round a solid boss",
        "Rungs both ways",
        "A few bars at 0, 45, 90 or 135 degrees",
        "No bars: a flat rim and one shallow chamfered inset, thicker on a side in 45 / long steps (Density = how many)"
    };

    /// <summary>
    /// Per-pocket styles: solid pockets are not cut, open ones drop to openDepth and filled ones to
    /// filledDepth.
    /// </summary>
    public const int StyleSolid = 0, StyleOpen = 1, StyleFilled = 2;

    public class Result
    {
        /// <summary>
        /// Size of the pixel grid; every array is w * h long, indexed y * w + x.
        /// </summary>
        public int w, h;
        public float[] depth;        // 0..1 per pixel; 0 = untouched backdrop
        /// <summary>
        /// True for pixels of open or filled pockets; stays null, like floor, when Build stops
        /// early with a problem, while depth is already allocated and all zero.
        /// </summary>
        public bool[] cut;
        /// <summary>Where the relief runs at full depth; the banks slope down from there.</summary>
        public bool[] floor;
        public float barPx;
        public float reliefPx;
        public int layoutUsed;
        /// <summary>
        /// For the inset layout this holds the spot count from the carve rather than a bay count.
        /// </summary>
        public int bays;
        /// <summary>
        /// Counts only pockets of at least half a bar squared; solid counts such pockets left
        /// uncut.
        /// </summary>
        public int pockets, open, filled, solid;
        /// <summary>
        /// Stays empty on success; any other text means Build stopped early.
        /// </summary>
        public string problem = "";
    }

    /// <summary>
    /// Cut the honeycomb into a fill mask. <paramref name="seed"/> drives the random choices
    /// (randomised layout, pocket style).
    /// </summary>
    public static Result Build(bool[] mask, int w, int h, SkeletonSettings s, int seed)
    {
        var res = new Result { w = w, h = h };
        int n = w * h;
        res.depth = new float[n];
        var rnd = new System.Random(seed);

        var bg = new bool[n];
        for (int i = 0; i < n; i++) bg[i] = !mask[i];
        // Distance from each pixel to the nearest non-mask pixel; values of 1e8 or more are
        // skipped below.
        var dist = SkeletonDistance.Edt(bg, w, h);
        float dmax = 0f;
        for (int i = 0; i < n; i++)
            if (mask[i] && dist[i] > dmax && dist[i] < 1e8f) dmax = dist[i];
        // A maximum distance under 4 px leaves no room for bars plus pockets between them.
        if (dmax < 4f) { res.problem = "the selection is too thin to cut pockets into"; return res; }

        // The bar scales with the deepest inside point, not the grid size: dmax 30 and barWidth
        // 0.2 give 0.2 * 20 = 4 px, and never under 2 px.
        float bar = Mathf.Max(2f, s.barWidth * (2f * dmax / 3f));
        res.barPx = bar;
        res.reliefPx = Mathf.Max(0.5f, s.reliefScale * bar);

        // The lattice sits in the part's own bounding box, inset from its rim.
        var keep = new bool[n];
        int keepMinX = w, keepMaxX = -1, keepMinY = h, keepMaxY = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                // Pixels closer than one bar width to the outline are left out, so the rim stays
                // solid around every pocket.
                if (!mask[i] || dist[i] < bar) continue;
                keep[i] = true;
                if (x < keepMinX) keepMinX = x;
                if (x > keepMaxX) keepMaxX = x;
                if (y < keepMinY) keepMinY = y;
                if (y > keepMaxY) keepMaxY = y;
            }
        if (keepMaxX < 0) { res.problem = "the bars are wider than the selection - lower Bar width"; return res; }

        // The lattice runs along the longer side of the kept box: a is that axis, b the one across
        // it, both ends exclusive by the +1.
        bool horiz = (keepMaxX - keepMinX) >= (keepMaxY - keepMinY);
        float a0 = horiz ? keepMinX : keepMinY;
        float a1 = (horiz ? keepMaxX : keepMaxY) + 1f;
        float b0 = horiz ? keepMinY : keepMinX;
        float b1 = (horiz ? keepMaxY : keepMaxX) + 1f;
        float span = Mathf.Max(1f, a1 - a0), bspan = Mathf.Max(1f, b1 - b0);

        int layout = s.layout;
        if (layout == SkeletonPattern.LayoutRandom)
        {
            // Zigzag appears twice, so it is drawn about twice as often; Inset is never chosen at
            // random.
            int[] pool = { LayoutLadder, LayoutZigzag, LayoutZigzag, LayoutPratt, LayoutXBrace,
                           LayoutSpine, LayoutFree, LayoutHub, LayoutGrid };
            layout = pool[rnd.Next(pool.Length)];
        }
        res.layoutUsed = layout;

        int strength = Mathf.Clamp(Mathf.RoundToInt(s.density), 1, 10);
        // Long shapes get more bays: density 3 on a 200 by 50 box gives 3 * sqrt(4) = 6 bays.
        int bays = Mathf.Max(1, Mathf.RoundToInt(strength * Mathf.Sqrt(Mathf.Max(1f, span / bspan))));
        // Caps bays so each is at least 1.8 bars long; bar 4 on span 200 allows floor(200 / 7.2) =
        // 27.
        int maxBays = Mathf.Max(1, Mathf.FloorToInt(span / (bar * 1.8f)));
        if (bays > maxBays) bays = maxBays;
        res.bays = bays;

        var lines = new List<Line>();
        bool hub = false;
        float hubX = 0f, hubY = 0f, hubR = 0f;

        if (layout == LayoutLadder)
        {
            Ladder(lines, bays, a0, span, b0, b1, horiz);
        }
        else if (layout == LayoutZigzag)
        {
            Zigzag(lines, bays, a0, span, b0, b1, horiz, false);
        }
        else if (layout == LayoutPratt)
        {
            Ladder(lines, bays, a0, span, b0, b1, horiz);
            Zigzag(lines, bays, a0, span, b0, b1, horiz, false);
        }
        else if (layout == LayoutXBrace)
        {
            int xb = bays;
            Ladder(lines, xb, a0, span, b0, b1, horiz);
            Zigzag(lines, xb, a0, span, b0, b1, horiz, true);
        }
        else if (layout == LayoutSpine)
        {
            float mid = (b0 + b1) * 0.5f;
            // Lines are infinite, so this spine runs right across the kept area whatever its ends.
            AddLine(lines, P(a0, mid, horiz), P(a1, mid, horiz));
            Ladder(lines, bays, a0, span, b0, b1, horiz);
        }
        else if (layout == LayoutGrid)
        {
            Ladder(lines, bays, a0, span, b0, b1, horiz);
            // Cross lines are spaced about one bay length apart, so grid cells come out roughly
            // square.
            int lines2 = Mathf.Max(1, Mathf.RoundToInt(bspan / (span / bays)));
            for (int i = 1; i < lines2; i++)
            {
                float t = b0 + bspan * i / lines2;
                AddLine(lines, P(a0, t, horiz), P(a1, t, horiz));
            }
        }
        else if (layout == LayoutHub)
        {
            // a boss at the deepest spot, spokes round it.
            float best = -1f;
            for (int i = 0; i < n; i++)
                if (keep[i] && dist[i] > best) { best = dist[i]; hubX = i % w + 0.5f; hubY = i / w + 0.5f; }
            hubR = bar * 1.6f;
            hub = true;
            int spokes = 1 + strength;
            float rot = Range(rnd, 0f, Mathf.PI);
            for (int i = 0; i < spokes; i++)
            {
                // Spokes are infinite lines through the hub, so spreading them over half a turn
                // gives 2 * (1 + strength) arms evenly round it.
                float ang = rot + i * Mathf.PI / spokes;
                AddLine(lines, new Vector2(hubX, hubY), new Vector2(hubX + Mathf.Cos(ang), hubY + Mathf.Sin(ang)));
            }
        }
        else if (layout != LayoutInset) // LayoutFree
        {
            Vector2[] dirs = { new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, -1) };
            int cuts = strength;
            for (int i = 0; i < cuts; i++)
            {
                // A random point inside the kept area; the direction picks one of four bar angles.
                Vector2 p = RandomRegionPoint(rnd, keep, w, h);
                Vector2 dir = dirs[rnd.Next(dirs.Length)];
                AddLine(lines, p, p + dir);
            }
        }

        // A pass whose lattice leaves no big pocket is tried again with extra rungs.
        var labels = new int[n];
        bool inset = layout == LayoutInset;
        bool[] solid;
        if (inset)
        {
            int spots;
            // Inset uses no lines: the carved area itself is handed to Pockets, with the hub
            // turned off.
            var carved = SkeletonInset.Carve(mask, keep, w, h, bar, dmax, horiz, a0, a1, strength, rnd, out spots);
            res.bays = spots;
            solid = Pockets(carved, w, h, lines, bar, false, 0f, 0f, 0f, s);
        }
        else
        {
            solid = Pockets(keep, w, h, lines, bar, hub, hubX, hubY, hubR, s);
            // A pass with no pocket of half a bar squared gets at least one extra rung and is
            // rebuilt; ladder, hub and grid are not retried.
            if (CountBig(solid, w, h, labels, bar) < 1
                && layout != LayoutLadder && layout != LayoutHub && layout != LayoutGrid)
            {
                Ladder(lines, Mathf.Max(2, bays), a0, span, b0, b1, horiz);
                solid = Pockets(keep, w, h, lines, bar, hub, hubX, hubY, hubR, s);
            }
        }
        // Label returns the pocket count and marks non-pocket pixels with a negative label, which
        // the loops below skip.
        int nPockets = SkeletonDistance.Label(solid, w, h, labels);
        if (nPockets == 0) { res.problem = "no room for pockets - lower Bar width or Density"; return res; }

        // How each pocket is styled: solid, open or filled.
        var plSize = new int[nPockets];
        var plSx = new float[nPockets];
        for (int I = 0; I < n; I++)
        {
            int l = labels[I];
            if (l < 0) continue;
            plSize[l]++;
            // Sums each pocket's long-axis coordinate, so dividing by its size gives the centroid
            // along the lattice.
            plSx[l] += horiz ? I % w : I / w;
        }
        var opens = new int[nPockets];

        // These draws happen on every run, including inset, so the random stream stays in step for
        // a given seed.
        bool flipped = rnd.NextDouble() < 0.6;
        float coin1 = a0 + span * Range(rnd, 0.3f, 0.7f);
        int open1 = rnd.NextDouble() < s.openShare ? SkeletonPattern.StyleOpen : SkeletonPattern.StyleFilled;
        int open2 = rnd.NextDouble() < s.openShare ? SkeletonPattern.StyleOpen : SkeletonPattern.StyleFilled;
        float minArea = bar * bar * 0.5f;

        int nBig = 0;
        for (int l = 0; l < nPockets; l++)
        {
            if (plSize[l] < minArea) { opens[l] = SkeletonPattern.StyleSolid; continue; }
            if (inset) { opens[l] = SkeletonPattern.StyleFilled; nBig++; continue; }
            float inBay = plSx[l] / Mathf.Max(1, plSize[l]);
            // With flipped, pockets whose centroid lies before coin1 share one style and the rest
            // share another; otherwise each pocket draws its own.
            int st = flipped
                ? (inBay < coin1 ? open1 : open2)
                : (rnd.NextDouble() < s.openShare ? SkeletonPattern.StyleOpen : SkeletonPattern.StyleFilled);
            if (rnd.NextDouble() < 0.15)
                st = rnd.NextDouble() < s.openShare ? SkeletonPattern.StyleOpen : SkeletonPattern.StyleFilled;
            // Any pocket can still turn solid with probability solidShare, after the reroll above.
            if (rnd.NextDouble() < s.solidShare) st = SkeletonPattern.StyleSolid;
            opens[l] = st;
            if (st != SkeletonPattern.StyleSolid) nBig++;
        }
        if (nBig == 0)
        {
            // If every large pocket came out solid, the first large one is forced open or filled
            // so the run cuts something.
            for (int l = 0; l < nPockets; l++)
                if (plSize[l] >= minArea) { opens[l] = s.openShare >= 0.5f ? SkeletonPattern.StyleOpen : SkeletonPattern.StyleFilled; nBig = 1; break; }
        }

        var cut = new bool[n];
        for (int i = 0; i < n; i++) cut[i] = labels[i] >= 0 && opens[labels[i]] != SkeletonPattern.StyleSolid;

        // Floors are where the relief runs at full depth; the banks slope back down to the rim.
        // An open pocket drops to openDepth, a filled pocket to filledDepth.
        var bg2 = new bool[n];
        for (int i = 0; i < n; i++) bg2[i] = !cut[i];
        var cutDist = SkeletonDistance.Edt(bg2, w, h);
        float bevelPx = Mathf.Max(1f, s.chamfer * bar);
        var maxIn = new float[nPockets];
        // Each pocket's deepest inside distance, used to keep the bevel narrower than the pocket
        // itself.
        for (int i = 0; i < n; i++)
            if (cut[i] && cutDist[i] > maxIn[labels[i]]) maxIn[labels[i]] = cutDist[i];
        float kinkPx = bar * 0.35f;
        float kinkW = Mathf.Max(1f, bar * 0.1f);
        res.floor = new bool[n];
        for (int i = 0; i < n; i++)
        {
            if (!cut[i]) continue;
            int st = opens[labels[i]];
            // The bevel is at most 60 percent of the pocket's depth, so small pockets still reach
            // a floor.
            float bevel = Mathf.Max(1f, Mathf.Min(bevelPx, maxIn[labels[i]] * 0.6f));
            // Coverage ramps from the edge: with bevel 4, a pixel 2.5 px in gets 0.5 of full
            // depth, and from 4.5 px in it is floor.
            float cov = Mathf.Clamp01((cutDist[i] - 0.5f) / bevel);
            float d = st == SkeletonPattern.StyleOpen ? s.openDepth : s.filledDepth;
            d *= cov;
            bool isFloor = cov >= 0.999f;
            if (st == SkeletonPattern.StyleFilled && s.insetLine && !inset)
            {
                // a ring just inside the floor.
                float frame = kinkPx + kinkW * 0.5f;
                // A tent-shaped ring centred at frame px from the edge: bar 10 gives frame 4 and
                // half-width 1.25, adding 0.12 at its centre.
                float kink = 1f - Mathf.Abs(cutDist[i] - frame) / (kinkW * 0.5f + 0.75f);
                if (kink > 0f) { d += 0.12f * kink * kink; isFloor = false; }
                else if (cutDist[i] < frame) isFloor = false;
            }
            res.floor[i] = isFloor;
            res.depth[i] = Mathf.Clamp01(d);
        }

        for (int l = 0; l < nPockets; l++)
        {
            if (plSize[l] < minArea) continue;
            res.pockets++;
            if (opens[l] == SkeletonPattern.StyleOpen) res.open++;
            else if (opens[l] == SkeletonPattern.StyleFilled) res.filled++;
            else res.solid++;
        }

        res.cut = cut;
        return res;
    }

    /// <summary>
    /// Marks kept pixels that lie more than half a bar width from every line and outside the hub
    /// circle, then rounds pocket corners by an opening: erode to a core, then grow back by the
    /// same radius.
    /// </summary>
    private static bool[] Pockets(bool[] keep, int w, int h, List<Line> lines, float W,
        bool hub, float hubX, float hubY, float hubR, SkeletonSettings s)
    {
        int n = w * h;
        var pocket = new bool[n];
        float half = W * 0.5f;
        float hubR2 = hubR * hubR;
        int nLines = lines.Count;
        for (int y = 0; y < h; y++)
        {
            float py = y + 0.5f;
            for (int x = 0; x < w; x++)
            {
                int I = y * w + x;
                if (!keep[I]) continue;
                float px = x + 0.5f;
                bool blocked = false;
                for (int k = 0; k < nLines && !blocked; k++)
                {
                    var ln = lines[k];
                    float side = (px - ln.px) * ln.nx + (py - ln.py) * ln.ny;
                    // The line normal is unit length, so side is the signed distance from the
                    // pixel centre to the infinite line.
                    if (side < half && side > -half) blocked = true;
                }
                if (!blocked && hub)
                {
                    float dxh = px - hubX, dyh = py - hubY;
                    if (dxh * dxh + dyh * dyh < hubR2) blocked = true;
                }
                pocket[I] = !blocked;
            }
        }

        // corners: round off pocket corners
        float cornerMin = s.cornerCut * W * 0.8f;
        // Corner radii under 0.75 px would change almost nothing, so the raw pockets are returned.
        if (cornerMin < 0.75f) return pocket;

        var bgn = new bool[n];
        for (int i = 0; i < n; i++) bgn[i] = !pocket[i];
        // roundCorners picks Euclidean distances; otherwise the chamfer distance transform gives a
        // different corner shape.
        float[] dn = s.roundCorners ? SkeletonDistance.Edt(bgn, w, h) : SkeletonDistance.ChamferDt(bgn, w, h);
        int[] labels2 = new int[n];
        int nL = SkeletonDistance.Label(pocket, w, h, labels2);
        var maxd = new float[nL];
        for (int i = 0; i < n; i++)
        {
            int l = labels2[i];
            if (l >= 0 && dn[i] > maxd[l]) maxd[l] = dn[i];
        }
        // The radius never exceeds 80 percent of a pocket's own depth, so every pocket keeps a
        // non-empty core and is not erased.
        for (int i = 0; i < nL; i++) maxd[i] = Mathf.Min(cornerMin, maxd[i] * 0.8f);

        var end = new bool[n];
        for (int i = 0; i < n; i++) end[i] = pocket[i] && dn[i] > maxd[labels2[i]];
        float[] de = s.roundCorners ? SkeletonDistance.Edt(end, w, h) : SkeletonDistance.ChamferDt(end, w, h);
        var result = new bool[n];
        // Keeps pocket pixels within the radius of the core; corners sharper than the radius fall
        // outside it and close up.
        for (int i = 0; i < n; i++) result[i] = pocket[i] && de[i] <= maxd[labels2[i]] + 0.01f;
        return result;
    }

    /// <summary>
    /// Counts pockets of at least half a bar squared; it overwrites the labels array passed in.
    /// </summary>
    private static int CountBig(bool[] pocket, int w, int h, int[] labels, float W)
    {
        int nL = SkeletonDistance.Label(pocket, w, h, labels);
        if (nL == 0) return 0;
        var size2 = new int[nL];
        for (int i = 0; i < labels.Length; i++) if (labels[i] >= 0) size2[labels[i]]++;
        int big = 0;
        float minArea = W * W * 0.5f;
        for (int i = 0; i < nL; i++) if (size2[i] >= minArea) big++;
        return big;
    }

    /// <summary>
    /// An infinite line as a point and a unit normal; bars have no ends.
    /// </summary>
    private struct Line { public float px, py, nx, ny; }

    private static Vector2 P(float a, float b, bool horiz) { return horiz ? new Vector2(a, b) : new Vector2(b, a); }

    private static void AddLine(List<Line> lines, Vector2 p, Vector2 q)
    {
        var d = q - p;
        float mag = d.magnitude;
        if (mag < 1e-6f) return;
        // Zero-length directions are dropped, since they have no normal.
        lines.Add(new Line { px = p.x, py = p.y, nx = -d.y / mag, ny = d.x / mag });
    }

    private static void Ladder(List<Line> lines, int bays, float a0, float span,
                               float b0, float b1, bool horiz)
    {
        // Adds bays - 1 rungs at the inner bay borders; one bay adds none.
        for (int i = 1; i < bays; i++)
        {
            float t = a0 + span * i / bays;
            AddLine(lines, P(t, b0, horiz), P(t, b1, horiz));
        }
    }

    private static void Zigzag(List<Line> lines, int bays, float a0, float span,
                               float b0, float b1, bool horiz, bool both)
    {
        for (int i = 0; i < bays; i++)
        {
            bool up = (i & 1) == 1;
            float t0 = a0 + span * i / bays, t1 = a0 + span * (i + 1) / bays;
            // One diagonal per bay, alternating its slope so the bays zigzag; both adds the
            // crossing diagonal for an X.
            AddLine(lines, P(t0, up ? b1 : b0, horiz), P(t1, up ? b0 : b1, horiz));
            if (both) AddLine(lines, P(t0, up ? b0 : b1, horiz), P(t1, up ? b1 : b0, horiz));
        }
    }

    private static Vector2 RandomRegionPoint(System.Random rnd, bool[] keep, int w, int h)
    {
        // After 400 misses it falls back to the grid centre, which may lie outside the kept area.
        for (int tries = 0; tries < 400; tries++)
        {
            int x = rnd.Next(w), y = rnd.Next(h);
            if (keep[y * w + x]) return new Vector2(x + 0.5f, y + 0.5f);
        }
        return new Vector2(w * 0.5f, h * 0.5f);
    }

    private static float Range(System.Random rnd, float lo, float hi)
    {
        return lo + (hi - lo) * (float)rnd.NextDouble();
    }
}
