// The project's description of one exported PBR map: a single channel, or a packed texture whose r/g/b/a come from named sources.
using JalnoNor.PBR;

namespace JalnoNor.Export
{
    /// <summary>One file of an exported PBR set: its suffix, label, and what it holds.</summary>
    public class PbrMapSpec
    {
        public string suffix = "";
        public string label = "";
        /// <summary>The channel of a single-channel map (unused when packed).</summary>
        public PaintChannel channel = PaintChannel.None;
        public bool packed;
        public PackSource r = PackSource.Zero;
        public PackSource g = PackSource.Zero;
        public PackSource b = PackSource.Zero;
        public PackSource a = PackSource.One;

        public static PbrMapSpec Single(PaintChannel channel, string suffix, string label)
        {
            return new PbrMapSpec { channel = channel, suffix = suffix, label = label };
        }

        public static PbrMapSpec Packed(string suffix, string label, PackSource r, PackSource g, PackSource b, PackSource a)
        {
            return new PbrMapSpec { suffix = suffix, label = label, packed = true, r = r, g = g, b = b, a = a };
        }

        /// <summary>The paint channel a packed source reads (smoothness reads roughness); None for the constants.</summary>
        public static PaintChannel SlotChannel(PackSource source)
        {
            switch (source)
            {
                case PackSource.Metallic: return PaintChannel.Metallic;
                case PackSource.Roughness:
                case PackSource.Smoothness: return PaintChannel.Rough;
                case PackSource.AO: return PaintChannel.AO;
                case PackSource.Height: return PaintChannel.Height;
                default: return PaintChannel.None;
            }
        }
    }
}
