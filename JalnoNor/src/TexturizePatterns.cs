/*
 * Generates the built-in tiling height maps by pattern index. Make clamps the index and size,
 * samples Value at each pixel centre, clamps every sample to 0..1, then has the map measure its
 * range. Value picks one formula per index, and each formula repeats a whole number of times
 * across the 0..1 square, so the map tiles. The noise pattern sums octaves of PeriodicNoise, which
 * interpolates Hash values on a lattice wrapped to its period. Names and Tips are parallel arrays.
 */
using UnityEngine;

/// <summary>
/// The built-in texturize maps, each built as a height map of the requested size.
/// These are pure functions of the index and the size.
/// </summary>
public static class TexturizePatterns {
        /// <summary>
        /// Index order matches the cases in Value: 0 Knurl through 5 Weave, while Noise is the
        /// default case.
        /// </summary>
        public static readonly string[] Names = { "Knurl", "Bumps", "Dimples", "Ribs", "Bricks", "Weave", "Noise" };
        public static readonly string[] Tips = {
            "Knurl: crossed diamond pyramids, like a tool handle or a grip.",
            "Bumps: round domes in a square grid.",
            "Dimples: round pits, like a golf ball or hammered metal.",
            "Ribs: smooth parallel ridges.",
            "Bricks: running-bond bricks with sunk mortar lines.",
            "Weave: an over-under basket weave.",
            "Noise: soft random lumps, like a casting, stone or leather." };

        public static int Count { get { return Names.Length; } }

        public static TexturizeHeightMap Make(int index, int size) {
            // Out-of-range input is clamped rather than rejected, e.g. -1 gives Knurl and 99 gives
            // Noise; size is forced into 32..1024, and the map is always square.
            index = Mathf.Clamp(index, 0, Names.Length - 1);
            size = Mathf.Clamp(size, 32, 1024);
            var map = new TexturizeHeightMap(size, size, Names[index]);
            for(int y = 0;y < size;y++)
                for(int x = 0;x < size;x++) {
                    // Samples pixel centres, e.g. at size 32, x = 0 gives u = 0.015625.
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    // Row-major layout: index y * size + x.
                    map.pixels[y * size + x] = Mathf.Clamp01(Value(index, u, v));
                }
            map.MeasureRange();
            return map;
        }

        /// <summary>
        /// Also correct for negatives, e.g. -0.25 gives 0.75, which the u - v diagonal needs.
        /// </summary>
        static float Frac(float f) { return f - Mathf.Floor(f); }

        static float Value(int index, float u, float v) {
            switch(index) {
                case 0: { // knurl: crossed diamonds, 4 x 4 cells
                    float k = 4f;
                    // Triangle waves along both diagonals: fa is 1 at a = 0.5 and 0 at cell edges,
                    // and the minimum of the two makes pyramids, e.g. u = v = 0.125 gives a = 0,
                    // so the height is 0.
                    float a = Frac((u + v) * k), b = Frac((u - v) * k);
                    float fa = 1f - Mathf.Abs(a - 0.5f) * 2f;
                    float fb = 1f - Mathf.Abs(b - 0.5f) * 2f;
                    return Mathf.Min(fa, fb);
                }
                case 1: { // bumps: round domes
                    float k = 4f;
                    float dx = Frac(u * k) - 0.5f, dy = Frac(v * k) - 0.5f;
                    // A dome of radius 0.42 cell: 1 at the centre, 0 from r >= 1 outward, so there
                    // is flat ground between domes.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 0.42f;
                    return r >= 1f ? 0f : Mathf.Sqrt(1f - r * r);
                }
                case 2: { // pits
                    float k = 4f;
                    float dx = Frac(u * k) - 0.5f, dy = Frac(v * k) - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 0.4f;
                    // The dome upside down: 1 outside radius 0.4 and 0 at the pit centre.
                    return r >= 1f ? 1f : 1f - Mathf.Sqrt(1f - r * r);
                }
                case 3: { // ribs: 6 cosine ridges
                    float k = 6f;
                    // Varies only with u, so ridges run along v, e.g. u = 0 gives 1 and u = 1/12
                    // gives 0.
                    return 0.5f + 0.5f * Mathf.Cos(u * k * 2f * Mathf.PI);
                }
                case 4: { // bricks: running bond, 4 rows x 2 columns per tile, sunk mortar
                    float rows = 4f, cols = 2f;
                    float mortar = 0.06f;
                    float row = v * rows;
                    int r = Mathf.FloorToInt(row);
                    float rowF = Frac(row);
                    // Odd rows shift by half a brick.
                    float colF = Frac(u * cols + ((r & 1) == 1 ? 0.5f : 0f));
                    float dV = Mathf.Min(colF, 1f - colF) * 2f / cols;
                    float dH = Mathf.Min(rowF, 1f - rowF) / rows;
                    float d = Mathf.Min(dV, dH);
                    // Heights are 0 where d is below 0.015, 1 above 0.045, and smoothstep in
                    // between.
                    return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - mortar * 0.25f) / (mortar * 0.5f)));
                }
                case 5: { // weave: under-over basket over 4 x 4 tiles
                    float a = u * 4f, b = v * 4f;
                    int ia = Mathf.FloorToInt(a), ib = Mathf.FloorToInt(b);
                    float fa = Frac(a), fb = Frac(b);
                    // Checkerboard of crossings: even ia + ib runs the strand one way, odd the
                    // other.
                    bool alongU = ((ia + ib) & 1) == 0; // even crossing: strand runs along u
                    float along = alongU ? fb : fa;
                    float across = alongU ? fa : fb;
                    // Zero in the first and last 0.08 of a cell, peaking at along = 0.5.
                    float strand = Mathf.Sin(Mathf.Clamp01((along - 0.08f) / 0.84f) * Mathf.PI);
                    // From 0.55 at the strand's sides to 1 at its middle.
                    float belly = 0.55f + 0.45f * Mathf.Sin(across * Mathf.PI);
                    return Mathf.Clamp01(strand * belly);
                }
                default: { // noise: soft random lumps, period 4 so the panel tiles
                    float value = 0f, amp = 0.5f, total = 0f;
                    int period = 4;
                    // Five octaves with periods 4, 8, 16, 32, 64 and amplitudes 0.5 down to
                    // 0.03125; total is 0.96875, and dividing by it keeps the result within 0..1.
                    for(int o = 0;o < 5;o++) {
                        value += amp * PeriodicNoise(u * period, v * period, period, o * 131);
                        total += amp;
                        amp *= 0.5f;
                        period *= 2;
                    }
                    return value / total;
                }
            }
        }

        static float Hash(int x, int y, int seed) {
            // The multiplications wrap in C#'s default unchecked context.
            int h = x * 374761393 + y * 668265263 + seed * 2147483647;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 24 bits divided by 16777215 give a value in 0..1 inclusive.
            return (((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f);
        }

        static float PeriodicNoise(float x, float y, int period, int seed) {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep easing 3f^2 - 2f^3, e.g. 0.25 becomes 0.15625 and 0.5 stays 0.5.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // The double modulo keeps negatives in range, e.g. x0 = -1 with period 4 gives 3, and
            // x1m wraps 3 to 0, so the last cell blends into the first.
            int x0m = ((x0 % period) + period) % period;
            int x1m = (x0m + 1) % period;
            int y0m = ((y0 % period) + period) % period;
            int y1m = (y0m + 1) % period;
            float c00 = Hash(x0m, y0m, seed), c10 = Hash(x1m, y0m, seed);
            float c01 = Hash(x0m, y1m, seed), c11 = Hash(x1m, y1m, seed);
            return Mathf.Lerp(Mathf.Lerp(c00, c10, fx), Mathf.Lerp(c01, c11, fx), fy);
        }
}
