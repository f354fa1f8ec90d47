// Stand-in for XDPaint.Core.IDisposable (XDPaint package, not available here).
namespace XDPaint.Core
{
    public interface IDisposable
    {
        void DoDispose();
    }
}
