// Stand-in for XDPaint.Core.PaintTool (XDPaint package, not available here).
namespace XDPaint.Core
{
    public enum PaintTool
    {
        None,
        Brush,
        ColorPicker,
        EngineTool
    }
}
