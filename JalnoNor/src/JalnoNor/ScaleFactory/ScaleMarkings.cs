// Marking patterns of the Scale Factory: how much darker or lighter each scale is.

using System;
using UnityEngine;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// The marking value of one scale, from -1 (dark mark) to +1 (light mark), 0 unmarked, for a
    /// pattern id of the "markings" option. Tile reads tile coordinates (u across, v down, both
    /// 0..1, patterns repeat at whole counts so tiles stay seamless); Model maps a point on the
    /// model into the same coordinates through the body frame (u around, v along the body).
    /// </summary>
    public static class ScaleMarkings
    {
        public static double Tile(string pattern, double u, double v, uint seed, double rnd)
        {
            switch (pattern)
            {
                case "speckled":
                    return rnd < 0.12 ? -1.0 : (rnd > 0.93 ? 0.6 : 0.0);
                case "mottled":
                    return -ScaleNoise.Smoothstep(0.55, 0.68, ScaleNoise.FbmP(u * 4, v * 4, 4, 3, seed));
                case "bands":
                    return Frac(v * 5 + (ScaleNoise.FbmP(u * 2, v * 2, 2, 2, seed) - 0.5) * 0.3) < 0.32 ? -1.0 : 0.0;
                case "stripes":
                    return Frac(u * 4 + (ScaleNoise.FbmP(u * 2, v * 2, 2, 2, seed) - 0.5) * 0.15) < 0.28 ? -1.0 : 0.0;
                case "spots":
                    return Spot(u, v, 6, seed) < 0.3 ? -1.0 : 0.0;
                case "diamonds":
                    {
                        double a = Math.Abs(u - 0.5) * 2.2 + Math.Abs(Frac(v * 4) - 0.5) * 2.0;
                        return a < 0.55 ? (a < 0.35 ? 0.5 : -1.0) : 0.0;
                    }
                case "reticulated":
                    {
                        double f1, f2;
                        Cells(u, v, 5, seed, out f1, out f2);
                        if (f2 - f1 < 0.07) return -1.0;
                        return f1 < 0.18 ? 0.45 : 0.0;
                    }
                case "ocelli":
                    {
                        double d = Spot(u, v, 5, seed);
                        if (d < 0.14) return 0.8;
                        return d < 0.3 ? -1.0 : 0.0;
                    }
                default:
                    return 0.0;
            }
        }

        public static double Model(string pattern, Vector3 centre, ScaleBodyFrame frame, uint seed, double rnd)
        {
            if (frame == null) return Tile(pattern, 0.5, 0.5, seed, rnd);
            Vector3 d = centre - frame.center;
            double along = Vector3.Dot(d, frame.axis) / Math.Max(1e-6, frame.tileWorld);
            double around = Math.Atan2(Vector3.Dot(d, frame.side), Vector3.Dot(d, frame.up)) / (2 * Math.PI) + 0.5;
            return Tile(pattern, Frac(around), Frac(along), seed, rnd);
        }

        static double Frac(double x)
        {
            return x - Math.Floor(x);
        }

        // distance (in cells) to the nearest jittered point of a period-by-period wrapping grid
        static double Spot(double u, double v, int period, uint seed)
        {
            double f1, f2;
            Cells(u, v, period, seed, out f1, out f2);
            return f1;
        }

        // nearest and second-nearest distances to the jittered cell points (Worley), wrapping
        static void Cells(double u, double v, int period, uint seed, out double f1, out double f2)
        {
            double x = u * period, y = v * period;
            int cx = (int)Math.Floor(x), cy = (int)Math.Floor(y);
            f1 = f2 = double.MaxValue;
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    int gx = cx + i, gy = cy + j;
                    uint h = ScaleNoise.Hash(ScaleNoise.Mod(gx, period), ScaleNoise.Mod(gy, period), 77, seed);
                    double px = gx + 0.15 + 0.7 * ScaleNoise.To01(ScaleNoise.Hash(h, 1));
                    double py = gy + 0.15 + 0.7 * ScaleNoise.To01(ScaleNoise.Hash(h, 2));
                    double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                    if (d < f1) { f2 = f1; f1 = d; }
                    else if (d < f2) f2 = d;
                }
        }
    }
}
