// Stand-in for PaintCore.CwPaintableMeshTexture (Paint in 3D package, not available here).
namespace PaintCore
{
    public class CwPaintableMeshTexture : CwPaintableTexture
    {
    }
}
