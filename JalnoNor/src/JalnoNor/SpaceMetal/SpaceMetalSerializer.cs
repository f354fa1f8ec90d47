/*
 * Converts the SpaceMetalController settings to one "key=value;" line and back. ToText writes a
 * fixed set of keys. Apply parses a line into a dictionary and overwrites each field only when its
 * key is present and its value parses; otherwise the field keeps its current value. Lines with
 * missing keys, unknown keys or bad values therefore still apply as much as they can. Numbers use
 * the invariant culture, so the decimal point is '.' in every locale. Colours go through Unity's
 * ColorUtility as "#RRGGBB", so alpha is not written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace JalnoNor.SpaceMetal
{
    /// <summary>
    /// Writes and reads the Space Metal settings as one key=value; line, so
    /// opening a kit keeps the look it was exported with.
    /// </summary>
    public static class SpaceMetalSerializer
    {
        /// <summary>
        /// Every pair ends in ';', e.g. "on=1;metalOnly=0;…;preset=2;". The empty segment after the
        /// last ';' is skipped by Parse.
        /// </summary>
        public static string ToText(SpaceMetalController c)
        {
            var sb = new StringBuilder(512);
            B(sb, "on", c.effectOn);             B(sb, "metalOnly", c.metalOnly);
            F(sb, "hlBoost", c.highlightBoost);  F(sb, "hlSharp", c.highlightSharpness);
            F(sb, "sheen", c.sheenStrength);     F(sb, "sheenWidth", c.sheenWidth);
            F(sb, "sheenTint", c.sheenTint);
            F(sb, "refl", c.reflectStrength);    F(sb, "reflTint", c.reflectTint);
            F(sb, "fresFace", c.fresnelFace);    F(sb, "fresEdge", c.fresnelEdge);
            F(sb, "fresPow", c.fresnelPower);
            F(sb, "diffuse", c.diffuseAmount);   F(sb, "ambient", c.ambientFloor);
            C(sb, "sky", c.envSky);              C(sb, "horizon", c.envHorizon);
            C(sb, "ground", c.envGround);
            F(sb, "horizonWidth", c.envHorizonWidth);
            F(sb, "softbox", c.envSoftbox);
            F(sb, "envRot", c.envRotationDegrees);
            F(sb, "envSoft", c.envSoftness);
            I(sb, "preset", c.lastPresetIndex);
            return sb.ToString();
        }

        public static void Apply(SpaceMetalController c, string text)
        {
            // A null controller or an empty line leaves every field untouched.
            if (c == null || string.IsNullOrEmpty(text)) return;
            // Keys in the line that Apply never asks for are ignored.
            var map = Parse(text);
            c.effectOn = GetB(map, "on", c.effectOn);
            c.metalOnly = GetB(map, "metalOnly", c.metalOnly);
            c.highlightBoost = GetF(map, "hlBoost", c.highlightBoost);
            c.highlightSharpness = GetF(map, "hlSharp", c.highlightSharpness);
            c.sheenStrength = GetF(map, "sheen", c.sheenStrength);
            c.sheenWidth = GetF(map, "sheenWidth", c.sheenWidth);
            c.sheenTint = GetF(map, "sheenTint", c.sheenTint);
            c.reflectStrength = GetF(map, "refl", c.reflectStrength);
            c.reflectTint = GetF(map, "reflTint", c.reflectTint);
            c.fresnelFace = GetF(map, "fresFace", c.fresnelFace);
            c.fresnelEdge = GetF(map, "fresEdge", c.fresnelEdge);
            c.fresnelPower = GetF(map, "fresPow", c.fresnelPower);
            c.diffuseAmount = GetF(map, "diffuse", c.diffuseAmount);
            c.ambientFloor = GetF(map, "ambient", c.ambientFloor);
            // The written "#RRGGBB" form parses with alpha 1, so an alpha below 1 does not survive
            // ToText then Apply.
            c.envSky = GetC(map, "sky", c.envSky);
            c.envHorizon = GetC(map, "horizon", c.envHorizon);
            c.envGround = GetC(map, "ground", c.envGround);
            c.envHorizonWidth = GetF(map, "horizonWidth", c.envHorizonWidth);
            c.envSoftbox = GetF(map, "softbox", c.envSoftbox);
            c.envRotationDegrees = GetF(map, "envRot", c.envRotationDegrees);
            c.envSoftness = GetF(map, "envSoft", c.envSoftness);
            c.lastPresetIndex = GetI(map, "preset", c.lastPresetIndex);
        }

        /// <summary>
        /// Splits on ';' and then on the first '='. Segments with no '=' or an empty key (eq == 0)
        /// are dropped, and a later duplicate key overwrites an earlier one. Example: "a=1; b =
        /// x=y;;z;=3" gives a → "1" and b → "x=y". Keys are case-sensitive, and a value cannot
        /// contain ';'.
        /// </summary>
        public static Dictionary<string, string> Parse(string text)
        {
            var map = new Dictionary<string, string>();
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) map[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// Up to five decimals and no group separators: 2 → "2", 1.5 → "1.5", 0.123456 → "0.12346".
        /// </summary>
        public static string Num(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Alpha is dropped; orange at any alpha gives "#FF8000".
        /// </summary>
        public static string Hex(Color c)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        private static void B(StringBuilder sb, string k, bool v) { sb.Append(k).Append('=').Append(v ? "1" : "0").Append(';'); }
        private static void F(StringBuilder sb, string k, float v) { sb.Append(k).Append('=').Append(Num(v)).Append(';'); }
        private static void I(StringBuilder sb, string k, int v) { sb.Append(k).Append('=').Append(v.ToString(CultureInfo.InvariantCulture)).Append(';'); }
        private static void C(StringBuilder sb, string k, Color v) { sb.Append(k).Append('=').Append(Hex(v)).Append(';'); }

        private static bool GetB(Dictionary<string, string> m, string k, bool def)
        {
            string s; if (!m.TryGetValue(k, out s)) return def;
            // A present key counts as true only for "1" or "true". "True" or "yes" gives false
            // rather than the default.
            return s == "1" || s == "true";
        }
        private static float GetF(Dictionary<string, string> m, string k, float def)
        {
            string s; float v;
            // NumberStyles.Float accepts exponents such as "1e-3". "NaN" and "Infinity" parse with
            // the invariant culture, so they are rejected here and fall back to the default.
            if (m.TryGetValue(k, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !float.IsNaN(v) && !float.IsInfinity(v)) return v;
            return def;
        }
        private static int GetI(Dictionary<string, string> m, string k, int def)
        {
            string s; int v;
            // Out-of-range text such as "99999999999" fails TryParse and keeps the default.
            if (m.TryGetValue(k, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            return def;
        }
        private static Color GetC(Dictionary<string, string> m, string k, Color def)
        {
            string s; Color col;
            // Unity's parser also accepts "#RGB", "#RRGGBBAA" and colour names such as "red", so
            // hand-edited lines may use those.
            if (m.TryGetValue(k, out s) && ColorUtility.TryParseHtmlString(s, out col)) return col;
            return def;
        }
    }
}
