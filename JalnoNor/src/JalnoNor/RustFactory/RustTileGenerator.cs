// Grows one tileable rust surface: every layer of a RustJob, from the knobs copied into a RustContext.

using System;
using JalnoNor.LabFactory;
using UnityEngine;

namespace JalnoNor.RustFactory
{
    /// <summary>
    /// Builds the layers of an n x n tile (row 0 at the top, wrapping at every edge), all in 0..1 unless said:
    /// anoise the warped patch noise; R the patch field after warping; stain how rusted a point is (coverage
    /// thresholded with a soft edge); bare the chipped ring of bare metal round a patch (paint only);
    /// paint the paint left (0 without paint); dark the crust, hi the lifted flake edges; grain and fine the
    /// surface texture; tub the tubercle bumps; depth the pits and flakes eaten into the metal; src the
    /// streak supply; streak the runs carried downward from it; height the resulting relief.
    /// </summary>
    public class RustTileGenerator : MonoBehaviour
    {
        public RustJob Render(LabSettings s, int size)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n = Mathf.Max(8, size);
            var j = new RustJob(s, n);
            RustContext c = RustContext.From(s);
            j.c = c;
            int S = c.S;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    double u = (double)x / n, v = (double)y / n;
                    double wx = Fbm(u, v, 4 * S, 3, c.seed + 1) - 0.5, wy = Fbm(u, v, 4 * S, 3, c.seed + 2) - 0.5;
                    double wu = u + wx * 0.12 * c.warp, wv = v + wy * 0.12 * c.warp;
                    double a = Fbm(wu, wv, 3 * S, 5, c.seed);
                    j.anoise[i] = (float)a;
                    j.R[i] = (float)(a + (Fbm(u, v, 16 * S, 2, c.seed + 3) - 0.5) * 0.15 * c.haze);
                    double stain = Smooth(c.thr - c.edge, c.thr + c.edge, j.R[i]);
                    j.stain[i] = (float)stain;
                    double ring = c.chip > 0 ? Smooth(c.thr - c.edge - c.chip, c.thr - c.edge, j.R[i]) * (1 - stain) : 0;
                    j.bare[i] = (float)ring;
                    j.paint[i] = c.paint ? (float)Math.Max(0, 1 - stain - ring) : 0f;
                    j.grain[i] = (float)(Fbm(u, v, 48 * S, 2, c.seed + 4) * c.grain + (1 - c.grain) * 0.5);
                    j.fine[i] = (float)Hash01(x, y, c.seed + 5);
                    j.dark[i] = (float)(stain * Smooth(0.35, 0.85, Fbm(u, v, 8 * S, 3, c.seed + 6)) * c.crust);
                }
            }

            // Pits, flakes and blisters eat into the rusted metal; tubercles rise from it.
            Cells(j, n, c.pitP * S, c.seed + 11, c.pits, (i, f) => j.depth[i] = Math.Max(j.depth[i], (float)(f * j.stain[i])), 0.45);
            Cells(j, n, c.flakeP * S, c.seed + 12, c.flakes, (i, f) =>
            {
                j.depth[i] = Math.Max(j.depth[i], (float)(0.5 * f * j.stain[i]));
                j.hi[i] = Math.Max(j.hi[i], (float)(c.lift * f * (1 - f) * 4 * j.stain[i]));
            }, 0.7);
            Cells(j, n, c.blisP * S, c.seed + 13, c.blisters, (i, f) => j.tub[i] = Math.Max(j.tub[i], (float)(0.6 * f * j.paint[i])), 0.6);
            Cells(j, n, c.tubP * S, c.seed + 14, c.tubercles, (i, f) => j.tub[i] = Math.Max(j.tub[i], (float)(f * j.stain[i])), 0.55);

            // Streak supply, then runs carried down the tile (wrapping), thinning as they go.
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    double supply;
                    if (c.streakSource == "rivets") supply = RivetRow(x, y, n, S);
                    else if (c.streakSource == "seam") supply = y == n / 3 ? 1 : 0;
                    else supply = j.stain[i] * (1 - j.paint[i] * 0.5);
                    j.src[i] = (float)(supply * c.streaks);
                }
            }
            double keep = Math.Pow(0.5, 1.0 / Math.Max(1.0, c.streakLength * n * 0.5));
            for (int x = 0; x < n; x++)
            {
                double wobble = (Hash01(x, 0, c.seed + 15) - 0.5) * c.streakWobble;
                double carried = 0;
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int y = 0; y < n; y++)
                    {
                        int col = ((x + (int)Math.Round(wobble * y / n * 8)) % n + n) % n;
                        int i = y * n + col;
                        double fine = 1 - c.streakFine * Hash01(col, 7, c.seed + 16);
                        carried = Math.Max(carried * keep, j.src[i]);
                        if (pass == 1) j.streak[i] = (float)Math.Min(1, Math.Max(j.streak[i], carried * fine));
                    }
                }
            }

            for (int i = 0; i < n * n; i++)
            {
                double h = 0.5 + 0.12 * (j.grain[i] - 0.5) + 0.06 * (j.fine[i] - 0.5) * j.stain[i]
                           - 0.35 * j.depth[i] + 0.3 * j.tub[i] + 0.15 * j.hi[i] + 0.08 * j.dark[i] + 0.04 * j.paint[i];
                j.height[i] = Mathf.Clamp01((float)h);
            }
            sw.Stop();
            j.ms = sw.ElapsedMilliseconds;
            return j;
        }

        // A tileable Worley pass: a point per cell of pitch px (probability chance), shaped by f = 1 at its
        // centre falling to 0 at radius (fraction of the pitch), handed to apply for every pixel it covers.
        private static void Cells(RustJob j, int n, int pitch, int seed, double chance, Action<int, double> apply, double radius)
        {
            if (chance <= 0 || pitch <= 0) return;
            int cells = Math.Max(1, n / Math.Max(2, pitch));
            double cellPx = (double)n / cells;
            double r = cellPx * radius;
            for (int cy = 0; cy < cells; cy++)
            {
                for (int cx = 0; cx < cells; cx++)
                {
                    if (Hash01(cx, cy, seed) > chance) continue;
                    double px = (cx + Hash01(cx, cy, seed + 1)) * cellPx, py = (cy + Hash01(cx, cy, seed + 2)) * cellPx;
                    double rr = r * (0.6 + 0.8 * Hash01(cx, cy, seed + 3));
                    int reach = (int)Math.Ceiling(rr);
                    for (int dy = -reach; dy <= reach; dy++)
                    {
                        for (int dx = -reach; dx <= reach; dx++)
                        {
                            double d = Math.Sqrt(dx * dx + dy * dy) / rr;
                            if (d >= 1) continue;
                            int x = (((int)px + dx) % n + n) % n, y = (((int)py + dy) % n + n) % n;
                            apply(y * n + x, 1 - d * d);
                        }
                    }
                }
            }
        }

        private static double RivetRow(int x, int y, int n, int S)
        {
            int spacing = Math.Max(4, n / (6 * S));
            int row = n / 5;
            double dx = (x % spacing) - spacing * 0.5, dy = y - row;
            return dx * dx + dy * dy <= spacing * spacing / 16.0 ? 1 : 0;
        }

        // Tileable value-noise fbm: period cells at the first octave, doubling per octave.
        private static double Fbm(double u, double v, int period, int octaves, int seed)
        {
            double sum = 0, amp = 0.5, norm = 0;
            int p = Math.Max(1, period);
            for (int o = 0; o < octaves; o++)
            {
                sum += amp * Value(u * p, v * p, p, seed + o * 101);
                norm += amp;
                amp *= 0.5;
                p *= 2;
            }
            return sum / norm;
        }

        private static double Value(double x, double y, int period, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double tx = x - x0, ty = y - y0;
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            int xa = Wrap(x0, period), xb = Wrap(x0 + 1, period), ya = Wrap(y0, period), yb = Wrap(y0 + 1, period);
            double top = Lerp(Hash01(xa, ya, seed), Hash01(xb, ya, seed), tx);
            double bottom = Lerp(Hash01(xa, yb, seed), Hash01(xb, yb, seed), tx);
            return Lerp(top, bottom, ty);
        }

        private static int Wrap(int i, int p)
        {
            return (i % p + p) % p;
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static double Smooth(double e0, double e1, double x)
        {
            double t = e1 > e0 ? Math.Max(0, Math.Min(1, (x - e0) / (e1 - e0))) : (x >= e1 ? 1 : 0);
            return t * t * (3 - 2 * t);
        }

        private static double Hash01(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
                h ^= h >> 15;
                h *= 0x2C1B3C6Du;
                h ^= h >> 12;
                h *= 0x297A2D39u;
                h ^= h >> 15;
                return h / 4294967296.0;
            }
        }
    }
}
