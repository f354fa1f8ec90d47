using UnityEngine;

/// <summary>
/// Sewing seams along a garment's uv islands: lines a fixed distance from an island's
/// border, broken into stitches along that line.
/// </summary>
public class AutoStitcherMaskGenerator : MaskGenerator
{
    public float offset = 0.012f;       // distance from the island border
    public float stitchLength = 0.012f;
    public float gap = 0.008f;
    public float thickness = 0.004f;
    public bool secondRow;
    public float rowSpacing = 0.01f;

    public float[] lastDistance;
    public int[]   lastNearX, lastNearY;

    public override string DisplayName { get { return "Auto Stitcher"; } }

    protected override void BeginPart(MaskGenInputs part, MaskGenInputCache cache)
    {
        lastDistance = MaskGenUvDistance.Build(part.mapped, part.resolution,
                                               out lastNearX, out lastNearY);
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        // Zero is a texel on the border itself and float.MaxValue one no border reached; both stay
        // unmasked, which also keeps the divisions by d below off zero.
        float d = lastDistance[i];
        if (d == float.MaxValue || d <= 0f) return 0f;   // unreached / on the border itself

        int res = part.resolution;
        // Half-width in texels, never under 0.75 so a thin stitch at low resolution still covers
        // about a texel. Example: thickness 0.004 at 1024 gives 2.05 texels.
        float half = Mathf.Max(0.75f, thickness * res * 0.5f);   // ~1 texel minimum
        float line = offset * res;
        float band = Band(d, line, half);
        if (secondRow) band = Mathf.Max(band, Band(d, line + rowSpacing * res, half));
        if (band <= 0f) return 0f;

        // Position along the seam: project onto the direction perpendicular to the border.
        int x = i % res, y = i / res;
        // (gx, gy) is the unit vector from the nearest border texel, since d is that distance; its
        // perpendicular (-gy, gx) runs along the seam.
        float gx = (x - lastNearX[i]) / d;
        float gy = (y - lastNearY[i]) / d;      // outward = away from the nearest border texel
        float t = x * (-gy) + y * gx;           // along the seam

        // One stitch plus one gap, in texels, at least 2. Example: (0.012 + 0.008) * 1024 = 20.48
        // texels.
        float period = Mathf.Max(2f, (stitchLength + gap) * res);
        float u = t / period;
        u -= Mathf.Floor(u);
        // Share of the period that is stitch: 0.012 / 0.02 = 0.6 with the defaults.
        float on = Mathf.Clamp01(stitchLength / Mathf.Max(1e-6f, stitchLength + gap));
        // Ramp width of about one texel in u, so each stitch end is antialiased instead of a hard
        // step.
        float soft = 1f / period;
        float stitch = MaskGenMath.SmoothStep(0f, soft, u) * (1f - MaskGenMath.SmoothStep(on - soft, on, u));
        return band * stitch;
    }

    public float Band(float d, float line, float half)
    {
        float delta = Mathf.Abs(d - line);
        // Full inside half texels of the line, falling to 0 over one texel. Example: line 12, half
        // 2, d 14.5 gives 1 - 0.5 = 0.5.
        return 1f - Mathf.Clamp01(delta - half + 0.5f);
    }
}
