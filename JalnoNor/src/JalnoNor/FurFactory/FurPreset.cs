/*
 * Bundles a label, a hint and five option strings (coat, length, flow, markings, palette id) into
 * one object, filled through the constructor.
 */
namespace JalnoNor.FurFactory
{
    public class FurPreset
    {
        public string label, hint;
        public string coat, length, flow, markings, paletteId;

        /// <summary>
        /// Stores each argument as given in its matching field, with no checks, so null or unknown
        /// option names pass through.
        /// </summary>
        public FurPreset(string label, string hint, string coat, string length, string flow, string markings, string paletteId)
        {
            this.label = label; this.hint = hint; this.coat = coat; this.length = length;
            this.flow = flow; this.markings = markings; this.paletteId = paletteId;
        }
    }
}
