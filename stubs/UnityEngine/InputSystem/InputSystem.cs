// Stand-in for UnityEngine.InputSystem.InputSystem (Unity Input System package, not available here). No devices are attached, so the list is empty and no events come.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> deviceList = new List<InputDevice>();

        public static IReadOnlyList<InputDevice> devices => deviceList;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<InputEventPtr, InputDevice> onEvent;

        public static void EnableDevice(InputDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (!device.enabled)
            {
                device.enabled = true;
                onDeviceChange?.Invoke(device, InputDeviceChange.Enabled);
            }
        }

        public static void ResetDevice(InputDevice device, bool alsoResetDontResetControls = false)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            // Only the change notice is raised here; Unity's ResetDevice also returns the device's
            // control state to its defaults.
            onDeviceChange?.Invoke(device, alsoResetDontResetControls ? InputDeviceChange.HardReset : InputDeviceChange.SoftReset);
        }
    }
}
