using System.Collections.Generic;

namespace JalnoNor.LabFactory
{
    /// <summary>
    /// One named look: the parameters to load (missing keys fall back to the generator defaults)
    /// and a short note about what it is for.
    /// </summary>
    public class LabPreset
    {
        /// <summary>Feeds the picker's group headers ("Rock look", "Fat zones").</summary>
        public string group = "";
        public string label = "";
        public string hint = "";

        public Dictionary<string, double> num = new Dictionary<string, double>();
        public Dictionary<string, string> text = new Dictionary<string, string>();

        public LabPreset(string group, string label, string hint)
        {
            this.group = group;
            this.label = label;
            this.hint = hint ?? "";
        }

        /// <summary>
        /// Each setter returns this, so a preset can be built as one chained expression.
        /// </summary>
        public LabPreset N(string key, double v) { num[key] = v; return this; }
        public LabPreset T(string key, string v) { text[key] = v; return this; }
        /// <summary>
        /// Booleans are stored as the numbers 1 and 0 among the numeric parameters.
        /// </summary>
        public LabPreset B(string key, bool v) { num[key] = v ? 1 : 0; return this; }
    }
}
