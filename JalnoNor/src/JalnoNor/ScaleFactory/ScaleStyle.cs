using System;

namespace JalnoNor.ScaleFactory
{
    // The parameter set of one scale species. All distances are in
    // "scale-local" units: 1.0 = one nominal scale width.

    public class ScaleStyle
    {
        public string id = "granular";
        /// <summary>
        /// The Is* properties compare this exactly, so any other spelling matches no kind.
        /// </summary>
        public string kind = "cell";     // "cell", "overlap" or "band"

                                         // cell lattice (kind == "cell")
        public double rowStep = 0.866;   // row pitch / cell width: 0.866 = honeycomb, 1.0 = square
        public double stagger = 0.5;     // offset between neighbouring rows
        public double jitter = 0.4;      // lattice irregularity
        public double groove = 0.08;     // width of the groove between cells
        public double dome = 1.0;        // cell profile roundness (1 = sphere cap, 0 = flat-ish)
        public double bevel = 0.3;       // width of the bevel around each cell

        public double tubercleSize = 1.0;  // size of tubercle cells
        public double squash = 1.0;

        public double pebbleSize = 5.0;

        public double macroSize = 8.0;
        public double macroSquash = 1.0;
        public double macroGroove = 0.06;
        public double macroRelief = 2.5;

        public double corner = 0.45;
        public double bellyRatio = 3.0;

        // overlap scales
        public double length = 0.78;       // footprint length, in width units
        public double width = 0.62;        // lateral footprint width
        public double offset = 0.18;       // footprint centre along the strip
        public double keelWidth = 0.10;    // keel ridge width

        public double fan = 0.0;           // posterior ctenii teeth

        // bands
        public double bellyBand = 0.0;
        public double nub = 0.0;

        public double point = 0.0;         // narrowing of the footprint towards its posterior end
        public double rim = 0.0;           // raised rim along the scale boundary

        public double keel = 0.0;          // central relief ridge along a scale

        public double relief = 1.0;        // height scale of the displacement

        /// <summary>
        /// Belly bands apply only to cell styles, never to the "band" kind.
        /// </summary>
        public bool IsBelly => IsCell && bellyBand > 0.0;

        public bool IsCell => kind == "cell";

        public bool IsOverlap => kind == "overlap";

        public bool IsBand => kind == "band";

        // furthest a scale's footprint can reach in the scale-local frame.
        public double Reach => Math.Max(offset + length, width * 1.1);

        /// <summary>
        /// Cells grown by tubercles or size variation can spread beyond the nominal width.
        /// </summary>
        public bool WideCells => IsCell && (tubercleSize > 1.5 || sizeVar > 0.5);

        // how much heavier a cell is than the tile's mean cell: the tubercle
        // bonus plus the hash-driven size variation.
        public double CellWeight(bool tub, double sizeRnd, double irr2)
        {
            double w = tub ? 0.5 * tubercleSize : 0.0;
            if (sizeVar > 0.0)
                w += sizeVar * 0.3 * sizeRnd * sizeRnd * irr2;
            return w;
        }

        // the radius of a cell, grown by the size variation and by the
        // tubercle size.
        public double CellRadius(double baseR, bool tub, double sizeRnd, double irr2)
        {
            double r = baseR;
            if (sizeVar > 0.0)
                r *= Math.Sqrt(1.0 + 4.0 * sizeVar * 0.3 * sizeRnd * sizeRnd * irr2);
            if (tub)
                r *= 1.45 * Math.Sqrt(Math.Max(1.0, tubercleSize));
            return r;
        }

        public double tubercle = 0.0;
        // cell size variation
        public double sizeVar = 0.0;
        public double pebble = 0.0;
        public double macro = 0.0;
    }
}
