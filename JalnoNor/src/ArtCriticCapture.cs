using UnityEngine;

/// <summary>
/// Takes the Art Critic's snapshots of the viewport: lit (as the scene is shown) and unlit (the
/// paint's own colours, no lighting), at a fixed analysis size.
/// </summary>
public class ArtCriticCapture : MonoBehaviour
{
    public ScreenshotCapture screenshotCapture;
    public int size = 512;

    public Texture2D Capture(bool unlit)
    {
        if (screenshotCapture == null) screenshotCapture = FindObjectOfType<ScreenshotCapture>(true);
        if (screenshotCapture == null) return null;
        float side = Mathf.Min(Screen.width, Screen.height);
        Rect region = new Rect((Screen.width - side) * 0.5f, (Screen.height - side) * 0.5f, side, side);
        return unlit ? screenshotCapture.RenderRegionAlbedo(region, size) : screenshotCapture.RenderRegion(region, size);
    }
}
