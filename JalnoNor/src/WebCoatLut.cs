using UnityEngine;

/// <summary>
/// The coat colour palette: 32 levels per channel in one small RGBA32 texture, so the tube's
/// manual UV0 can look a cell's colour up - one material and one mesh for a web of many
/// colours together.
///
/// Red runs across each 32x32 brick, green down it, and blue picks the brick (8 across, 4 down).
/// </summary>
public static class WebCoatLut
{
    public const int Levels = 32;                 // per channel
    public const int Width = Levels * 8;          // 8 bricks across
    public const int Height = Levels * 4;         // 4 bricks down

    static Texture2D tex;

    public static Texture2D Texture()
    {
        if (tex != null) return tex;

        tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false)
        {
            name = "WebCoat_baseColor",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };

        var px = new Color32[Width * Height];
        for (int b = 0; b < Levels; b++)
        for (int g = 0; g < Levels; g++)
        for (int r = 0; r < Levels; r++)
        {
            // Blue's low three bits pick the brick column and the rest the row: blue 10 lands in
            // column 2, row 1.
            int u = r + Levels * (b % 8), v = g + Levels * (b / 8);
            px[v * Width + u] = new Color32(Q(r), Q(g), Q(b), 255);
        }
        tex.SetPixels32(px);

        // no mipmaps; the texture stays readable
        tex.Apply(false, false);
        return tex;
    }

    static byte Q(int level) { return (byte)Mathf.RoundToInt(level * 255f / (Levels - 1)); }
    /// <summary>
    /// A channel maps to the nearest of 32 levels, e.g. 0.5 rounds 15.5 up to level 16.
    /// </summary>
    static int L(float v) { return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(v) * (Levels - 1)), 0, Levels - 1); }

    /// <summary>Texel centre of a colour in the palette texture, used as UV0.</summary>
    public static Vector2 UV(Color c)
    {
        int r = L(c.r), g = L(c.g), b = L(c.b);
        int u = r + Levels * (b % 8), v = g + Levels * (b / 8);
        // Half a texel offset lands on the texel centre so point filtering never reads a
        // neighbour.
        return new Vector2((u + 0.5f) / Width, (v + 0.5f) / Height);
    }

    /// <summary>Packed palette index of a colour, used to break runs at colour changes.</summary>
    public static int Id(Color c) { return (L(c.r) << 10) | (L(c.g) << 5) | L(c.b); }
}
