using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// After a Keep-mask grayscale generation, drop the keep pixels that
    /// landed at the same height as the image's black pixels (background,
    /// text outline, ink wash) so they don't extrude alongside the dark
    /// surface region.
    /// </summary>
    public static class GrayscaleKeepByHeight
    {
        /// <param name="keep">Keep mask. Pixels with value >= 0.5 are KEEP (white),
        /// value < 0.5 are REJECT (black). This method clears matching KEEP
        /// pixels in place.</param>
        /// <param name="g">Grayscale map produced by the POI math.</param>
        /// <param name="tolerance">Height tolerance as a fraction of [0,1], 0.05 = ±5%.</param>
        /// <param name="blackHeight">Average height value of the REJECT set
        /// (the "surface level" that should be removed).</param>
        /// <returns>Number of keep pixels cleared (0 if no black pixels were found).</returns>
        public static int Apply(PhotoImageGray keep, PhotoImageGray g, float tolerance, out float blackHeight)
        {
            blackHeight = 0f;
            if (keep == null || g == null) return 0;
            if (keep.w != g.w || keep.h != g.h) return 0;

            // Reading past the shorter buffer is never attempted; only the overlapping index range
            // is compared.
            int n = Mathf.Min(keep.data.Length, g.data.Length);
            double sum = 0;
            int blackCount = 0;
            for (int i = 0; i < n; i++)
            {
                // The reference height is the mean over REJECT pixels only, e.g. black pixels at
                // 0.1 and 0.3 give 0.2.
                if (keep.data[i] < 0.5f) { sum += g.data[i]; blackCount++; }
            }
            // With no REJECT pixel there is no surface level to match, so the mask is left
            // unchanged.
            if (blackCount == 0) return 0;
            blackHeight = (float)(sum / blackCount);

            // A zero or negative tolerance still clears pixels exactly at the black height instead
            // of matching nothing.
            float tol = Mathf.Max(1e-6f, tolerance);
            int cleared = 0;
            for (int i = 0; i < n; i++)
            {
                if (keep.data[i] < 0.5f) continue;                 // already REJECT, leave alone
                // Inclusive bound: with blackHeight 0.2 and tolerance 0.05, heights 0.15 through
                // 0.25 are cleared.
                if (Mathf.Abs(g.data[i] - blackHeight) <= tol)
                {
                    keep.data[i] = 0f;
                    cleared++;
                }
            }
            return cleared;
        }
    }
}
