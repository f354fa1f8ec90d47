/*
 * Encodes custom palettes as string ids and turns such an id back into a TfPalette. A gradient id
 * is "grad:" plus a name, "|" and stop text that GradientRamp parses. A tint id is "tint:" plus
 * six hex digits. TryBuild dispatches on the prefix. Gradient stops are reordered so the darker
 * end comes first, and a tint becomes a five-stop ramp from near black through the colour to near
 * white.
 */
using System;
using UnityEngine;
using JalnoNor.TextureFactory;

namespace JalnoNor.ScaleFactory
{
    public static class ScaleCustomPalettes
    {

        public const string GradientPrefix = "grad:";

        public const string TintPrefix = "tint:";

        public static bool IsCustom(string id)
        {
            return id != null && (id.StartsWith(GradientPrefix) || id.StartsWith(TintPrefix));
        }

        public static bool IsGradient(string id)
        {
            return id != null && id.StartsWith(GradientPrefix);
        }

        public static bool IsTint(string id)
        {
            return id != null && id.StartsWith(TintPrefix);
        }

        public static string GradientId(string name, string stopsText)
        {
            // Bars in the name become spaces because the last "|" in the id is read as the
            // name/stops separator.
            string n = string.IsNullOrEmpty(name) ? "Gradient" : name.Replace("|", " ");
            return GradientPrefix + n + "|" + stopsText;
        }

        public static string TintId(Color c)
        {
            // Alpha is dropped; for example, Color(1, 0.5, 0) becomes "tint:FF8000".
            return TintPrefix + Hex2(c.r) + Hex2(c.g) + Hex2(c.b);
        }

        static string Hex2(float v)
        {
            return Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255).ToString("X2");
        }

        public static string GradientName(string id)
        {
            if (!IsGradient(id)) return "";
            int bar = id.LastIndexOf('|');

            // A bar at or before the end of the prefix means an empty or missing name, so "" is
            // returned.
            if (bar <= GradientPrefix.Length) return "";
            return id.Substring(GradientPrefix.Length, bar - GradientPrefix.Length);
        }

        public static bool TryBuild(string id, out TfPalette palette)
        {
            palette = null;
            if (IsGradient(id)) return TryGradient(id, out palette);
            if (IsTint(id)) return TryTint(id, out palette);
            return false;
        }

        static bool TryGradient(string id, out TfPalette palette)
        {
            palette = null;
            int bar = id.LastIndexOf('|');
            if (bar < 0) return false;
            Color[] cols;
            float[] pos;
            // Everything after the last bar is the stop text; if it fails to parse, the result is
            // false and palette stays null.
            if (!GradientRamp.TryParse(id.Substring(bar + 1), out cols, out pos)) return false;
            int n = cols.Length;

            // When the first colour is brighter than the last, the stops are walked backwards with
            // positions mirrored to 1 - pos. For example, white at 0 and black at 1 become black
            // at 0 and white at 1.
            bool descending = Luma(cols[0]) > Luma(cols[n - 1]);
            palette = new TfPalette(id, GradientName(id), false);
            for (int k = 0; k < n; k++)
            {
                int src = descending ? (n - 1 - k) : k;
                float t = descending ? 1f - pos[src] : pos[src];
                palette.stops.Add(Stop(t, cols[src]));
            }
            return true;
        }

        static bool TryTint(string id, out TfPalette palette)
        {
            palette = null;
            Color c;
            if (!TryHex(id.Substring(TintPrefix.Length), out c)) return false;

            // The ramp has 5% of the colour at 0, 35% at 0.25, the colour itself at 0.5, and 40%
            // and then 80% of the way to white at 0.75 and 1.
            palette = new TfPalette(id, "Brush color #" + id.Substring(TintPrefix.Length), false);
            palette.stops.Add(Stop(0.0f, c * 0.05f));
            palette.stops.Add(Stop(0.25f, c * 0.35f));
            palette.stops.Add(Stop(0.5f, c));
            palette.stops.Add(Stop(0.75f, Color.Lerp(c, Color.white, 0.4f)));
            palette.stops.Add(Stop(1.0f, Color.Lerp(c, Color.white, 0.8f)));
            return true;
        }

        static TfPaletteStop Stop(float t, Color c)
        {
            // The position is clamped to 0..1 and each channel is rounded to a byte; alpha is not
            // stored.
            return new TfPaletteStop(Mathf.Clamp01(t), B(c.r), B(c.g), B(c.b));
        }

        static byte B(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        }

        static float Luma(Color c)
        {
            // Rec. 709 luma weights, used only to decide gradient direction.
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        static bool TryHex(string hex, out Color c)
        {
            c = Color.white;
            // Needs exactly six characters; each pair parses as one hex channel, and any failure
            // leaves c white and returns false.
            if (hex == null || hex.Length != 6) return false;
            int r, g, b;
            if (!int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                              null, out r)) return false;
            if (!int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                              null, out g)) return false;
            if (!int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                              null, out b)) return false;
            c = new Color(r / 255f, g / 255f, b / 255f, 1f);
            return true;
        }
    }
}
