using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// X and Z step the camera a few degrees clockwise and anti-clockwise, smoothly.
/// While WASD navigation is off, S and A do the same.
///
/// Both directions go through one smoothed roll target so tapping them quickly
/// blends their turns as one instead of snapping back and forth. Holding a key
/// past <see cref="holdDelay"/> turns the target in at <see cref="holdSpeed"/>
/// degrees a second until the key is let go, then slides it to the nearest
/// <see cref="snapDegrees"/> target so the camera settles on a definite angle.
///
/// The roll is applied as a delta through
/// <see cref="OrbitCamera.ApplyRollDelta"/>.
///
/// Skipped while typing in a field, input or rotation is blocked, the camera
/// is in 2D mode, or Ctrl / Command / Shift is held.
/// </summary>
public class CameraRollController : MonoBehaviour
{
    public OrbitCamera orbitCamera;
    public CanvasFlipController canvasFlip;

    // --- The things worth tuning --------------------------------------------

    /// <summary>Degrees turned per X / Z step.</summary>
    public float stepDegrees = 5f;

    /// <summary>
    /// How long (seconds) the roll takes to settle into a new target. Short, so
    /// the camera lands where asked without dragging.
    /// </summary>
    public float smoothTime = 0.07f;

    /// <summary>How long (seconds) a key has to be held before it turns the camera at speed.</summary>
    public float holdDelay = 0.18f;

    /// <summary>Degrees a second the camera turns while an X / Z key is held past <see cref="holdDelay"/>.</summary>
    public float holdSpeed = 120f;

    /// <summary>
    /// When an X / Z key is let go, the roll settles onto the nearest multiple
    /// of this many degrees, so the camera ends up on a definite angle in the
    /// direction of the hold rather than wherever it had got to.
    ///
    /// Independent of <see cref="stepDegrees"/>, so a roll that was held in from
    /// tapped steps still snaps onto one tidy angle.
    ///
    /// Set to 0 to turn this off and let the roll stop anywhere it lands.
    /// </summary>
    public float snapDegrees = 1f;

    /// <summary>
    /// Whether X and Z are turned around.
    ///
    /// Off leaves X rolling the camera clockwise. Turn this on if X feels
    /// backwards.
    /// </summary>
    public bool invertDirection;

    // --- State --------------------------------------------------------------

    /// <summary>Roll the keys are steering towards, in degrees.</summary>
    public float targetRoll;

    /// <summary>Roll the camera is actually at, which trails the target.</summary>
    public float appliedRoll;

    /// <summary>True while the roll is still moving towards the target.</summary>
    public bool isRolling;

    /// <summary>Smoothing state for SmoothDamp, degrees a second.</summary>
    public float rollVelocity;

    /// <summary>The direction being held, +1 or -1, or 0 when nothing is held.</summary>
    public int heldDirection;

    /// <summary>When the held direction was first pressed, on unscaled time.</summary>
    public float holdStartTime;

    /// <summary>True once the hold is turning the camera continuously rather than in steps.</summary>
    public bool holdContinuing;

    private void Update()
    {
        if (orbitCamera == null) return;
        ReadKeys();
        StepSmoothing();
    }

    /// <summary>
    /// Turns the camera one step. Direction is +1 or -1, and what those turn the
    /// camera is decided in <see cref="CameraSign"/>.
    ///
    /// The step is added onto the target, so steps can stack up while it is
    /// still settling from the one before.
    /// </summary>
    public void RollStep(int direction)
    {
        targetRoll += CameraSign(direction) * stepDegrees;
        isRolling = true;
    }

    /// <summary>
    /// The sign of the camera turn a key direction causes.
    ///
    /// X (direction 1) turns the camera clockwise when there is no flip, which
    /// is -1 on the screen-roll axis. Multiplied by the flip handedness, so
    /// in a mirrored view the same key turns the camera
    /// the way it looks like it should.
    ///
    /// Shared with <see cref="CameraRollSnapController"/> so the snap keys match.
    /// </summary>
    public float CameraSign(int direction)
    {
        float preference = invertDirection ? -1f : 1f;
        if (canvasFlip == null) canvasFlip = FindObjectOfType<CanvasFlipController>();
        // A single-axis mirror has Handedness -1, which turns the sign around so the key still
        // rolls the way it looks on screen.
        if (canvasFlip != null) preference *= canvasFlip.Handedness;
        // With no inversion and no flip, direction 1 (X) gives -1 and direction -1 (Z) gives +1.
        return -direction * preference;
    }

    private void ReadKeys()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            EndHold();
            return;
        }

        // The preference is true when WASD navigation is on, so this is true only while it is off,
        // and S and A then act as X and Z.
        bool wasd = !UserPreferences.GetWasdNavigation(true);
        bool cwDown = kb.xKey.isPressed || (wasd && kb.sKey.isPressed);
        bool ccwDown = kb.zKey.isPressed || (wasd && kb.aKey.isPressed);

        // Text field, blocked or locked view, 2D mode, or a modifier: the keys
        // are not ours right now, so let go as if they were never held.
        bool blocked = orbitCamera.blockInput
                    || orbitCamera.rotationLocked
                    || orbitCamera.flat2DMode
                    || (orbitCamera.keyboardNav != null && orbitCamera.keyboardNav.IsTextInputFocused());
        bool modifier = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed
                     || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed
                     || kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        if (blocked || modifier)
        {
            EndHold();
            return;
        }

        // Let go: settle to a snap target in the held direction, or simply stop.
        if (heldDirection > 0 && !cwDown) EndHold();
        else if (heldDirection < 0 && !ccwDown) EndHold();

        // A key held past the delay turns the target continuously.
        if (heldDirection != 0 && Time.unscaledTime - holdStartTime >= holdDelay)
        {
            holdContinuing = true;
            targetRoll += CameraSign(heldDirection) * holdSpeed * Time.unscaledDeltaTime;
            isRolling = true;
        }

        // A fresh press takes one step, then holding it starts the continuous turn.
        bool cwPressed = kb.xKey.wasPressedThisFrame || (wasd && kb.sKey.wasPressedThisFrame);
        bool ccwPressed = kb.zKey.wasPressedThisFrame || (wasd && kb.aKey.wasPressedThisFrame);
        if (!cwPressed && !ccwPressed) return;
        // A file dialog ending would put its OK key here and roll the camera.
        if (NativeDialogGuard.KeysMayBeFromDialog()) return;

        int direction = cwPressed ? 1 : -1;
        // A press in either direction ends the current hold first, so its snap happens before the
        // new step is added.
        if (heldDirection != 0) EndHold();
        RollStep(direction);
        heldDirection = direction;
        holdStartTime = Time.unscaledTime;
        holdContinuing = false;
    }

    /// <summary>
    /// Stops the roll where it is: the camera keeps its current spot, and any
    /// step still to come is dropped.
    /// </summary>
    public void CancelRoll()
    {
        // Jumping the target to the applied roll stops the camera where it is, with no further
        // delta applied.
        targetRoll = appliedRoll;
        rollVelocity = 0f;
        isRolling = false;
        heldDirection = 0;
        holdContinuing = false;
    }

    /// <summary>
    /// Stops the continuous turn of a hold and settles onto the nearest
    /// <see cref="snapDegrees"/> multiple.
    /// </summary>
    public void EndHold()
    {
        if (heldDirection == 0) return;
        if (holdContinuing && snapDegrees > 0f)
        {
            float sign = CameraSign(heldDirection);
            float grid = targetRoll / snapDegrees;
            // The roll rounds forward in the direction of the turn. With snapDegrees 1 and the
            // target at 12.3, a positive sign gives 13 and a negative sign 12. The 0.0001 nudge
            // keeps a target already on a multiple from moving a whole unit.
            targetRoll = (sign > 0f ? Mathf.Ceil(grid - 0.0001f) : Mathf.Floor(grid + 0.0001f)) * snapDegrees;
            isRolling = true;
        }
        heldDirection = 0;
        holdContinuing = false;
    }

    private void StepSmoothing()
    {
        if (!isRolling) return;

        float next = Mathf.SmoothDamp(appliedRoll, targetRoll,
            ref rollVelocity, smoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);

        // While a hold is still running the target can move on, so the roll
        // is only treated as settled once nothing is held.
        bool settled = heldDirection == 0 && Mathf.Abs(targetRoll - next) < 0.01f;
        // The last small gap is closed exactly, so the camera lands on the target and not just
        // short of it.
        if (settled) next = targetRoll;

        float delta = next - appliedRoll;
        appliedRoll = next;
        // The camera receives only this frame's change, so any roll applied elsewhere is kept
        // rather than overwritten.
        if (delta != 0f) orbitCamera.ApplyRollDelta(delta);

        if (settled)
        {
            isRolling = false;
            rollVelocity = 0f;
            // Fold whole turns back into range so the field does not grow
            // with every time round.
            float whole = Mathf.Round(targetRoll / 360f) * 360f;
            targetRoll -= whole;
            appliedRoll -= whole;
        }
    }
}
