// Stand-in for the XDPaint package's paint tools (XDPaint package, not available here): a tool keeps its settings; strokes are GPU work and draw nothing.
using XDPaint.Core;

namespace XDPaint.Tools.Image.Base
{
    public class PaintToolBase : IPaintTool
    {
        public PaintTool Type { get; }
        public BasePaintToolSettings BaseSettings { get; } = new BasePaintToolSettings();

        public PaintToolBase(PaintTool type)
        {
            Type = type;
        }
    }
}
