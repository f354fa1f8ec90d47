using System;

// Fur / hair generator.
//
// Directional STRAND painting, mechanized — the way a target fur texture
// is actually read and made. A fur read is DIRECTED LOCAL CONTINUITY: a
// world-anchored direction field (a smooth random flow plus a large-scale
// clump field that bends whole regions, giving hair CLUMPS instead of a
// uniform sheen), strand-shaped paint footprints following it, and values
// built from overlap accumulation — covered areas push toward the strand
// value, bare areas stay undercoat. Isotropic noise cannot produce this.

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Strands paint over a dark undercoat in a single seeded RNG order. Adding, removing or
    /// reordering any Next() call changes every later strand.
    /// </summary>
    public class TfFurGenerator : TfGenerator
    {
        // Flow disc max rotation from the base direction, at peak flow
        // coherence, in radians (~31 degrees).
        public double flowBend = 0.55;

        // Separate large-scale field bending whole regions toward different
        // directions — gives the texture hair CLUMPS instead of a uniform
        // sheen.
        public double clumpBend = 0.35;

        // Per-strand random bend — the jitter that makes traces NOT a
        // uniform comb.
        public double strandJitter = 0.12;

        // Progressive curvature each step: strands arc and cross instead of
        // running ruler-straight.
        public double strandCurl = 0.45;

        // Root-to-tip tone taper: strands darken toward one end (tips vs
        // roots, the banded read).
        public double rootDark = 0.3;

        // How strongly a strand paints over what it covers, and how fast
        // covered areas harden toward the strand value (overlap accumulation).
        public double strandAlpha = 0.55;

        // Strand footprint step, fraction of a pixel.
        public double stepPx = 0.7;

        public double undercoatLow = 0.08;
        public double undercoatHigh = 0.24;
        public double mottleMix = 0.35;

        void Awake()
        {
            id = "fur";
            label = "Fur / hair";
            defaultContrast = 1;
            defaultMidpoint = 0.5;
            defaultGrain = 0.03;
            defaultPalette = "fawn";
            options.Clear();
            options.Add(new TfOption("length", "Hair length", "12")
                .Choice("6", "Very short - velvet")
                .Choice("12", "Short - dog / deer")
                .Choice("20", "Medium - cat")
                .Choice("32", "Long - shaggy"));
            options.Add(new TfOption("flow", "Flow direction", "down")
                .Choice("down", "Down")
                .Choice("right", "Right")
                .Choice("diagonal", "Diagonal")
                .Choice("swirl", "Swirl / cowlicks"));
            options.Add(new TfOption("density", "Density", "normal")
                .Choice("sparse", "Sparse")
                .Choice("normal", "Normal")
                .Choice("dense", "Dense"));
        }

        // ---- Generation -----------------------------------------------------
        public override float[] Generate(int width, int height, TfParams p)
        {
            uint seed = p.seed;
            int size = width * height;
            // Lengths are authored at 512 px. At 1024 px width, s = 2, so length 12 becomes 24 px.
            double s = width / 512.0;
            // Hair length is authored at 512 px and scaled with the output
            // width.
            int length = p.GetOptionInt("length", 12);
            // Lengths below 2, including values that fail to parse, fall back to 12.
            if (length < 2)
                length = 12;
            string flow = p.GetOption("flow", "down");
            string density = p.GetOption("density", "normal");
            double lengthPx = Math.Max(1.5, length * s);
            double strandsPerPx = density == "sparse" ? 3.0 : density == "dense"
                ? 8.0 : 5.0;

            // Smooth large-scale flow field: LOW-FREQUENCY noise only, so
            // strands arc locally but never whorl around random points.
            float[] flowNoise = TfNoise.WarpedFbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("fur.flow:" + seed),
                octaves = 3,
                baseGrid = 2,
                gain = 0.5,
                lacunarity = 2,
                warpAmp = 0.12,
                warpGrid = 2,
            });
            TfField.NormalizeInPlace(flowNoise);
            // Clump field: coarse regions where flow BENDS toward a different
            // local direction, so hair content is non-uniform across the
            // image.
            int clumps = Math.Max(2, (int)Math.Round(width / (lengthPx * 2.5)));
            float[] clump = TfNoise.ValueNoise(width, height, clumps, TfPrng.HashSeed(
                "fur.clump:" + seed));
            // Fine mottle for the strand tones so coverage is not flat.
            float[] mottle = TfNoise.Fbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("fur.mottle:" + seed),
                octaves = 3,
                baseGrid = 3,
                gain = 0.5,
                lacunarity = 2,
            });
            TfField.NormalizeInPlace(mottle);

            // Undercoat: a dark, narrow-range base the strands paint over.
            float[] undercoat = TfNoise.Fbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("fur.under:" + seed),
                octaves = 4,
                baseGrid = 6,
                gain = 0.55,
                lacunarity = 2,
            });
            TfField.NormalizeInPlace(undercoat);
            for (int i = 0; i < size; i++)
                undercoat[i] = (float)(undercoatLow + undercoat[i] * (undercoatHigh -
                    undercoatLow));
            double baseAngle;
            double flowScale = flowBend;
            if (flow == "right")
            {
                baseAngle = 0;
            }
            else if (flow == "diagonal")
            {
                baseAngle = Math.PI / 4;
            }
            else if (flow == "swirl")
            {
                baseAngle = 0;
                // Swirl keeps a zero base angle but lets the flow field rotate by up to ±1.5π,
                // giving cowlicks.
                flowScale = 1.5 * Math.PI;
            }
            else
            {
                // Any unrecognised flow value falls back to "down": π/2 points toward increasing
                // y.
                baseAngle = Math.PI / 2;
            }

            // Strand painting: one seeded stream draws every strand's
            // position, angle, bend, length and tone in order, so a seed
            // replays the same brush path on every engine.
            var rng = TfPrng.MakeRng(TfPrng.HashSeed("fur.strands:" + seed));
            {
                // The strand count scales with the area covered. At 512×512 with normal density
                // and length 12, it is 5 × 262144 / 12 = 109226.
                int strandCount = (int)(strandsPerPx * size / lengthPx);
                for (int i = 0; i < strandCount; i++)
                {
                    double fx = rng.Next() * width;
                    double fy = rng.Next() * height;
                    // The modulo guards against rounding pushing the position to exactly width or
                    // height.
                    int px = (int)fx % width, py = (int)fy % height;
                    int idn = py * width + px;
                    double angle = baseAngle + (flowNoise[idn] - 0.5) * 2 *
                        flowScale + (clump[idn] - 0.5) * 2 * clumpBend + (rng.Next() -
                        0.5) * 2 * strandJitter;
                    double bend = (rng.Next() - 0.5) * 2 * strandCurl;
                    double strandLen = lengthPx * (0.7 + 0.6 * rng.Next());
                    double toneV = (0.55 + 0.45 * rng.Next()) * (1 - mottleMix +
                        mottle[idn] * mottleMix);
                    DrawStrand(undercoat, width, height, fx, fy, angle, bend,
                        strandLen, toneV, rootDark);
                }
            }

            // Normalizing restores the full range after the undercoat and strand blends.
            TfField.NormalizeInPlace(undercoat);
            TfField.ApplyContrast(undercoat, p.contrast, p.midpoint);
            var grain = TfNoise.WhiteNoise(width, height, TfPrng.HashSeed("fur.grain:" +
                seed));
            TfField.AddGrain(undercoat, grain, p.grain);
            return undercoat;
        }

        // Paint one strand march by overlap accumulation: each step blends
        // toward the strand value, darker at the root, with alpha fading
        // toward the tip.
        void DrawStrand(float[] f, int w, int h, double x, double y,
            double angle, double curl, double len, double tone, double rootDarkTaper)
        {
            // There are at least 2 steps, and the loop runs steps + 1 times, so both the root and
            // the tip are painted.
            int steps = Math.Max(2, (int)Math.Ceiling(len / stepPx));
            double stepLen = len / steps;
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double a = angle + curl * t;
                // The value rises from tone × rootDark at the root (t = 0) to the full tone at the
                // tip.
                double v = tone * (rootDarkTaper + (1 - rootDarkTaper) *
                    Math.Pow(t, 0.7));
                // Alpha falls from strandAlpha to 15% of it at the tip.
                double alpha = strandAlpha * (1 - 0.85 * t * t * t);
                Splat(f, w, h, x, y, v, alpha);
                x += Math.Cos(a) * stepLen;
                y += Math.Sin(a) * stepLen;
            }
        }

        // Bilinear splat with wraparound, so strands cross the seam cleanly.
        static void Splat(float[] f, int w, int h, double x, double y, double v,
            double alpha)
        {
            double fx = Math.Floor(x), fy = Math.Floor(y);
            double tx = x - fx, ty = y - fy;
            int x0 = Wrap((int)fx, w), y0 = Wrap((int)fy, h);
            // The neighbouring pixel wraps to 0 at the edge, so the splat stays seamless.
            int x1 = x0 + 1 == w ? 0 : x0 + 1, y1 = y0 + 1 == h ? 0 : y0 + 1;
            Blend(f, y0 * w + x0, v, alpha * (1 - tx) * (1 - ty));
            Blend(f, y0 * w + x1, v, alpha * tx * (1 - ty));
            Blend(f, y1 * w + x0, v, alpha * (1 - tx) * ty);
            Blend(f, y1 * w + x1, v, alpha * tx * ty);
        }

        static void Blend(float[] f, int i, double v, double a)
        {
            // The blend moves toward v by fraction a; if a is at most 1, the result stays between
            // the old value and v.
            f[i] = (float)(f[i] + (v - f[i]) * a);
        }

        static int Wrap(int v, int m)
        {
            // C# % keeps the sign of the dividend, so negative coordinates are shifted back into
            // range.
            int mod = v % m;
            return mod < 0 ? mod + m : mod;
        }
    }
}
