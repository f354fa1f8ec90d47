using UnityEngine;

/// <summary>
/// A height map held on the CPU for displacement: heights 0..1 read bilinearly at a UV, the UV
/// wrapping like a repeating texture.
/// </summary>
public class HeightFieldSampler
{
    private readonly float[] heights;
    private readonly int width;
    private readonly int height;

    /// <summary>Heights from a readable texture's grayscale.</summary>
    public HeightFieldSampler(Texture2D texture)
    {
        width = texture.width;
        height = texture.height;
        Color[] px = texture.GetPixels();
        heights = new float[px.Length];
        for (int i = 0; i < px.Length; i++) heights[i] = 0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b;
    }

    public float Sample(Vector2 uv)
    {
        float x = Repeat01(uv.x) * width - 0.5f;
        float y = Repeat01(uv.y) * height - 0.5f;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        float a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private float At(int x, int y)
    {
        x = ((x % width) + width) % width;
        y = ((y % height) + height) % height;
        return heights[y * width + x];
    }

    private static float Repeat01(float v)
    {
        return v - Mathf.Floor(v);
    }
}
