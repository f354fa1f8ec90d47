// Stand-in for UnityEngine.InputSystem.Controls.KeyControl (Unity Input System package, not available here).
namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
}
