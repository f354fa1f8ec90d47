/*
 * Snapshots the live LabSettings into plain fields for one build. From copies every raw knob once,
 * then derives the values the generator uses directly: a mixed seed, a scale of at least 1, a
 * noise threshold from coverage, an edge window from softness, a chip width that is zero unless
 * paint is on, and four cell pitches from the size knobs.
 */
using System;
using JalnoNor.LabFactory;
using UnityEngine;

namespace JalnoNor.RustFactory
{
    // What one build needs, copied off the live settings.
    public class RustContext
    {
        public int seed;
        public int S; // scale

        public double thr;  // coverage -> noise threshold
        public double edge; // soft -> window width
        public double chip; // amount of bare-metal ring (paint on only)

        public int pitP, flakeP, blisP, tubP; // cell pitch per size knob

        public bool paint;
        public double coverage, soft, warp, crust, haze, grain;
        public double pits, pitSize, flakes, flakeSize, lift;
        public double blisters, blisterSize, tubercles, tubSize;
        public double streaks, streakLength, streakFine, streakWobble;
        public string streakSource = "rust";

        /// <summary>
        /// Unclamped linear blend: t = 0 gives a, t = 1 gives b.
        /// </summary>
        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        public static RustContext From(LabSettings s)
        {
            RustContext c = new RustContext();
            c.paint = s.Bool("paint");
            c.coverage = s.Get("coverage"); c.soft = s.Get("soft"); c.warp = s.Get("warp");
            c.crust = s.Get("crust"); c.haze = s.Get("haze"); c.grain = s.Get("grain");
            c.pits = s.Get("pits"); c.pitSize = s.Get("pitSize");
            c.flakes = s.Get("flakes"); c.flakeSize = s.Get("flakeSize"); c.lift = s.Get("lift");
            c.blisters = s.Get("blisters"); c.blisterSize = s.Get("blisterSize");
            c.tubercles = s.Get("tubercles"); c.tubSize = s.Get("tubSize");
            c.streaks = s.Get("streaks"); c.streakLength = s.Get("streakLength");
            c.streakFine = s.Get("streakFine"); c.streakWobble = s.Get("streakWobble");
            c.streakSource = s.Text("streakSource");
            // Seed 7 becomes 7 * 977 + 13 = 6852.
            c.seed = s.Int("seed") * 977 + 13;
            c.S = Math.Max(1, s.Int("scale"));
            // Coverage 0.45 gives a threshold of 0.55; more coverage lowers it.
            c.thr = 1.0 - c.coverage;
            c.edge = Lerp(0.008, 0.16, c.soft);
            c.chip = c.paint ? s.Get("chip") * 0.22 : 0;
            // A larger size knob gives a smaller pitch: pitSize 0 gives 48, 1 gives 12, and the
            // default 0.4 gives 33.6 before rounding.
            c.pitP = RustNoise.Round(Lerp(48, 12, c.pitSize));
            c.flakeP = RustNoise.Round(Lerp(28, 6, c.flakeSize));
            c.blisP = RustNoise.Round(Lerp(36, 9, c.blisterSize));
            c.tubP = RustNoise.Round(Lerp(18, 5, c.tubSize));
            return c;
        }
    }
}
