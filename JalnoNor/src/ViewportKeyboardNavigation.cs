using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

/// <summary>
/// Keyboard viewport walk: WASD horizontal, Q/E world-up, Shift fast.
/// Ctrl=Slow, Alt/Cmd off (unreliable). All keys read for simultaneous combos. Skips text fields, pointer, modals.
/// </summary>
public class ViewportKeyboardNavigation : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;

    public bool navigationEnabled = true;
    public float moveSpeed = 0.9f;
    public float minWorldSpeed = 0.05f;
    /// <summary>Shift.</summary>
    public float fastMultiplier = 3f;
    public float slowMultiplier = 0.25f;
    /// <summary>Camera pitch affects W/S and Q/E. Off: flat horizontal planes.</summary>
    public bool forwardFollowsPitch = true;

    /// <summary>
    /// Order of the early-outs: disabled, no camera, no keyboard, camera locked or blocked, a
    /// pointer button held, then a focused text field. Any one stops movement for the frame.
    /// </summary>
    private void Update()
    {
        if (!navigationEnabled)
            return;

        if (orbitCamera == null)
            return;

        Keyboard kb = Keyboard.current;
        if (kb == null)
            return;

        if (orbitCamera.rotationLocked)
            return;

        if (orbitCamera.blockInput)
            return;

        // Holding any pointer button hands the frame to pointer navigation, so keys don't move the
        // view during a drag.
        if (PointerInput.HasDevice())
        {
            if (PointerInput.IsPressed() || PointerInput.IsRightPressed() || PointerInput.IsMiddlePressed())
                return;
        }

        if (IsTextInputFocused())
            return;

        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
        // Cmd and Alt disable walking entirely, so combos with them never move the camera.
        if (cmd || alt)
            return;
        // Ctrl+Shift moves nothing rather than picking one of the two multipliers.
        if (ctrl && shift)
            return;
        // Ctrl+S and Ctrl+E are left to other shortcuts.
        if (ctrl && (kb.sKey.isPressed || kb.eKey.isPressed))
            return;

        Vector3 direction = ReadDirection(kb);
        // A zero direction (no keys, or opposite keys cancelling) can't be normalized, so it
        // returns before the speed is worked out.
        if (direction.sqrMagnitude < 1e-8f)
            return;

        // Speed scales with orbit distance, so walking feels the same near and far. Example:
        // distance 2 at 0.9 gives 1.8 units/s, and distance 0.01 is floored to 0.05.
        float speed = Mathf.Max(orbitCamera.GetDistance() * moveSpeed, minWorldSpeed);
        if (shift)
            speed *= fastMultiplier;
        else if (ctrl)
            speed *= slowMultiplier;

        // Unscaled time keeps walking at full speed when Time.timeScale is changed or zero.
        // Normalizing keeps diagonals as fast as single keys.
        orbitCamera.MoveView(direction.normalized * speed * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Read W/A/S/D + Q/E into a world-space direction.
    /// Opposite keys (W+S, A+D, Q+E) cancel to zero. Without pitch following,
    /// forward is flattened onto the ground, falling back to the camera's up
    /// when looking straight down.
    /// </summary>
    public Vector3 ReadDirection(Keyboard kb)
    {
        if (kb == null || orbitCamera == null)
            return Vector3.zero;

        Transform cam = orbitCamera.transform;

        Vector3 forward = cam.forward;
        if (!forwardFollowsPitch)
        {
            forward.y = 0f;
            // Looking straight down flattens forward to nearly zero, so the camera's up, also
            // flattened, stands in as forward.
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = cam.up;
                forward.y = 0f;
            }
        }

        Vector3 right = cam.right;
        // With pitch following off, right is flattened too, so A/D stay in a horizontal plane.
        right.y = forwardFollowsPitch ? right.y : 0f;

        Vector3 direction = Vector3.zero;

        if (kb.wKey.isPressed)
            direction += forward;
        if (kb.sKey.isPressed)
            direction -= forward;
        if (kb.dKey.isPressed)
            direction += right;
        if (kb.aKey.isPressed)
            direction -= right;
        // Q/E always move along world up, whatever the camera's tilt.
        if (kb.qKey.isPressed)
            direction += Vector3.up;
        if (kb.eKey.isPressed)
            direction -= Vector3.up;

        return direction;
    }

    public bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;

        FocusController controller = uiDocument.rootVisualElement.focusController;
        if (controller == null)
            return false;

        // Walks up the parents so that focus on a child of a TextField still counts as text input.
        VisualElement focused = controller.focusedElement as VisualElement;
        while (focused != null)
        {
            if (focused is TextField)
                return true;
            focused = focused.parent;
        }

        return false;
    }
}
