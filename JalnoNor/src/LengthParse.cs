using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

// Parses a user-typed LENGTH into metres. Accepts a number with an explicit unit ("100mm", "1.5 ft", "2in", "0.3048 m") and,
// when the caller passes imperialDefault, a BARE number as feet ("5" -> 1.524 m). Feet/inch forms such as "1' 6\"" or
// "5 1/4 in" are handed to ImperialLength.ParseToMm.
public static class LengthParse
    {
        /// <summary>
        /// Groups: 1 = number, 3 = optional denominator after a slash, 4 = letters-only unit. No
        /// sign is allowed, so negatives never match.
        /// </summary>
        private static readonly Regex NumberUnit = new Regex(
            @"^\s*([0-9]*\.?[0-9]+)(\s*/\s*([0-9]*\.?[0-9]+))?\s*([a-z]*)\s*$",
            RegexOptions.CultureInvariant);

        // Returns the length in METRES, or a negative number on junk / an unrecognised unit. An empty unit means feet when
        // imperialDefault is set, else metres.
        public static float ParseMeters(string text, bool imperialDefault)
        {
            if (string.IsNullOrEmpty(text)) return -1f;
            // Commas are dropped as thousands separators, so "1,500 mm" reads as 1500 mm; a comma
            // decimal mark is not supported.
            string s = text.Trim().ToLowerInvariant().Replace(",", "");
            if (s.Length == 0) return -1f;

            // Feet-or-inch syntax (e.g. "5 1/4 in", "1' 6\"") is understood only by ImperialLength.ParseToMm. The inch probe
            // requires a digit or space before "in", so word-ending hits like "100 min" are excluded.
            if (s.IndexOf('\'') >= 0 || s.IndexOf('"') >= 0
                || (s.Contains("ft") || s.Contains("feet") || s.Contains("foot"))
                || System.Text.RegularExpressions.Regex.IsMatch(s, @"[0-9\s](in|inch|inches)\b"))
            {
                float feetInches = ImperialLength.ParseToMm(s);
                // A zero length is rejected here too, as this path also returns -1 for any result
                // that is not positive.
                return feetInches > 0f ? feetInches / 1000f : -1f;
            }

            Match m = NumberUnit.Match(s);
            if (!m.Success) return -1f;
            float value;
            if (!float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return -1f;
            // "5/16" divides group 1 by group 3: 5 / 16 = 0.3125 in the given unit.
            if (m.Groups[2].Success && m.Groups[3].Value.Length > 0)   // "5/16"
            {
                float den;
                if (!float.TryParse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out den) || den == 0f) return -1f;
                value /= den;
            }
            // An unknown unit gives -1, making meters negative so it is reported as junk below.
            float meters = value * MetersPerUnit(m.Groups[4].Value, imperialDefault);
            return meters > 0f && !float.IsInfinity(meters) ? meters : -1f;
        }

        // Metres per unit, by lower-case token. Empty unit = feet when imperialDefault, else metres. Returns <= 0 for an unknown unit.
        public static float MetersPerUnit(string unit, bool imperialDefault)
        {
            switch (unit)
            {
                // A bare number: 5 -> 1.524 m when imperialDefault, else 5 m.
                case "": return imperialDefault ? 0.3048f : 1f;
                case "mm": case "millimeter": case "millimetre": case "millimeters": case "millimetres": return 0.001f;
                case "cm": case "centimeter": case "centimetre": case "centimeters": case "centimetres": return 0.01f;
                case "m": case "meter": case "metre": case "meters": case "metres": return 1f;
                case "km": case "kilometers": case "kilometres": case "kilometer": case "kilometre": return 1000f;
                case "in": case "inches": case "inch": return 0.0254f;
                case "ft": case "foot": case "feet": return 0.3048f;
                case "yd": case "yards": case "yard": return 0.9144f;
                case "mi": case "miles": case "mile": return 1609.344f;
                default: return -1f;
            }
        }
    }
