// Stand-in for XDPaint.Controllers.InputData.InputSource (XDPaint package, not available here).
namespace XDPaint.Controllers.InputData
{
    public enum InputSource
    {
        Mouse,
        Touch,
        Pen
    }
}
