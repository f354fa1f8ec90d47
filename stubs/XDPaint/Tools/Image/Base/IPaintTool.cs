// Stand-in for XDPaint.Tools.Image.Base.IPaintTool (XDPaint package, not available here).
namespace XDPaint.Tools.Image.Base
{
    public interface IPaintTool
    {
        BasePaintToolSettings BaseSettings { get; }
    }
}
