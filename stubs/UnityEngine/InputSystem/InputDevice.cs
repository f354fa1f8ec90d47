// Stand-in for UnityEngine.InputSystem.InputDevice (Unity Input System package, not available here).
namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        public InputDevice()
        {
            device = this;
            enabled = true;
        }

        public bool enabled { get; internal set; }
        public int deviceId { get; internal set; }

        public virtual void MakeCurrent()
        {
        }
    }
}
