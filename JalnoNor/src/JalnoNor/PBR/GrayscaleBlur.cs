/*
 * Smooths a PhotoImageGray in place while treating pixels flagged in the cut array as absent.
 * BlurInPlace is the entry point and is called by GrayscaleHeightSource.FromPixels after luma
 * extraction; radii of FastRadius or more are handed to BlurFast. Both paths blur the masked
 * values and the mask itself with the same filter, then divide one by the other. Each output is
 * therefore a weighted mean of uncut neighbours only, and cut pixels end as 0.
 */
using System.Threading.Tasks;
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Gaussian blur with alpha-masked normalisation, so cut-out pixels do not bleed
    /// into the blurred interior.
    ///
    /// BlurInPlace uses separable exact-sigma convolution for small radii.
    /// BlurFast uses a three-pass box blur with the same mask normalisation.
    /// </summary>
    public static class GrayscaleBlur
    {
        /// <summary>
        /// At a radius of 2 or more, the box approximation is used because its cost per pixel does
        /// not grow with the radius; below that, the exact kernel has at most 13 taps.
        /// </summary>
        public const float FastRadius = 2f;

        public static void BlurInPlace(PhotoImageGray g, bool[] cut, float radius)
        {
            if (g == null || radius <= 0.01f) return;
            if (radius >= FastRadius)
            {
                BlurFast(g, cut, radius);
                return;
            }

            int w = g.w;
            int h = g.h;
            // radius acts as sigma, and the kernel reaches three sigma on each side with at least
            // one tap; a radius of 1 gives kr 3 and 7 taps. The kernel is not normalised because
            // its sum cancels in the numerator/denominator ratio.
            int kr = Mathf.Max(1, Mathf.CeilToInt(radius * 3f));
            var kernel = new float[kr * 2 + 1];
            float twoSig2 = 2f * radius * radius;
            for (int k = -kr; k <= kr; k++)
                kernel[k + kr] = Mathf.Exp(-(k * k) / twoSig2);

            // w0 is 1 for kept pixels and 0 for cut ones, or all 1 when cut is null. c0 is the
            // value already multiplied by it, so cut pixels add nothing to the numerator.
            var w0 = new float[w * h];
            for (int i = 0; i < w0.Length; i++) w0[i] = (cut != null && cut[i]) ? 0f : 1f;
            var c0 = new float[w * h];
            for (int i = 0; i < c0.Length; i++) c0[i] = g.data[i] * w0[i];
            var numerTmp = new float[w * h];
            var denomTmp = new float[w * h];
            // In the horizontal pass, edges are extended by clamping the sample column. Numerator
            // and denominator are stored separately so the vertical pass can convolve both before
            // dividing.
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    double vs = 0.0, ws = 0.0;
                    for (int k = -kr; k <= kr; k++)
                    {
                        int xs = x + k;
                        if (xs < 0) xs = 0;
                        else if (xs >= w) xs = w - 1;
                        double wk = kernel[k + kr];
                        vs += c0[row + xs] * wk;
                        ws += w0[row + xs] * wk;
                    }
                    numerTmp[row + x] = (float)vs;
                    denomTmp[row + x] = (float)ws;
                }
            }

            // The vertical pass over the stored sums completes the separable 2D kernel, and only
            // here is the ratio taken.
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    int i = y * w + x;
                    if (w0[i] == 0f) { g.data[i] = 0f; continue; }
                    double vs = 0.0, ws = 0.0;
                    for (int k = -kr; k <= kr; k++)
                    {
                        int ys = y + k;
                        if (ys < 0) ys = 0;
                        else if (ys >= h) ys = h - 1;
                        double wk = kernel[k + kr];
                        int ii = ys * w + x;
                        vs += numerTmp[ii] * wk;
                        ws += denomTmp[ii] * wk;
                    }
                    // A near-zero denominator means no uncut pixel lies within reach, so the pixel
                    // keeps its unblurred value.
                    g.data[i] = ws > 1e-12 ? (float)(vs / ws) : g.data[i];
                }
            }
        }

        /// <summary>
        /// sigma is the standard deviation that three box passes approximate. src0 and msk0 carry
        /// the masked value and mask sums between passes, and g.data is written only at the end.
        /// </summary>
        public static void BlurFast(PhotoImageGray g, bool[] cut, float sigma)
        {
            int w = g.w;
            int h = g.h;
            int n = w * h;

            var src0 = new float[n];
            var msk0 = new float[n];
            for (int i = 0; i < n; i++)
            {
                float m = (cut != null && cut[i]) ? 0f : 1f;
                msk0[i] = m;
                src0[i] = g.data[i] * m;
            }

            var srcTmp = new float[n];
            var mskTmp = new float[n];
            int[] radii = BoxRadii(sigma, 3);
            // Each pass blurs horizontally into the temp arrays and vertically back into src0 and
            // msk0. The same box is applied to values and mask so the final ratio ignores cut
            // pixels.
            for (int pass = 0; pass < 3; pass++)
            {
                int r = radii[pass];
                if (r <= 0) continue;
                BoxH(src0, srcTmp, w, h, r);
                BoxV(srcTmp, src0, w, h, r);
                BoxH(msk0, mskTmp, w, h, r);
                BoxV(mskTmp, msk0, w, h, r);
            }

            for (int i = 0; i < n; i++)
            {
                if (cut != null && cut[i]) { g.data[i] = 0f; continue; }
                // Pixels whose blurred mask is near zero keep their original value.
                if (msk0[i] > 1e-6f) g.data[i] = src0[i] / msk0[i];
            }
        }

        /// <summary>
        /// Chooses per-pass box radii whose combined variance approximates sigma squared: mSmall
        /// passes use the odd width wIdeal and the rest use wIdeal+2. For sigma 2 and 3 passes,
        /// wIdeal is floor(sqrt(17))=4, made odd to 3; mIdeal is (48-27-36-9)/(-16)=1.5, which
        /// rounds to 2, giving radii {1,1,2}.
        /// </summary>
        public static int[] BoxRadii(float sigma, int passes)
        {
            int wIdeal = Mathf.FloorToInt(Mathf.Sqrt(12f * sigma * sigma / passes + 1f));
            if ((wIdeal & 1) == 0) wIdeal--;
            int wLarge = wIdeal + 2;
            float mIdeal = (12f * sigma * sigma
                            - (float)passes * wIdeal * wIdeal
                            - 4f * passes * wIdeal
                            - 3f * passes) / (-4f * wIdeal - 4f);
            int mSmall = Mathf.RoundToInt(mIdeal);
            var radii = new int[passes];
            for (int i = 0; i < passes; i++)
                radii[i] = ((i < mSmall ? wIdeal : wLarge) - 1) / 2;
            return radii;
        }

        /// <summary>
        /// Running-sum box filter along each row. The window over -r..r is summed once with clamped
        /// indices, then slid by adding the sample entering on the right and removing the one
        /// leaving on the left. Each row writes only its own row of dst, so rows run in parallel;
        /// src and dst must be different arrays.
        /// </summary>
        static void BoxH(float[] src, float[] dst, int w, int h, int r)
        {
            float inv = 1f / (r + r + 1);
            Parallel.For(0, h, delegate (int y)
            {
                int row = y * w;
                double acc = 0;
                for (int i = -r; i <= r; i++) acc += src[row + Clamp(i, w)];
                for (int x = 0; x < w; x++)
                {
                    dst[row + x] = (float)(acc * inv);
                    acc += src[row + Clamp(x + r + 1, w)] - src[row + Clamp(x - r, w)];
                }
            });
        }

        /// <summary>
        /// Applies the same sliding window down each column, with columns running in parallel.
        /// </summary>
        static void BoxV(float[] src, float[] dst, int w, int h, int r)
        {
            float inv = 1f / (r + r + 1);
            Parallel.For(0, w, delegate (int x)
            {
                double acc = 0;
                for (int i = -r; i <= r; i++) acc += src[Clamp(i, h) * w + x];
                for (int y = 0; y < h; y++)
                {
                    dst[y * w + x] = (float)(acc * inv);
                    acc += src[Clamp(y + r + 1, h) * w + x] - src[Clamp(y - r, h) * w + x];
                }
            });
        }

        /// <summary>
        /// Replicates the edge sample for out-of-range indices; n must be at least 1.
        /// </summary>
        static int Clamp(int i, int n)
        {
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }
    }
}
