// Stand-in for XDPaint.Tools.Settings (XDPaint package, not available here).
using XDPaint.Utils;

namespace XDPaint.Tools
{
    public class Settings : SingletonScriptableObject<Settings>
    {
        public bool PressureEnabled = true;
    }
}
