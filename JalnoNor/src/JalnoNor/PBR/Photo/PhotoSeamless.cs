// Makes a photo tile: broad lighting flattened, then the edges cross-faded with a half-shifted copy.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// The copy shifted by half the size in both directions wraps without a seam at the image
    /// border; the result keeps the original in the middle and fades to that copy within
    /// <c>feather</c> pixels of each edge (0 = a quarter of the side).
    /// </summary>
    public static class PhotoSeamless
    {
        public static PhotoImageRGBA MakeSeamless(PhotoImageRGBA src, int feather, bool flatten)
        {
            if (src == null) return null;
            int w = src.w, h = src.h;
            PhotoImageRGBA img = flatten ? Flatten(src) : src;
            int fx = feather > 0 ? Math.Min(feather, w / 2) : Math.Max(1, w / 4);
            int fy = feather > 0 ? Math.Min(feather, h / 2) : Math.Max(1, h / 4);
            PhotoImageRGBA o = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                float wy = Smooth(Math.Min(y + 0.5f, h - y - 0.5f) / Math.Max(1, fy));
                int sy = (y + h / 2) % h;
                for (int x = 0; x < w; x++)
                {
                    float wx = Smooth(Math.Min(x + 0.5f, w - x - 0.5f) / Math.Max(1, fx));
                    float k = wx * wy;
                    int sx = (x + w / 2) % w;
                    int d = (y * w + x) * 4, s = (sy * w + sx) * 4;
                    for (int c = 0; c < 4; c++) o.data[d + c] = img.data[d + c] * k + img.data[s + c] * (1f - k);
                }
            }
            return o;
        }

        /// <summary>Divides each channel by its broad blur (sigma = an eighth of the side) and restores the mean.</summary>
        public static PhotoImageRGBA Flatten(PhotoImageRGBA src)
        {
            float sigma = Math.Max(src.w, src.h) / 8f;
            PhotoImageRGBA low = PhotoBlur.Gaussian(src, sigma, false);
            PhotoImageRGBA o = new PhotoImageRGBA(src.w, src.h);
            int n = src.w * src.h;
            for (int c = 0; c < 4; c++)
            {
                if (c == 3)
                {
                    for (int i = 0; i < n; i++) o.data[i * 4 + 3] = src.data[i * 4 + 3];
                    continue;
                }
                double mean = 0;
                for (int i = 0; i < n; i++) mean += src.data[i * 4 + c];
                mean /= Math.Max(1, n);
                for (int i = 0; i < n; i++)
                {
                    float v = src.data[i * 4 + c] / Math.Max(0.02f, low.data[i * 4 + c]) * (float)mean;
                    o.data[i * 4 + c] = Math.Max(0f, Math.Min(1f, v));
                }
            }
            return o;
        }

        private static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }
    }
}
