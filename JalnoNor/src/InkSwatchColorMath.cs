using UnityEngine;

/// <summary>
/// JalnoNor - pure color transforms for the ink: brightness, contrast, its
/// inverse, and a hue shift. Holds no Unity state.
/// </summary>
public static class InkSwatchColorMath
{
    // ---------------------------------------------------------------- pure transforms

    /// <summary>
    /// At or below 1 the color is scaled toward black; above 1 it is blended
    /// toward white. The result is opaque.
    /// </summary>
    public static Color ApplyBrightness(Color c, float brightness)
    {
        if (brightness <= 1f)
        {
            float b = Mathf.Max(0f, brightness);
            // A negative brightness is clamped to 0 and gives black. Input alpha is dropped.
            return new Color(c.r * b, c.g * b, c.b * b, 1f);
        }
        // Above normal a straight multiply clips before it brightens, so this
        // runs toward white instead.
        float t = Mathf.Clamp01(brightness - 1f);
        return new Color(
            c.r + (1f - c.r) * t,
            c.g + (1f - c.g) * t,
            c.b + (1f - c.b) * t,
            1f);
    }

    public static Color ApplyContrast(Color c, float contrast)
    {
        // The early return keeps the input alpha, while every other path forces alpha to 1.
        if (Mathf.Abs(contrast - 1f) < 0.0001f) return c;
        float k = Mathf.Max(0f, contrast);
        return new Color(
            Mathf.Clamp01(0.5f + (c.r - 0.5f) * k),
            Mathf.Clamp01(0.5f + (c.g - 0.5f) * k),
            Mathf.Clamp01(0.5f + (c.b - 0.5f) * k),
            1f);
    }

    /// <summary>
    /// The inverse of <see cref="ApplyContrast"/>: scales by 1/contrast around
    /// mid grey. A contrast near zero cannot be undone, so the color is returned
    /// as it is.
    /// </summary>
    public static Color InverseContrast(Color c, float contrast)
    {
        // Clamping in ApplyContrast loses values, so the round trip is exact only when no channel
        // was clipped.
        if (Mathf.Abs(contrast - 1f) < 0.0001f || contrast < 0.02f) return c;
        float k = 1f / contrast;
        return new Color(
            Mathf.Clamp01(0.5f + (c.r - 0.5f) * k),
            Mathf.Clamp01(0.5f + (c.g - 0.5f) * k),
            Mathf.Clamp01(0.5f + (c.b - 0.5f) * k),
            1f);
    }

    /// <summary>
    /// Turns the hue by hueOffset (in 0..1 turns). Greys have no hue and are
    /// returned as they are.
    /// </summary>
    public static Color ShiftHue(Color c, float hueOffset)
    {
        if (Mathf.Abs(hueOffset) < 0.0001f) return c;
        float h, s, v;
        Color.RGBToHSV(c, out h, out s, out v);
        // Greys are returned with their alpha unchanged, unlike shifted colours.
        if (s < 0.0001f) return c;
        // Repeat wraps negative offsets as well, so -0.1 from hue 0.05 gives 0.95.
        h = Mathf.Repeat(h + hueOffset, 1f);
        Color shifted = Color.HSVToRGB(h, s, v);
        shifted.a = 1f;
        return shifted;
    }
}
