// Blend modes and the alpha-weighted composite.

using UnityEngine;

namespace JalnoNor.TextureFactory
{
    public static class TfBlend
    {
        public static readonly string[] ModeNames = {
            "Normal", "Multiply", "Screen", "Overlay",
            "Soft light", "Hard light", "Darken", "Lighten" };

        /// <summary>
        /// b is the base channel and t is the top channel, both as 0..1 floats. Overlay and
        /// HardLight share one formula but branch on different operands. For b=0.25 and t=0.5,
        /// Multiply gives 0.125, Screen gives 0.625, Overlay takes its low branch and gives 0.25,
        /// and HardLight takes its high branch and gives 1-2*0.75*0.5 = 0.25.
        /// </summary>
        public static float Channel(float b, float t, TfBlendMode mode)
        {
            switch (mode)
            {
                case TfBlendMode.Multiply:
                    return b * t;
                case TfBlendMode.Screen:
                    return 1 - (1 - b) * (1 - t);
                case TfBlendMode.Overlay:
                    return b < 0.5f ? 2 * b * t : 1 - 2 * (1 - b) * (1 - t);
                case TfBlendMode.HardLight:
                    return t < 0.5f ? 2 * b * t : 1 - 2 * (1 - b) * (1 - t);
                case TfBlendMode.SoftLight:
                    return SoftLight(b, t);
                case TfBlendMode.Darken:
                    return Mathf.Min(b, t);
                case TfBlendMode.Lighten:
                    return Mathf.Max(b, t);
                default:
                    // Any mode without its own case, Normal included, returns the top value
                    // unchanged.
                    return t; // Normal
            }
        }

        // W3C compositing soft light, per channel.
        static float SoftLight(float b, float t)
        {
            // A top of 0.5 or less darkens the base, e.g. b=0.5 and t=0 gives 0.25. Above 0.5,
            // bases up to 0.25 use a polynomial instead of the square root; for b=0.25 and t=1, d
            // = 0.5 and the result is 0.5.
            if (t <= 0.5f)
                return b - (1 - 2 * t) * b * (1 - b);
            float d = b <= 0.25f ? ((16 * b - 12) * b + 4) * b : Mathf.Sqrt(b);
            return b + (2 * t - 1) * (d - b);
        }

        // Composite one pixel: opacity scales the top's alpha. Base alpha is
        // preserved, matching paint-over-a-layer semantics.
        public static Color32 Composite(Color32 baseC, Color32 top,
            TfBlendMode mode, float opacity)
        {
            // Opacity is clamped to 0..1 first. For example, opacity 0.5 with top alpha 255 gives
            // a weight of 0.5, and a fully transparent top returns the base untouched.
            float a = Mathf.Clamp01(opacity) * (top.a / 255f);
            if (a <= 0f)
                return baseC;
            Color b = baseC, t = top;
            Color mixed = new Color(
                Channel(b.r, t.r, mode), Channel(b.g, t.g, mode),
                Channel(b.b, t.b, mode), b.a);
            // The lerp interpolates alpha too. Resetting it on the next line keeps the base alpha
            // exactly, whatever the weight.
            Color outC = Color.Lerp(b, mixed, a);
            outC.a = b.a;
            return outC;
        }
    }
}
