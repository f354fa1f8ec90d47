using UnityEngine;

/// <summary>
/// Edge wear broken up into strands: two noises stretched along the part's local
/// x and z axes. Scale is relative to the part's size so the strands keep their
/// apparent size.
/// </summary>
public class FiberGlassEdgeWearMaskGenerator : MaskGenerator
{
    public float wearLevel = 0.55f;
    public float wearContrast = 0.6f;
    public float occlusionProtection = 0.5f;   // how much occlusion shields a convex spot
    public float fiberAmount = 0.6f;
    public float fiberScale = 0.5f;            // strand count, relative to part size
    public float fiberStretch = 10f;           // lengthwise stretch of each strand
    public float seed = 0f;

    public override string DisplayName { get { return "Fiber Glass Edge Wear"; } }

    public override bool NeedsOcclusion { get { return true; } }

    public float Weave(MaskGenInputs part, int i)
    {
        // Frequency is divided by the part's local diagonal, so strand count stays the same across
        // part sizes.
        float scale = Mathf.Lerp(40f, 300f, Mathf.Clamp01(fiberScale)) / Mathf.Max(1e-3f, part.localDiag);
        Vector3 p = part.localPos[i] * scale;
        // Dividing one axis stretches the noise along it; stretch is capped at 1 so strands never
        // compress.
        float stretch = 1f / Mathf.Max(1f, fiberStretch);
        Vector3 sh = new Vector3(seed * 127.1f, seed * 311.7f, seed * 74.7f);
        float a = DirtBaker.GrungeNoise(new Vector3(p.x * stretch, p.y, p.z) + sh);
        // The second noise is offset so the two strand sets do not line up.
        float b = DirtBaker.GrungeNoise(new Vector3(p.x, p.y, p.z * stretch) + sh + new Vector3(31.7f, 17.3f, 5.1f));
        return Mathf.Max(a, b);
    }

    public float Strength(MaskGenInputs part, int i)
    {
        float convex = part.curvature != null ? Mathf.Clamp01(part.curvature[i]) : 0f;
        float ao = part.ao != null ? part.ao[i] : 1f;
        return convex * (1f - Mathf.Clamp01(occlusionProtection) * (1f - ao));
    }

    protected override float Raw(MaskGenInputs part, int i, MaskGenInputCache cache)
    {
        float s = Strength(part, i);
        // Zero strength returns early, so noise never makes wear on unworn surfaces.
        if (s <= 0f) return 0f;    // strands only where the surface is worn

        // The strand pattern fades in with the wear, so faintly worn spots are broken up less.
        s += fiberAmount * (Weave(part, i) - 0.5f) * Mathf.Clamp01(s * 4f);
        float threshold = 1f - Mathf.Clamp01(wearLevel);
        float half = Mathf.Lerp(0.5f, 0.02f, Mathf.Clamp01(wearContrast));
        return MaskGenMath.SmoothStep(threshold - half, threshold + half, s);
    }
}
