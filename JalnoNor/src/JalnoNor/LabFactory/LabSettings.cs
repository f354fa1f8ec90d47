/*
 * Holds a lab's knob values in two dictionaries keyed by knob key: numbers as doubles and texts as
 * strings. Load starts from Defaults and overwrites each knob whose prefixed PlayerPrefs key
 * exists, checking the value against the knob's kind. Save writes every knob back as a string,
 * with numbers in round-trip invariant form so Load parses them back unchanged. KeyExcept turns
 * the values into one canonical string so two settings can be compared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace JalnoNor.LabFactory
{
    /// <summary>
    /// The values of a lab's knobs: numbers (ranges, toggles as 1/0, the seed) and texts (picks
    /// and palettes), plus the page the window had open. Kept in PlayerPrefs under the lab's
    /// prefix.
    /// </summary>
    public class LabSettings
    {
        public Dictionary<string, double> num = new Dictionary<string, double>();
        public Dictionary<string, string> text = new Dictionary<string, string>();
        public string page = "";

        /// <summary>Every knob at its declared default.</summary>
        public static LabSettings Defaults(List<LabKnob> knobs)
        {
            var s = new LabSettings();
            if (knobs == null) return s;
            for (int i = 0; i < knobs.Count; i++)
            {
                LabKnob k = knobs[i];
                // Text knobs go only into text and every other kind only into num, so each key
                // lives in exactly one dictionary.
                if (k.IsText()) s.text[k.key] = k.defText ?? "";
                else s.num[k.key] = k.def;
            }
            return s;
        }

        /// <summary>The saved values; a missing, unreadable or out-of-range value gives the
        /// knob's default.</summary>
        public static LabSettings Load(string prefix, List<LabKnob> knobs)
        {
            LabSettings s = Defaults(knobs);
            if (knobs == null) return s;
            for (int i = 0; i < knobs.Count; i++)
            {
                LabKnob k = knobs[i];
                string key = prefix + k.key;
                if (!PlayerPrefs.HasKey(key)) continue;
                string stored = PlayerPrefs.GetString(key, "");
                if (k.IsText())
                {
                    // A text knob with a list of choices keeps its default when the stored value
                    // is not one of them. A knob without choices accepts any stored text.
                    if (k.choices.Count == 0 || k.HasChoice(stored)) s.text[k.key] = stored;
                    continue;
                }
                double v;
                // Parsed with the invariant culture to match the R format Save writes, so a locale
                // that uses a decimal comma cannot misread it.
                if (!double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                // Ranges and seeds are clamped: with min 0 and max 10, a stored 12.5 loads as 10.
                // Toggles become exactly 1 or 0, and other numeric kinds keep the parsed value.
                if (k.kind == "range" || k.kind == "seed") v = Math.Max(k.min, Math.Min(k.max, v));
                else if (k.kind == "toggle") v = v != 0 ? 1 : 0;
                s.num[k.key] = v;
            }
            s.page = PlayerPrefs.GetString(prefix + "page", "");
            return s;
        }

        public void Save(string prefix, List<LabKnob> knobs)
        {
            if (knobs != null)
            {
                for (int i = 0; i < knobs.Count; i++)
                {
                    LabKnob k = knobs[i];
                    // A numeric knob missing from num is saved as 0 through Get.
                    string value = k.IsText() ? Text(k.key) : Get(k.key).ToString("R", CultureInfo.InvariantCulture);
                    PlayerPrefs.SetString(prefix + k.key, value);
                }
            }
            PlayerPrefs.SetString(prefix + "page", page ?? "");
            // Flushes PlayerPrefs once, after every key is set.
            PlayerPrefs.Save();
        }

        public LabSettings Clone()
        {
            var c = new LabSettings();
            // The dictionaries are copied, so edits on the clone leave this instance alone.
            c.num = new Dictionary<string, double>(num);
            c.text = new Dictionary<string, string>(text);
            c.page = page;
            return c;
        }

        public double Get(string key)
        {
            double v;
            return num.TryGetValue(key, out v) ? v : 0;
        }

        public int Int(string key)
        {
            // Rounds before saturating. Math.Round rounds halves to even, so 2.5 gives 2 and 3.5
            // gives 4, and values beyond the int range return int.MaxValue or int.MinValue.
            double v = Math.Round(Get(key));
            if (v >= int.MaxValue) return int.MaxValue;
            if (v <= int.MinValue) return int.MinValue;
            return (int)v;
        }

        public bool Bool(string key)
        {
            return Get(key) != 0;
        }

        public string Text(string key)
        {
            string v;
            return text.TryGetValue(key, out v) && v != null ? v : "";
        }

        public void Set(string key, double value)
        {
            num[key] = value;
        }

        public void SetText(string key, string value)
        {
            text[key] = value ?? "";
        }

        /// <summary>Every value but the excluded keys, in key order: equal keys mean the same
        /// render.</summary>
        public string KeyExcept(HashSet<string> except)
        {
            var keys = new List<string>();
            // The n: and t: prefixes keep a number and a text with the same key apart, and tell
            // the loop below which dictionary to read; Substring(2) strips them again.
            foreach (string k in num.Keys) if (except == null || !except.Contains(k)) keys.Add("n:" + k);
            foreach (string k in text.Keys) if (except == null || !except.Contains(k)) keys.Add("t:" + k);
            // Sorting the prefixed names puts every number before every text. num {b:2, a:0.5}
            // with text {c:"x"} gives a=0.5;b=2;c=x;.
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            for (int i = 0; i < keys.Count; i++)
            {
                string k = keys[i].Substring(2);
                sb.Append(k).Append('=');
                if (keys[i][0] == 'n') sb.Append(num[k].ToString("R", CultureInfo.InvariantCulture));
                else sb.Append(text[k]);
                sb.Append(';');
            }
            return sb.ToString();
        }
    }
}
