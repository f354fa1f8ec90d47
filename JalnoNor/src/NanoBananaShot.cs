using UnityEngine;

/// <summary>One full generation, owned by its window so it can wait out a queue.
///
/// Holds BOTH the textures and the view they were taken from: the textures are what the model
/// gets asked about, the view is what decides whether the answer is still wanted by the time it
/// comes back. A shot holding its own references means the window can clear its live textures
/// without breaking a queued run.
///
/// Not a MonoBehaviour - the window calls Dispose explicitly every time a shot is thrown away.</summary>
public class NanoBananaShot
{
    /// <summary>What the model was shown.</summary>
    public Texture2D capture;

    /// <summary>The picture that came back. Owned here, not by the window's job.</summary>
    public Texture2D result;

    /// <summary>Which capture mode the pixels above were taken with, so a slow response can be
    /// checked against the live preview mode before it is applied.</summary>
    public bool usedClay;

    /// <summary>Attempt counter for this shot; starts at zero.</summary>
    public int attempts;

    /// <summary>Viewport rect the result gets slotted into.</summary>
    public Rect region;

    /// <summary>The view - angle, distance, look target, FOV - the capture was taken with.</summary>
    public NanoBananaViewAnchor view = new NanoBananaViewAnchor();

    /// <summary>
    /// True only while this shot still holds the texture; Dispose clears it.
    /// </summary>
    public bool HasResult => result != null;

    public void CaptureViewState(OrbitCamera orbit, Camera cam)
    {
        view.CaptureFrom(orbit, cam);
    }

    /// <summary>Moves the live view back to this shot's angle. Returns whether that worked;
    /// <paramref name="refusal"/> says why when it did not.</summary>
    public bool TryRestoreView(OrbitCamera orbit, Camera cam, out string refusal)
    {
        return view.TryRestore(orbit, cam, out refusal);
    }

    /// <summary>Server's result, any earlier result destroyed.</summary>
    public void SetResult(Texture2D newResult)
    {
        // Setting the same texture again does not destroy it.
        if (result != null && result != newResult) Object.Destroy(result);
        result = newResult;
    }

    /// <summary>Destroys both textures and clears the fields. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (capture != null) { Object.Destroy(capture); capture = null; }
        if (result != null) { Object.Destroy(result); result = null; }
    }
}
