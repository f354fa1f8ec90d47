// Stand-in for PaintCore.CwChannel (Paint in 3D package, not available here).
namespace PaintCore
{
    public enum CwChannel
    {
        Red,
        Green,
        Blue,
        Alpha
    }
}
