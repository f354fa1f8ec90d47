/*
 * Turns a row-major res×res height grid into normal-map colours. It first spreads heights outward
 * into unmapped texels for `grow` passes, so texels on the border of the mapped area have
 * neighbours to sample. It then takes slopes scaled by k and encodes each normalised normal into
 * the 0..1 range of RGB. Unmapped texels get a flat normal with alpha 0.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace JalnoNor.LabFactory
{
    /// <summary>
    ///  Derives a normal map from a height grid.
    /// </summary>
    public static class LabNormalFromHeight
    {
        public static Color[] Build(float[] height, bool[] mapped, int res, double k, int grow)
        {
            int nn = res * res;
            // Both arrays are cloned, so the caller's height and mapped arrays are never changed.
            float[] h = (float[])height.Clone();
            bool[]  have = (bool[])mapped.Clone();

            // Grow the height grid outward into unmapped cells, one texel per pass,
            // by averaging the mapped neighbours.
            for (int pass = 0; pass < grow; pass++)
            {
                // Reads come from h/have and writes go to the copies. A texel filled in this pass
                // therefore can't feed its neighbours in the same pass, which keeps growth to
                // exactly one texel per pass and stops parallel rows from racing.
                bool[]  nh = (bool[])have.Clone();
                float[] nv = (float[])h.Clone();
                Parallel.For(0, res, y =>
                {
                    for (int x = 0; x < res; x++)
                    {
                        int i = y * res + x;
                        if (have[i]) continue;
                        float s = 0f; int c = 0;
                        if (x > 0       && have[i - 1])   { s += h[i - 1];   c++; }
                        if (x < res - 1 && have[i + 1])   { s += h[i + 1];   c++; }
                        if (y > 0       && have[i - res]) { s += h[i - res]; c++; }
                        if (y < res - 1 && have[i + res]) { s += h[i + res]; c++; }
                        // For example, two mapped neighbours of 0.2 and 0.4 give 0.3.
                        if (c > 0) { nv[i] = s / c; nh[i] = true; }
                    }
                });
                h = nv; have = nh;
            }

            var px = new Color[nn];
            Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int i = y * res + x;
                    // This checks the original `mapped`, so grown texels act only as neighbours
                    // and never produce output.
                    if (!mapped[i]) { px[i] = new Color(0.5f, 0.5f, 1f, 0f); continue; }
                    float c = h[i];
                    // A missing neighbour falls back to the centre height, which turns the
                    // difference one-sided there.
                    float l = x > 0       && have[i - 1]   ? h[i - 1]   : c;
                    float r = x < res - 1 && have[i + 1]   ? h[i + 1]   : c;
                    float d = y > 0       && have[i - res] ? h[i - res] : c;
                    float u = y < res - 1 && have[i + res] ? h[i + res] : c;
                    // For example, r−l = 0.1 with k = 10 gives dx = −1, dy = 0 and m = √2, which
                    // encodes as about (0.146, 0.5, 0.854).
                    double dx = -(r - l) * k, dy = -(u - d) * k;
                    double m = System.Math.Sqrt(dx * dx + dy * dy + 1);
                    px[i] = new Color((float)(dx / m * 0.5 + 0.5), (float)(dy / m * 0.5 + 0.5),
                                      (float)(1.0 / m * 0.5 + 0.5), 1f);
                }
            });
            return px;
        }
    }
}
