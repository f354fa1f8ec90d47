/*
 * Renders a seamless greyscale reptile-skin tile, plus an optional height field, from a seeded
 * lattice of scales. Generate reads the type, size, lie and markings options that Awake registers
 * and picks a preset with StyleFor. BuildLattice then precomputes each cell's jitter, tone random,
 * marking, size, rotation, tubercle flag, weight and radius from hashes of the seed. Output rows
 * are evaluated in parallel: each pixel goes to the belly, plate-row, cell, overlap or band
 * evaluator, which only reads the shared lattice, and then receives pebble, fold, macro-lump and
 * dry-brush detail. Contrast and grain are applied to the whole buffer afterwards.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using JalnoNor.TextureFactory;

namespace JalnoNor.ScaleFactory
{
    // Reptile-scale surface generator.
    //
    // Scales are a regular lattice. One tile of N columns x M rows; cell (n,m) sits at
    //   cx = (n + 0.5 + stagger*[m odd] + j_x)/N ,  cy = (m + 0.5 + j_y)/M
    // with deterministic jitter j so each scale is different without breaking the seam. Cell styles give each
    // point to the nearest weighted site of its neighbourhood and measure the distance to that site's
    // perpendicular bisectors, which gives hard scale edges. Lattice indices wrap modulo N and M, so the
    // tile is seamless.
    public class ScaleTileGenerator : TfGenerator
    {
        // Style presets. id matches the Type dropdown:
        public ScaleStyle granular = new ScaleStyle {
            id = "granular", kind = "cell", rowStep = 0.866, stagger = 0.5,
            jitter = 0.45, groove = 0.10, dome = 1.00, bevel = 0.30, relief = 0.9
        };
        /// <summary>
        /// Tubercle marks about 12% of cells as raised bumps, because BuildLattice flags a cell
        /// when its hash random falls below this value.
        /// </summary>
        public ScaleStyle tubercle = new ScaleStyle {
            id = "tubercle", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.50,
            groove = 0.08, dome = 0.9, bevel = 0.30, tubercle = 0.12, tubercleSize = 1.0, relief = 1.0
        };
        public ScaleStyle polygon = new ScaleStyle {
            id = "polygon", kind = "cell", rowStep = 0.866, stagger = 0.5,
            jitter = 0.55, groove = 0.07, dome = 0.2, bevel = 0.35, relief = 0.6
        };
        public ScaleStyle hex = new ScaleStyle {
            id = "hex", kind = "cell", rowStep = 0.866, stagger = 0.5,
            jitter = 0.04, groove = 0.07, dome = 0.25, bevel = 0.30, relief = 0.7
        };
        /// <summary>
        /// Stagger 0 gives aligned rows, and rowStep 0.75 spaces rows at three quarters of a column
        /// width.
        /// </summary>
        public ScaleStyle scutes = new ScaleStyle {
            id = "scutes", kind = "cell", rowStep = 0.75, stagger = 0.0, jitter = 0.16,
            groove = 0.09, dome = 0.15, bevel = 0.30, keel = 0.55, keelWidth = 0.14, relief = 1.0
        };
        /// <summary>
        /// Overlap presets shape a shield with length, width, offset and point, which
        /// ScaleShading.Shield reads, instead of the groove, dome and bevel values that cell
        /// presets use.
        /// </summary>
        public ScaleStyle smooth = new ScaleStyle {
            id = "smooth", kind = "overlap", rowStep = 0.5, stagger = 0.5, jitter = 0.20,
            length = 0.78, width = 0.64, offset = 0.18, relief = 0.8
        };
        public ScaleStyle keeled = new ScaleStyle {
            id = "keeled", kind = "overlap", rowStep = 0.5, stagger = 0.5, jitter = 0.25, length = 0.80,
            width = 0.60, offset = 0.2, point = 0.35, keel = 0.5, keelWidth = 0.10, relief = 1.0
        };
        public ScaleStyle spiny = new ScaleStyle {
            id = "spiny", kind = "overlap", rowStep = 0.55, stagger = 0.5, jitter = 0.30,
            length = 0.88, width = 0.58, offset = 0.10, point = 0.80, keel = 0.70, keelWidth = 0.09, relief = 1.2
        };
        public ScaleStyle dragon = new ScaleStyle {
            id = "dragon", kind = "overlap", rowStep = 0.58, stagger = 0.5, jitter = 0.15,
            length = 0.82, width = 0.66, offset = 0.16, point = 0.55, keel = 0.35, keelWidth = 0.16,
            rim = 0.8, relief = 1.3
        };
        /// <summary>
        /// Only kind and relief are set here; BuildLattice gives band styles a single column and
        /// leaves their jitter at zero.
        /// </summary>
        public ScaleStyle ventral = new ScaleStyle { id = "ventral", kind = "band", relief = 0.8 };
        public ScaleStyle pebbled = new ScaleStyle {
            id = "pebbled", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.65, groove = 0.09,
            dome = 0.75, bevel = 0.35, sizeVar = 1.0, pebble = 0.40, pebbleSize = 5.0, relief = 0.9
        };
        public ScaleStyle featured = new ScaleStyle {
            id = "featured", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.50, groove = 0.11,
            dome = 0.70, bevel = 0.30, tubercle = 0.06, tubercleSize = 2.6, pebble = 0.25, pebbleSize = 3.0,
            relief = 0.9
        };
        /// <summary>
        /// Squash below 0.999 sends this preset and the other squashed cell presets to EvalPlateRow
        /// instead of EvalCell.
        /// </summary>
        public ScaleStyle plates = new ScaleStyle {
            id = "plates", kind = "cell", rowStep = 0.476, stagger = 0.5, jitter = 0.12, groove = 0.10,
            dome = 0.45, bevel = 0.40, squash = 0.55, pebble = 0.30, pebbleSize = 5.0, relief = 1.0
        };
        public ScaleStyle scutate = new ScaleStyle {
            id = "scutate", kind = "cell", rowStep = 0.330, stagger = 0.5, jitter = 0.08, groove = 0.11,
            dome = 0.35, bevel = 0.45, squash = 0.38, pebble = 0.20, pebbleSize = 6.0, relief = 0.9
        };
        /// <summary>
        /// The macro fields set the size and strength of the coarse lumps that Generate layers over
        /// the ordinary scales.
        /// </summary>
        public ScaleStyle hadroPads = new ScaleStyle {
            id = "hadropads", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.45, groove = 0.06,
            dome = 0.6, bevel = 0.3, sizeVar = 0.30, pebble = 0.10, pebbleSize = 4.0, macro = 1.0,
            macroSize = 9.0, macroGroove = 0.060, macroRelief = 3.0, relief = 0.8
        };
        public ScaleStyle hadroFolds = new ScaleStyle {
            id = "hadrofolds", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.45, groove = 0.06,
            dome = 0.6, bevel = 0.3, sizeVar = 0.30, pebble = 0.10, pebbleSize = 4.0, macro = 1.0,
            macroSize = 7.0, macroSquash = 0.30, macroGroove = 0.050, macroRelief = 2.6, relief = 0.8
        };
        public ScaleStyle gator = new ScaleStyle {
            id = "gator", kind = "cell", rowStep = 0.8, stagger = 0.0, jitter = 0.1, groove = 0.04,
            dome = 0.3, bevel = 0.30, squash = 0.8, keel = 0.9, keelWidth = 0.08, corner = 0.18, fan = 0.6,
            pebble = 0.12, pebbleSize = 6.0, relief = 1.1
        };
        public ScaleStyle crocBelly = new ScaleStyle {
            id = "crocbelly", kind = "cell", rowStep = 0.866, stagger = 0.5, jitter = 0.40, groove = 0.05,
            dome = 0.25, bevel = 0.22, squash = 0.85, bellyBand = 0.5, bellyRatio = 3.2, nub = 0.25,
            pebble = 0.30, pebbleSize = 9.0, relief = 0.7
        };
        /// <summary>
        /// Shares the id "ventral" with the band preset but is an overlap style; only ModelStyleFor
        /// returns it.
        /// </summary>
        public ScaleStyle ventralOnModel = new ScaleStyle {
            id = "ventral", kind = "overlap", rowStep = 0.4, stagger = 0.5,
            jitter = 0.10, length = 0.45, width = 1.0, offset = 0.15, relief = 0.8
        };

        // Size option -> scales across the width.
        public int sizeTiny = 36;
        /// <summary>
        /// Each count becomes the lattice column count N, so a larger number gives smaller scales;
        /// "small" yields 24 columns across the tile.
        /// </summary>
        public int sizeSmall = 24;
        public int sizeMedium = 15;
        public int sizeLarge = 9;
        public int sizeHuge = 6;

        // Castings.
        public double castShadowWidth = 0.25; // dim band below overlapping scales
        /// <summary>
        /// The wavy lie adds a sine of this amplitude to y, so 0.035 shifts rows by up to 3.5% of
        /// the tile height.
        /// </summary>
        public double wavyAmplitude = 0.035;  // amplitude of the "wavy" lie warp (of a tile)

        // Stats of the last build.
        public int lastScalesAcross;
        /// <summary>
        /// Each Generate call overwrites these fields without locking, so concurrent builds on one
        /// instance leave whichever values were written last.
        /// </summary>
        public int lastRows;
        public long lastMs;

        /// <summary>
        /// The option ids registered here are the keys Generate reads through GetOption, and the
        /// type choice ids must match the cases in StyleFor; an id without a case falls back to the
        /// keeled preset.
        /// </summary>
        private void Awake()
        {
            id = "scales";
            label = "Scales - reptile skin";
            defaultContrast = 1.0;
            defaultMidpoint = 0.5;
            defaultGrain = 0.015;
            defaultPalette = "scale_iguana";
            // Clearing first means a repeated Awake rebuilds the option list instead of adding
            // duplicates.
            options.Clear();
            // Type repertoire.
            options.Add(new TfOption("type", "Scale type", "keeled")
                .Choice("granular", "Granular beads - Gila, geckos")
                .Choice("tubercle", "Beads + tubercles - leopard gecko")
                .Choice("polygon", "Flat plates - croc belly, tegu")
                .Choice("hex", "Hexagonal tiles")
                .Choice("scutes", "Armored scutes - croc back")
                .Choice("smooth", "Smooth overlapping - skink, python")
                .Choice("keeled", "Keeled overlapping - iguana, rattler")
                .Choice("spiny", "Spiny overlapping - spiny-tail")
                .Choice("dragon", "Dragon plates")
                .Choice("ventral", "Belly bands - snake belly")
                .Choice("pebbled", "Pebbled hide - dinosaur flank")
                .Choice("featured", "Feature scales in granules - dino mummy")
                .Choice("plates", "Plate rows - theropod neck, back")
                .Choice("scutate", "Leg bands - scutate rings")
                .Choice("hadropads", "Pads + scales - hadrosaur (two levels)")
                .Choice("hadrofolds", "Folds + scales - hadrosaur (two levels)")
                .Choice("gator", "Keeled plates - alligator back")
                .Choice("crocbelly", "Belly plates - croc underbelly strip"));
            // The size choice ids here must match the cases in CountFor.
            options.Add(new TfOption("size", "Scale size", "medium")
                .Choice("tiny", "Tiny").Choice("small", "Small").Choice("medium", "Medium")
                .Choice("large", "Large").Choice("huge", "Huge"));
            // The lie choice ids are compared as literal strings in Generate; "down" leaves the
            // coordinates untouched.
            options.Add(new TfOption("lie", "Scales point", "down")
                .Choice("down", "Down the sheet").Choice("up", "Up the sheet")
                .Choice("across", "Across the sheet").Choice("wavy", "Down, in wavy rows"));
            // Marking repertoire.
            options.Add(new TfOption("markings", "Markings", "none")
                .Choice("none", "None").Choice("speckled", "Speckled - single scales")
                .Choice("mottled", "Mottled blotches").Choice("bands", "Cross bands")
                .Choice("stripes", "Stripes along the body").Choice("spots", "Spots")
                .Choice("diamonds", "Diamonds down the back")
                .Choice("reticulated", "Net - reticulated python")
                .Choice("ocelli", "Eye spots - jeweled lacerta"));
        }

        // Type id -> preset.
        public ScaleStyle StyleFor(string typeId)
        {
            // "keeled" has no case of its own and is reached through the default branch, together
            // with any unknown or null id.
            switch (typeId)
            {
                case "granular": return granular;
                case "tubercle": return tubercle;
                case "polygon": return polygon;
                case "hex": return hex;
                case "scutes": return scutes;
                case "smooth": return smooth;
                case "spiny": return spiny;
                case "dragon": return dragon;
                case "ventral": return ventral;
                case "pebbled": return pebbled;
                case "featured": return featured;
                case "plates": return plates;
                case "scutate": return scutate;
                case "hadropads": return hadroPads;
                case "hadrofolds": return hadroFolds;
                case "gator": return gator;
                case "crocbelly": return crocBelly;
                default: return keeled;
            }
        }

        // The 3D preview model shows the ventral type as overlapping rows instead of flat bands.
        public ScaleStyle ModelStyleFor(string typeId)
        {
            // Every other id, including unknown ones, resolves through StyleFor.
            if (typeId == "ventral") return ventralOnModel;
            return StyleFor(typeId);
        }

        /// <summary>
        /// "medium" and any unrecognised size id both return sizeMedium through the default branch.
        /// </summary>
        public int CountFor(string sizeId)
        {
            switch (sizeId)
            {
                case "tiny": return sizeTiny;
                case "small": return sizeSmall;
                case "large": return sizeLarge;
                case "huge": return sizeHuge;
                default: return sizeMedium;
            }
        }

        // ---------------- tile lattice ----------------

        private ScaleTileLattice BuildLattice(ScaleStyle st, ScaleKnobs k, int count, string pattern, uint seed)
        {
            // Per-cell arrays hold N*M entries and use index row*N + column, the same layout the
            // evaluators use after wrapping their lattice indices.
            var b = new ScaleTileLattice();
            // Band styles get one column and about 0.55 rows per requested scale, with at least 3
            // rows; "medium" (15) gives round(8.25) = 8 bands.
            if (st.IsBand) { b.N = 1; b.M = Math.Max(3, (int)Math.Round(count * 0.55)); }
            else
            {
                // Rows follow the column count divided by rowStep. With N = 15 and rowStep 0.866
                // this gives round(17.3) = 17, which the stagger rule below raises to 18; keeled's
                // rowStep 0.5 gives 30 rows.
                b.N = Math.Max(1, count);
                b.M = Math.Max(2, (int)Math.Round(b.N / Math.Max(0.1, st.rowStep)));
                // Staggered rows need an even M so the N-column period wraps cleanly.
                if (st.stagger > 0.0 && (b.M & 1) == 1) b.M++;
            }
            // Every array is allocated at full length, even those a style leaves at their
            // defaults, such as jx and jy for bands.
            int n = b.N * b.M;
            b.jx = new double[n]; b.jy = new double[n]; b.rnd = new double[n]; b.mark = new double[n];
            b.size = new double[n]; b.cosr = new double[n]; b.sinr = new double[n];
            b.tub = new bool[n]; b.wgt = new double[n]; b.rad = new double[n];

            // Irregularity scales how far every deterministic jitter reaches; the scale count stays fixed.
            double jg = k.irregularity * 2.0;
            // At irregularity 0.5, jg is 1 and the jitter reach equals the preset's jitter value;
            // irregularity 0 removes every jitter and rotation.
            double jRange = st.jitter * jg;

            for (int m = 0; m < b.M; m++)
            {
                // Odd rows are offset by the stagger.
                double off = (st.stagger > 0.0 && (m & 1) == 1) ? st.stagger : 0.0;
                for (int nn = 0; nn < b.N; nn++)
                {
                    int i = m * b.N + nn;
                    // The hash key is the unwrapped lattice index and the seed, so a cell keeps
                    // its randoms wherever it is sampled; the second salts 1 to 9 derive separate
                    // values from that key.
                    uint hc = ScaleNoise.Hash(nn, m, 0, seed);
                    // Band cells skip jitter, so their jx and jy stay at the array default of
                    // zero.
                    if (!st.IsBand)
                    {
                        b.jx[i] = (ScaleNoise.To01(ScaleNoise.Hash(hc, 1)) - 0.5) * jRange;
                        b.jy[i] = (ScaleNoise.To01(ScaleNoise.Hash(hc, 2)) - 0.5) * jRange;
                    }
                    b.rnd[i] = ScaleNoise.To01(ScaleNoise.Hash(hc, 3));
                    double mk = ScaleNoise.To01(ScaleNoise.Hash(hc, 4));
                    // per-scale size + in-plane rotation (overlap styles)
                    b.size[i] = st.IsOverlap ? 1.0 + (ScaleNoise.To01(ScaleNoise.Hash(hc, 5)) - 0.5) * 0.30 * jg : 1.0;
                    double rot = st.IsOverlap ? (ScaleNoise.To01(ScaleNoise.Hash(hc, 6)) - 0.5) * 0.35 * jg : 0.0;
                    b.cosr[i] = Math.Cos(rot); b.sinr[i] = Math.Sin(rot);
                    // A preset with tubercle 0 never flags a cell, so no hash is needed in that
                    // case.
                    b.tub[i] = st.tubercle > 0.0 && ScaleNoise.To01(ScaleNoise.Hash(hc, 7)) < st.tubercle;
                    // A per-cell size random drives the cell's weight and radius.
                    double szRand = ScaleNoise.To01(ScaleNoise.Hash(hc, 9));
                    b.wgt[i] = st.CellWeight(b.tub[i], szRand, jg);
                    b.rad[i] = st.CellRadius(0.5, b.tub[i], szRand, jg);
                    // Markings are sampled once at the cell's jittered centre, so all pixels of
                    // one scale share a mark value; band cells sample at the horizontal middle.
                    double u = st.IsBand ? 0.5 : (nn + 0.5 + off + b.jx[i]) / b.N;
                    double v = (m + 0.5 + b.jy[i]) / b.M;
                    b.mark[i] = ScaleMarkings.Tile(pattern, u, v, seed, mk);
                }
            }
            return b;
        }

        public override float[] Generate(int width, int height, TfParams p)
        {
            // Default knobs are used and no height field is produced.
            return Generate(width, height, p, new ScaleKnobs(), null);
        }

        // heightOut, when non-null, receives the shading height times the pixel pitch of one scale.
        public float[] Generate(int width, int height, TfParams p, ScaleKnobs k, float[] heightOut)
        {
            var sw = Stopwatch.StartNew();
            // A null knobs argument is replaced by defaults, so callers may pass null.
            if (k == null) k = new ScaleKnobs();
            uint seed = p.seed;
            // The fallback values here match the defaults registered in Awake.
            string typeId = p.GetOption("type", "keeled");
            string sizeId = p.GetOption("size", "medium");
            string lie = p.GetOption("lie", "down");
            string pattern = p.GetOption("markings", "none");

            ScaleStyle st = StyleFor(typeId);
            // The lattice is rebuilt on every call, so changing the seed, size, type, markings or
            // knobs takes effect on the next Generate.
            ScaleTileLattice L = BuildLattice(st, k, CountFor(sizeId), pattern, seed);
            lastScalesAcross = L.N;
            lastRows = L.M;

            // Height is scaled by the pixel pitch of one scale (of two band rows for band styles).
            double hPix = ScaleShading.HeightScale(st, k) * (st.IsBand ? (double)height / L.M * 2.0 : (double)width / L.N);
            double castW = castShadowWidth;
            double wavy = wavyAmplitude;
            uint warpSeedA = ScaleNoise.Hash(seed, 201);
            uint warpSeedB = ScaleNoise.Hash(seed, 202);
            // Reptile-skin ladder: macro lumps + pebble granules + folds.
            double pebAmt = ScaleDetail.PebbleAmount(st, k);
            // The granule count is a whole number: 15 columns with pebbleSize 5 gives 75 periods
            // across the tile; band styles base it on half the band count.
            int pebPeriod = Math.Max(1, (int)Math.Round(((st.IsBand ? Math.Max(1, L.M / 2) : L.N)) * st.pebbleSize));
            double folds = k.folds;
            uint pebSeed = ScaleNoise.Hash(seed, 301);
            uint foldSeed = ScaleNoise.Hash(seed, 302);
            double lumpAmt = ScaleDetail.MacroAmount(st, k);
            // For hadrofolds, 15 columns divided by macroSize 7 rounds to 2 lump cells across, and
            // lumpMy = round(2 / 0.30) = 7 lump cells down.
            int lumpMx = Math.Max(1, (int)Math.Round(((st.IsBand ? Math.Max(1, L.M / 2) : L.N)) / Math.Max(1.0, st.macroSize)));
            int lumpMy = Math.Max(1, (int)Math.Round(lumpMx / Math.Max(0.05, st.macroSquash)));
            uint lumpSeed = ScaleNoise.Hash(seed, 303);
            // The belly field is built only for belly presets; a non-null value sends every pixel
            // to it instead of to the lattice evaluators.
            ScaleBellyField belly = st.IsBelly ? ScaleBellyField.Build(st, k, L.N, pattern, seed) : null;

            var outp = new float[width * height];
            // Rows run in parallel, each writing only its own output indices and reading only the
            // lattice and the values computed above.
            Parallel.For(0, height, py =>
            {
                // 48 slots exceed the largest neighbourhood used: wide cells scan 7 rows by 6
                // columns (42), ordinary cells 5 by 4 (20), overlap 6 by 4 (24).
                double[] cdx = new double[48], cdy = new double[48], cpd = new double[48];
                double[] can = new double[48], cd = new double[48];
                int[] cidx = new int[48], crow = new int[48];
                // Per-row belly scratch buffers, so parallel rows don't share them.
                double[] bpx = null, bpy = null, bpd = null;
                int[] bidx = null;
                // Non-belly styles allocate no belly buffers, and these are created once per row,
                // not once per pixel.
                if (belly != null) { bpx = new double[1024]; bpy = new double[1024]; bpd = new double[1024]; bidx = new int[1024]; }
                for (int px = 0; px < width; px++)
                {
                    // Pixel centres map to tile coordinates strictly inside 0 to 1.
                    double x = (px + 0.5) / width;
                    double y = (py + 0.5) / height;
                    // Lie: "up" mirrors the sheet vertically, "across" swaps the axes, "wavy" warps the rows.
                    if (lie == "up") y = 1.0 - y;
                    else if (lie == "across") { double t = x; x = y; y = t; }
                    else if (lie == "wavy")
                    {
                        // Rows waver up/down along the body axis: a sine along x plus a slow noise warp.
                        double wa = ScaleNoise.FbmP(x * 3.0, y * 3.0, 3, 2, warpSeedA) - 0.5;
                        double wb = ScaleNoise.FbmP(x * 3.0, y * 3.0, 3, 2, warpSeedB) - 0.5;
                        // The sine makes two full periods across x, so its value matches at x = 0
                        // and x = 1; the warp can push y past the tile edge, and the lattice
                        // evaluators wrap row and column indices with Mod.
                        y += wavy * Math.Sin(2.0 * Math.PI * 2.0 * x) + 0.06 * wa;
                        x += 0.06 * wb;
                    }

                    double tone, h;
                    bool skin;
                    // Squashed cell presets go to EvalPlateRow before the general cell test; the
                    // band path reports no skin, so band pixels still receive the dry brush.
                    if (belly != null)
                        belly.Eval(st, k, x, y, bpx, bpy, bpd, bidx, out tone, out h, out skin);
                    else if (st.IsCell && st.squash < 0.999) EvalPlateRow(st, k, L, x, y, out tone, out h, out skin);
                    else if (st.IsCell) EvalCell(st, k, L, x, y, cdx, cdy, cpd, cidx, out tone, out h, out skin);
                    else if (st.IsOverlap) EvalOverlap(st, k, L, x, y, castW, can, cd, cidx, crow, out tone, out h, out skin);
                    else { EvalBand(k, L, x, y, out tone, out h); skin = false; }

                    // Detail ladder: pebble granules and folds first, then the macro lumps.
                    if (pebAmt > 0.0 || folds > 0.0)
                    {
                        double pebT = pebAmt > 0.0 ? ScaleDetail.TilePebble(x, y, pebPeriod, pebSeed) : 0.5;
                        double foldV = folds > 0.0 ? ScaleDetail.TileFold(x, y, foldSeed) : 0.0;
                        double pebMul = 1.0;
                        ScaleDetail.Apply(pebAmt, pebT, folds, foldV, skin, ref h, ref pebMul);
                        tone *= pebMul;
                    }
                    // lump stays 0 unless macro lumps are active, so the dry brush below reads the
                    // plain height in that case.
                    double lump = 0.0;
                    if (lumpAmt > 0.0)
                    {
                        double lumpVal, lumpP;
                        ScaleDetail.TileLump(x, y, lumpMx, lumpMy, lumpSeed, out lumpVal, out lumpP);
                        double lumpMul = 1.0;
                        lump = ScaleDetail.ApplyLump(st, lumpAmt, lumpVal, lumpP, ref h, ref lumpMul);
                        tone *= lumpMul;
                    }

                    // Dry brush on the scales themselves, not on the skin between them.
                    if (!skin)
                    {
                        // Lump troughs lower the height the dry brush reads.
                        tone = ScaleDetail.DryBrush(k, h - 0.85 * lump, tone);
                    }

                    // Output is row-major; heightOut, when given, must hold at least width*height
                    // values.
                    int o = py * width + px;
                    outp[o] = (float)tone;
                    // Height is multiplied by the pixel pitch of one scale, so its scale follows
                    // the output resolution.
                    if (heightOut != null) heightOut[o] = (float)(h * hPix);
                }
            });
            // Contrast and grain run only after every row has finished, on the complete buffer.
            TfField.ApplyContrast(outp, p.contrast, p.midpoint);
            // The grain seed comes from a fixed prefix plus the seed, so a given seed always gets
            // the same grain pattern.
            float[] grain = TfNoise.WhiteNoise(width, height, TfPrng.HashSeed("scale.grain:" + seed));
            TfField.AddGrain(outp, grain, p.grain);
            sw.Stop();
            // The elapsed time includes lattice building, evaluation and post-processing.
            lastMs = sw.ElapsedMilliseconds;
            return outp;
        }

        // Cell styles: finds the nearest weighted site of the neighbourhood (ownership) and the distance to
        // its nearest perpendicular bisector, then shades from that.
        private static void EvalCell(ScaleStyle st, ScaleKnobs k, ScaleTileLattice L, double x, double y,
            double[] cdx, double[] cdy, double[] cpd, int[] cidx, out double v, out double h, out bool skin)
        {
            // row0 is the row whose centre lies just above the point: y = 0.5 with M = 18 gives
            // floor(8.5) = 8, and the scan covers a band of rows around it.
            int N = L.N, M = L.M;
            int row0 = (int)Math.Floor(y * M - 0.5);
            int count = 0;
            int best = -1;
            double bestD = double.MaxValue;
            bool wide = st.WideCells;
            // Wide cells scan one more row and one more column on each side, for presets whose
            // sites can reach further from their lattice slot.
            int rowReach = wide ? 3 : 2;
            int colBefore = wide ? 2 : 1;
            int colAfter = wide ? 3 : 2;
            // Only presets with squash of at least 0.999 reach this method, so this factor stays
            // close to 1 here.
            double ySquash = 1.0 / Math.Max(0.05, st.squash);
            for (int r = row0 - rowReach; r <= row0 + rowReach; r++)
            {
                int rm = ScaleNoise.Mod(r, M);
                double off = (st.stagger > 0.0 && (rm & 1) == 1) ? st.stagger : 0.0;
                // Each row computes its own starting column because odd rows are shifted by the
                // stagger.
                int col0 = (int)Math.Floor(x * N - 0.5 - off);
                for (int c = col0 - colBefore; c <= col0 + colAfter; c++)
                {
                    int i = rm * N + ScaleNoise.Mod(c, N);
                    // c and r stay unwrapped, so cx and cy may fall outside 0 to 1, which keeps
                    // the geometry continuous across the seam while the index i wraps.
                    double cx = (c + 0.5 + off + L.jx[i]) / N;
                    double cy = (r + 0.5 + L.jy[i]) / M;
                    double dx = (x - cx) * N;
                    // Both offsets are measured in column widths; a row step is N/M column widths,
                    // e.g. 15/18 ≈ 0.83 for a 0.866 preset.
                    double dy = (y - cy) * N * ySquash;
                    // This is a power distance, squared distance minus the cell's weight, so
                    // heavier cells claim more area.
                    double pd = dx * dx + dy * dy - L.wgt[i];
                    cdx[count] = dx; cdy[count] = dy; cpd[count] = pd; cidx[count] = i;
                    if (pd < bestD) { bestD = pd; best = count; }
                    count++;
                }
            }

            // Distance to the nearest bisector with any neighbour = distance to the scale's edge.
            double edge = double.MaxValue;
            for (int q = 0; q < count; q++)
            {
                if (q == best) continue;
                double ex = cdx[q] - cdx[best];
                double ey = cdy[q] - cdy[best];
                double len = Math.Sqrt(ex * ex + ey * ey);
                // Sites that coincide have no separating line and are skipped.
                if (len < 1e-9) continue;
                // For power distances the gap to the separating line is the difference divided by
                // twice the site spacing: unweighted sites 1 apart with the point on the owner
                // give (1 − 0)/2 = 0.5, the midpoint.
                double dist = (cpd[q] - cpd[best]) / (2.0 * len);
                if (dist < edge) edge = dist;
            }

            int owner = cidx[best];
            bool tub = L.tub[owner];
            double shade, add;
            ScaleShading.Cell(st, k, edge, L.rad[owner], tub, Math.Abs(cdx[best]), out h, out shade, out add, out skin);
            double baseTone = ScaleShading.Tone(k, L.rnd[owner], L.mark[owner], tub);
            // Skin pixels in the grooves use the skin tone and drop the additive highlight.
            v = skin ? ScaleShading.SkinTone(baseTone) * shade : baseTone * shade + add;
        }

        // Squashed cell styles: rows of plates with jittered joints between them, optionally keeled or fanned.
        private static void EvalPlateRow(ScaleStyle st, ScaleKnobs k, ScaleTileLattice L, double x, double y,
            out double v, out double h, out bool skin)
        {
            int N = L.N, M = L.M;
            // Aspect is the row height in column widths; plates with N = 15 and M = 32 give about
            // 0.47.
            double aspect = (double)N / M;
            double jg = k.irregularity * 2.0;
            // The wobble moves row boundaries by up to 0.12·jg rows; its whole-number frequencies
            // in x and y repeat over the tile.
            double ry = y * M + 0.12 * jg * Math.Sin(2.0 * Math.PI * (2.0 * x + 3.0 * y));
            int row = (int)Math.Floor(ry);
            double fy = ry - row;
            int rm = ScaleNoise.Mod(row, M);
            double off = (st.stagger > 0.0 && (rm & 1) == 1) ? st.stagger : 0.0;
            double colPos = x * N - off;
            int col = (int)Math.Floor(colPos);
            double jointRange = st.jitter * jg * 2.0;
            // Joint jitter is keyed by the joint index, so one plate's right joint and the next
            // plate's left joint get the same offset and the plates meet exactly.
            double left = col + JointJitter(rm, col, N, jointRange, k);
            double right = col + 1 + JointJitter(rm, col + 1, N, jointRange, k);
            int owner;
            double x0, x1;
            // Clamping joints to ±0.35 keeps each joint less than half a column from its slot, so
            // a point can lie at most one plate away from its floor column.
            if (colPos < left)
            {
                owner = col - 1;
                x0 = col - 1 + JointJitter(rm, col - 1, N, jointRange, k);
                x1 = left;
            }
            else if (colPos >= right)
            {
                owner = col + 1;
                x0 = right;
                x1 = col + 2 + JointJitter(rm, col + 2, N, jointRange, k);
            }
            else
            {
                owner = col;
                x0 = left;
                x1 = right;
            }

            double edgeX = Math.Min(colPos - x0, x1 - colPos);
            // The row-edge distance is converted into column widths with aspect so it can be
            // compared with edgeX.
            double edgeY = Math.Min(fy, 1.0 - fy) * aspect;
            double corner = st.corner * aspect;
            double cornerX = corner - edgeX;
            double cornerY = corner - edgeY;
            // Where both edge distances are inside the corner radius, the distance is measured to
            // a quarter-circle instead, which rounds the plate corners.
            double edge = (cornerX > 0.0 && cornerY > 0.0)
                ? corner - Math.Sqrt(cornerX * cornerX + cornerY * cornerY)
                : Math.Min(edgeX, edgeY);
            int i = rm * N + ScaleNoise.Mod(owner, N);
            // Dividing by aspect expresses the edge distance in row heights before shading.
            edge /= Math.Max(0.05, aspect);

            double shade, add;
            double mid = 0.5 * (x0 + x1);
            // Plates are shaded with a fixed radius of 0.5 and no tubercle, instead of the
            // per-cell lattice values.
            ScaleShading.Cell(st, k, edge, 0.5, false, 1e9, out h, out shade, out add, out skin);
            if (!skin && st.keel > 0.0)
            {
                double rowEdge = Math.Min(fy, 1.0 - fy);
                // The keel rises along the middle of the plate within keelWidth of its centre and
                // fades out near the row boundaries.
                double keel = st.keel * (1.0 - ScaleNoise.Smoothstep(0.0, st.keelWidth, Math.Abs(colPos - mid)))
                    * ScaleNoise.Smoothstep(0.06, 0.22, rowEdge);
                h += 0.9 * keel;
                add += 0.06 * keel;
            }
            if (!skin && st.fan > 0.0)
            {
                double grooveHalf = ScaleShading.GrooveHalf(st, k);
                // inner runs from 0 at the groove edge to 1 where the edge distance reaches 0.5.
                double inner = ScaleNoise.Clamp01((edge - grooveHalf) / Math.Max(1e-6, 0.5 - grooveHalf));
                double fan = ScaleShading.Fan(st, inner, colPos - mid, (fy - 0.5) * aspect, 0.5 * Math.Max(x1 - x0, aspect));
                h += fan;
                shade *= 1.0 + 2.0 * fan;
            }
            // Tone uses the wrapped owner index, so a plate keeps one tone and mark value across
            // the seam.
            double baseTone = ScaleShading.Tone(k, L.rnd[i], L.mark[i], false);
            v = skin ? ScaleShading.SkinTone(baseTone) * shade : baseTone * shade + add;
        }

        // Deterministic joint offset between plates of one row, clamped to +-0.35.
        private static double JointJitter(int rm, int c, int N, double jj, ScaleKnobs k)
        {
            // The hash uses a fixed constant in place of the seed, so joint positions depend only
            // on row, column and jitter range.
            double j = (ScaleNoise.To01(ScaleNoise.Hash(ScaleNoise.Mod(c, N), rm, 77, 20903u)) - 0.5) * jj;
            if (j < -0.35) return -0.35;
            if (j > 0.35) return 0.35;
            return j;
        }

        // Overlap styles: the earliest row whose shield covers the point is on top; uncovered shields of
        // earlier rows cast a shadow.
        private static void EvalOverlap(ScaleStyle st, ScaleKnobs k, ScaleTileLattice L, double x, double y, double castW,
            double[] can, double[] cd, int[] cidx, int[] crow, out double v, out double h, out bool skin)
        {
            int N = L.N, M = L.M;
            // The scan covers three rows before row0 and two after it, because shields of earlier
            // rows reach down over later ones.
            int row0 = (int)Math.Floor(y * M - 0.5);
            int count = 0;
            int bestRow = int.MaxValue;
            int best = -1;
            double bestD = 2.0;
            double bestU = 0.0, bestV = 0.0, bestAcross = 0.0;
            for (int r = row0 - 3; r <= row0 + 2; r++)
            {
                int rm = ScaleNoise.Mod(r, M);
                double off = (st.stagger > 0.0 && (rm & 1) == 1) ? st.stagger : 0.0;
                int col0 = (int)Math.Floor(x * N - 0.5 - off);
                for (int c = col0 - 1; c <= col0 + 2; c++)
                {
                    int i = rm * N + ScaleNoise.Mod(c, N);
                    double cx = (c + 0.5 + off + L.jx[i]) / N;
                    double cy = (r + 0.5 + L.jy[i]) / M;
                    double dx = (x - cx) * N;
                    double dy = (y - cy) * N;
                    double s = L.size[i];
                    // The offset is rotated into the scale's own frame and divided by its size, so
                    // along runs down the scale and across runs sideways.
                    double along = (dy * L.cosr[i] - dx * L.sinr[i]) / s;
                    double across = (dy * L.sinr[i] + dx * L.cosr[i]) / s;
                    double shieldU, shieldV, shieldD;
                    ScaleShading.Shield(st, k, along, across, out shieldU, out shieldV, out shieldD);
                    can[count] = shieldU;
                    cd[count] = shieldD;
                    cidx[count] = i;
                    crow[count] = r;
                    // A shield covers the point when its distance is below 1; among covering
                    // shields the smallest unwrapped row wins, and within one row the smaller
                    // distance wins.
                    if (shieldD < 1.0 && (r < bestRow || (r == bestRow && shieldD < bestD)))
                    {
                        bestRow = r;
                        bestD = shieldD;
                        best = i;
                        bestU = shieldU;
                        bestV = shieldV;
                        bestAcross = across;
                    }
                    count++;
                }
            }

            // No shield covers the point, so it shows bare skin with a neutral 0.5 tone and no
            // marking, darkened by the edge knob.
            if (best < 0)
            {
                h = 0.0;
                skin = true;
                v = ScaleShading.SkinTone(ScaleShading.Tone(k, 0.5, 0.0, false)) * (1.0 - k.edge * 0.4);
                return;
            }

            double shadow = 0.0;
            for (int q = 0; q < count; q++)
            {
                // Only shields from rows earlier than the top row, and not covering the point, can
                // cast shadow onto it.
                if (crow[q] >= bestRow || cd[q] < 1.0) continue;
                // Shadow fades out between distance 1 and 1 + castW and is also weighted by where
                // the point lies along the shield; with castW 0.25 a distance of 1.125 gives half
                // strength before that weighting.
                double s = (1.0 - ScaleNoise.Smoothstep(1.0, 1.0 + castW, cd[q])) * ScaleNoise.Smoothstep(-0.3, 0.3, can[q]);
                // The strongest single shadow is kept; shadows from several shields are not added
                // together.
                if (s > shadow) shadow = s;
            }

            skin = false;
            double shade, add;
            ScaleShading.Overlap(st, k, bestU, bestV, Math.Abs(bestAcross), bestD, shadow, out h, out shade, out add);
            double baseTone = ScaleShading.Tone(k, L.rnd[best], L.mark[best], false);
            v = baseTone * shade + add;
        }

        // Band style: gently curved belly bands, one per lattice row.
        private static void EvalBand(ScaleKnobs k, ScaleTileLattice L, double x, double y, out double v, out double h)
        {
            // The cosine shifts bands by up to 0.12 rows with one period across x, so band edges
            // curve and still match at the seam.
            double ry = y * L.M + 0.12 * Math.Cos(2.0 * Math.PI * x);
            int band = (int)Math.Floor(ry);
            double f = ry - band;
            int i = ScaleNoise.Mod(band, L.M);
            // lip is 1 at a band's top edge and falls to 0 by 22% of the way into the band.
            double lip = 1.0 - ScaleNoise.Smoothstep(0.0, 0.22, f);
            double shade;
            ScaleShading.Band(k, f, lip, out h, out shade);
            double baseTone = ScaleShading.Tone(k, L.rnd[i], L.mark[i], false);
            v = baseTone * shade;
        }
    }

    // Per-cell data of one scale tile.
    public class ScaleTileLattice
    {
        /// <summary>
        /// BuildLattice fills every array with N*M entries indexed row*N + column; the evaluators
        /// only read them.
        /// </summary>
        public int N, M;                       // columns, rows
        public double[] jx, jy;                // per-cell uv offset
        public double[] rnd, mark;             // per-cell tone / marking randoms
        public double[] size, cosr, sinr;      // per-cell scale / rotation (overlap styles)
        public double[] wgt, rad;              // per-cell weight / radius
        public bool[] tub;                     // per-cell tubercle flag
    }
}
