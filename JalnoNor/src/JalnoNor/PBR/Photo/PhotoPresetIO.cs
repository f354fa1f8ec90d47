// Reads photo-material preset files (.pbrpreset.json) into PhotoParams.
using System;
using UnityEngine;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// A preset is JSON shaped like PhotoParams ({"name": ..., "global": {...}, "height": {...}, ...});
    /// only the values present are changed. The file is applied to a copy first and its choices
    /// checked, so a bad file leaves the parameters untouched.
    /// </summary>
    public static class PhotoPresetIO
    {
        [Serializable]
        private class PresetName
        {
            public string name;
        }

        public static bool ApplyPresetJson(string json, PhotoParams target, out string error)
        {
            error = null;
            if (target == null)
            {
                error = "no settings to apply the file to";
                return false;
            }
            if (string.IsNullOrEmpty(json) || json.TrimStart().Length == 0 || json.TrimStart()[0] != '{')
            {
                error = "the file is not a JSON object";
                return false;
            }
            PhotoParams trial = target.Clone();
            try
            {
                JsonUtility.FromJsonOverwrite(json, trial);
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
            error = Check(trial);
            if (error != null) return false;
            target.global = trial.global;
            target.output = trial.output;
            target.matte = trial.matte;
            target.depth = trial.depth;
            target.height = trial.height;
            target.normal = trial.normal;
            target.ao = trial.ao;
            target.roughness = trial.roughness;
            return true;
        }

        /// <summary>The preset's own "name", or null when it has none or is not readable.</summary>
        public static string ReadBaseName(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                PresetName n = JsonUtility.FromJson<PresetName>(json);
                return n != null && !string.IsNullOrEmpty(n.name) ? n.name.Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Check(PhotoParams p)
        {
            if (p.global != null && !OneOf(p.global.seamless, "off", "wrap", "make")) return "global.seamless must be off, wrap or make";
            if (p.output != null && !OneOf(p.output.mode, "source", "delit")) return "output.mode must be source or delit";
            if (p.matte != null && !OneOf(p.matte.mode, "off", "auto")) return "matte.mode must be off or auto";
            if (p.depth != null && !OneOf(p.depth.mode, "off", "model")) return "depth.mode must be off or model";
            if (p.height != null && !OneOf(p.height.detilt, "off", "plane", "quadratic")) return "height.detilt must be off, plane or quadratic";
            return null;
        }

        private static bool OneOf(string v, params string[] allowed)
        {
            return Array.IndexOf(allowed, v) >= 0;
        }
    }
}
