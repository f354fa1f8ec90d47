// Stand-in for XDPaint.Tools.Image.Base.IPaintTool (XDPaint package, not available here).
using XDPaint.Core;

namespace XDPaint.Tools.Image.Base
{
    public interface IPaintTool
    {
        PaintTool Type { get; }
        BasePaintToolSettings BaseSettings { get; }
    }
}
