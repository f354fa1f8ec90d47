using UnityEngine;

/// <summary>
/// Drag direction lock: locks the dominant drag axis at gesture start. Drag left/right
/// and only horizontal motion passes; drag up/down and only vertical motion passes.
///
/// Decision rule: accumulate <c>|sumX| - |sumY|</c>, lock as soon as <c>|diff| &gt; threshold</c> px.
/// Positive sign: dominant horizontal; negative: dominant vertical; below threshold the
/// delta is swallowed (axis = Undecided).
///
/// Auto-resets when no gesture sample has arrived for 1+ frames so a fresh two-finger
/// gesture re-decides. Callers may also call <see cref="Reset"/>.
/// </summary>
public class DragAxisLock
{
    public enum Axis
    {
        Undecided,
        Horizontal,
        Vertical
    }

    /// <summary>Pixel-sum difference above which the axis locks.</summary>
    public float thresholdPixels = 10f;

    public Axis axis = Axis.Undecided;

    public bool Decided => axis != Axis.Undecided;

    /// <summary>
    /// Feed one drag sample. Returns zero while <see cref="Axis.Undecided"/> (including the
    /// sample that decides the axis); afterwards the delta with the orthogonal component zeroed.
    /// </summary>
    public Vector2 Feed(Vector2 delta)
    {
        // A gap of more than one frame since the last sample means a new gesture, so the lock
        // starts over.
        if (Time.frameCount - lastFedFrame > 1)
        {
            Reset();
        }
        lastFedFrame = Time.frameCount;

        if (axis == Axis.Undecided)
        {
            sumX += delta.x;
            sumY += delta.y;
            // The sums are signed, so back-and-forth motion on an axis cancels out before it
            // counts toward the lock.
            float diff = Mathf.Abs(sumX) - Mathf.Abs(sumY);
            if (diff > thresholdPixels)
            {
                axis = Axis.Horizontal;
            }
            else if (-diff > thresholdPixels)
            {
                axis = Axis.Vertical;
            }
            // The sample that decides the axis is also swallowed; motion resumes on the next one.
            return Vector2.zero;
        }

        return axis == Axis.Horizontal
            ? new Vector2(delta.x, 0f)
            : new Vector2(0f, delta.y);
    }

    public void Reset()
    {
        axis = Axis.Undecided;
        sumX = 0f;
        sumY = 0f;
    }

    private float sumX;
    private float sumY;

    /// <summary>
    /// Reset-on-stale-feed guard against missed Reset calls
    /// (>1 frame since last call -> reset).
    /// </summary>
    private int lastFedFrame = -999;
}
