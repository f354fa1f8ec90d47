// Height from a photo: fine detail from its shading, broad shape from brightness or a depth map.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Fine detail is the luminance with its broad lighting removed. In "integrate" mode that
    /// detail is read as slope (shading is brightest where the surface faces the light) and summed
    /// along rows and columns with a leak so it cannot drift; otherwise it is used as height
    /// directly. Macro shape is a wide blur of the luminance, or the depth map when one is given.
    /// The result is detilted, normalised to 0..1, optionally inverted, faded at the edges (and
    /// outside the matte) and scaled by maxHeight.
    /// </summary>
    public static class PhotoHeight
    {
        public static PhotoImageGray GenerateHeight(PhotoImageRGBA img, PhotoHeightParams hp, PhotoImageGray depth, PhotoImageGray matte)
        {
            return GenerateHeight(img, hp, depth, matte, false);
        }

        public static PhotoImageGray GenerateHeight(PhotoImageRGBA img, PhotoHeightParams hp, PhotoImageGray depth, PhotoImageGray matte, bool wrap)
        {
            if (img == null) return null;
            if (hp == null) hp = new PhotoHeightParams();
            int w = img.w, h = img.h;
            PhotoImageGray lum = PhotoImageOps.Luminance(img);
            lum.wrap = wrap;
            float broad = Math.Max(2f, Math.Max(w, h) / 32f);
            PhotoImageGray low = PhotoBlur.Gaussian(lum, broad);
            PhotoImageGray detail = new PhotoImageGray(w, h) { wrap = wrap };
            for (int i = 0; i < detail.data.Length; i++) detail.data[i] = lum.data[i] - low.data[i];
            if (hp.detailMode == "integrate") detail = Integrate(detail, broad * 2f);
            Normalize(detail);

            PhotoImageGray macro = null;
            if (depth != null)
            {
                macro = depth.w == w && depth.h == h ? depth.Clone() : PhotoResample.ResizeGray(depth, w, h);
            }
            else if (hp.macroAmount > 0f)
            {
                macro = PhotoBlur.Gaussian(lum, Math.Max(w, h) / 12f);
            }
            PhotoImageGray outH = new PhotoImageGray(w, h) { wrap = wrap };
            if (macro != null)
            {
                Normalize(macro);
                float m = depth != null ? Math.Max(hp.macroAmount, 0.5f) : hp.macroAmount;
                for (int i = 0; i < outH.data.Length; i++) outH.data[i] = detail.data[i] * (1f - 0.5f * m) + macro.data[i] * m;
            }
            else
            {
                Array.Copy(detail.data, outH.data, outH.data.Length);
            }

            if (hp.detilt == "plane" || hp.detilt == "quadratic") Detilt(outH, hp.detilt == "quadratic", hp.detiltAmount);
            Normalize(outH);
            for (int i = 0; i < outH.data.Length; i++)
            {
                float v = hp.invert ? 1f - outH.data[i] : outH.data[i];
                if (matte != null) v *= Math.Max(0f, Math.Min(1f, matte.data[i]));
                outH.data[i] = v;
            }
            if (hp.edgeFade > 0 && !wrap) FadeEdges(outH, hp.edgeFade);
            for (int i = 0; i < outH.data.Length; i++) outH.data[i] *= hp.maxHeight;
            return outH;
        }

        /// <summary>
        /// Sums slope forward and backward along each axis with a leak of 1/length per pixel and
        /// averages the four sums; the light is taken as coming from the top left.
        /// </summary>
        private static PhotoImageGray Integrate(PhotoImageGray slope, float length)
        {
            int w = slope.w, h = slope.h;
            float keep = 1f - 1f / Math.Max(2f, length);
            PhotoImageGray o = new PhotoImageGray(w, h) { wrap = slope.wrap };
            for (int y = 0; y < h; y++)
            {
                float a = 0f, b = 0f;
                for (int x = 0; x < w; x++)
                {
                    a = a * keep + slope.data[y * w + x];
                    o.data[y * w + x] += a;
                }
                for (int x = w - 1; x >= 0; x--)
                {
                    b = b * keep - slope.data[y * w + x];
                    o.data[y * w + x] += b;
                }
            }
            for (int x = 0; x < w; x++)
            {
                float a = 0f, b = 0f;
                for (int y = 0; y < h; y++)
                {
                    a = a * keep + slope.data[y * w + x];
                    o.data[y * w + x] += a;
                }
                for (int y = h - 1; y >= 0; y--)
                {
                    b = b * keep - slope.data[y * w + x];
                    o.data[y * w + x] += b;
                }
            }
            return o;
        }

        /// <summary>Stretches the values to 0..1 (a flat image becomes 0.5).</summary>
        public static void Normalize(PhotoImageGray g)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < g.data.Length; i++)
            {
                if (g.data[i] < lo) lo = g.data[i];
                if (g.data[i] > hi) hi = g.data[i];
            }
            float span = hi - lo;
            for (int i = 0; i < g.data.Length; i++) g.data[i] = span > 1e-9f ? (g.data[i] - lo) / span : 0.5f;
        }

        /// <summary>Subtracts amount times the least-squares plane (or quadratic surface) through the values.</summary>
        public static void Detilt(PhotoImageGray g, bool quadratic, float amount)
        {
            int w = g.w, h = g.h;
            int k = quadratic ? 6 : 3;
            double[,] a = new double[k, k + 1];
            double[] t = new double[k];
            int stride = Math.Max(1, (int)Math.Sqrt((double)w * h / 65536.0));
            for (int y = 0; y < h; y += stride)
            {
                for (int x = 0; x < w; x += stride)
                {
                    Terms(x, y, w, h, t, k);
                    double v = g.data[y * w + x];
                    for (int r = 0; r < k; r++)
                    {
                        for (int c = 0; c < k; c++) a[r, c] += t[r] * t[c];
                        a[r, k] += t[r] * v;
                    }
                }
            }
            double[] coef = Solve(a, k);
            if (coef == null) return;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Terms(x, y, w, h, t, k);
                    double fit = 0;
                    for (int r = 1; r < k; r++) fit += coef[r] * t[r];
                    g.data[y * w + x] -= (float)(fit * amount);
                }
            }
        }

        private static void Terms(int x, int y, int w, int h, double[] t, int k)
        {
            double u = (x + 0.5) / w - 0.5, v = (y + 0.5) / h - 0.5;
            t[0] = 1; t[1] = u; t[2] = v;
            if (k == 6) { t[3] = u * u; t[4] = v * v; t[5] = u * v; }
        }

        private static double[] Solve(double[,] a, int n)
        {
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return null;
                for (int j = 0; j <= n; j++) { double s = a[c, j]; a[c, j] = a[p, j]; a[p, j] = s; }
                for (int r = 0; r < n; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c] / a[c, c];
                    for (int j = c; j <= n; j++) a[r, j] -= f * a[c, j];
                }
            }
            double[] x = new double[n];
            for (int i = 0; i < n; i++) x[i] = a[i, n] / a[i, i];
            return x;
        }

        /// <summary>Eases the height to 0 over the last <paramref name="px"/> pixels at each border.</summary>
        public static void FadeEdges(PhotoImageGray g, int px)
        {
            for (int y = 0; y < g.h; y++)
            {
                for (int x = 0; x < g.w; x++)
                {
                    int d = Math.Min(Math.Min(x, g.w - 1 - x), Math.Min(y, g.h - 1 - y));
                    if (d >= px) continue;
                    float t = (d + 0.5f) / px;
                    g.data[y * g.w + x] *= t * t * (3f - 2f * t);
                }
            }
        }
    }
}
