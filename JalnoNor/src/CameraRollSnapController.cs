using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Shift+S steps the camera one <see cref="gridDegrees"/> step one way,
/// Shift+A one step the other way, and holding the key keeps repeating step by
/// step after a pause.
///
/// If the camera is already on a step, a press animates one whole step on;
/// if it is not, the press snaps it straight onto the nearest step.
///
/// Pressing the other key while a step is still playing reverses it in
/// flight, back towards where it started.
///
/// Only active while WASD navigation is off. Independent of
/// <see cref="CameraRollController"/>, which it stops on each press.
/// </summary>
public class CameraRollSnapController : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public CameraRollController cameraRoll;

    /// <summary>Degrees each S / A step turns the camera.</summary>
    public float gridDegrees = 15f;
    /// <summary>Seconds each step takes to animate.</summary>
    public float stepDuration = 0.08f;
    /// <summary>Roll inside this many degrees of a step counts as sitting on it, and a press steps past rather than snapping.</summary>
    public float onGridTolerance = 0.5f;
    /// <summary>How long the key must be held before it repeats. Tapping steps once.</summary>
    public float holdDelay = 0.2f;

    /// <summary>The direction of the key held down, or 0.</summary>
    public int heldDirection;

    /// <summary>An animation is playing.</summary>
    public bool stepping;
    public float stepFrom;
    public float stepTo;
    public float stepElapsed;

    /// <summary>Which way the current animation is going: +1 or -1.</summary>
    public float stepSign;

    /// <summary>The next hold repeat is after this time.</summary>
    public float waitUntil;

    private void Update()
    {
        if (orbitCamera == null) return;
        ReadKeys();
        Advance();
    }

    private void ReadKeys()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) { heldDirection = 0; return; }

        bool wasd = !UserPreferences.GetWasdNavigation(true);
        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        bool modifier = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
                     || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
        bool blocked = orbitCamera.blockInput
                    || orbitCamera.rotationLocked
                    || orbitCamera.flat2DMode
                    || (orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused());
        if (!wasd || !shift || modifier || alt || blocked)
        {
            heldDirection = 0;
            return;
        }

        // Releasing the key stops the repeat. The animation plays on, so
        // stepping after it settles starts again from where it came to rest.
        if (heldDirection > 0 && !kb.sKey.isPressed) heldDirection = 0;
        else if (heldDirection < 0 && !kb.aKey.isPressed) heldDirection = 0;

        bool sDown = kb.sKey.wasPressedThisFrame;
        bool aDown = kb.aKey.wasPressedThisFrame;
        if (!sDown && !aDown) return;
        if (NativeDialogGuard.KeysMayBeFromDialog()) return;

        int direction = sDown ? 1 : -1;
        heldDirection = direction;
        Press(direction);
    }

    /// <summary>
    /// One press: start a step from where the camera is, or reverse the
    /// animation in flight. <paramref name="dir"/> is 1 for S, -1 for A,
    /// and <see cref="Sign"/> turns that into the roll direction.
    /// </summary>
    public void Press(int dir)
    {
        // The roll controller steers its own target, so it has to be let go or
        // it would fight the animation back a frame later.
        if (cameraRoll != null) cameraRoll.CancelRoll();

        // Any roll animation of the camera's own is stopped too.
        orbitCamera.StopRollAnimation();
        // A held key waits holdDelay after each press before it starts repeating.
        waitUntil = Time.unscaledTime + holdDelay;

        float sign = Sign(dir);
        // The step is at least 1 degree, so a gridDegrees of 0 or below cannot cause a division by
        // zero or a step that goes nowhere.
        float grid = Mathf.Max(1f, gridDegrees);

        if (stepping)
        {
            // Pressing towards the step in flight adds another step on.
            // Pressing the other way reverses it at that point.
            if (sign == stepSign)
            {
                // The new step starts at the live roll and aims one grid past the old end, so
                // repeated presses stack up without a jump.
                StartStep(orbitCamera.GetScreenRoll(), stepTo + sign * grid, sign);
            }
            else
            {
                // Reversing in flight heads back to where the current step began, starting from
                // the roll reached so far.
                StartStep(orbitCamera.GetScreenRoll(), stepFrom, sign);
            }
            return;
        }

        float current = orbitCamera.GetScreenRoll();
        // With a 15 degree grid, a roll of 22 rounds to 15 and a roll of 23 rounds to 30.
        float nearest = Mathf.Round(current / grid) * grid;

        // DeltaAngle compares across the wrap, so a roll of 359.8 counts as sitting on the step at
        // 360.
        if (Mathf.Abs(Mathf.DeltaAngle(current, nearest)) <= onGridTolerance)
        {
            // Already on a step (a reset puts the roll on zero, for instance),
            // so the key means a whole step round rather than moving nowhere.
            StartStep(current, nearest + sign * grid, sign);
        }
        else
        {
            // Off a step: snap straight onto the nearest one.
            ApplyRoll(nearest);
        }
    }

    /// <summary>Stops any step in progress and the repeat of a held key.</summary>
    public void Cancel()
    {
        stepping = false;
        heldDirection = 0;
    }

    private void StartStep(float from, float to, float sign)
    {
        stepFrom = from;
        // Taken the short way round from the start.
        stepTo = from + Mathf.DeltaAngle(from, to);
        stepSign = sign;
        stepElapsed = 0f;
        stepping = true;
    }

    private void Advance()
    {
        if (stepping)
        {
            stepElapsed += Time.unscaledDeltaTime;
            // A stepDuration of 0 or below finishes the step in a single frame.
            float t = stepDuration > 0f ? Mathf.Clamp01(stepElapsed / stepDuration) : 1f;
            ApplyRoll(Mathf.Lerp(stepFrom, stepTo, t));
            if (t >= 1f)
            {
                stepping = false;
                // Holding the key goes again, another step past where this one
                // ended, once the hold delay has passed.
                if (heldDirection != 0 && Time.unscaledTime >= waitUntil)
                {
                    float sign = Sign(heldDirection);
                    // The chained step begins exactly at the previous end, so a held key moves in
                    // clean grid steps with no drift.
                    StartStep(stepTo, stepTo + sign * Mathf.Max(1f, gridDegrees), sign);
                }
            }
            return;
        }

        // Still holding at rest after the delay: repeat the step the key
        // points at, measured from wherever the camera sits by then.
        if (heldDirection != 0 && Time.unscaledTime >= waitUntil)
        {
            float grid = Mathf.Max(1f, gridDegrees);
            float current = orbitCamera.GetScreenRoll();
            float nearest = Mathf.Round(current / grid) * grid;
            float sign = Sign(heldDirection);
            StartStep(current, nearest + sign * grid, sign);
        }
    }

    /// <summary>Applies a roll through <see cref="OrbitCamera.ApplyRollDelta"/>.</summary>
    public void ApplyRoll(float degrees)
    {
        float delta = Mathf.DeltaAngle(orbitCamera.GetScreenRoll(), degrees);
        // Changes below 0.0001 degrees are skipped, so a camera that is already in place receives
        // no call.
        if (Mathf.Abs(delta) > 0.0001f) orbitCamera.ApplyRollDelta(delta);
    }

    /// <summary>The +1 / -1 roll sign for a key direction, so the keys match the camera's roll controls and follow a flip.</summary>
    public float Sign(int dir)
    {
        // Only the sign of the roll controller's value is used here, so a matching flip and
        // inversion give the same direction for both controllers.
        if (cameraRoll != null) return cameraRoll.CameraSign(dir) >= 0f ? 1f : -1f;
        // S rolls the way X does (CameraSign(1) is -1); A the other.
        return dir > 0 ? -1f : 1f;
    }
}
