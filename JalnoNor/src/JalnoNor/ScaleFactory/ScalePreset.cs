/*
 * Holds one scale setup as plain public fields: string ids choosing type, size, lie, markings and
 * palette, and numeric knobs, with defaults giving a keeled, medium, iguana-coloured preset.
 */
namespace JalnoNor.ScaleFactory
{
    public class ScalePreset
    {
        public string group = "real";   // "real" | "bio" | "fantasy"
        public string label = "";
        public string hint = "";

        public string type = "keeled";        // ScaleType id
        public string size = "medium";        // ScaleSize id
        public string lie = "down";           // ScaleLie id
        public string markings = "none";      // ScaleMarking id
        /// <summary>
        /// The default id is one that ScalePalettes builds into its list, so ScalePalettes.Find
        /// resolves it without a custom or core lookup.
        /// </summary>
        public string paletteId = "scale_iguana";

        public double irregularity = 0.5;
        public double gap = 0.5;
        public double relief = 1.0;
        public double edge = 0.5;
        public double variation = 0.4;
        public double marking = -0.6;
        public double pebble = 0.5;
        public double macro = 0.5;
        public double folds, dryBrush;    // material-axis overrides (0 = off)
    }
}
