// Reads one pixel of a paint layer, so a drip runner carries the colour actually painted there.

using UnityEngine;

/// <summary>
/// TryReadLayerPixel copies the texel under uv from the layer's render texture. It fails when there is no
/// layer, or the texel holds no paint (alpha zero), so a runner never stamps a made-up colour.
/// </summary>
public class StreakColorProbe : MonoBehaviour
{
    private Texture2D readback;

    public bool TryReadLayerPixel(RenderTexture rt, Vector2 uv, out Color color)
    {
        color = Color.clear;
        if (rt == null || rt.width <= 0 || rt.height <= 0) return false;
        int x = Mathf.Clamp(Mathf.FloorToInt((uv.x - Mathf.Floor(uv.x)) * rt.width), 0, rt.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt((uv.y - Mathf.Floor(uv.y)) * rt.height), 0, rt.height - 1);
        if (readback == null) readback = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        readback.ReadPixels(new Rect(x, y, 1, 1), 0, 0, false);
        RenderTexture.active = previous;
        color = readback.GetPixel(0, 0);
        return color.a > 1f / 255f;
    }

    private void OnDestroy()
    {
        if (readback != null) Destroy(readback);
    }
}
