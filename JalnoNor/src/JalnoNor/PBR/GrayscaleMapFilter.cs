/*
 * Stylizes a colour array in place on a clone, keeping its size. Apply sends it to one of three
 * filters. Blur splits the array into three channel planes and blurs each around the transparent
 * pixels. Voxelize averages each square cell. Hexagon tags every pixel with a HexKey cell id, adds
 * up colour per id in a dictionary, and then writes back the averages. Pixels with alpha below 0.5
 * are never rewritten, and every filter keeps each pixel's own alpha.
 */
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Stylize a grayscale map (the Gray tab preview) WITHOUT changing its size: the source
    /// image is sampled by index, so the filtered result stays exactly the source resolution.
    /// Blur produces soft gradients; Voxelize and Hexagon average colour into cells to give
    /// flat stepped / mosaic areas.
    /// </summary>
    public static class GrayscaleMapFilter
    {
        /// <summary>
        /// Any type value other than TypeVoxel or TypeHex falls through to Blur.
        /// </summary>
        public const int TypeBlur = 0, TypeVoxel = 1, TypeHex = 2;

        public static Color[] Apply(Color[] src, int w, int h, int type, float size)
        {
            // The clone leaves the caller's array untouched, and a size of 0.01 or less returns
            // that copy unfiltered.
            Color[] px = (Color[])src.Clone();
            if (size <= 0.01f) return px;
            // Voxel size is rounded to whole pixels with a minimum of 1, so 2.4 gives 2-pixel
            // cells and 0.3 gives 1.
            if (type == TypeVoxel) Voxelize(px, w, h, Mathf.Max(1, Mathf.RoundToInt(size)));
            else if (type == TypeHex) Hexagon(px, w, h, Mathf.Max(1f, size));
            else Blur(px, w, h, size);
            return px;
        }

        static bool Opaque(Color c) { return c.a >= 0.5f; }

        static void Blur(Color[] px, int w, int h, float sigma)
        {
            // The flag and plane arrays are w*h long, so px must hold exactly w*h pixels.
            bool[] rejected = new bool[w * h];
            PhotoImageGray r = new PhotoImageGray(w, h), gr = new PhotoImageGray(w, h), b = new PhotoImageGray(w, h);
            for (int i = 0; i < px.Length; i++)
            {
                rejected[i] = !Opaque(px[i]);        // ignore-masked pixels stay ignored, unaffected
                r.data[i] = px[i].r; gr.data[i] = px[i].g; b.data[i] = px[i].b;
            }
            GrayscaleBlur.BlurInPlace(r, rejected, sigma);
            GrayscaleBlur.BlurInPlace(gr, rejected, sigma);
            GrayscaleBlur.BlurInPlace(b, rejected, sigma);
            for (int i = 0; i < px.Length; i++)
            {
                // Transparent pixels keep their original colour even though their neighbours were
                // blurred.
                if (rejected[i]) continue;
                px[i] = new Color(r.data[i], gr.data[i], b.data[i], px[i].a);
            }
        }

        // Snap each pixel to its cell's average colour.
        static void Voxelize(Color[] px, int w, int h, int cell)
        {
            for (int cy = 0; cy < h; cy += cell)
                for (int cx = 0; cx < w; cx += cell)
                {
                    double sr = 0, sg = 0, sb = 0; int n = 0;
                    // Cells at the right or bottom edge are clipped, so with w=10 and cell=4 the
                    // last column of cells covers only x 8..9.
                    int yMax = Mathf.Min(h, cy + cell), xMax = Mathf.Min(w, cx + cell);
                    for (int y = cy; y < yMax; y++)
                    {
                        // y counts from the array's last row, so y=0 reads row index h-1.
                        int row = (h - 1 - y) * w;
                        for (int x = cx; x < xMax; x++)
                        {
                            Color c = px[row + x];
                            if (!Opaque(c)) continue;
                            sr += c.r; sg += c.g; sb += c.b; n++;
                        }
                    }
                    // A cell with no opaque pixels is left exactly as it was.
                    if (n == 0) continue;
                    float mr = (float)(sr / n), mg = (float)(sg / n), mb = (float)(sb / n);
                    for (int y = cy; y < yMax; y++)
                    {
                        int row = (h - 1 - y) * w;
                        for (int x = cx; x < xMax; x++)
                        {
                            Color c = px[row + x];
                            if (!Opaque(c)) continue;
                            px[row + x] = new Color(mr, mg, mb, c.a);
                        }
                    }
                }
        }

        // Hex tiling. Cell colours are averaged over OPAQUE pixels only so transparent
        // texture area can't drag the average towards transparency.
        static void Hexagon(Color[] px, int w, int h, float size)
        {
            // The cell id of each pixel is stored so the write-back pass doesn't need to compute
            // HexKey again.
            long[] cellAt = new long[w * h];
            System.Collections.Generic.Dictionary<long, double[]> acc = new System.Collections.Generic.Dictionary<long, double[]>();
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    // The key is taken at the pixel centre, which keeps pixels on a hex edge from
                    // flipping between cells.
                    long id = HexKey(x + 0.5f, y + 0.5f, size);
                    cellAt[row + x] = id;
                    Color c = px[row + x];
                    if (!Opaque(c)) continue;
                    double[] a;
                    if (!acc.TryGetValue(id, out a)) { a = new double[4]; acc[id] = a; }   // r,g,b,count
                    a[0] += c.r; a[1] += c.g; a[2] += c.b; a[3] += 1;
                }
            }
            for (int i = 0; i < px.Length; i++)
            {
                Color orig = px[i];
                double[] a;
                // A pixel is skipped if it is transparent or its cell gathered no opaque colour.
                if (!Opaque(orig) || !acc.TryGetValue(cellAt[i], out a) || a[3] <= 0) continue;
                px[i] = new Color((float)(a[0] / a[3]), (float)(a[1] / a[3]), (float)(a[2] / a[3]), orig.a);
            }
        }

        // Cube-rounded hex cell key. Deterministic and packed into one long.
        public static long HexKey(float x, float ty, float size)
        {
            // The axial formulas below are those for pointy-top hexes, so size is the width across
            // flats and hs is the corner radius.
            float hs = size / Mathf.Sqrt(3f);            // hex radius (circumradius)
            float qf = (Mathf.Sqrt(3f) / 3f * x - (1f / 3f) * ty) / hs;
            float rf = (2f / 3f * ty) / hs;
            float xf = qf, zf = rf, yf = -xf - zf;
            // Cube rounding snaps to the nearest hex. The coordinate with the largest rounding
            // error is rebuilt from the other two, which keeps x+y+z at 0.
            float rx = Mathf.Round(xf), ry = Mathf.Round(yf), rz = Mathf.Round(zf);
            float dx = Mathf.Abs(rx - xf), dy = Mathf.Abs(ry - yf), dz = Mathf.Abs(rz - zf);
            if (dx > dy && dx > dz) rx = -ry - rz;
            else if (dz >= dy) rz = -rx - ry;
            int q = (int)rx, r = (int)rz;
            // q goes in the high 32 bits and r in the low 32 as unsigned, so a negative r can't
            // sign-extend over q. For example, q=1 and r=-1 give 0x00000001FFFFFFFF.
            return ((long)q << 32) ^ (uint)r;
        }
    }
}
