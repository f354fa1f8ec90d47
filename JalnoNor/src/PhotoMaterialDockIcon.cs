using UnityEngine;

/// <summary>
/// Framed icon with a 2x2 grid of squares and a round dot, drawn in white on a transparent background.
/// Returns the <c>Resources/Icons/photomaterial</c> texture when that asset is present; otherwise
/// falls back to a procedurally rasterized version.
/// </summary>
public static class PhotoMaterialDockIcon
{
    public const int Size = 64;

    /// <summary>
    /// Holds only the drawn fallback. A found asset is returned from Resources.Load on every call
    /// and is never cached here.
    /// </summary>
    private static Texture2D cached;

    public static Texture2D Get()
    {
        Texture2D asset = Resources.Load<Texture2D>("Icons/photomaterial");
        if (asset != null) return asset;
        if (cached != null) return cached;
        cached = Draw();
        return cached;
    }

    private static Texture2D Draw()
    {
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.name = "PhotoMaterialDockIcon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[Size * Size];
        // Transparent pixels are white with zero alpha, so bilinear filtering along the edges
        // blends toward white and does not leave a dark fringe.
        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int i = 0; i < px.Length; i++) px[i] = clear;

        // Outline: outer box minus inner box creates a stroked frame.
        float outerX0 = 8f, outerX1 = Size - 8f;      // 8 .. 56
        float outerY0 = 12f, outerY1 = Size - 12f;    // 12 .. 52
        float stroke = 4f;
        float innerX0 = outerX0 + stroke, innerX1 = outerX1 - stroke;
        float innerY0 = outerY0 + stroke, innerY1 = outerY1 - stroke;

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                float fx = x + 0.5f;
                float fy = y + 0.5f;

                // Subtracting the inner rect from the outer rect leaves a 4px stroked ring, and
                // both edges keep their soft falloff.
                float outer = Rect(fx, fy, outerX0, outerX1, outerY0, outerY1);
                float inner = Rect(fx, fy, innerX0, innerX1, innerY0, innerY1);
                float frame = Mathf.Clamp01(outer - inner);

                // 2x2 grid of squares inside the frame; the last one is hollow.
                float dotSize = 9f;
                float gap = 3f;
                // The squares start 4px in from the inner edge on x and 3px on y. Example: x
                // starts at 8+4+4=16, so the first square spans 16..25 and the second 28..37.
                float dotBaseX = outerX0 + stroke + 4f;
                float dotBaseY = outerY0 + stroke + 3f;
                for (int qy = 0; qy < 2; qy++)
                {
                    for (int qx = 0; qx < 2; qx++)
                    {
                        float sx = dotBaseX + qx * (dotSize + gap);
                        float sy = dotBaseY + qy * (dotSize + gap);
                        float s = Rect(fx, fy, sx, sx + dotSize, sy, sy + dotSize);
                        if (qx == 1 && qy == 1)
                        {
                            // The cutout is inset 2.5px on each side, which leaves a roughly
                            // 2.5px-wide outline for the hollow square.
                            float cutout = Rect(fx, fy, sx + 2.5f, sx + dotSize - 2.5f, sy + 2.5f, sy + dotSize - 2.5f);
                            s = Mathf.Clamp01(s - cutout);
                        }
                        // Shapes are merged with max, so where they overlap the alpha never goes
                        // above 1.
                        frame = Mathf.Max(frame, s);
                    }
                }

                // Round dot centred at (45, 42).
                float lineDistance = Vector2.Distance(new Vector2(fx, fy), new Vector2(45f, 42f));
                // The dot has radius 4.5, with alpha falling from 1 to 0 over the last pixel.
                // Example: a distance of 4 gives alpha 0.5.
                float line = Mathf.Clamp01((4.5f - lineDistance));
                frame = Mathf.Max(frame, line);

                if (frame > 0f)
                {
                    // Row index y is written straight into the pixel array. With Unity's SetPixels
                    // row order, y=0 is the bottom row of the texture.
                    px[y * Size + x] = new Color(1f, 1f, 1f, frame);
                }
            }
        }

        tex.SetPixels(px);
        tex.Apply(false);
        return tex;
    }

    // 1 inside the axis-aligned rect, soft 1px edge.
    private static float Rect(float fx, float fy, float x0, float x1, float y0, float y1)
    {
        // Each side ramps over 1px centred on the edge. A pixel centre lying exactly on x0 gets
        // 0.5.
        float dx = Mathf.Min(Mathf.Clamp01(fx - x0 + 0.5f), Mathf.Clamp01(x1 - fx + 0.5f));
        float dy = Mathf.Min(Mathf.Clamp01(fy - y0 + 0.5f), Mathf.Clamp01(y1 - fy + 0.5f));
        return Mathf.Min(dx, dy);
    }
}
