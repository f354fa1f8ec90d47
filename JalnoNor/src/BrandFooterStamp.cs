using UnityEngine;

/// <summary>
/// Stamps the brand footer on Facebook 3D photo exports: a dark bar along the bottom of the colour
/// image with the product name in a small block font, and the same bar in the depth map at one
/// flat depth, so the footer floats level in front of the picture in the 3D viewer.
/// </summary>
public class BrandFooterStamp : MonoBehaviour
{
    public string text = "JALNONOR";
    [Range(0.02f, 0.2f)] public float barHeightFraction = 0.06f;
    public Color barColor = new Color(0.05f, 0.05f, 0.06f, 1f);
    public Color textColor = new Color(0.95f, 0.95f, 0.95f, 1f);
    [Tooltip("Depth value of the bar in the depth map (1 = nearest).")]
    [Range(0f, 1f)] public float barDepth = 1f;

    // 5 x 7 glyphs, one row per string, top row first.
    static readonly string[] A = { "01110", "10001", "10001", "11111", "10001", "10001", "10001" };
    static readonly string[] J = { "00111", "00010", "00010", "00010", "10010", "10010", "01100" };
    static readonly string[] L = { "10000", "10000", "10000", "10000", "10000", "10000", "11111" };
    static readonly string[] N = { "10001", "11001", "10101", "10011", "10001", "10001", "10001" };
    static readonly string[] O = { "01110", "10001", "10001", "10001", "10001", "10001", "01110" };
    static readonly string[] R = { "11110", "10001", "10001", "11110", "10100", "10010", "10001" };

    public bool StampFooter(Texture2D color)
    {
        int bar = BarHeight(color);
        if (bar <= 0) return false;
        Fill(color, bar, barColor);
        int scale = Mathf.Max(1, (bar - 4) / 9);
        int textWidth = text.Length * 6 * scale;
        int x = Mathf.Max(2, (color.width - textWidth) / 2);
        int y = (bar - 7 * scale) / 2;
        foreach (char ch in text.ToUpperInvariant())
        {
            string[] glyph = Glyph(ch);
            if (glyph != null) DrawGlyph(color, glyph, x, y, scale);
            x += 6 * scale;
        }
        color.Apply();
        return true;
    }

    public bool StampDepthBar(Texture2D depth)
    {
        int bar = BarHeight(depth);
        if (bar <= 0) return false;
        Fill(depth, bar, new Color(barDepth, barDepth, barDepth, 1f));
        depth.Apply();
        return true;
    }

    int BarHeight(Texture2D tex)
    {
        if (tex == null || !tex.isReadable || tex.height < 16) return 0;
        return Mathf.Clamp(Mathf.RoundToInt(tex.height * barHeightFraction), 8, tex.height / 4);
    }

    static void Fill(Texture2D tex, int bar, Color c)
    {
        for (int y = 0; y < bar; y++)
            for (int x = 0; x < tex.width; x++)
                tex.SetPixel(x, y, c);
    }

    void DrawGlyph(Texture2D tex, string[] glyph, int x0, int y0, int scale)
    {
        for (int row = 0; row < 7; row++)
        {
            for (int col = 0; col < 5; col++)
            {
                if (glyph[row][col] != '1') continue;
                for (int sy = 0; sy < scale; sy++)
                    for (int sx = 0; sx < scale; sx++)
                    {
                        int x = x0 + col * scale + sx, y = y0 + (6 - row) * scale + sy;
                        if (x >= 0 && x < tex.width && y >= 0 && y < tex.height) tex.SetPixel(x, y, textColor);
                    }
            }
        }
    }

    static string[] Glyph(char c)
    {
        switch (c)
        {
            case 'A': return A;
            case 'J': return J;
            case 'L': return L;
            case 'N': return N;
            case 'O': return O;
            case 'R': return R;
            default: return null;
        }
    }
}
