// Gaussian-like blur for the photo pipeline's grey images (three box passes).
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Three running-sum box passes per axis approximate a Gaussian of the given sigma in O(1) per
    /// pixel. Reads past an edge wrap on a <see cref="PhotoImageGray.wrap"/> image and clamp otherwise.
    /// </summary>
    public static class PhotoBlur
    {
        public static PhotoImageGray Gaussian(PhotoImageGray src, float sigma)
        {
            PhotoImageGray g = src.Clone();
            if (sigma <= 0f) return g;
            int r = Math.Max(1, (int)Math.Round(Math.Sqrt(4.0 * sigma * sigma + 1.0) * 0.5));
            float[] tmp = new float[g.data.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                BoxAxis(g.data, tmp, g.w, g.h, r, true, g.wrap);
                BoxAxis(tmp, g.data, g.w, g.h, r, false, g.wrap);
            }
            return g;
        }

        /// <summary>The same blur on each colour channel of an RGBA image (alpha kept).</summary>
        public static PhotoImageRGBA Gaussian(PhotoImageRGBA src, float sigma, bool wrap)
        {
            PhotoImageRGBA o = new PhotoImageRGBA(src.w, src.h);
            Array.Copy(src.data, o.data, src.data.Length);
            if (sigma <= 0f) return o;
            PhotoImageGray c = new PhotoImageGray(src.w, src.h) { wrap = wrap };
            for (int ch = 0; ch < 3; ch++)
            {
                for (int i = 0; i < c.data.Length; i++) c.data[i] = src.data[i * 4 + ch];
                PhotoImageGray b = Gaussian(c, sigma);
                for (int i = 0; i < c.data.Length; i++) o.data[i * 4 + ch] = b.data[i];
            }
            return o;
        }

        private static void BoxAxis(float[] src, float[] dst, int w, int h, int r, bool horizontal, bool wrap)
        {
            int n = horizontal ? w : h;
            int lines = horizontal ? h : w;
            int step = horizontal ? 1 : w;
            float inv = 1f / (2 * r + 1);
            for (int line = 0; line < lines; line++)
            {
                int start = horizontal ? line * w : line;
                double sum = 0;
                for (int k = -r; k <= r; k++) sum += src[start + Index(k, n, wrap) * step];
                for (int i = 0; i < n; i++)
                {
                    dst[start + i * step] = (float)(sum * inv);
                    sum += src[start + Index(i + r + 1, n, wrap) * step] - src[start + Index(i - r, n, wrap) * step];
                }
            }
        }

        public static int Index(int i, int n, bool wrap)
        {
            if (wrap) return ((i % n) + n) % n;
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }
    }
}
