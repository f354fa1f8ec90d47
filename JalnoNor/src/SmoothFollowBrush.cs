using UnityEngine;
using XDPaint;

/// <summary>
/// Lets the brush centre trail the cursor by at most a set on-screen distance.
///
/// <see cref="followDistance"/> 0 (or the switch off) is a straight hand-through.
///
/// Every number here is in WINDOW pixels with a BOTTOM-left origin.
/// </summary>
public class SmoothFollowBrush : MonoBehaviour
{
    /// <summary>
    /// The largest distance, in window pixels, the brush may sit behind the cursor.
    /// <see cref="MaxDistance"/> is the slider's own hard ceiling.
    /// </summary>
    public float followDistance;

    /// <summary>The slider's lower bound.</summary>
    public const float MinDistance = 0f;

    /// <summary>
    /// The slider's hard ceiling, in window px.
    /// </summary>
    public const float MaxDistance = 400f;

    /// <summary>
    /// Ceiling for <see cref="followEase"/>. At an ease of 1 the brush would never
    /// move at all.
    /// </summary>
    public const float MaxEase = 0.95f;

    /// <summary>
    /// The cursor this frame, before following.
    /// </summary>
    public Vector2 rawScreen;

    /// <summary>
    /// Where the brush centre actually IS.
    /// </summary>
    public Vector2 brushScreen;

    /// <summary>
    /// This is false until the first position arrives, and ClearState sets it false so the next
    /// input places the brush without easing.
    /// </summary>
    public bool hasPos;

    /// <summary>
    /// Distances of 0.5 px or less count as off, so a follow distance rounded from a slider is not
    /// treated as active.
    /// </summary>
    public bool IsActive() { return followEnabled && hasPos && followDistance > 0.5f; }

    /// <summary>How far the brush currently sits behind the cursor, window pixels.</summary>
    public float CurrentLag()
    {
        if (!hasPos) return 0f;
        return Vector2.Distance(rawScreen, brushScreen);
    }

    /// <summary>
    /// Put the brush AT a point, dead stop, and mark this frame as resolved so
    /// Update() does not advance the brush again in the same frame.
    /// </summary>
    public void Seed(Vector2 screen)
    {
        rawScreen = screen;
        brushScreen = screen;
        hasPos = true;
        // This stamps the frame so Update skips advancing the brush in the same frame.
        lastApplyFrame = Time.frameCount;
    }

    /// <summary>
    /// Drop all state so the next tick seeds fresh.
    /// </summary>
    public void ClearState()
    {
        hasPos = false;
        lastApplyFrame = -1;
    }

    /// <summary>
    /// Advance the brush toward <paramref name="rawTarget"/> and return the position
    /// consumers should use.
    /// </summary>
    public Vector2 Apply(Vector2 rawTarget)
    {
        // The stamp is set first, so even the pass-through branches stop Update from reading the
        // pointer again this frame.
        lastApplyFrame = Time.frameCount;
        rawScreen = rawTarget;
        if (!followEnabled)
        {
            brushScreen = rawTarget;
            hasPos = true;
            return rawTarget;
        }
        // First tick of a fresh stroke.
        if (!hasPos) { brushScreen = rawTarget; hasPos = true; return rawTarget; }

        brushScreen = Advance(rawTarget);
        return brushScreen;
    }

    /// <summary>
    /// One frame of following, as a pure function of the current position and the
    /// target: the brush rests while the gap is within the follow distance and is
    /// pulled along at that distance once the gap is wider.
    /// </summary>
    Vector2 Advance(Vector2 target)
    {
        float maxDist = Mathf.Clamp(followDistance, MinDistance, MaxDistance);
        if (maxDist <= 0f) return target;   // follow switched off: straight hand-through

        // Clip the raw gap.
        Vector2 off = target - brushScreen;
        float cut = off.magnitude;
        Vector2 clipped = brushScreen;
        // The check on the 1e-4 length avoids dividing by a near-zero distance. For example, with
        // a gap of 500 px and a limit of 200, the brush moves to 200 px behind the target.
        if (cut > maxDist && cut > 1e-4f)
            clipped = target - (off / cut) * maxDist;
        // No ease is applied here: any ease back toward the old position would leave the brush
        // farther behind than the follow distance.
        return clipped;
    }

    void Update()
    {
        // Already resolved this frame through Apply() or Seed().
        if (lastApplyFrame == Time.frameCount) return;

        // Read the raw pointer; nothing to do until a pointer device exists.
        if (!PointerInput.HasDevice()) return;
        Vector2 rawTarget = PointerInput.Position();
        rawScreen = rawTarget;
        if (!followEnabled || !hasPos)
        {
            brushScreen = rawTarget;
            hasPos = true;
            return;
        }

        brushScreen = Advance(rawTarget);
    }

    public void LoadPreferences()
    {
        followEnabled = UserPreferences.GetBrushFollow(followEnabled);
        followDistance = UserPreferences.GetBrushFollowDistance(followDistance);
        followEase = UserPreferences.GetBrushFollowEase(followEase);
    }

    public void SetFollowEnabled(bool on)
    {
        followEnabled = on;
        // Turning follow off snaps the brush onto the cursor, so no leftover lag stays on screen.
        if (!on) brushScreen = rawScreen;   // hard jump, not an ease
        UserPreferences.SaveBrushFollow(on);
    }

    public void SetFollowDistance(float px)
    {
        followDistance = Mathf.Clamp(px, MinDistance, MaxDistance);
        UserPreferences.SaveBrushFollowDistance(followDistance);
    }

    public void SetFollowEase(float ease)
    {
        followEase = Mathf.Clamp(ease, 0f, MaxEase);
        UserPreferences.SaveBrushFollowEase(followEase);
    }

    public bool followEnabled = true;
    public float followEase = 0.4f;
    public bool showLeash = true;

    int lastApplyFrame = -1;        // frame the position was last produced on
}
