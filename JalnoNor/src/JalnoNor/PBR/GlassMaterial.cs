using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    #region GLASS OPTICAL VALUES

    /// <summary>
    /// Artistic glass controls: transmission, index of refraction, tint and thickness.
    /// </summary>
    public class GlassOpticalValues
    {
        /// <summary>Visible light passed through, independent from absorption. 0..1.</summary>
        public float transmission = 0.90f;

        /// <summary>Index of refraction, 1.0..2.5. Fresnel F0 = ((ior-1)/(ior+1))^2.</summary>
        public float ior = 1.50f;

        /// <summary>Color filter for what the viewer sees through the glass. White = colorless.</summary>
        public Color transmissionTint = Color.white;

        /// <summary>Artistic thickness in millimetres.</summary>
        public float thicknessMm = 4f;

        /// <summary>Fresnel F0 for an air→glass (or glass→air) boundary at the current IOR.</summary>
        public float F0()
        {
            // With ior = 1.5, r = 0.5 / 2.5 = 0.2, giving F0 = 0.04. Clamp keeps ior at 1 or
            // above, so the denominator never reaches zero.
            float r = (ior - 1f) / (ior + 1f);
            return r * r;
        }

        /// <summary>
        /// Returns an independent instance. Every field is a float or a Color struct, so the copy
        /// shares no state with the source.
        /// </summary>
        public GlassOpticalValues Clone()
        {
            GlassOpticalValues c = new GlassOpticalValues();
            c.CopyFrom(this);
            return c;
        }

        public void CopyFrom(GlassOpticalValues other)
        {
            // A null source leaves the current values unchanged and does not throw.
            if (other == null) return;
            transmission     = other.transmission;
            ior              = other.ior;
            transmissionTint = other.transmissionTint;
            thicknessMm      = other.thicknessMm;
        }

        /// <summary>
        /// Brings each field into its documented range. Tint alpha is forced to 1, so only the RGB
        /// channels act as a filter.
        /// </summary>
        public void Clamp()
        {
            transmission = Mathf.Clamp01(transmission);
            ior          = Mathf.Clamp(ior, 1f, 2.5f);
            // The lower bound keeps thickness strictly positive, so a zero or negative entry
            // becomes 0.01 mm.
            thicknessMm  = Mathf.Max(0.01f, thicknessMm);
            transmissionTint = new Color(
                Mathf.Clamp01(transmissionTint.r),
                Mathf.Clamp01(transmissionTint.g),
                Mathf.Clamp01(transmissionTint.b), 1f);
        }
    }

    #endregion

    #region GRAYSCALE HEIGHT SOURCE

    /// <summary>
    /// Builds a grayscale PhotoImageGray from a Texture2D (RGB or grayscale) or a
    /// raw colour buffer.
    ///
    /// The alpha mask is honoured (alpha below 0.5 = cut). Optionally the result is
    /// blurred, normalised to 0..1 and inverted.
    /// </summary>
    public static class GrayscaleHeightSource
    {
        public const float AlphaCutoff = 0.5f;

        public static PhotoImageGray FromTexture(Texture2D tex, bool normalize, bool invert,
                                                 out float srcMin, out float srcMax)             => FromTexture(tex, normalize, invert, 0f, out srcMin, out srcMax);

        public static PhotoImageGray FromTexture(Texture2D tex, bool normalize, bool invert, float blurRadius,
                                                 out float srcMin, out float srcMax)
        {
            srcMin = 0f; srcMax = 0f;
            if (tex == null) return null;
            return FromPixels(tex.GetPixels(), tex.width, tex.height,
                              IsFloatFormat(tex.format), normalize, invert, blurRadius, out srcMin, out srcMax);
        }

        /// <summary>
        /// linearData - true if the data is linear. For such data the luma is a direct
        /// weighted sum with no gamma decode.
        ///
        /// For gamma-space data we decode to linear, take the weighted luma, and
        /// re-encode back to gamma space. Pure gray values are returned unchanged.
        /// </summary>
        public static float Luma(Color c, bool linearData)
        {
            // These are the Rec. 709 luma weights, and they sum to 1.
            if (linearData) return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            // This shortcut makes pure grays pass through exactly, with no gamma round-trip error.
            if (c.r == c.g && c.g == c.b) return c.r;
            // Inputs are clamped first so the gamma curve only sees 0..1. Values above 1 from HDR
            // data are lost on this path.
            float lr = Mathf.GammaToLinearSpace(Mathf.Clamp01(c.r));
            float lg = Mathf.GammaToLinearSpace(Mathf.Clamp01(c.g));
            float lb = Mathf.GammaToLinearSpace(Mathf.Clamp01(c.b));
            return Mathf.LinearToGammaSpace(0.2126f * lr + 0.7152f * lg + 0.0722f * lb);
        }

        public static PhotoImageGray FromPixels(Color[] px, int w, int h, bool linearData,
                                                bool normalize, bool invert, float blurRadius,
                                                out float srcMin, out float srcMax)
        {
            srcMin = 0f; srcMax = 0f;
            // Returns null for a missing buffer, an empty size, or a buffer too short for w*h. In
            // each case srcMin and srcMax stay 0.
            if (px == null || w < 1 || h < 1 || px.Length < w * h) return null;
            var g    = new PhotoImageGray(w, h);
            var cut  = new bool[w * h];
            // The sentinels stay crossed (mn > mx) when every pixel is cut. The check further down
            // relies on that.
            float mn = float.MaxValue, mx = float.MinValue;
            for (int y = 0; y < h; y++)
            {
                // Source rows are read bottom-up, so output row 0 is the top of the image. The cut
                // mask uses the same flipped order.
                int srcRow = (h - 1 - y) * w;  // flip vertically
                int dstRow = y * w;
                for (int x = 0; x < w; x++)
                {
                    Color col = px[srcRow + x];
                    int i = dstRow + x;
                    // Cut pixels are excluded from min/max and stored as 0. The blur then ignores
                    // them through the mask.
                    if (col.a < AlphaCutoff) { cut[i] = true; g.data[i] = 0f; continue; }
                    float l = Luma(col, linearData);
                    g.data[i] = l;
                    if (l < mn) mn = l;
                    if (l > mx) mx = l;
                }
            }
            if (blurRadius > 0.01f)
            {
                GrayscaleBlur.BlurInPlace(g, cut, blurRadius);
                // The blur changes the value range, so min/max are recomputed over uncut pixels
                // before normalisation.
                mn = float.MaxValue; mx = float.MinValue;
                for (int i = 0; i < g.data.Length; i++)
                {
                    if (cut[i]) continue;
                    float l = g.data[i];
                    if (l < mn) mn = l;
                    if (l > mx) mx = l;
                }
            }
            // If every pixel was cut, the reported range is 0..0 rather than the float sentinels.
            if (mn > mx) { mn = 0f; mx = 0f; }
            srcMin = mn; srcMax = mx;
            float rng = mx - mn;
            // This guard skips normalising a flat image, which would otherwise divide by a
            // near-zero range.
            bool doNorm = normalize && rng > 1e-6f;
            for (int i = 0; i < g.data.Length; i++)
            {
                // Cut pixels end at 0 even when invert is set, so cut areas are never raised to 1.
                if (cut[i]) { g.data[i] = 0f; continue; }
                float v = g.data[i];
                // Example: mn = 0.2, mx = 0.6, v = 0.5 gives (0.5 - 0.2) / 0.4 = 0.75.
                if (doNorm) v = (v - mn) / rng;
                if (invert) v = 1f - v;
                g.data[i] = v;
            }
            return g;
        }

        /// <summary>
        /// Float formats are treated as linear data by Luma. Every other format is treated as
        /// gamma-encoded.
        /// </summary>
        public static bool IsFloatFormat(TextureFormat f)
        {
            return f == TextureFormat.RGBAHalf || f == TextureFormat.RGBAFloat
                || f == TextureFormat.RGHalf   || f == TextureFormat.RGFloat
                || f == TextureFormat.RHalf    || f == TextureFormat.RFloat
                || f == TextureFormat.RGB9e5Float;
        }

        /// <summary>Reports which depth class a texture format is in, for display.</summary>
        public static string DescribeDepth(TextureFormat f)
        {
            if (IsFloatFormat(f)) return "float";
            if (f == TextureFormat.R16 || f == TextureFormat.RG32
                || f == TextureFormat.RGB48 || f == TextureFormat.RGBA64) return "16-bit";
            return "8-bit";
        }
    }

    #endregion
}
