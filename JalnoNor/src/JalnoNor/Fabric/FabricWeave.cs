/*
 * Generates one 128x128 normal map per weave type and caches it. Get builds the texture on first
 * request or when the cached one has been destroyed. Build samples a height field at pixel
 * centers, takes wrapped central differences and packs the normals into RGB. Height models eight
 * crossing warp and weft threads per tile with an over/under pattern chosen by weave type, while
 * Pile sums three octaves of periodic value noise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>
    /// Procedural tileable weave textures (plain / twill / satin / pile).
    /// Pure math: repeated coordinates wrap, so the tile shows no seam.
    /// </summary>
    public static class FabricWeave
    {
        /// <summary>
        /// Texture width and height in pixels.
        /// </summary>
        public const int Size = 128;
        /// <summary>
        /// Threads per tile in each direction; the twill and plain patterns repeat every 4 and 2
        /// cells, which both divide 8.
        /// </summary>
        public const int Threads = 8;
        /// <summary>
        /// Keyed by the weave type's integer value; entries live as long as the static class.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> cache =
            new Dictionary<int, Texture2D>();

        public static Texture2D Get(FabricWeaveType type)
        {
            // A destroyed Unity texture compares equal to null, so it is rebuilt rather than
            // returned.
            if (cache.TryGetValue((int)type, out Texture2D t) && t != null) return t;
            t = Build(type);
            cache[(int)type] = t;
            return t;
        }

        private static Texture2D Build(FabricWeaveType type)
        {
            float[] h = new float[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                    h[y * Size + x] = Height(type, (x + 0.5f) / Size,
                                             (y + 0.5f) / Size);

            // A mipmapped texture with the linear flag set, since it stores normal vectors rather
            // than colors.
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true);
            tex.name = "FabricWeave_" + type;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;

            Color32[] px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Neighbor lookups wrap around the tile edges, so border normals match the
                    // opposite side and the repeat shows no seam.
                    float l = h[y * Size + ((x + Size - 1) % Size)];
                    float r = h[y * Size + ((x + 1) % Size)];
                    float d = h[((y + Size - 1) % Size) * Size + x];
                    float u = h[((y + 1) % Size) * Size + x];
                    // The slope comes from central differences scaled by 3 for bump strength; e.g.
                    // l = 0.85 and r = 0.45 give x = 1.2 before normalizing.
                    Vector3 n = new Vector3((l - r) * 3f, (d - u) * 3f, 1f).normalized;
                    // Maps each component from the range -1..1 to 0..255.
                    px[y * Size + x] = new Color32(
                        (byte)Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f),
                        255);
                }
            tex.SetPixels32(px);
            // Regenerates the mip levels and keeps the pixel data readable.
            tex.Apply(true, false);
            return tex;
        }

        private static float Height(FabricWeaveType type, float u, float v)
        {
            if (type == FabricWeaveType.Pile) return Pile(u, v);

            // The cell indices pick the over/under state; tx and ty give the position within the
            // cell.
            float fx = u * Threads, fy = v * Threads;
            int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
            float tx = fx - ix, ty = fy - iy;
            bool warpOver;
            float profilePow = 1f;
            switch (type)
            {
                case FabricWeaveType.Twill:
                    // Two over, two under, shifted by one cell per row, which forms diagonal
                    // lines.
                    warpOver = (((ix + iy) & 3) < 2);
                    break;
                case FabricWeaveType.Satin:
                    // Weft shows on one cell in Threads per row, shifted by 3 each column, which
                    // gives long warp floats. The period equals Threads, so this pattern
                    // repeats exactly at the tile edge.
                    warpOver = ((ix * 3 + iy) % Threads) != 0;
                    // An exponent below 1 widens the rounded thread tops.
                    profilePow = 0.6f;
                    break;
                default:
                    // Plain weave: a checkerboard of over and under.
                    warpOver = (((ix + iy) & 1) == 0);
                    break;
            }
            // Each thread is a half-sine bump across its width, zero at the cell edges.
            float across = Mathf.Sin(Mathf.PI * tx);
            float along = Mathf.Sin(Mathf.PI * ty);
            float warpH = warpOver ? 0.85f + 0.15f * Mathf.Sin(Mathf.PI * ty) : 0.45f;
            float weftH = warpOver ? 0.45f : 0.85f + 0.15f * Mathf.Sin(Mathf.PI * tx);
            float a = Mathf.Pow(across, profilePow) * warpH;
            float b = Mathf.Pow(along, profilePow) * weftH;
            // The taller thread wins; e.g. plain weave at tx = 0.5, ty = 0 with the warp over
            // gives max(0.85, 0) = 0.85.
            return Mathf.Max(a, b);
        }

        private static float Pile(float u, float v)
        {
            // Three octaves at 16, 32 and 64 cells per tile, each at half the previous amplitude.
            // Each octave's period equals its frequency, so it tiles over u and v in 0..1.
            float sum = 0f, amp = 0.55f, freq = 16f;
            for (int o = 0; o < 3; o++)
            {
                sum += amp * ValueNoise(u * freq, v * freq, (int)freq);
                amp *= 0.5f;
                freq *= 2f;
            }
            return sum;
        }

        private static float ValueNoise(float x, float y, int period)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // A smoothstep fade removes creases at lattice cell boundaries.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Lattice(x0, y0, period);
            float b = Lattice(x0 + 1, y0, period);
            float c = Lattice(x0, y0 + 1, period);
            float d = Lattice(x0 + 1, y0 + 1, period);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Lattice(int x, int y, int period)
        {
            // The double modulo keeps negative coordinates in range; e.g. x = -1 with period = 16
            // gives 15.
            x = ((x % period) + period) % period;
            y = ((y % period) + period) % period;
            return FabricPose.Hash(x * 131 + 7, y * 71 + 3);
        }
    }
}
