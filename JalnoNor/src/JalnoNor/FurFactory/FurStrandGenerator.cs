// GENERATOR A - "g_fur", short hair. Draws each hair as a short tapered line on
// the CPU. A shading gradient along each strand and slightly varied orientations
// across the patch give the coat its soft sheen and pile depth. A tileable flow
// field decides which way every hair lies: a noise sweep for the species look, a
// rotation around the body for the swirl round the limbs.
//
// When a FurNormalField is passed in, every strand also writes the normal of its
// own rounded cross-section into it.
using System;
using JalnoNor.TextureFactory;
using UnityEngine;

namespace JalnoNor.FurFactory
{
/// <summary>
/// Each coat is one FurCoat; CoatFor and NormalLiftFor pick a coat and its lift by the same id, so
/// they must stay in step.
/// </summary>
public class FurStrandGenerator : TfGenerator
{
    // ---- model constants ----
    public FurCoat sleek = new FurCoat("sleek", 2.2, 1.0, 0.07, 0.14, 0.30, 0.0,
                                       0.14, 0.45);
    public FurCoat agouti = new FurCoat("agouti", 2.6, 0.85, 0.12, 0.24, 0.38, 0.42,
                                        0.40, 0.50);
    public FurCoat bristly = new FurCoat("bristly", 3.2, 0.55, 0.32, 0.42, 0.50, 0.55,
                                         0.62, 0.62);

    // base hair length per length option, in pixels at 512px
    public double lengthShort = 9.0, lengthMedium = 16.0, lengthLong = 28.0;

    // how rounded and how lifted a strand's written normal is. The bristly coat
    // leans harder: its strands stand up.
    public double normalRound = 0.6;
    public double normalLiftSleek = 0.25, normalLiftAgouti = 0.35,
                  normalLiftBristly = 0.75;

    // ---- diagnostics, exposed for the host's log line ----
    public int lastCandidates;
    public int lastStrandsDrawn;

    /// <summary>
    /// Option order matters: the Choice calls below index options by position, so coat, length,
    /// flow and markings must stay at 0 to 3.
    /// </summary>
    private void Awake()
    {
        this.id = "fur";
        this.label = "Fur - short hair";
        this.defaultContrast = 1.0;
        this.defaultMidpoint = 0.5;
        this.defaultGrain = 0.02;
        this.defaultPalette = "hide_tan";

        this.options.Clear();
        this.options.Add(new TfOption("coat", "Coat", "sleek"));
        this.options[0].Choice("sleek", "Sleek - lying flat");
        this.options[0].Choice("agouti", "Agouti - banded tips");
        this.options[0].Choice("bristly", "Bristly - standing, tufted");
        this.options.Add(new TfOption("length", "Hair length", "medium"));
        this.options[1].Choice("short", "Short");
        this.options[1].Choice("medium", "Medium");
        this.options[1].Choice("long", "Long");
        this.options.Add(new TfOption("flow", "Hair direction", "diagonal"));
        this.options[2].Choice("diagonal", "Diagonal");
        this.options[2].Choice("down", "Down the sheet");
        this.options[2].Choice("across", "Across the sheet");
        this.options[2].Choice("swirl", "Swirled - follows the body");
        this.options[2].Choice("parting", "Parting - two flows meet");
        this.options.Add(new TfOption("markings", "Markings", "none"));
        this.options[3].Choice("none", "None");
        this.options[3].Choice("spots", "Spots - axis deer, fawn");
        this.options[3].Choice("backline", "Spots + back line");
    }

    // ---- species constants ----
    public FurCoat CoatFor(string coatId)
    {
        // Any unknown or missing id falls back to sleek, as NormalLiftFor and LengthFor fall back
        // to their sleek and medium values.
        if (coatId == "agouti") return agouti;
        if (coatId == "bristly") return bristly;
        return sleek;
    }

    public double NormalLiftFor(string coatId)
    {
        if (coatId == "agouti") return normalLiftAgouti;
        if (coatId == "bristly") return normalLiftBristly;
        return normalLiftSleek;
    }

    public double LengthFor(string lengthId)
    {
        if (lengthId == "short") return lengthShort;
        if (lengthId == "long") return lengthLong;
        return lengthMedium;
    }

    // js-style smoothstep, inclusive at the top edge
    private static double Smoothstep(double e0, double e1, double x)
    {
        // With equal or reversed edges this becomes a hard step at e0: 0 below it, 1 at or above
        // it, and no division by zero.
        if (e1 <= e0)
        {
            return (x < e0) ? 0.0 : 1.0;
        }
        double a = (x - e0) / (e1 - e0);
        a = (a < 0.0) ? 0.0 : ((a > 1.0) ? 1.0 : a);
        return a * a * (3.0 - 2.0 * a);
    }

    // JS Math.round - half up
    private static int JsRound(double v)
    {
        // Halves round toward positive infinity: 2.5 gives 3, -2.5 gives -2.
        return (int)Math.Floor(v + 0.5);
    }

    private static TfFbmOptions Fbm2(uint seed, int baseGrid)
    {
        TfFbmOptions opt = new TfFbmOptions();
        opt.seed = seed;
        opt.octaves = 2;
        opt.baseGrid = baseGrid;
        opt.gain = 0.5;
        opt.lacunarity = 2.0;
        return opt;
    }

    // the direction every hair is combed toward, in radians
    private static float[] FlowField(int width, int height, uint seed, string flow)
    {
        float[] wander = TfNoise.Fbm(width, height, Fbm2(
            TfPrng.HashSeed("fur.wander:" + seed.ToString()), 2));
        TfField.NormalizeInPlace(wander);

        float[] angle = new float[width * height];

        if (flow == "swirl")
        {
            // a downward base bent strongly by its own noise field, so the coat
            // turns round the body without being a perfect spiral
            float[] swirl = TfNoise.Fbm(width, height, Fbm2(
                TfPrng.HashSeed("fur.swirl:" + seed.ToString()), 2));
            TfField.NormalizeInPlace(swirl);
            for (int i = 0; i < angle.Length; i++)
            {
                // The angle is straight down (pi/2) bent by up to about plus or minus 1.3 rad as
                // the swirl noise runs from 0 to 1.
                angle[i] = (float)(Math.PI / 2.0 + (swirl[i] - 0.5) * 2.6);
            }
            return angle;
        }

        if (flow == "parting")
        {
            // two flows meet at a seam that meanders around the body
            float[] seam = TfNoise.ValueNoise1D(height, 4, TfPrng.HashSeed("fur.part:" + seed.ToString()));
            // The seam softens over 3% of the width; at 512px that is about 15px each side.
            double halfSoft = width * 0.03;
            double halfW = width * 0.5;
            for (int y = 0; y < height; y++)
            {
                // The seam centre wanders within 0.5 plus or minus 0.175 of the width, row by row.
                double cx = width * (0.5 + (seam[y] - 0.5) * 0.35);
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    double dx = x - cx;
                    // Wraps dx into [-width/2, width/2) so the seam distance is measured across
                    // the tile edge too. At width 512, cx 500 and x 10, dx of -490 becomes 22.
                    dx = ((dx + halfW) % width + width) % width - halfW;
                    double adx = (dx < 0) ? -dx : dx;
                    double sign = (dx < 0) ? -1.0 : 1.0;
                    // Sign flips across the seam, so the hair leans opposite ways on each side, up
                    // to 0.85 rad. The blend is 0 on the seam itself and fades back to 0 by half a
                    // width away, so the left and right tile edges meet.
                    double blend = 0.85 * sign * Smoothstep(0.0, halfSoft, adx) *
                                   (1.0 - Smoothstep(width * 0.28, halfW, adx));
                    angle[i] = (float)((Math.PI / 2.0) - blend +
                        (wander[i] - 0.5) * 0.35);
                }
            }
            return angle;
        }

        // diagonal, down, across: one base angle plus the wander
        double baseAngle;
        if (flow == "down")
        {
            baseAngle = Math.PI / 2.0;
        }
        else if (flow == "across")
        {
            baseAngle = 0.0;
        }
        else
        {
            // About 155 degrees: down and to the left.
            baseAngle = Math.PI * 0.86;
        }
        for (int i = 0; i < angle.Length; i++)
        {
            // The wander tilts each hair by up to plus or minus 0.275 rad around the base.
            angle[i] = (float)(baseAngle + (wander[i] - 0.5) * 0.55);
        }
        return angle;
    }

    // a soft elliptical blob (markings, ticking), normalised 0..1, max-combined
    private static void StampBlob(float[] outp, int width, int height,
                                 double cx, double cy, double r, double squash,
                                 double rot, double soft)
    {
        double c = Math.Cos(rot), s = Math.Sin(rot);
        // Pad covers the full major radius plus a margin; pixels outside the ellipse are skipped
        // below.
        int pad = (int)Math.Ceiling(r + 2.0);
        int ix0 = (int)Math.Floor(cx);
        int iy0 = (int)Math.Floor(cy);
        for (int dy = -pad; dy <= pad; dy++)
        {
            int y = ((iy0 + dy) % height + height) % height;
            for (int dx = -pad; dx <= pad; dx++)
            {
                // rotate into the blob's own frame, squash the minor axis
                double u = (dx * c + dy * s) / r;
                // Dividing by r*squash makes a squash below 1 narrow the minor axis; 0.5 gives a
                // 2:1 ellipse.
                double v = (-dx * s + dy * c) / (r * squash);
                double d = Math.Sqrt(u * u + v * v);
                if (d > 1.0) continue;
                double cov = 1.0 - Smoothstep(soft, 1.0, d);
                if (cov <= 0.0) continue;
                int x = ((ix0 + dx) % width + width) % width;
                int i = y * width + x;
                // Max-combined rather than added, so overlapping blobs never exceed 1.
                if (cov > outp[i]) outp[i] = (float)cov;
            }
        }
    }

    // one row of blobs at a y, jittered x advance, a hash skip, a shared flow angle
    private static void SpotRow(float[] outp, int width, int height, TfRng rng,
                                float[] angles, double y0, int count, double size,
                                double yJit, double skip, double shift)
    {
        for (int k = 0; k < count; k++)
        {
            // All five draws are taken before the skip test, so a skipped blob leaves the random
            // stream in the same place for the blobs after it.
            double u = rng.Next();
            double v = rng.Next();
            double g = rng.Next();
            double a = rng.Next();
            if (rng.Next() < skip) continue;
            // Each blob sits in its own cell of width/count. Odd rows shift half a cell to
            // stagger, and the jitter moves a blob up to 0.35 of a cell.
            double cx = ((k + 0.5 + shift + (u - 0.5) * 0.7) / count) * width;
            double cy = y0 + (v - 0.5) * yJit;
            double r = size * (0.8 + g * 0.45);
            double rot = TfNoise.SampleWrapped(angles, width, height, cx, cy);
            StampBlob(outp, width, height, cx, cy, r, 0.5 + a * 0.16, rot, 0.45);
        }
    }

    // the marking fields: pale spots in eight staggered rows, and for the
    // back-line scheme a dark wavy line with its own row of spots beside it.
    // With a back line the first spot row is left out.
    private static void MarkingFields(int width, int height, uint seed, string markings,
                                      float[] angles, out float[] spots, out float[] dark)
    {
        spots = new float[width * height];
        dark = new float[width * height];
        if (markings == "none") return;

        // Spot size scales with the shorter side: about 24.6px at 512.
        double baseSize = Math.Min(width, height) * 0.048;

        float[] line = null;
        if (markings == "backline")
        {
            line = TfNoise.ValueNoise1D(width, 3,
                TfPrng.HashSeed("fur.back:" + seed.ToString()));
        }

        double spotY = height * 0.016;

        for (int i = 0; i < 8; i++)
        {
            double y0 = ((i + 0.5) / 8.0) * height;
            double shift = (i % 2 == 0) ? 0.0 : 0.5;
            // Each row has its own seed from its index, so dropping row 0 leaves the other rows'
            // spots unchanged.
            TfRng rng = TfPrng.MakeRng(TfPrng.HashSeed(
                "fur.row:" + seed.ToString() + ":" + i.ToString()));

            // With a back line, row 0 (centred at height/16) is left out because it would crowd
            // the line at 10% of the height.
            if (line == null || i != 0)
            {
                SpotRow(spots, width, height, rng, angles, y0, 7,
                    baseSize, (height / 8.0) * 0.45, 0.12, shift);
            }
        }

        // the back line: a thin dark band wandering around a fixed height, with a
        // row of spots just below it
        if (line != null)
        {
            // A separate stream for the back-line row, so it never shifts the eight spot rows.
            TfRng brng = TfPrng.MakeRng(TfPrng.HashSeed("fur.backrow:" + seed.ToString()));
            double cs = height / 2.0;
            double lineY = height * 0.10;
            double wobX = height * 0.05;

            for (int x = 0; x < width; x++)
            {
                double cy = lineY + (line[x] - 0.5) * 2.0 * wobX;
                for (int y = 0; y < height; y++)
                {
                    double dd = y - cy;
                    // Vertical distance is wrapped into [-height/2, height/2), so a line near the
                    // top also darkens across the bottom edge.
                    dd = ((dd + cs) % height + height) % height - cs;
                    double ad = (dd < 0) ? -dd : dd;

                    // Fully dark within 0.5*spotY of the line and clear beyond 1.6*spotY; at
                    // 512px, spotY is about 8.2, giving 4.1px and 13.1px.
                    double cov = 1.0 - Smoothstep(spotY * 0.5, spotY * 1.6, ad);
                    if (cov > 0.0)
                    {
                        // Plain assignment is enough because only this loop writes dark.
                        dark[y * width + x] = (float)cov;
                    }
                }
            }

            for (int k = 0; k < 12; k++)
            {
                double u = brng.Next();
                double v = brng.Next();
                double g = brng.Next();
                double cx = ((k + 0.5 + (u - 0.5) * 0.3) / 12.0) * width;
                // cx lies between about 0.03 and 0.97 of the width, so the floor is never negative
                // or out of range.
                int xi = (int)Math.Floor(cx) % width;
                // The row follows the line's wobble at that column, 5.5% of the height below it.
                double cy = lineY + (line[xi] - 0.5) * 2.0 * wobX + height * 0.055;
                double r = baseSize * (0.65 + v * 0.25);
                double rot = TfNoise.SampleWrapped(angles, width, height, cx, cy);
                StampBlob(spots, width, height, cx, cy, r, 0.45 + g * 0.12, rot, 0.30);
            }
        }
    }

    // one hair: a tapered line from the root that follows the flow field, bent
    // by its offset and bend, shaded from root to tip (with an optional darker
    // band and a pale tip), and - when a normal field is given - writing its
    // rounded cross-section's normal into every covered pixel.
    private static void DrawStrand(float[] outp, int width, int height,
                                   float[] angles,
                                   double sx, double sy, double len, double radius,
                                   double offset, double bend, double body, double band,
                                   double tip, double root, FurNormalField normals,
                                   double nRound, double nLift)
    {
        // Strides are at most half a pixel, with at least 2 of them, so the stamped discs overlap
        // into a line. A 16px hair takes 32 steps and 33 stamps.
        int steps = Math.Max(2, (int)Math.Ceiling(len / 0.5));
        double stepLen = len / steps;

        double px = sx, py = sy;
        for (int s = 0; s <= steps; s++)
        {
            double t = s / (double)steps;
            // The field is resampled at every stride, so the hair curves along the flow instead of
            // running straight.
            double strandAngle = TfNoise.SampleWrapped(angles, width, height, px, py) +
                offset + bend * t;

            // body shading: darker at the root, easing up the strand
            double bv = body * (1.0 - root * (1.0 - Smoothstep(0.0, 0.4, t)));
            if (band > 0.0)
            {
                // a darker band a little below the tip
                double bd = t - 0.64;
                // A Gaussian dip centred at t = 0.64 with a sigma of 0.075 (0.01125 = 2 *
                // 0.075^2), deepest at body*band.
                bv = bv - body * band * Math.Exp(-(bd * bd) / 0.01125);
            }
            // Over the last 22% the value eases toward a near-white 0.97 by the tip amount.
            bv = bv + (0.97 - bv) * tip * Smoothstep(0.78, 1.0, t);
            if (bv < 0.0) bv = 0.0;

            // brush feather: fading in at the root, easing out in the last stretch
            double fe = Smoothstep(0.0, 0.1, t) * (1.0 - 0.45 * Smoothstep(0.75, 1.0, t));
            // Halving caps each stamp at a 50% blend, so the overlapping stamps build the hair up
            // gradually.
            fe *= 0.5;

            // Tapers linearly to 45% of the radius at the tip.
            double rr = radius * (1.0 - 0.55 * t);
            // The half pixel gives a one-pixel anti-aliased rim: coverage is ext - d, clamped to
            // 1.
            double ext = rr + 0.5;

            int ix0 = (int)Math.Floor(px - ext), ix1 = (int)Math.Floor(px + ext);
            int iy0 = (int)Math.Floor(py - ext), iy1 = (int)Math.Floor(py + ext);

            // the strand direction for this stride, computed once per stride
            double ca = 0.0, sa = 0.0;
            // Cos and sin are only needed for the normals, so they are skipped when no normal
            // field is given.
            if (normals != null)
            {
                ca = Math.Cos(strandAngle);
                sa = Math.Sin(strandAngle);
            }

            for (int y = iy0; y <= iy1; y++)
            {
                double dy = y + 0.5 - py;
                // Both axes wrap so strands crossing a tile edge continue on the opposite side.
                int wy = ((y % height) + height) % height;
                for (int x = ix0; x <= ix1; x++)
                {
                    double dx = x + 0.5 - px;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    double cov = ext - d;
                    if (cov <= 0.0) continue;
                    if (cov > 1.0) cov = 1.0;
                    cov *= fe;

                    int wx = ((x % width) + width) % width;
                    int i = wy * width + wx;
                    // A lerp, not an add: a later strand paints over an earlier one, so drawing
                    // order shapes the result.
                    outp[i] = (float)(outp[i] + (bv - outp[i]) * cov);

                    if (normals != null)
                    {
                        double rv, bv2, cn;
                        FurNormalField.StrandNormal(ca, sa, dx, dy, ext, t,
                            nRound, nLift, out rv, out bv2, out cn);
                        normals.Blend(i, rv, bv2, cn, cov);
                    }
                }
            }

            // The step comes after the stamp, so the first stamp sits exactly on the root.
            px += Math.Cos(strandAngle) * stepLen;
            py += Math.Sin(strandAngle) * stepLen;
        }
    }

    // base contract: no normals
    public override float[] Generate(int width, int height, TfParams p)
    {
        // Without a normal field, the normal-writing work in DrawStrand is skipped.
        return Generate(width, height, p, null);
    }

    // the strand body with an optional normal sink
    public float[] Generate(int width, int height, TfParams p, FurNormalField normals)
    {
        uint seed = p.seed;
        string coatId = p.GetOption("coat", "sleek");
        string lengthId = p.GetOption("length", "medium");
        string flow = p.GetOption("flow", "diagonal");
        string markings = p.GetOption("markings", "none");

        FurCoat coat = this.CoatFor(coatId);
        double nLift = this.NormalLiftFor(coatId);

        // every length and width below is authored at 512px; 0.5 at 256px, 2 at 1024
        double sc = Math.Min(width, height) / 512.0;

        // The final length is the option's base length times the coat multiplier times sc.
        double len = this.LengthFor(lengthId) * coat.lenMul * sc;

        // strand radius
        double reach = 0.62 * sc;

        float[] angles = FlowField(width, height, seed, flow);

        // markings first - the spots and the back line shade the base and the strands
        float[] spots, dark;
        // This must run after FlowField because the spots are rotated to the flow angles.
        MarkingFields(width, height, seed, markings, angles, out spots, out dark);

        // ---- base: a warped wash of medium-scale patches ----
        TfFbmOptions washOpt = new TfFbmOptions();
        washOpt.seed = TfPrng.HashSeed("fur.wash:" + seed.ToString());
        washOpt.octaves = 4;
        washOpt.baseGrid = 2;
        washOpt.gain = 0.55;
        washOpt.lacunarity = 2.0;
        washOpt.warpAmp = 0.22;
        washOpt.warpGrid = 2;
        float[] wash = TfNoise.WarpedFbm(width, height, washOpt);
        TfField.NormalizeInPlace(wash);

        // the lock field - a finer noise that tilts neighbouring strands together
        float[] lockNoise = TfNoise.Fbm(width, height, Fbm2(
            TfPrng.HashSeed("fur.lock:" + seed.ToString()), 20));
        TfField.NormalizeInPlace(lockNoise);

        float[] dens = TfNoise.Fbm(width, height, Fbm2(
            TfPrng.HashSeed("fur.dens:" + seed.ToString()), 28));
        TfField.NormalizeInPlace(dens);

        float[] outp = new float[width * height];
        for (int i = 0; i < outp.Length; i++)
        {
            // the skin under the hair: the wash, darkened by the back line,
            // lifted by the spots
            outp[i] = (float)(0.1 + wash[i] * 0.08 - dark[i] * 0.06 + spots[i] * 0.55);
        }

        // ---- strands: enough candidates to cover the sheet at the coat's cover ----
        double area = (double)width * height;
        // The floor keeps the division finite when the length comes out as zero.
        double footprint = Math.Max(0.001, len * reach * 2.0);
        // Candidates approximate cover * area / strand footprint. Dividing by (1 - gap/2) makes up
        // for the strands the density test drops, about gap/2 of them if dens averages one half.
        int candidates = JsRound(coat.cover * area / footprint / (1.0 - coat.gap * 0.5));
        this.lastCandidates = candidates;

        int strandsDrawn = 0;
        TfRng srng = TfPrng.MakeRng(TfPrng.HashSeed("fur.strands:" + seed.ToString()));
        for (int i = 0; i < candidates; i++)
        {
            // All seven draws happen before the density skip, so each candidate uses the same
            // random numbers whether or not earlier ones were skipped.
            double rx = srng.Next(), ry = srng.Next(), rg = srng.Next();
            double rh = srng.Next(), rb = srng.Next(), rj = srng.Next();
            double rs = srng.Next();

            double sxx = rx * width, syy = ry * height;

            // the density field thins the coat in patches
            if (rg < coat.gap * (1.0 - dens[
                (((int)Math.Floor(syy) % height + height) % height) * width +
                (((int)Math.Floor(sxx) % width + width) % width)])) continue;

            double angle = angles[
                (((int)Math.Floor(syy) % height + height) % height) * width +
                (((int)Math.Floor(sxx) % width + width) % width)];

            int cx2 = (((int)Math.Floor(sxx) % width) + width) % width;
            int cy2 = (((int)Math.Floor(syy) % height) + height) % height;
            int cidx = cy2 * width + cx2;

            // sample the markings half a strand ahead, so the tip sees them first
            double sampX = sxx + Math.Cos(angle) * len * 0.5;
            double sampY = syy + Math.Sin(angle) * len * 0.5;
            // Doubled and clamped, so a strand already turns fully pale where the spot coverage
            // reaches one half.
            double gv = TfNoise.SampleWrapped(spots, width, height, sampX, sampY) * 2.0;
            if (gv > 1.0) gv = 1.0;
            double sv = TfNoise.SampleWrapped(dark, width, height, sampX, sampY);

            // strand value: the wash plus jitter, darkened on the back line and
            // lifted toward pale inside the spots
            double v = 0.46 + wash[cidx] * 0.20 + (rh - 0.5) * 0.26;
            v *= 1.0 - 0.62 * sv;
            // Spots pull the value toward 0.96 after the back-line darkening, so a spot on the
            // line still reads pale.
            v += (0.96 - v) * gv;

            // one strand in ten is a longer hair with a paler tip
            bool shortH = rs < 0.10;
            double lenUse = shortH ? len * 1.35 : len;
            double tipUse = shortH ? Math.Min(1.0, coat.tip * 1.8 + 0.10) : coat.tip;
            // The dark band fades out inside spots.
            double guard = coat.band * (1.0 - gv);

            // the lock tilt shared by neighbours, plus each strand's own jitter
            double offset = (lockNoise[cidx] - 0.5) * 2.0 * coat.lockAngle +
                            (rj - 0.5) * 2.0 * coat.jitter;
            double bend = (rb - 0.5) * 0.5;

            DrawStrand(outp, width, height, angles, sxx, syy, lenUse, reach,
                offset, bend, v, guard, tipUse, coat.root, normals, this.normalRound,
                nLift);
            // Counts only candidates that passed the density test.
            strandsDrawn++;
        }
        this.lastStrandsDrawn = strandsDrawn;

        // the contrast curve, then the sheen grain
        TfField.ApplyContrast(outp, p.contrast, p.midpoint);

        float[] grain = TfNoise.WhiteNoise(width, height,
            TfPrng.HashSeed("fur.grain:" + seed.ToString()));
        TfField.AddGrain(outp, grain, p.grain);

        return outp;
    }

    public FurStrandGenerator() { }
}

}
