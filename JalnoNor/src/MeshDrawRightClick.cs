using UnityEngine;

/// <summary>Detects a single right-click on the spot, but steps aside for the navigation
/// modifier: a press made while it is held is ignored, so a right-drag stays orbit. A
/// press only counts if it's short and still enough to be a click; it gives up as soon as
/// the mouse travels far or the button is held too long.</summary>
public class MeshDrawRightClick
{
    public float maxMovePx = 6f;
    public float maxSeconds = 0.6f;

    public bool down;
    public Vector2 downPos;
    public float downTime;

    /// <summary>Called every frame with the current pointer. Returns true on the frame the
    /// right button comes up on a genuine click, leaving the position the press began
    /// in.</summary>
    public bool Poll(Vector2 screenPos, out Vector2 clickPos)
    {
        // clickPos has to be set on every return path; the value is only meaningful when Poll
        // returns true.
        clickPos = downPos;

        if (PointerInput.RightWasPressedThisFrame())
        {
            // A press made with the navigation modifier held never arms, so that right-drag stays
            // an orbit.
            down = !PointerInput.NavModifierHeld();
            downPos = screenPos;
            downTime = Time.unscaledTime;
            return false;
        }

        if (!down)
        {
            return false;
        }

        // Comparing squared lengths skips a square root; 6 px gives a limit of 36.
        bool moved = (screenPos - downPos).sqrMagnitude > maxMovePx * maxMovePx;
        if (PointerInput.IsRightPressed())
        {
            // A press that moves too far or lasts too long is dropped at once, so a later release
            // on the spot still does not count.
            if (moved || Time.unscaledTime - downTime > maxSeconds)
            {
                down = false;
            }
            return false;
        }

        down = false;
        clickPos = downPos;
        // Checked again on release, because a release can arrive on the same frame the limit is
        // passed.
        return !moved && Time.unscaledTime - downTime <= maxSeconds;
    }
}
