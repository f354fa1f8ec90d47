// Stand-in for UnityEngine.InputSystem.Pointer (Unity Input System package, not available here).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Control makes each named control tied to this device; MakeCurrent sets current.
    /// </summary>
    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = Control<Vector2Control>("position");
            press = Control<ButtonControl>("press");
        }

        public static Pointer current { get; internal set; }
        public Vector2Control position { get; }
        public ButtonControl press { get; }

        public override void MakeCurrent()
        {
            current = this;
        }

        internal T Control<T>(string controlName) where T : InputControl, new()
        {
            return new T { name = controlName, displayName = controlName, device = this };
        }
    }
}
