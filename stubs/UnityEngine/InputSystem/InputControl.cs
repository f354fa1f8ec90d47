// Stand-in for UnityEngine.InputSystem.InputControl (Unity Input System package, not available here).
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;

        /// <summary>
        /// ReadValue returns the stored field here; Unity reads device state.
        /// </summary>
        public TValue ReadValue()
        {
            return value;
        }
    }
}
