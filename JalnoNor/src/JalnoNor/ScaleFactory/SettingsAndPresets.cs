/*
 * Holds the scale tool's state and stores it. ScaleKnobs is the ten-number shape bundle passed to
 * the generator, and ToKnobs builds it from ScaleFactorySettings. The settings object also carries
 * tone, palette, seed, view flags and a string map of generator options. FromDefaults fills a
 * settings object from a generator's declared defaults, Load lays PlayerPrefs values over those
 * and checks them, and Save writes each field back under a shared key prefix.
 */
using System.Collections.Generic;
using UnityEngine;
using JalnoNor.TextureFactory;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// The defaults here equal the knob defaults in ScaleFactorySettings, so a new ScaleKnobs and
    /// ToKnobs on new settings agree.
    /// </summary>
    public class ScaleKnobs
    {
        public double irregularity = 0.5;
        public double gap = 0.5;
        public double relief = 1;
        public double edge = 0.5;
        public double variation = 0.4;
        public double marking = -0.6;
        public double pebble = 0.5;
        public double folds, dryBrush;            // skin folding, and dry brushing across the scales
        public double macro = 0.5;

        /// <summary>
        /// All fields are doubles, so the copy shares nothing with the original.
        /// </summary>
        public ScaleKnobs Clone()
        {
            return new ScaleKnobs { irregularity = irregularity, gap = gap, relief = relief, edge = edge, variation = variation,
                                    marking = marking, pebble = pebble, folds = folds, dryBrush = dryBrush, macro = macro };
        }
    }

    public class ScaleFactorySettings
    {
        public double contrast = 1;
        public double midpoint = 0.5;
        public double grain = 0.015;
        public double brightness = 0;
        public bool invert;
        /// <summary>
        /// Used only when FromDefaults gets no generator; otherwise it is replaced by the
        /// generator's palette or "none".
        /// </summary>
        public string paletteId = "scale_iguana";
        public int seed = 12345;

        // the shape knobs
        public double irregularity = 0.5;
        public double gap = 0.5;
        public double relief = 1;
        public double edge = 0.5;
        public double variation = 0.4;
        public double marking = -0.6;
        public double pebble = 0.5;
        public double folds = 0, dryBrush = 0;
        public double macro = 0.5;

        public double tileScale = 0.25;
        public bool previewShown = true;
        public bool normalsOn = true;
        public double normalStrength = 1;
        public string page = "presets";
        /// <summary>
        /// Keyed by generator option id. ApplyPreset writes type, size, lie and markings, and Load
        /// reads back only the ids the generator declares.
        /// </summary>
        public Dictionary<string, string> options = new Dictionary<string, string>();

        /// <summary>
        /// Returns a detached copy, so changes made to the knobs do not reach the settings.
        /// </summary>
        public ScaleKnobs ToKnobs()
        {
            return new ScaleKnobs { irregularity = irregularity, gap = gap, relief = relief, edge = edge, variation = variation,
                                    marking = marking, pebble = pebble, folds = folds, dryBrush = dryBrush, macro = macro };
        }

        /// <summary>
        /// MemberwiseClone shares reference fields, so the options map is copied by hand; otherwise
        /// editing a clone's options would change the original's. Strings are immutable and can
        /// stay shared.
        /// </summary>
        public ScaleFactorySettings Clone()
        {
            ScaleFactorySettings copy = (ScaleFactorySettings)MemberwiseClone();
            copy.options = new Dictionary<string, string>(options);
            return copy;
        }
        //  =================================================================================================================================== LOAD AND SAVE

        // PlayerPrefs keys, one per setting.
        private const string Prefix = "smp.scalefactory.";

        /// <summary>
        /// With a null generator the field initialisers remain, including palette "scale_iguana"
        /// and an empty options map. An empty generator palette becomes "none". Each declared
        /// option receives its default value, so each option id has an entry.
        /// </summary>
        public static ScaleFactorySettings FromDefaults(TfGenerator g)
        {
            ScaleFactorySettings s = new ScaleFactorySettings();
            if (g == null)
                return s;
            s.contrast = g.defaultContrast;
            s.midpoint = g.defaultMidpoint;
            s.grain = g.defaultGrain;
            s.paletteId = string.IsNullOrEmpty(g.defaultPalette) ? "none" : g.defaultPalette;
            for (int i = 0; i < g.options.Count; i++)
                s.options[g.options[i].id] = g.options[i].defaultValue;
            return s;
        }

        /// <summary>
        /// Doubles are narrowed to float, so values return slightly rounded: grain 0.015 reloads as
        /// about 0.0149999997. Each options entry is written, including ids the generator does not
        /// declare, though Load reads back only declared ones. PlayerPrefs.Save at the end writes
        /// the changes to disk.
        /// </summary>
        public void Save()
        {
            PlayerPrefs.SetFloat(Prefix + "contrast", (float)contrast);
            PlayerPrefs.SetFloat(Prefix + "midpoint", (float)midpoint);
            PlayerPrefs.SetFloat(Prefix + "grain", (float)grain);
            PlayerPrefs.SetFloat(Prefix + "brightness", (float)brightness);
            PlayerPrefs.SetInt(Prefix + "invert", invert ? 1 : 0);
            PlayerPrefs.SetString(Prefix + "palette", paletteId ?? "none");
            PlayerPrefs.SetInt(Prefix + "seed", seed);
            PlayerPrefs.SetFloat(Prefix + "irregularity", (float)irregularity);
            PlayerPrefs.SetFloat(Prefix + "gap", (float)gap);
            PlayerPrefs.SetFloat(Prefix + "relief", (float)relief);
            PlayerPrefs.SetFloat(Prefix + "edge", (float)edge);
            PlayerPrefs.SetFloat(Prefix + "variation", (float)variation);
            PlayerPrefs.SetFloat(Prefix + "marking", (float)marking);
            PlayerPrefs.SetFloat(Prefix + "pebble", (float)pebble);
            PlayerPrefs.SetFloat(Prefix + "folds", (float)folds);
            PlayerPrefs.SetFloat(Prefix + "dryBrush", (float)dryBrush);
            PlayerPrefs.SetFloat(Prefix + "macro", (float)macro);
            PlayerPrefs.SetFloat(Prefix + "tileScale", (float)tileScale);
            PlayerPrefs.SetInt(Prefix + "previewShown", previewShown ? 1 : 0);
            PlayerPrefs.SetInt(Prefix + "normalsOn", normalsOn ? 1 : 0);
            PlayerPrefs.SetFloat(Prefix + "normalStrength", (float)normalStrength);
            PlayerPrefs.SetString(Prefix + "page", page ?? "presets");
            foreach (KeyValuePair<string, string> option in options)
                PlayerPrefs.SetString(Prefix + "opt." + option.Key, option.Value ?? "");
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Starts from FromDefaults, so a missing key keeps the generator default. The knobs are
        /// then clamped: most to 0..1, relief to 0..2, marking to -1..1, tileScale to 0.02..2 and
        /// normalStrength to 0..3, so a stored relief of 2.5 loads as 2. Contrast, midpoint, grain,
        /// brightness and seed are used as stored.
        /// </summary>
        public static ScaleFactorySettings Load(TfGenerator g)
        {
            ScaleFactorySettings s = FromDefaults(g);
            s.contrast = PlayerPrefs.GetFloat(Prefix + "contrast", (float)s.contrast);
            s.midpoint = PlayerPrefs.GetFloat(Prefix + "midpoint", (float)s.midpoint);
            s.grain = PlayerPrefs.GetFloat(Prefix + "grain", (float)s.grain);
            s.brightness = PlayerPrefs.GetFloat(Prefix + "brightness", (float)s.brightness);
            s.invert = PlayerPrefs.GetInt(Prefix + "invert", 0) != 0;
            s.seed = PlayerPrefs.GetInt(Prefix + "seed", s.seed);
            s.irregularity = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "irregularity", (float)s.irregularity));
            s.gap = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "gap", (float)s.gap));
            s.relief = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "relief", (float)s.relief), 0f, 2f);
            s.edge = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "edge", (float)s.edge));
            s.variation = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "variation", (float)s.variation));
            s.marking = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "marking", (float)s.marking), -1f, 1f);
            s.pebble = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "pebble", (float)s.pebble));
            s.folds = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "folds", (float)s.folds));
            s.dryBrush = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "dryBrush", (float)s.dryBrush));
            s.macro = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "macro", (float)s.macro));
            s.tileScale = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "tileScale", (float)s.tileScale), 0.02f, 2f);
            s.previewShown = PlayerPrefs.GetInt(Prefix + "previewShown", 1) != 0;
            s.normalsOn = PlayerPrefs.GetInt(Prefix + "normalsOn", 1) != 0;
            s.normalStrength = Mathf.Clamp(PlayerPrefs.GetFloat(Prefix + "normalStrength", (float)s.normalStrength), 0f, 3f);
            s.page = PlayerPrefs.GetString(Prefix + "page", s.page);
            string palette = PlayerPrefs.GetString(Prefix + "palette", s.paletteId);
            // A stored palette id that ScalePalettes does not know falls back to the default from
            // FromDefaults.
            s.paletteId = ScalePalettes.Has(palette) ? palette : s.paletteId;
            if (g != null)
            {
                for (int i = 0; i < g.options.Count; i++)
                {
                    TfOption option = g.options[i];
                    // The stored value must match one of the option's choices. A value no longer
                    // offered reverts to the default, and so does every value when the option has
                    // no choices.
                    string value = PlayerPrefs.GetString(Prefix + "opt." + option.id, option.defaultValue);
                    bool valid = false;
                    for (int j = 0; j < option.choices.Count; j++)
                    {
                        if (option.choices[j].value == value)
                        {
                            valid = true;
                            break;
                        }
                    }
                    s.options[option.id] = valid ? value : option.defaultValue;
                }
            }
            return s;
        }
    }
}
