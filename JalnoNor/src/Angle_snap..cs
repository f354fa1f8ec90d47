using UnityEngine;

/// <summary>
/// Angle snap for staging cable dots: the segment from the previous dot (anchor) to the
/// cursor is turned to the nearest multiple of snapDegrees in screen space. The snapped
/// point keeps the drag's projection onto the snapped bearing, never going behind the
/// anchor. The last snap's raw and snapped angles and screen points are kept so the raw
/// line can be shown for debugging, and snaps are counted per session.
/// </summary>
public class CableAngleSnap : MonoBehaviour
{
    public bool snapEnabled = true;
    [Tooltip("Snap granularity in degrees - 15, so dots land 15 degree bearings apart")]
    public float snapDegrees = 15f;
    [Tooltip("Ignore snapping while the segment is shorter than this many px")]
    public float minPixels = 2f;

    public bool lastSnapped;
    public float lastRawAngle;
    public float lastSnappedAngle;
    public Vector2 lastAnchorScreen;
    public Vector2 lastSnappedScreen;
    public int snapsThisSession;

    /// <summary>Returns the snapped cursor position (screen px); lastSnapped tells whether anything moved, so debug zones can show the raw line too.</summary>
    public Vector2 Snap(Vector2 anchorScreen, Vector2 cursorScreen)
    {
        lastSnapped = false;
        // A zero or near-zero step would divide by zero below, so snapping is skipped instead.
        if (!snapEnabled || snapDegrees <= 0.01f) return cursorScreen;
        Vector2 d = cursorScreen - anchorScreen;
        // Below minPixels the bearing of d is too jittery to be worth snapping.
        if (d.magnitude < minPixels) return cursorScreen;
        float raw = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        // Rounding works across the Atan2 wrap: raw 172 with 15 degree steps gives 180, and -172
        // gives -180, the same bearing.
        float snapped = Mathf.Round(raw / snapDegrees) * snapDegrees;
        float rad = snapped * Mathf.Deg2Rad;
        Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
        // Projecting onto the snapped bearing keeps the drag length along it; a cursor more than
        // 90 degrees off would give a negative length, so it is clamped to the anchor.
        float dist = Mathf.Max(0f, Vector2.Dot(d, dir));
        Vector2 s = anchorScreen + dir * dist;
        lastSnapped = true;
        lastRawAngle = raw; lastSnappedAngle = snapped;
        lastAnchorScreen = anchorScreen; lastSnappedScreen = s;
        // Only real snaps count; the early returns leave lastSnapped false and the counter alone.
        snapsThisSession++;
        return s;
    }
}
