/*
 * Turns one settings row and a tile size in pixels into the constants a feather style is drawn
 * with. From resolves the style and builds the lattice first, because the cell size (the
 * reciprocal of the lattice's column and row counts) scales every derived length. It then works
 * out feather length and half-width, how many columns a feather can reach, and the barb geometry.
 * Finally it copies the raw knob values into the k fields unchanged.
 */
namespace JalnoNor.FeatherFactory
{
    /// <summary>
    /// One feather style, evaluated against a settings row. Holds the style's resolved
    /// constants that every map is built from.
    /// </summary>
    public class FeatherContext
    {
        public const int Layers = 3;
        public const double SkinG = 0.12;   // the soft reach beyond the outline

        public int N;
        public FeatherStyle style;
        public FeatherLattice lat;

        public double sx, sy;
        public double Lbase, Wbase, Lmax;
        public double theta, cot;
        public double shadowW, barbPx, barbVis, aaB, edgeSoft, vEmerge;
        public int colReach, nb, clump;

        public double kCurve, kRag, kSplits, kShaft, kFluff, kBarbRelief, kRelief, kVar, kShadow,
            kMarkAmt, kWave, kIrr, kCover, kSheenFrom, markSize, markSoft;
        public string kPoint = "down", kMarking = "none";

        /// <summary>
        /// Smoothstep: clamps (x - a)/(b - a) to 0..1 and eases it as 3t² - 2t³, so with a = 1.2
        /// and b = 3.5 an x of 2.35 gives t = 0.5 and a result of 0.5.
        /// </summary>
        private static double SS(double a, double b, double x)
        {
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return t * t * (3 - 2 * t);
        }

        public static FeatherContext From(global::JalnoNor.LabFactory.LabSettings s, int size)
        {
            var c = new FeatherContext();
            c.N = size;
            c.style = FeatherStyles.Get(s.Text("type"));
            c.lat = FeatherLattice.Build(s);

            FeatherStyle st = c.style;
            double irr = s.Get("irregular");
            double curve = s.Get("curve");
            c.sx = 1.0 / c.lat.C;
            c.sy = 1.0 / c.lat.R;
            c.Lbase = s.Get("length") * c.sy * st.len;
            // This is a half-width, as the 0.5 shows: width 1.3 with a style factor of 1 gives
            // 0.65 of a column either side of the shaft.
            c.Wbase = s.Get("width") * c.sx * st.wid * 0.5;
            // The largest feather, its sideways crossing, and the column reach that covers it.
            c.Lmax = c.Lbase * (1 + 0.2 * irr) * 1.02;
            double WmaxV = c.Wbase * (1 + 0.2 * irr);
            double crossV = c.Lmax * System.Math.Sin(0.25 * irr) + curve * 0.35 * WmaxV;
            // Columns to search either side; with no irregularity or curve and that half-width it
            // is ceil(0.65 + 0.5) = 2.
            c.colReach = (int)System.Math.Ceiling((WmaxV + crossV) / c.sx + 0.35 * irr + 0.5);
            c.theta = 0.2 + s.Get("barbAngle") * 0.9;
            c.cot = 1.0 / System.Math.Tan(c.theta);
            c.nb = (int)System.Math.Floor((18 + s.Get("barbs") * 90) * st.barbs + 0.5);
            if (c.nb < 1) c.nb = 1;
            c.shadowW = c.sy * 0.4 * System.Math.Max(0.05, s.Get("shadow"));
            c.barbPx = c.Lbase * size / c.nb * System.Math.Sin(c.theta);
            c.barbVis = SS(1.2, 3.5, c.barbPx);
            c.aaB = System.Math.Min(0.5, 1 / System.Math.Max(c.barbPx, 0.5));
            // Barbs are grouped so a group spans about 4 pixels: a 1 px barb spacing groups 4, and
            // spacings of 4 px or more leave 1.
            c.clump = System.Math.Max(1, (int)System.Math.Ceiling(4 / System.Math.Max(c.barbPx, 0.25)));
            c.edgeSoft = 0.015 + s.Get("edgeSoft") * 0.16;
            c.vEmerge = System.Math.Max(0.1, System.Math.Min(0.8, 1 - c.sy / c.Lbase));

            c.kCurve = curve; c.kRag = s.Get("ragged"); c.kSplits = s.Get("splits");
            c.kShaft = s.Get("shaft"); c.kFluff = s.Get("fluff"); c.kBarbRelief = s.Get("barbRelief");
            c.kRelief = s.Get("relief"); c.kVar = s.Get("variation"); c.kShadow = s.Get("shadow");
            c.kMarkAmt = s.Get("markAmt"); c.kWave = s.Get("wave"); c.kIrr = irr;
            c.kPoint = s.Text("point"); c.kMarking = s.Text("marking");
            c.kCover = s.Get("markCover"); c.kSheenFrom = s.Get("sheenPart");
            c.markSize = s.Get("markSize"); c.markSoft = s.Get("markSoft");
            return c;
        }
    }
}
