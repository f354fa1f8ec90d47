// The project's conversions between photo-pipeline float images and 8-bit RGBA bytes.
using System;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Byte buffers are RGBA, 4 bytes a pixel, bottom row first (as Unity textures store them);
    /// the float images keep row 0 at the top, so rows are flipped on the way in and out.
    /// </summary>
    public static class PhotoImageOps
    {
        public static PhotoImageRGBA FromBytesBottomUp(int w, int h, byte[] bytes)
        {
            PhotoImageRGBA img = new PhotoImageRGBA(w, h);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                int dst = y * w * 4;
                for (int i = 0; i < w * 4; i++) img.data[dst + i] = bytes[src + i] / 255f;
            }
            return img;
        }

        /// <summary>
        /// Quantises to bytes. With <paramref name="dither"/> a 4x4 ordered (Bayer) offset of
        /// under one level is added first, so smooth gradients don't band.
        /// </summary>
        public static byte[] ToBytesBottomUp(PhotoImageRGBA img, bool dither)
        {
            int w = img.w, h = img.h;
            byte[] bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int src = y * w * 4;
                int dst = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    float offset = dither ? (Bayer[(y & 3) * 4 + (x & 3)] + 0.5f) / 16f - 0.5f : 0f;
                    for (int c = 0; c < 4; c++)
                    {
                        float v = img.data[src + x * 4 + c] * 255f + (c < 3 ? offset : 0f);
                        bytes[dst + x * 4 + c] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));
                    }
                }
            }
            return bytes;
        }

        private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

        /// <summary>Gray to opaque RGBA (the value in r, g and b).</summary>
        public static PhotoImageRGBA GrayToRGBA(PhotoImageGray g)
        {
            PhotoImageRGBA img = new PhotoImageRGBA(g.w, g.h);
            for (int i = 0; i < g.data.Length; i++)
            {
                float v = g.data[i];
                img.data[i * 4] = v;
                img.data[i * 4 + 1] = v;
                img.data[i * 4 + 2] = v;
                img.data[i * 4 + 3] = 1f;
            }
            return img;
        }

        /// <summary>Rec. 709 luminance of each pixel.</summary>
        public static PhotoImageGray Luminance(PhotoImageRGBA img)
        {
            PhotoImageGray g = new PhotoImageGray(img.w, img.h);
            for (int i = 0; i < g.data.Length; i++)
            {
                g.data[i] = 0.2126f * img.data[i * 4] + 0.7152f * img.data[i * 4 + 1] + 0.0722f * img.data[i * 4 + 2];
            }
            return g;
        }
    }
}
