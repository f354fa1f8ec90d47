// One colour stop of a recolour palette.

namespace JalnoNor.TextureFactory
{
    /// <summary>A colour at tone coordinate t (0 dark .. 1 light).</summary>
    public class TfPaletteStop
    {
        public float t;
        public byte r, g, b;

        public TfPaletteStop(float t, byte r, byte g, byte b)
        {
            this.t = t;
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }
}
