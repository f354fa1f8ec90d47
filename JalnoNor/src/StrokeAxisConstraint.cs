using UnityEngine;

/// <summary>
/// Locks a stroke to horizontal or vertical once it's clearly going one way.
///
/// Begin takes the stroke's first point as the anchor. The axis is picked on the first
/// movement past the threshold, and the lock stays until Release.
/// </summary>
public class StrokeAxisConstraint
{
    public enum Axis { Undecided, Horizontal, Vertical }

    public bool active;
    public Vector2 anchor;          // the stroke's first point
    public Axis axis;

    // Far enough that the tiniest pointer wobble doesn't count as a horizontal or vertical.
    public float thresholdPixels = 5f;

    public bool Decided => axis != Axis.Undecided;

    /// <summary>Start locking, with the stroke's first point as the reference.</summary>
    public void Begin(Vector2 pressScreen)
    {
        active = true;
        anchor = pressScreen;
        axis = Axis.Undecided;
    }

    public void Release()
    {
        active = false;
        axis = Axis.Undecided;
    }

    /// <summary>
    /// Returns where to actually paint: the pointer's own position if off, the anchor
    /// while no direction is picked yet, or a horizontal/vertical step from the anchor
    /// once the stroke has picked a direction.
    /// </summary>
    public Vector2 Apply(Vector2 screenPos)
    {
        if (!active) return screenPos;

        Vector2 delta = screenPos - anchor;

        if (axis == Axis.Undecided)
        {
            // The axis is chosen by how much one component exceeds the other, so a diagonal drag
            // stays undecided until one direction leads by over 5 pixels.
            float lead = Mathf.Abs(delta.x) - Mathf.Abs(delta.y);
            if (lead > thresholdPixels) axis = Axis.Horizontal;
            else if (-lead > thresholdPixels) axis = Axis.Vertical;
            else return anchor;
        }

        // The other coordinate stays frozen at the anchor.
        if (axis == Axis.Horizontal) return new Vector2(screenPos.x, anchor.y);
        return new Vector2(anchor.x, screenPos.y);
    }
}
