// Stand-in for XDPaint.Controllers.InputController (XDPaint package, not available here): there is no input device, so it reports no input.
using XDPaint.Utils;

namespace XDPaint.Controllers
{
    public class InputController : Singleton<InputController>
    {
    }
}
