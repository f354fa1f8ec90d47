// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl (Unity Input System package, not available here).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : AxisControl
    {
        internal int pressedFrame = -1;
        internal int releasedFrame = -1;

        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releasedFrame == Time.frameCount;
    }
}
