// Tone fields to colours through a palette.

using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.TextureFactory
{
    public static class TfColorMap
    {
        /// <summary>The colour of tone t: the nearest stop on a banded palette, else a blend of the two around t.</summary>
        public static Color32 Map(TfPalette palette, float t)
        {
            var s = palette != null ? palette.stops : null;
            if (s == null || s.Count == 0)
            {
                byte v = (byte)Mathf.RoundToInt(Mathf.Clamp01(t) * 255f);
                return new Color32(v, v, v, 255);
            }
            if (t <= s[0].t) return C(s[0]);
            if (t >= s[s.Count - 1].t) return C(s[s.Count - 1]);
            int i = 0;
            while (i < s.Count - 2 && t > s[i + 1].t) i++;
            TfPaletteStop a = s[i], b = s[i + 1];
            float k = b.t > a.t ? (t - a.t) / (b.t - a.t) : 1f;
            if (palette.banded) return C(k < 0.5f ? a : b);
            return (Color32)Color.Lerp((Color)C(a), (Color)C(b), k);
        }

        static Color32 C(TfPaletteStop s)
        {
            return new Color32(s.r, s.g, s.b, 255);
        }

        public static Color32[] FieldToPixels(float[] field, int width, int height, TfPalette palette)
        {
            var px = new Color32[width * height];
            for (int i = 0; i < px.Length && i < field.Length; i++)
                px[i] = Map(palette, field[i]);
            return px;
        }

        /// <summary>Reverses the row order (top-first to bottom-first, as textures store them).</summary>
        public static Color32[] FlipRows(Color32[] px, int width, int height)
        {
            var o = new Color32[px.Length];
            for (int y = 0; y < height; y++)
                System.Array.Copy(px, y * width, o, (height - 1 - y) * width, width);
            return o;
        }

        /// <summary>The palette's stop colours, lightest first.</summary>
        public static List<Color32> StopsLightToDark(TfPalette palette)
        {
            var list = new List<Color32>();
            if (palette == null) return list;
            for (int i = palette.stops.Count - 1; i >= 0; i--)
                list.Add(C(palette.stops[i]));
            return list;
        }
    }
}
