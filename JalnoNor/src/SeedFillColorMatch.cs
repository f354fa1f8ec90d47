using UnityEngine;

/// <summary>
/// Color-match metric for the Fill (seed fill) tool. Instead of plain RGB distance it compares
/// luminance and hue separately, so shadow tones on a solid surface still count as that surface.
/// </summary>
public class SeedFillColorMatch : MonoBehaviour
{
    // Weight of the luminance difference (0..1 scale).
    public float brightnessWeight = 1f;

    // Full strength of the hue term.
    public float hueWeight = 0.5f;

    // Summed-RGB range over which the hue term fades in: below darkFloor hue is ignored,
    // from darkFull up it counts fully.
    public float darkFloor = 12f;
    public float darkFull = 48f;

    // Breakdown of the last Distance() call.
    public float lastDistance;
    public float lastBrightnessPart;
    public float lastHuePart;

    public float Distance(Color32 a, Color32 b)
    {
        float ar = a.r, ag = a.g, ab = a.b;
        float br = b.r, bg = b.g, bb = b.b;

        // Rec. 601 luma weights, normalised to 0..1; white against black gives a brightness part
        // of 1 × brightnessWeight.
        float aLum = (0.299f * ar + 0.587f * ag + 0.114f * ab) / 255f;
        float bLum = (0.299f * br + 0.587f * bg + 0.114f * bb) / 255f;
        float brightnessPart = Mathf.Abs(aLum - bLum) * brightnessWeight;

        // Hue compares the channels' shares of each color's sum; it fades out for dark colors,
        // where those shares are mostly noise.
        float aSum = ar + ag + ab;
        float bSum = br + bg + bb;
        float hueMagnitude = 0f;
        // Uses the darker colour's sum: with the defaults a sum of 30 gives (30 − 12) / 36 = 0.5.
        // The divisor is floored at 1 so equal or inverted bounds cannot divide by zero.
        float darkConf = Mathf.Clamp01((Mathf.Min(aSum, bSum) - darkFloor) / Mathf.Max(1f, darkFull - darkFloor));
        // A positive confidence implies both sums exceed darkFloor, which keeps the reciprocals
        // finite as long as darkFloor is not negative.
        if (darkConf > 0f)
        {
            float ainv = 1f / aSum;
            float binv = 1f / bSum;
            // The shares' absolute differences sum to at most 2; pure red against pure green gives
            // 2 × 0.5 = 1 at full confidence.
            hueMagnitude = (Mathf.Abs(ar * ainv - br * binv) + Mathf.Abs(ag * ainv - bg * binv) + Mathf.Abs(ab * ainv - bb * binv)) * hueWeight * darkConf;
        }

        lastBrightnessPart = brightnessPart;
        lastHuePart = hueMagnitude;
        lastDistance = brightnessPart + hueMagnitude;
        return lastDistance;
    }

    public bool Matches(Color32 a, Color32 b, float tolerance)
    {
        // Inclusive: a distance exactly equal to the tolerance matches, and each call overwrites
        // the last* breakdown fields.
        return Distance(a, b) <= tolerance;
    }
}
