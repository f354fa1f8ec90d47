// The project's rust factory maps: colour, roughness, metalness, height and normal from the layers of a RustJob.
using System;
using JalnoNor.LabFactory;
using UnityEngine;

namespace JalnoNor.RustFactory
{
    /// <summary>
    /// Layers go in as the generator leaves them (row 0 first, tiling). Colour stacks bare metal,
    /// then paint (faded by "fade"), then rust from the "palette" ramp (older where the crust is
    /// dark, shifted by "age", varied by the patch noise), then the runs; pits darken it.
    /// </summary>
    public static class RustMaps
    {
        /// <summary>
        /// Each height sample from 0 to 1 is scaled to a grey byte by B255, with opaque alpha; for
        /// example a height of 0.5 gives 127.5, which rounds to 128. The height array must hold N*N
        /// entries.
        /// </summary>
        public static Color32[] Height(RustJob j)
        {
            int a = j.N * j.N;
            Color32[] px = new Color32[a];
            for (int i = 0; i < a; i++)
            {
                byte v = B255(j.height[i] * 255.0);
                px[i] = new Color32(v, v, v, 255);
            }
            return px;
        }

        public static Color32[] Normal(RustJob j)
        {
            int n = j.N;
            float[] h = j.height;
            Color32[] px = new Color32[n * n];
            // The slope scale grows with the map size, so a given normalStrength gives similar
            // slopes at any resolution; for example a strength of 1 at N = 512 gives k = 30.72.
            double k = j.s.Get("normalStrength") * n * 0.06;
            for (int y = 0; y < n; y++)
            {
                // Neighbour rows wrap with modulo, so row 0 reads the last row and the last row
                // reads row 0, which keeps the normal map tileable like the layers it comes from.
                int ym = ((y - 1 + n) % n) * n, yp = ((y + 1) % n) * n, yy = y * n;
                for (int x = 0; x < n; x++)
                {
                    int xm = (x - 1 + n) % n, xp = (x + 1) % n;
                    // These are central differences over the wrapped neighbours, one pixel on each
                    // side, scaled by k.
                    double dx = (h[yy + xp] - h[yy + xm]) * k;
                    double dy = (h[yp + x] - h[ym + x]) * k;
                    // The normal (-dx, dy, 1) is normalised and each component is mapped from
                    // -1..1 to 0..255, so a flat spot encodes as (128, 128, 255).
                    double nx = -dx, ny = dy, nz = 1.0;
                    double inv = 1.0 / Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    px[yy + x] = new Color32(B255((nx * inv * 0.5 + 0.5) * 255), B255((ny * inv * 0.5 + 0.5) * 255), B255((nz * inv * 0.5 + 0.5) * 255), 255);
                }
            }
            return px;
        }

        /// <summary>kind "color", "rough" or "metal".</summary>
        public static Color32[] Surface(RustJob j, string kind)
        {
            LabSettings s = j.s;
            int a = j.N * j.N;
            Color32[] px = new Color32[a];
            // Unknown or missing keys fall back to each table's first ramp, through Find.
            RustRamp rust = RustPalettes.Find(RustPalettes.Rust, s.Text("palette"));
            RustRamp metal = RustPalettes.Find(RustPalettes.Metals, s.Text("base"));
            RustRamp paintRamp = RustPalettes.Find(RustPalettes.Paints, s.Text("paintColor"));
            float age = (float)s.Get("age");
            float variation = (float)s.Get("variation");
            // The paint colour is sampled only once, at "fade", so it is the same for every pixel
            // of the map.
            Color paint = paintRamp.Sample((float)s.Get("fade"));
            for (int i = 0; i < a; i++)
            {
                float stain = j.stain[i], p = j.paint[i], streak = j.streak[i], depth = j.depth[i], dark = j.dark[i];
                // Kind is checked for every pixel: "metal" and "rough" return early, and any other
                // value produces colour.
                if (kind == "metal")
                {
                    // Paint, stain and runs each cut metalness, and runs cut it by at most 80%;
                    // for example p = 0, stain = 0.5 and streak = 0 give 127.5, which rounds to
                    // 128.
                    byte m = B255((1f - p) * (1f - stain) * (1f - 0.8f * streak) * 255.0);
                    px[i] = new Color32(m, m, m, 255);
                    continue;
                }
                if (kind == "rough")
                {
                    // Roughness is a chain of lerps towards targets: grain sets a base from 0.3 to
                    // 0.55, paint pulls it towards 0.55, crust towards 0.82 to 0.97, and runs
                    // towards 0.75 at 70% weight; grain 0, stain 1 and dark 0 give 0.82, which is
                    // byte 209.
                    double r = 0.3 + 0.25 * j.grain[i];
                    r += (0.55 - r) * p;
                    r += (0.82 + 0.15 * dark - r) * stain;
                    r += (0.75 - r) * streak * 0.7;
                    byte rv = B255(Mathf.Clamp01((float)r) * 255.0);
                    px[i] = new Color32(rv, rv, rv, 255);
                    continue;
                }
                Color c = metal.Sample(j.grain[i]);
                c = Color.Lerp(c, paint, p);
                // This picks the rust ramp position; for example age 0.5, dark 0.25 and variation
                // 0 give 0.3 + 0.2 = 0.5, and the patch noise moves it by up to half the variation
                // either way.
                float t = Mathf.Clamp01(age * 0.6f + dark * 0.8f + variation * (j.anoise[i] - 0.5f));
                Color rc = rust.Sample(t);
                c = Color.Lerp(c, rc, stain);
                // Runs sample the ramp 0.2 further on than the crust, clamped at 1, and blend in
                // at no more than 60%.
                c = Color.Lerp(c, rust.Sample(Mathf.Clamp01(t + 0.2f)), streak * 0.6f);
                // Pits darken the colour by up to half, when depth is 1.
                c *= 1f - 0.5f * depth;
                c = Color.Lerp(c, rust.Sample(0f), j.hi[i] * 0.3f);
                px[i] = new Color32(B255(c.r * 255.0), B255(c.g * 255.0), B255(c.b * 255.0), 255);
            }
            return px;
        }

        /// <summary>
        /// Rounds to the nearest value and clamps to 0..255.
        /// </summary>
        private static byte B255(double v)
        {
            return (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5);
        }
    }
}
