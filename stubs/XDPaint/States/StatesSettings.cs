// Stand-in for XDPaint.States.StatesSettings (XDPaint package, not available here).
using XDPaint.Utils;

namespace XDPaint.States
{
    public class StatesSettings : SingletonScriptableObject<StatesSettings>
    {
        public int UndoRedoMaxActionsCount = 20;
    }
}
