// Stand-in for TMPro.TextAlignmentOptions, TextWrappingModes and AtlasPopulationMode (TextMeshPro package, not available here).
namespace TMPro
{
    /// <summary>
    /// Only nine of TextMeshPro's alignment options exist here.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
        PreserveWhitespace,
        PreserveWhitespaceNoWrap
    }

    public enum AtlasPopulationMode
    {
        Static,
        Dynamic,
        DynamicOS
    }
}
