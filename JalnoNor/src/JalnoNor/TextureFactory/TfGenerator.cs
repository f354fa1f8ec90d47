using System.Collections.Generic;
using UnityEngine;

// Generation parameters and style settings for Texture Factory generators.
//
// Scope (in one place, so the panel never has to guess): Texture Factory
// emits PLAIN grayscale textures — a material's albedo/AO/etc. slot wants
// tone, not a painted image. Color belongs to palettes downstream.

namespace JalnoNor.TextureFactory
{
    /// <summary>All knobs for one generation run. Mutated by the panel,
    /// consumed by generators.</summary>
    public class TfParams
    {
        /// <summary>
        /// Seed 1 by default; the RNG also maps seed 0 onto the same stream.
        /// </summary>
        public uint seed = 1;
        public double contrast = 1;
        public double midpoint = 0.5;
        public double grain;
        public Dictionary<string, string> options = new Dictionary<string, string>();

        /// <summary>An option's value, falling back when unset.</summary>
        public string GetOption(string id, string fallback)
        {
            // A missing key, or an empty string value, counts as unset and returns the fallback.
            if (options == null || id == null)
                return fallback;
            string v;
            if (options.TryGetValue(id, out v) && !string.IsNullOrEmpty(v))
                return v;
            return fallback;
        }

        /// <summary>
        /// Values that are not whole integers, such as "mixed", return the fallback.
        /// </summary>
        public int GetOptionInt(string id, int fallback)
        {
            string v = GetOption(id, null);
            int parsed;
            if (v != null && int.TryParse(v, out parsed))
                return parsed;
            return fallback;
        }

        /// <summary>
        /// The options dictionary is copied, so changes to the clone do not reach this instance. A
        /// null options dictionary would throw here.
        /// </summary>
        public TfParams Clone()
        {
            return new TfParams
            {
                seed = seed,
                contrast = contrast,
                midpoint = midpoint,
                grain = grain,
                options = new Dictionary<string, string>(options),
            };
        }
    }

    /// <summary>
    /// Per-generator style settings: the panel mutates one shared settings
    /// object, and generators read the current config at generate time.
    /// </summary>
    public class TfStyleSettings
    {
        public double contrast = 1;
        public double midpoint = 0.5;
        public double grain;
        public double brightness;
        public bool invert;
        public string paletteId = "none";
        public Dictionary<string, string> options = new Dictionary<string, string>();

        /// <summary>
        /// Seeds every declared option with its default, so options always carries each option id.
        /// </summary>
        public static TfStyleSettings FromDefaults(TfGenerator g)
        {
            var s = new TfStyleSettings
            {
                contrast = g.defaultContrast,
                midpoint = g.defaultMidpoint,
                grain = g.defaultGrain,
                paletteId = string.IsNullOrEmpty(g.defaultPalette) ? "none" : g.defaultPalette,
            };
            for (int i = 0; i < g.options.Count; i++)
                s.options[g.options[i].id] = g.options[i].defaultValue;
            return s;
        }

        /// <summary>
        /// The PlayerPrefs key is "smp.texfactory.&lt;id&gt;.&lt;field&gt;", e.g.
        /// "smp.texfactory.camo.contrast".
        /// </summary>
        static string Key(string styleId, string field)
        {
            return "smp.texfactory." + styleId + "." + field;
        }

        /// <summary>Persist per generator id (PlayerPrefs).</summary>
        public void Save(string styleId)
        {
            // PlayerPrefs stores floats only, so the doubles lose precision on the round trip.
            PlayerPrefs.SetFloat(Key(styleId, "contrast"), (float)contrast);
            PlayerPrefs.SetFloat(Key(styleId, "midpoint"), (float)midpoint);
            PlayerPrefs.SetFloat(Key(styleId, "grain"), (float)grain);
            PlayerPrefs.SetFloat(Key(styleId, "brightness"), (float)brightness);
            PlayerPrefs.SetInt(Key(styleId, "invert"), invert ? 1 : 0);
            PlayerPrefs.SetString(Key(styleId, "palette"), paletteId ?? "none");
            // Option keys get the "opt." prefix so they cannot collide with the fixed field names.
            foreach (var kv in options)
                PlayerPrefs.SetString(Key(styleId, "opt." + kv.Key), kv.Value ?? "");
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Load persisted settings, falling back to the generator's
        /// defaults. Palette and options are validated against what the
        /// generator can actually produce — a stored id that no longer
        /// exists (renamed, removed, or a choice the generator dropped) must
        /// not survive, or the panel would offer a recolor the generator
        /// silently ignores.
        /// </summary>
        public static TfStyleSettings Load(TfGenerator g)
        {
            // Starts from the defaults so that keys never saved keep the generator's values.
            var s = FromDefaults(g);
            string sid = g.id;
            s.contrast = PlayerPrefs.GetFloat(Key(sid, "contrast"), (float)s.contrast);
            s.midpoint = PlayerPrefs.GetFloat(Key(sid, "midpoint"), (float)s.midpoint);
            s.grain = PlayerPrefs.GetFloat(Key(sid, "grain"), (float)s.grain);
            s.brightness = PlayerPrefs.GetFloat(Key(sid, "brightness"), (float)s.brightness);
            s.invert = PlayerPrefs.GetInt(Key(sid, "invert"), 0) != 0;

            string pal = PlayerPrefs.GetString(Key(sid, "palette"), s.paletteId);
            // Find falls back to grayscale, so an equal id is the only proof the stored palette
            // still exists.
            s.paletteId = TfPalettes.Find(pal).id == pal ? pal : s.paletteId;

            for (int i = 0; i < g.options.Count; i++)
            {
                var opt = g.options[i];
                string v = PlayerPrefs.GetString(Key(sid, "opt." + opt.id), opt.defaultValue);
                bool known = false;
                // An option with no choices never counts as known, so it always reverts to its
                // default.
                for (int c = 0; c < opt.choices.Count; c++)
                    if (opt.choices[c].value == v)
                    {
                        known = true;
                        break;
                    }

                s.options[opt.id] = known ? v : opt.defaultValue;
            }

            return s;
        }
    }
}
