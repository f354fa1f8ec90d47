using UnityEngine;

/// 9-slice border math: the image is cut into a 3x3 grid whose corners keep their size while the edges and middle stretch.
public static class PbrDecalSlice
{
    public const float MinBorder = 0.01f;
    public const float MaxBorder = 0.49f; // corners must never overlap across the middle

    /// <summary>
    /// A null decal gets a fixed 0.25 border; other values are kept within MinBorder..MaxBorder.
    /// </summary>
    public static float Border(PbrDecalData d)
    {
        if (d == null) return 0.25f;
        return Mathf.Clamp(d.sliceBorder, MinBorder, MaxBorder);
    }

    /// World sizes of the four corner borders (left, right, bottom, top), scaled by sliceCorner.
    public static Vector4 BorderWorld(PbrDecalData d, PbrDecal decal, float halfW, float halfH)
    {
        // Sizes are floored at 1e-7 so the divisions below never divide by zero.
        float fullW = Mathf.Max(1e-7f, halfW * 2f);
        float fullH = Mathf.Max(1e-7f, halfH * 2f);
        float aspect = decal != null ? Mathf.Max(MinBorder, decal.Aspect()) : 1f;
        float corner = d != null ? Mathf.Clamp(d.sliceCorner, 0.05f, 10f) : 1f;
        // The cell is the largest square-height unit that fits the decal; e.g. fullW 4, fullH 1,
        // aspect 2 and corner 1 give cell = min(2, 1) = 1.
        float cell = Mathf.Min(fullW / aspect, fullH) * corner;
        float f = Border(d);
        // Horizontal borders are scaled by aspect so the corners stay square in image space; with
        // f 0.25 the example above gives left = right = 0.5 and bottom = top = 0.25.
        float left = f * aspect * cell, right = f * aspect * cell;
        float bottom = f * cell, top = f * cell;
        // corners shrink to fit a very narrow decal instead of overlapping
        if (left + right > fullW * 0.999f) { float k = fullW * 0.999f / (left + right); left *= k; right *= k; }
        if (bottom + top > fullH * 0.999f) { float k = fullH * 0.999f / (bottom + top); bottom *= k; top *= k; }
        return new Vector4(left, right, bottom, top);
    }

    /// Collapse one axis's 3 segments (a | middle | b, ia/ib width fractions) to [0,1].
    public static float Axis(float t, float len, float a, float b, float ia, float ib)
    {
        // Before the first border, t maps linearly onto 0..ia.
        if (t < a) return ia * t / Mathf.Max(a, 1e-7f);
        // After the last border, the distance to the end maps onto 1-ib..1.
        if (t > len - b) return 1f - ib * (len - t) / Mathf.Max(b, 1e-7f);
        // The middle span stretches to fill what the two border fractions leave over.
        return ia + (1f - ia - ib) * (t - a) / Mathf.Max(len - a - b, 1e-6f);
    }
}
