/*
 * Turns a finished FeatherJob's per-texel arrays into N×N RGBA images. The colour map runs gray
 * through a tone curve, the palette, hue rotation and an optional sheen bake. The sheen map packs
 * sheen and hue, the normal map comes from wrapped height differences, and the height map is
 * stretched to its own range. Colour and normal rows run in parallel, each writing only its own
 * pixels.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using JalnoNor.LabFactory;

namespace JalnoNor.FeatherFactory
{
    public static class FeatherMaps
    {
        /// <summary>
        /// Clamps to 0..255 and rounds, e.g. 254.6 gives 255 and -3 gives 0.
        /// </summary>
        static byte B255(double v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5); }

        // Tone curve: contrast, brightness and optional inversion.
        public static double ToneMap(JalnoNor.LabFactory.LabSettings s, double g)
        {
            // Color repeats this formula inline, with the settings read once. Example contrast 2,
            // brightness 0: g 0.6 becomes 0.7.
            g = (g - 0.5) * s.Get("contrast") + 0.5 + s.Get("brightness") * 0.5;
            if (s.Bool("invert")) g = 1 - g;
            return g;
        }

        // Sheen tint at a hue: three squared cosine lobes, a third of a turn apart.
        public static void Film(double hue, double[] o)
        {
            // Example hue 0: red is 1, while green and blue are 0.25 squared, 0.0625.
            for (int i = 0; i < 3; i++)
            {
                double t = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (hue - i / 3.0));
                o[i] = t * t;
            }
        }

        public static void HueRotate(double[] c, double turns)
        {
            // Converts to YIQ, rotates the I–Q chroma plane by the given turns and converts back,
            // so Y stays put while the hue shifts.
            double a = turns * Math.PI * 2, cs = Math.Cos(a), sn = Math.Sin(a);
            double yy = 0.299 * c[0] + 0.587 * c[1] + 0.114 * c[2];
            double i = 0.596 * c[0] - 0.274 * c[1] - 0.322 * c[2];
            double q = 0.211 * c[0] - 0.523 * c[1] + 0.312 * c[2];
            double i2 = i * cs - q * sn, q2 = i * sn + q * cs;
            c[0] = yy + 0.956 * i2 + 0.621 * q2;
            c[1] = yy - 0.272 * i2 - 0.647 * q2;
            c[2] = yy - 1.106 * i2 + 1.703 * q2;
        }

        public static Color32[] Color(FeatherJob job)
        {
            var s = job.s;
            int N = job.N;
            var px = new Color32[N * N];
            var pal = FeatherPalettes.Get(s.Text("palette"));
            bool doHue = s.Get("hueSpread") > 0 || s.Get("hueDrift") > 0;
            double bake = s.Get("sheenBake"), sHue = s.Get("sheenHue");
            double contrast = s.Get("contrast"), bright = s.Get("brightness");
            bool invert = s.Bool("invert");

            Parallel.For(0, N, y =>
            {
                var base_ = new double[3];
                var bk = new double[3];
                for (int x = 0; x < N; x++)
                {
                    int i = y * N + x;
                    double g = (job.gray[i] - 0.5) * contrast + 0.5 + bright * 0.5;
                    if (invert) g = 1 - g;
                    FeatherPalettes.Sample(pal, g, base_);
                    if (doHue) HueRotate(base_, job.hue[i]);
                    if (bake > 0)
                    {
                        // w 1 replaces the palette colour with the film tint scaled by main, which
                        // runs from 0.12 to 1.22 of 255 as g goes 0..1; B255 clamps any overflow.
                        double w = job.sheen[i] * bake;
                        if (w > 0)
                        {
                            Film(sHue + job.hue[i], bk);
                            double main = 255 * (0.12 + 1.1 * Math.Max(0, Math.Min(1, g)));
                            base_[0] += (bk[0] * main - base_[0]) * w;
                            base_[1] += (bk[1] * main - base_[1]) * w;
                            base_[2] += (bk[2] * main - base_[2]) * w;
                        }
                    }
                    px[i] = new Color32(B255(base_[0]), B255(base_[1]), B255(base_[2]), 255);
                }
            });
            return px;
        }

        public static Color32[] Sheen(FeatherJob job)
        {
            int N = job.N;
            int n = N * N;
            var px = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                // Hue is wrapped into 0..1, so -0.25 is stored as 0.75. Sheen goes in red and hue
                // in green.
                double h = job.hue[i] - Math.Floor(job.hue[i]);
                px[i] = new Color32(B255(job.sheen[i] * 255f), B255(h * 255.0), 0, 255);
            }
            return px;
        }

        public static Color32[] Normal(FeatherJob job)
        {
            int N = job.N;
            var h = job.height;
            var px = new Color32[N * N];
            double k = job.s.Get("normalStrength") * (job.sy * 0.12) * N * 0.5;
            Parallel.For(0, N, y =>
            {
                // Neighbours wrap around the edges so the normal map tiles.
                int ym = ((y - 1 + N) % N) * N, yp = ((y + 1) % N) * N, yy = y * N;
                for (int x = 0; x < N; x++)
                {
                    int xm = (x - 1 + N) % N, xp = (x + 1) % N;
                    // Central differences scaled by k; a flat map gives (128, 128, 255).
                    double dx = (h[yy + xp] - h[yy + xm]) * k;
                    double dy = (h[yp + x] - h[ym + x]) * k;
                    double nx0 = -dx, ny0 = dy, nz0 = 1.0;
                    double inv = 1.0 / Math.Sqrt(nx0 * nx0 + ny0 * ny0 + nz0 * nz0);
                    px[yy + x] = new Color32(B255((nx0 * inv * 0.5 + 0.5) * 255), B255((ny0 * inv * 0.5 + 0.5) * 255), B255((nz0 * inv * 0.5 + 0.5) * 255), 255);
                }
            });
            return px;
        }

        public static Color32[] Height(FeatherJob job)
        {
            int n = job.N * job.N;
            var h = job.height;
            var px = new Color32[n];
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < n; i++) { if (h[i] < mn) mn = h[i]; if (h[i] > mx) mx = h[i]; }
            // Stretches min..max to 0..255; a flat map gives f 0, so every pixel is black.
            double f = mx > mn ? 255.0 / (mx - mn) : 0;
            for (int i = 0; i < n; i++)
            {
                byte v = B255((h[i] - mn) * f);
                px[i] = new Color32(v, v, v, 255);
            }
            return px;
        }
    }
}
