// Blend modes of the Texture Factory composite, in TfBlend.ModeNames order.

namespace JalnoNor.TextureFactory
{
    public enum TfBlendMode
    {
        Normal,
        Multiply,
        Screen,
        Overlay,
        SoftLight,
        HardLight,
        Darken,
        Lighten,
    }
}
