using UnityEngine.InputSystem;

/// <summary>
/// The modifiers of the screen-space model spin: Ctrl + scroll turns the model in the plane of
/// the screen, and Shift held with it snaps to 5-degree steps. Other wheel users read these so
/// the spin gesture keeps the wheel.
/// </summary>
public static class ScreenSpinController
{
    /// <summary>Ctrl (either side) is down: the wheel spins the model.</summary>
    public static bool SpinModifierHeld()
    {
        Keyboard k = Keyboard.current;
        return k != null && k.ctrlKey.isPressed;
    }

    /// <summary>Shift (either side) is down: fine or snapped steps.</summary>
    public static bool FineModifierHeld()
    {
        Keyboard k = Keyboard.current;
        return k != null && k.shiftKey.isPressed;
    }
}
