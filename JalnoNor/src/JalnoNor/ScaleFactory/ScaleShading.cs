using System;

namespace JalnoNor.ScaleFactory
{
    // Per-sample scale shading for every profile. Every function is allocation
    // free and takes plain doubles; the caller supplies the local coordinates
    // and the tool's knobs, and gets back height, shade and an optional shine.

    public static class ScaleShading
    {
        // Half-width of the groove strip, scaled by the profile's groove and
        // the gap knob.
        public static double GrooveHalf(ScaleStyle st, ScaleKnobs k)
        {
            // At gap 0 the strip is 0.2 of half the groove and at gap 1 it is 1.8 of it; with the
            // default groove 0.08 and gap 0.5 that is 0.04.
            return (st.groove * 0.5) * (0.2 + 1.6 * k.gap);
        }

        // A cell: inside the groove strip it is bare skin, otherwise a domed
        // cup. `edge` is the distance to the cell border, `rC` the cell's
        // radius, `tub` raises tubercle cells and `bAbs` is the lateral
        // distance used by the keel.
        public static void Cell(ScaleStyle st, ScaleKnobs k, double edge, double rC,
                                bool tub, double bAbs,
                                out double h, out double shade, out double shine, out bool skin)
        {
            shine = 0.0;
            double a = GrooveHalf(st, k);

            if (edge < a)
            {
                skin = true;
                h = 0.0;
                // Shade falls linearly from 1 - 0.4*edge knob at the cell border to 1.0 at the
                // strip's inner side; the 1e-6 floor keeps a zero groove from dividing by zero.
                shade = 1.0 - k.edge * 0.4 * (1.0 - edge / Math.Max(1e-6, a));
                return;
            }

            skin = false;
            // b runs 0 at the groove's inner side to 1 at the cell centre; if rC is at or below
            // the strip half-width the tiny denominator drives b to 0 or 1 instead of dividing by
            // zero.
            double b = ScaleNoise.Clamp01((edge - a) / Math.Max(1e-6, rC - a));
            double c = 1.0 - b;
            // d is a unit circle arc in b: 0 at the groove, 1 at the centre, so dome 1 gives a
            // spherical cap.
            double d = Math.Sqrt(Math.Max(0.0, 1.0 - c * c));
            // The 0.02 floor keeps a zero bevel from making the smoothstep edges coincide.
            double e = ScaleNoise.Smoothstep(0.0, Math.Max(0.02, st.bevel), b);
            h = e + (d - e) * st.dome;

            if (tub)
            {
                // The tubercle lift is applied before the keel, so the keel's added height is not
                // scaled by it.
                h = h * 1.6;
            }

            if (st.keel > 0.0)
            {
                double f = st.keel
                    * (1.0 - ScaleNoise.Smoothstep(0.0, st.keelWidth, bAbs))
                    * ScaleNoise.Smoothstep(0.10, 0.50, b);
                h = h + f;
                shine = shine + 0.06 * f;
            }

            shade = 1.0 - k.edge * 0.75 * (1.0 - ScaleNoise.Smoothstep(0.0, 0.55, b));
            // Domed cells brighten toward the centre by at most 7%.
            shade = shade * (0.93 + 0.07 * d * st.dome);
        }

        // Footprint of an overlapping scale. (a, b) are the frame along the
        // strip and across it; the outputs are the normalized footprint
        // coordinates and the footprint distance. A positive `point` narrows
        // the footprint towards its posterior end.
        public static void Shield(ScaleStyle st, ScaleKnobs k, double a, double b,
                                  out double an, out double bn, out double d)
        {
            double c = st.length;
            double e = st.width * (1.08 - 0.32 * k.gap);
            an = (a - st.offset) / c;
            double f = 1.0;

            if (an > 0.0)
            {
                // Only the posterior half (an > 0) narrows; with point 1 the width reaches zero at
                // an = 1, so the 0.06 floor below keeps bn finite.
                f = 1.0 - st.point * an * an;
            }

            if (f < 0.06)
            {
                f = 0.06;
            }

            // Dividing by the narrowed width makes d = 1 trace the footprint outline, so d < 1 is
            // inside the scale.
            bn = b / (e * f);
            d = Math.Sqrt(an * an + bn * bn);
        }

        // An overlapping scale. (an, bn) are the normalized footprint frame,
        // `d` the footprint distance and `cast` the amount of shadow cast on
        // the sample by the scale above it.
        public static void Overlap(ScaleStyle st, ScaleKnobs k, double an,
                                   double bn, double bAbs, double d, double cast,
                                   out double h, out double shade, out double shine)
        {
            shine = 0.0;
            double a = ScaleNoise.Smoothstep(-1.0, 1.0, an);
            double b = 1.0 - 0.4 * Math.Min(1.0, bn * bn);
            h = (0.2 + 0.8 * a) * b;
            // c is 1 inside the footprint and fades over the last 0.12 before its outline,
            // lowering the border to 72% height.
            double c = ScaleNoise.Smoothstep(0.0, 0.12, 1.0 - d);
            h = h * (0.72 + 0.28 * c);

            if (st.keel > 0.0)
            {
                double e = st.keel
                    * (1.0 - ScaleNoise.Smoothstep(0.0, st.keelWidth, bAbs))
                    * ScaleNoise.Smoothstep(-0.8, 0.4, an);
                h = h + 0.6 * e;
                shine = shine + 0.05 * e;
            }

            if (st.rim > 0.0)
            {
                double f = st.rim
                    * ScaleNoise.Smoothstep(0.74, 0.9, d)
                    * ScaleNoise.Smoothstep(-0.4, 0.1, an);
                h = h + 0.35 * f;
                shine = shine + 0.05 * f;
            }

            shade = (0.86 + 0.14 * a)
                * (1.0 - k.edge * 0.5 * (1.0 - c))
                * (1.0 - k.edge * 0.8 * cast);
        }

        // A band scale: `fa` runs from 0 at the anterior edge to 1 at the
        // free edge, `cast` is the shadow cast by the band above.
        public static void Band(ScaleKnobs k, double fa, double cast, out double h,
                                out double shade)
        {
            double a = ScaleNoise.Smoothstep(0.0, 1.0, fa);
            h = 0.25 + 0.75 * a;
            // The free edge drops to 75% height over the last 8% of the band.
            double b = ScaleNoise.Smoothstep(0.0, 0.08, 1.0 - fa);
            h = h * (0.75 + 0.25 * b);
            shade = (0.86 + 0.14 * a) * (1.0 - k.edge * 0.5 * (1.0 - b))
                * (1.0 - k.edge * 0.8 * cast);
        }

        // Ctenii, the posterior fan: a comb of teeth radiating off the scale
        // centre, fading in towards the outer part of the scale.
        public static double Fan(ScaleStyle st, double ue, double ax, double ay, double rMax)
        {
            if (st.fan <= 0.0)
            {
                return 0.0;
            }

            double a = Math.Sqrt(ax * ax + ay * ay) / Math.Max(1e-6, rMax);
            double b = Math.Atan2(ay, ax);
            // The cos² weight confines the teeth to the directions along the x axis and removes
            // them across it.
            double c = Math.Abs(Math.Cos(b));
            double d = ScaleNoise.Smoothstep(0.2, 0.55, a)
                * ScaleNoise.Smoothstep(0.05, 0.35, ue) * c * c;
            // cos(10 angle) gives ten teeth per turn, at most 0.07 of fan in amplitude.
            return st.fan * 0.07 * Math.Cos(b * 10.0) * d;
        }

        // The tone of a scale: a per-scale random variation plus marking,
        // slightly lighter on tubercles, clamped to 0.03..0.97.
        public static double Tone(ScaleKnobs k, double rnd, double mark, bool tub)
        {
            // With variation 1 the random part spans 0.25..0.75; marking adds up to 0.42 per unit
            // mark.
            double a = 0.5 + k.variation * (rnd - 0.5) * 0.5 + k.marking * mark * 0.42
                + (tub ? 0.05 : 0.0);

            if (a < 0.03)
            {
                return 0.03;
            }

            if (a > 0.97)
            {
                return 0.97;
            }

            return a;
        }

        // The tone of the skin between scales, darker than the scale tone.
        public static double SkinTone(double scaleTone)
        {
            // A tone of 0.5 gives 0.21 skin; the result stays within 0.02..0.40 for tones in 0..1.
            return scaleTone * 0.38 + 0.02;
        }

        // Relief amplitude, from the style's and the tool's relief.
        public static double HeightScale(ScaleStyle st, ScaleKnobs k)
        {
            return 0.22 * st.relief * k.relief;
        }
    }
}
