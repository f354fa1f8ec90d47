/*
 * Applies post-blur shaping to a height image and builds the matching cut mask. CutMask reproduces
 * the alpha cutoff and vertical flip of GrayscaleHeightSource.FromPixels, so its mask indexes the
 * same pixels. AverageEdges and StairStep then change g.data in place and skip cut pixels.
 */
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Post-blur height processing:
    ///   1. sets every uncut pixel closer to the border than the inset to the mean
    ///      of the uncut ring lying exactly at the inset
    ///   2. stair-step quantization
    /// </summary>
    public static class GrayscaleHeightPost
    {
        public const int DefaultInset = 5;
        public const int MaxStairSteps = 20;

        public static void AverageEdges(PhotoImageGray g, bool[] cut, int inset)
        {
            if (g == null) return;
            int w = g.w;
            int h = g.h;
            // Both sides must be longer than twice the inset so that an inner ring exists.
            if (inset < 1 || w <= inset * 2 || h <= inset * 2) return;

            double sum = 0;
            int n = 0;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // edge is the distance to the nearest border, so pixels with equal edge form a
                // rectangular ring. For a 20x20 image with inset 5, the sampled ring runs along x
                // or y equal to 5 or 14.
                int edge = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                if (edge != inset) continue;
                int i = y * w + x;
                if (cut != null && cut[i]) continue;
                sum += g.data[i];
                n++;
            }
            // If no uncut pixel lies on the ring, the image is left unchanged.
            if (n == 0) return;
            float avg = (float)(sum / n);

            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int edge = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                if (edge >= inset) continue;
                int i = y * w + x;
                if (cut != null && cut[i]) continue;
                g.data[i] = avg;
            }
        }

        public static void StairStep(PhotoImageGray g, bool[] cut, int steps)
        {
            if (g == null || steps < 1) return;
            for (int i = 0; i < g.data.Length; i++)
            {
                if (cut != null && cut[i]) continue;
                // Rounds to the nearest multiple of 1/steps, so with 4 steps 0.3 becomes
                // round(1.2)/4 = 0.25. steps is not limited to MaxStairSteps here.
                g.data[i] = Mathf.Round(g.data[i] * steps) / steps;
            }
        }

        /// <summary>px is in bottom-up row order; the returned mask is flipped vertically.</summary>
        public static bool[] CutMask(Color[] px, int w, int h)
        {
            // px must hold at least w*h colours.
            var cut = new bool[w * h];
            for (int yu = 0; yu < h; yu++)
            for (int x = 0; x < w; x++)
            {
                int yGl = h - 1 - yu;
                cut[yGl * w + x] = px[yu * w + x].a < GrayscaleHeightSource.AlphaCutoff;
            }
            return cut;
        }
    }
}
