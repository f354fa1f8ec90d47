// Stand-in for XDPaint.Tools.Image.Base.BasePaintToolSettings (XDPaint package, not available here).
namespace XDPaint.Tools.Image.Base
{
    public class BasePaintToolSettings
    {
        public bool CanPaintLines = true;
    }
}
