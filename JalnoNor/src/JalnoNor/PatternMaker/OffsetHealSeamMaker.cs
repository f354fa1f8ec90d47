using UnityEngine;

namespace JalnoNor.PatternMaker
{
    // ---------------------------------------------------------------------
    // Offset + Heal: offset, then inpaint whatever seam the offset reveals.
    // ---------------------------------------------------------------------
    public class OffsetHealSeamMaker : MonoBehaviour
    {
        public SeamHealMode mode;
        public SeamAxis axis;
        // Width of each axis's mirror-heal band, as a fraction of tile size.
        public float healWidth = 0.18f;

        public Color32[] Generate(Color32[] source, int size)
        {
            // Step 1: offset (mechanically correct, leaves seams)
            int half = size / 2;
            var p = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Wrap shifts by half a tile, moving the old outer edges to the middle.
                    int sx = PatternPixels.Wrap(x + half, size);
                    int sy = PatternPixels.Wrap(y + half, size);
                    p[y * size + x] = source[sy * size + sx];
                }

            // Step 2: repair along the flagged axis/axes with a mirror heal.
            // A band of healWidth*size is healed on each axis; total corrector strength
            // never exceeds the pixel's own weight, so healWidth is a band width,
            // not an extra amount of healing.
            int band = Mathf.Max(0, Mathf.RoundToInt(healWidth * size));
            if (band > 0)
            {
                bool doV = axis != SeamAxis.Y;   // X or Both: heal the vertical seam line at x == half
                bool doH = axis != SeamAxis.X;   // Y or Both: heal the horizontal seam line at y == half
                // Reads come from the unhealed copy so healed pixels never feed their neighbours.
                var baseline = (Color32[])p.Clone();
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        var cur = baseline[y * size + x];
                        Color cur2 = cur;
                        float accumulated = 0f;   // total correction applied to this pixel, capped at its own weight

                        if (doV)
                        {
                            // The band runs both sides of the seam; at dv 0 the weight is full.
                            float dv = Mathf.Abs(x - half);
                            if (dv < band)   // inside the band left/right of the seam line x == half
                            {
                                float w = HealWeight(dv, band);
                                // At x equal to half the partner is itself, so the seam column
                                // keeps its colour.
                                int mx = PatternPixels.Wrap(2 * half - x, size);   // mirror partner across x == half
                                var mirror = baseline[y * size + mx];
                                cur2 = ApplyHeal(cur2, cur, mirror, w, ref accumulated);
                            }
                        }

                        if (doH)
                        {
                            float dh = Mathf.Abs(y - half);
                            if (dh < band)   // inside the band above/below the seam line y == half
                            {
                                float w = HealWeight(dh, band);
                                int my = PatternPixels.Wrap(2 * half - y, size);   // mirror partner across y == half
                                var mirror = baseline[my * size + x];
                                cur2 = ApplyHeal(cur2, cur, mirror, w, ref accumulated);
                            }
                        }

                        // Colour to Color32 conversion clamps each channel to 0..255.
                        var c32 = (Color32)cur2;
                        c32.a = cur.a; // alpha is never changed by healing
                        p[y * size + x] = c32;
                    }
            }
            return p;
        }

        // Weight of the mirror-heal correction at distance 'd' from the seam line, ramping from 1
        // (on the seam) down to 0 (at the edge of the band) along a smoothed falloff.
        float HealWeight(float d, int band)
        {
            // d 0 gives 1, d equal to band gives 0; band is always positive when this runs.
            return PatternPixels.SmoothStep01(1f - d / band);
        }

        // One mirror-heal contribution, capped by what is left of the pixel's own weight after
        // earlier corrections to this pixel: total correction strength never exceeds the
        // pixel's original weight.
        Color ApplyHeal(Color current, Color32 cur, Color32 mirror, float w, ref float applied)
        {
            // Blend mixes at most halfway to the mirror; otherwise full replacement is allowed.
            float blend = (mode == SeamHealMode.Blend ? 0.5f : 1f) * w;
            // Scaled by what remains: after a first blend of 0.6, a second one of 1 is cut to 0.4.
            blend = Mathf.Clamp01(blend * (1f - applied));
            applied = Mathf.Clamp01(applied + blend);
            return Color.Lerp(current, mirror, blend);
        }
    }
}
