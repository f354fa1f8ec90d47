/*
 * Stores every Fur Factory control in PlayerPrefs, one key per value under a shared prefix, with
 * each generator option stored as "opt." plus its id. Load starts from FromDefaults, so every
 * missing key falls back to the generator's default, and then replaces any saved option value that
 * is not among that option's choices. Save writes all fields and every option currently in the
 * dictionary, then flushes PlayerPrefs.
 */
using System.Collections.Generic;
using JalnoNor.TextureFactory;
using UnityEngine;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// The Fur Factory's controls: tone (contrast, midpoint, grain, brightness, invert, palette),
    /// the coat options (coat, length, flow, markings), the seed, the on-model look (clumping,
    /// shadow, colour variation, hair scale, normal strength) and the window state. Kept in
    /// PlayerPrefs under "smp.furfactory.".
    /// </summary>
    public class FurFactorySettings
    {
        /// <summary>
        /// Shared key prefix; Load ignores values stored under any other prefix.
        /// </summary>
        private const string Prefix = "smp.furfactory.";

        public float contrast = 1f;
        public float midpoint = 0.5f;
        public float grain = 0.02f;
        public float brightness;
        public bool invert;
        public string paletteId = "hide_tan";
        public int seed = 12345;
        /// <summary>
        /// Maps option id to the chosen value; filled from the generator's options by FromDefaults
        /// and Load.
        /// </summary>
        public Dictionary<string, string> options = new Dictionary<string, string>();

        public float clump = 0.5f;
        public float depthShadow = 0.5f;
        public float colorVar = 0.5f;
        /// <summary>One loop of the tile as a share of the model's size.</summary>
        public float hairScale = 0.25f;
        public float normalStrength = 1f;

        public bool previewShown = true;
        public string page = "presets";

        public static FurFactorySettings FromDefaults(TfGenerator g)
        {
            FurFactorySettings s = new FurFactorySettings();
            // Without a generator, the field initializers stand and options stays empty.
            if (g == null) return s;
            s.contrast = (float)g.defaultContrast;
            s.midpoint = (float)g.defaultMidpoint;
            s.grain = (float)g.defaultGrain;
            // An empty default palette is stored as "none".
            s.paletteId = string.IsNullOrEmpty(g.defaultPalette) ? "none" : g.defaultPalette;
            for (int i = 0; i < g.options.Count; i++) s.options[g.options[i].id] = g.options[i].defaultValue;
            return s;
        }

        /// <summary>Saved values over the generator's defaults; option values the generator doesn't offer are dropped.</summary>
        public static FurFactorySettings Load(TfGenerator g)
        {
            FurFactorySettings s = FromDefaults(g);
            // Each read passes the current value as its fallback, so a key that was never saved
            // keeps the generator default.
            s.contrast = PlayerPrefs.GetFloat(Prefix + "contrast", s.contrast);
            s.midpoint = PlayerPrefs.GetFloat(Prefix + "midpoint", s.midpoint);
            s.grain = PlayerPrefs.GetFloat(Prefix + "grain", s.grain);
            s.brightness = PlayerPrefs.GetFloat(Prefix + "brightness", s.brightness);
            s.invert = PlayerPrefs.GetInt(Prefix + "invert", s.invert ? 1 : 0) != 0;
            s.paletteId = PlayerPrefs.GetString(Prefix + "palette", s.paletteId);
            s.seed = PlayerPrefs.GetInt(Prefix + "seed", s.seed);
            s.clump = PlayerPrefs.GetFloat(Prefix + "clump", s.clump);
            // depthShadow is kept under the key "shadow" and paletteId under "palette", so these
            // key names must stay paired with the ones in Save.
            s.depthShadow = PlayerPrefs.GetFloat(Prefix + "shadow", s.depthShadow);
            s.colorVar = PlayerPrefs.GetFloat(Prefix + "colorVar", s.colorVar);
            s.hairScale = PlayerPrefs.GetFloat(Prefix + "hairScale", s.hairScale);
            s.normalStrength = PlayerPrefs.GetFloat(Prefix + "normalStrength", s.normalStrength);
            s.previewShown = PlayerPrefs.GetInt(Prefix + "previewShown", s.previewShown ? 1 : 0) != 0;
            s.page = PlayerPrefs.GetString(Prefix + "page", s.page);
            if (g != null)
            {
                for (int i = 0; i < g.options.Count; i++)
                {
                    TfOption o = g.options[i];
                    // Only options the generator offers are read, and saved keys for other ids are
                    // ignored. A stored value that is not among the option's choices reverts to
                    // the default.
                    string v = PlayerPrefs.GetString(Prefix + "opt." + o.id, o.defaultValue);
                    s.options[o.id] = HasChoice(o, v) ? v : o.defaultValue;
                }
            }
            return s;
        }

        public void Save()
        {
            PlayerPrefs.SetFloat(Prefix + "contrast", (float)contrast);
            PlayerPrefs.SetFloat(Prefix + "midpoint", (float)midpoint);
            PlayerPrefs.SetFloat(Prefix + "grain", (float)grain);
            PlayerPrefs.SetFloat(Prefix + "brightness", (float)brightness);
            PlayerPrefs.SetInt(Prefix + "invert", invert ? 1 : 0);
            // Null strings are written as "none" or as empty, so PlayerPrefs never receives null.
            PlayerPrefs.SetString(Prefix + "palette", paletteId ?? "none");
            PlayerPrefs.SetInt(Prefix + "seed", seed);
            PlayerPrefs.SetFloat(Prefix + "clump", clump);
            PlayerPrefs.SetFloat(Prefix + "shadow", depthShadow);
            PlayerPrefs.SetFloat(Prefix + "colorVar", colorVar);
            PlayerPrefs.SetFloat(Prefix + "hairScale", hairScale);
            PlayerPrefs.SetFloat(Prefix + "normalStrength", normalStrength);
            PlayerPrefs.SetInt(Prefix + "previewShown", previewShown ? 1 : 0);
            PlayerPrefs.SetString(Prefix + "page", page ?? "");
            // Every key in options is written, including ids the generator does not offer; Load
            // never reads those back.
            foreach (KeyValuePair<string, string> kv in options) PlayerPrefs.SetString(Prefix + "opt." + kv.Key, kv.Value ?? "");
            // Flushes to storage now instead of leaving the write until the application quits.
            PlayerPrefs.Save();
        }

        private static bool HasChoice(TfOption o, string value)
        {
            // An option with no choice list accepts any value.
            if (o.choices == null || o.choices.Count == 0) return true;
            for (int i = 0; i < o.choices.Count; i++) if (o.choices[i].value == value) return true;
            return false;
        }
    }
}
