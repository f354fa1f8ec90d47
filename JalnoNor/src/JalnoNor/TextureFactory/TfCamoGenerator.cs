using System;
using System.Collections.Generic;

// Camouflage generator.
//
// The hand-paint move, mechanized — a FIELD-SPACE process, no image loads.
// SHAPE fields (macro irregular, micro speckle) are averaged into square
// REGIONS emitted as FLAT FILLS. Each region is decided as a unit by one
// BINARY test against ADAPTIVE thresholds computed from the shape field's
// own quantile distribution, so the tone shares land where they are asked.

namespace JalnoNor.TextureFactory
{
    /// <summary>
    /// Output pixels hold only the four tone values before contrast and grain are applied. Width
    /// and height are expected to tile with the chosen cell size.
    /// </summary>
    public class TfCamoGenerator : TfGenerator
    {
        public int fallbackCell = 8;
        public double microMix = 0.3; // speckle blend
        public double edgeBand = 0.055; // width of the fuzzy threshold band
        /// <summary>
        /// Roughly 45% of the regions that fall in the band flip to the neighbouring tone.
        /// </summary>
        public double edgeFlip = 0.45; // share of regions in the band that hedge
        public int region = 64; // region px the scale-field sizes subdivide
        /// <summary>
        /// Candidate sizes must divide the macro region and both image sides; sizes that do not are
        /// dropped.
        /// </summary>
        public int[] mixedSizes = { 4, 8, 16, 32 }; // one cell drawn per region
        /// <summary>
        /// Ordered light to dark: index 0 is the lightest tone, 0.8. A higher tone index means
        /// darker.
        /// </summary>
        public double[] tones = { 0.8, 0.58, 0.36, 0.15 }; // canonical quad-tone values
        /// <summary>
        /// The shares pair with tones by index and should sum to 1. Only shares[1..3] feed the
        /// thresholds; the lightest tone takes the remainder.
        /// </summary>
        public double[] shares = { 0.3, 0.32, 0.26, 0.12 }; // nominal share per tone

        void Awake()
        {
            id = "camo";
            label = "Camouflage";
            defaultContrast = 0.95;
            defaultMidpoint = 0.5;
            defaultGrain = 0.02;
            defaultPalette = "woodland";
            options.Clear();
            options.Add(new TfOption("cell", "Cell size", "8")
                .Choice("4", "4 px - fine stipple")
                .Choice("8", "8 px - standard")
                .Choice("16", "16 px - coarse")
                .Choice("32", "32 px - blocky")
                .Choice("mixed", "Mixed - multi-scale"));
        }

        // ---- Generation -----------------------------------------------------
        public override float[] Generate(int width, int height, TfParams p)
        {
            uint seed = p.seed;
            // Two shape fields: a large-scale irregular macro and a
            // small-scale speckle micro-breakup, normalized and blended
            // additively.
            var macro = TfNoise.WarpedFbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("camo.macro:" + seed),
                octaves = 4,
                baseGrid = 3,
                gain = 0.55,
                lacunarity = 2,
                warpAmp = 0.22,
                warpGrid = 3,
            });
            TfField.NormalizeInPlace(macro);
            var micro = TfNoise.Fbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("camo.micro:" + seed),
                octaves = 3,
                baseGrid = 14,
                gain = 0.5,
                lacunarity = 2,
            });
            TfField.NormalizeInPlace(micro);
            var shape = new float[width * height];
            // The blend is convex, so shape stays within 0..1 when both fields are normalized.
            for (int i = 0; i < shape.Length; i++)
                shape[i] = (float)(macro[i] * (1 - microMix) + micro[i] * microMix);

            // Binary region logic: partition into square regions, average the
            // fields inside each, then place every region by one test.
            int mode = ReadCell(p);
            // The same seed also drives the scale field in mixed mode, so cell layout is
            // reproducible.
            var cells = LayoutCells(width, height, mode, seed);
            MeasureCells(cells, shape, width);

            // Adaptive thresholds: each tone's connecting threshold is read off
            // the SHAPE FIELD'S OWN cumulative distribution, so region shares
            // land on the requested proportions BY CONSTRUCTION.
            double[] thresholds = WeightedQuantiles(cells, shares);
            uint seedEdge = TfPrng.HashSeed("camo.edge:" + seed);
            var outTone = new float[width * height];
            for (int c = 0; c < cells.Count; c++)
            {
                var cell = cells[c];
                int tone = ToneIndex(cell.mean, thresholds);
                // The blurry boundary: regions inside the threshold band
                // hedge to the neighboring tone at random, so edges dissolve
                // over a sliver instead of snapping.
                double dist;
                int below,
                    above;
                NearestThreshold(cell.mean, thresholds, out dist, out below,
                    out above);
                // Only regions within edgeBand of their nearest threshold can flip. The random
                // draw depends only on the seed and the cell, so it is repeatable.
                if (dist < edgeBand && CellRandom(seedEdge, cell.size, cell.x,
                    cell.y) < edgeFlip)
                    tone = tone == below ? above : below;
                float v = (float)tones[tone];
                for (int y = 0; y < cell.size; y++)
                {
                    int rowIndex = (cell.y + y) * width + cell.x;
                    for (int x = 0; x < cell.size; x++)
                        outTone[rowIndex + x] = v;
                }
            }

            // Contrast and grain run after tone placement, so the final values can leave the four
            // canonical tones.
            TfField.ApplyContrast(outTone, p.contrast, p.midpoint);
            var grain = TfNoise.WhiteNoise(width, height, TfPrng.HashSeed("camo.grain:" +
                seed));
            TfField.AddGrain(outTone, grain, p.grain);
            return outTone;
        }

        int ReadCell(TfParams p)
        {
            // A missing option or a null p gives the fallback cell size of 8.
            string v = p != null ? p.GetOption("cell", null) : null;
            if (v == "mixed")
                return -1;
            int n;
            if (v != null && int.TryParse(v, out n) && n > 0)
                return n;
            return fallbackCell;
        }

        // Region side for a want: the want if it tiles both dimensions,
        // else the largest divisor that does, floor 1 (exact fill).
        static int CellSizeFor(int width, int height, int want)
        {
            // For example, with want 32 on a 96×64 image, the result is 32. On 100×60 it walks
            // down to 20. Any want below 2 returns 1.
            for (int s = want; s >= 2; s--)
                if (width % s == 0 && height % s == 0)
                    return s;
            return 1;
        }

        class Cell
        {
            public int x;
            public int y;
            public int size;
            public double mean;
        }

        List<Cell> LayoutCells(int width, int height, int mode, uint seed)
        {
            var cells = new List<Cell>();
            // -1 is the "mixed" sentinel from ReadCell.
            if (mode != -1)
            {
                // Uniform mode emits one grid of equal squares that exactly tiles the image.
                int s = CellSizeFor(width, height, mode);
                for (int y = 0; y < height; y += s)
                    for (int x = 0; x < width; x += s)
                        cells.Add(new Cell { x = x, y = y, size = s, mean = 0 });
                return cells;
            }

            int macro = CellSizeFor(width, height, region);
            // Candidate sizes that divide the macro region and tile the
            // output both ways.
            var sizes = new List<int>();
            for (int i = 0; i < mixedSizes.Length; i++)
            {
                int c = mixedSizes[i];
                if (c <= macro && macro % c == 0 && width % c == 0 && height %
                    c == 0)
                    sizes.Add(c);
            }

            // If no mixed size fits, layout falls back to the uniform fallback cell.
            if (sizes.Count == 0)
                return LayoutCells(width, height, fallbackCell, seed);
            // Pick a cell size per macro region from a seeded scale field —
            // big regions subdivide into mixed fine/large clusters that
            // re-mix across the image, breaking stamp reads without fuzzy
            // shapes.
            float[] scaleField = TfNoise.Fbm(width, height, new TfFbmOptions()
            {
                seed = TfPrng.HashSeed("camo.scale:" + seed),
                octaves = 2,
                baseGrid = 3,
                gain = 0.5,
                lacunarity = 2,
            });
            TfField.NormalizeInPlace(scaleField);
            for (int my = 0; my < height; my += macro)
                for (int mx = 0; mx < width; mx += macro)
                {
                    // The scale field is sampled at the centre of each macro region, clamped to
                    // the image.
                    int sx = Math.Min(width - 1, mx + (macro >> 1));
                    int sy = Math.Min(height - 1, my + (macro >> 1));
                    double sv = scaleField[sy * width + sx];
                    // The normalized value selects a size evenly. With 4 sizes, sv 0.6 picks index
                    // 2. The Min keeps sv = 1 within range.
                    int s = sizes[Math.Min(sizes.Count - 1, (int)Math.Floor(sv *
                        sizes.Count))];
                    for (int y = my; y < my + macro; y += s)
                        for (int x = mx; x < mx + macro; x += s)
                            cells.Add(new Cell { x = x, y = y, size = s, mean = 0 });
                }

            return cells;
        }

        /// <summary>
        /// Each cell's mean is the plain average of the shape field over its square. Cells must lie
        /// fully inside the image.
        /// </summary>
        static void MeasureCells(List<Cell> cells, float[] field, int width)
        {
            for (int c = 0; c < cells.Count; c++)
            {
                var cell = cells[c];
                double sum = 0;
                for (int y = 0; y < cell.size; y++)
                {
                    int rowIndex = (cell.y + y) * width + cell.x;
                    for (int x = 0; x < cell.size; x++)
                        sum += field[rowIndex + x];
                }

                cell.mean = sum / (cell.size * cell.size);
            }
        }

        static double[] WeightedQuantiles(List<Cell> cells, double[] shares)
        {
            // Area-weighted quantile cut-points: thresholds landing on the
            // requested per-tone share PROPORTIONS by construction rather than
            // hoping raw per-region thresholds produce them along a
            // correlated (low-variance) field.
            var sorted = cells.ToArray();
            // Stable composite ordering (mean, then index) — the index
            // tiebreak makes the comparator total.
            var order = new int[sorted.Length];
            for (int i = 0; i < order.Length; i++)
                order[i] = i;
            // Array.Sort is not stable, so the index tiebreak keeps the order identical across
            // runs and platforms.
            Array.Sort(order, delegate(int a, int b)
            {
                int cmp = sorted[a].mean.CompareTo(sorted[b].mean);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            var ord = new Cell[sorted.Length];
            for (int i = 0; i < order.Length; i++)
                ord[i] = sorted[order[i]];
            double area = 0;
            for (int c = 0; c < ord.Length; c++)
                area += (double)ord[c].size * ord[c].size;
            // Cumulative areas at which each threshold sits, accumulated
            // from the darkest tone's share upward.
            var target = new List<double>();
            double acc = 0;
            // Shares are accumulated from the darkest tone upward. The defaults give targets of
            // 0.12, 0.38 and 0.70 of the total area.
            for (int t = shares.Length - 1; t >= 1; t--)
            {
                acc += shares[t];
                target.Add(acc * area);
            }

            var th = new double[target.Count];
            double running = 0;
            int j = 0;
            for (int i = 0; i < target.Count; i++)
            {
                // Sorted cells are consumed until the running area reaches each target. j only
                // moves forward, so the thresholds never decrease.
                while (j < ord.Length && running < target[i])
                {
                    running += (double)ord[j].size * ord[j].size;
                    j++;
                }

                // The clamp keeps a zero target or an exhausted list inside the array. An empty
                // cell list would still throw on the index.
                int lastIndex = Math.Min(ord.Length - 1, Math.Max(0, j - 1));
                th[i] = ord[lastIndex].mean;
            }

            return th;
        }

        /// <summary>
        /// Means below the first threshold get the darkest tone, index 3. Means at or above every
        /// threshold get index 0, the lightest.
        /// </summary>
        static int ToneIndex(double v, double[] thresholds)
        {
            for (int t = 0; t < thresholds.Length; t++)
                if (v < thresholds[t])
                    return thresholds.Length - t;
            return 0;
        }

        // Nearest threshold to a mean, for the fuzzy band: the hedge sends
        // a tone to whichever side of the NEAREST threshold the region fell
        // on, so the band straddles that threshold regardless of which tone
        // it belongs between.
        static void NearestThreshold(double v, double[] thresholds,
            out double dist, out int below, out int above)
        {
            int nearest = 0;
            dist = double.PositiveInfinity;
            for (int i = 0; i < thresholds.Length; i++)
            {
                double d = Math.Abs(v - thresholds[i]);
                if (d < dist)
                {
                    dist = d;
                    nearest = i;
                }
            }

            // The two tones on either side of the nearest threshold i are indices 3−i and 2−i.
            below = thresholds.Length - nearest;
            above = thresholds.Length - nearest - 1;
        }

        // RNG reads derived from the unmodified seed (never a pixel value),
        // the rule every per-region decision obeys.
        static double CellRandom(uint seed, int size, int x, int y)
        {
            // The key string is "<seed>:<size>:<x>,<y>", giving one independent draw per region.
            var rng = TfPrng.MakeRng(TfPrng.HashSeed(seed + ":" + size + ":" + x + "," +
                y));
            return rng.Next();
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the generator's tones.
        /// </summary>
        public double[] GetTones()
        {
            return (double[])tones.Clone();
        }
    }
}
