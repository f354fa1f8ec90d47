// Stand-in for XDPaint.Tools.Image.BrushTool (XDPaint package, not available here).
using XDPaint.Core;
using XDPaint.Tools.Image.Base;

namespace XDPaint.Tools.Image
{
    public class BrushTool : PaintToolBase
    {
        public BrushTool() : base(PaintTool.Brush)
        {
        }
    }
}
