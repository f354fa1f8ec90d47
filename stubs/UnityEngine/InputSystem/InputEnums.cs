// Stand-in for UnityEngine.InputSystem.InputDeviceChange and TouchPhase (Unity Input System package, not available here).
namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled,
        UsageChanged,
        ConfigurationChanged,
        SoftReset,
        HardReset
    }

    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }
}
