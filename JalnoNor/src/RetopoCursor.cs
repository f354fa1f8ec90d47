using UnityEngine;

// The retopo cursor's texture: a plus sign with its own dark outline, drawn
// in code rather than loaded from a file, so it cannot go missing in a
// build.
public static class RetopoCursor
{
    static Texture2D crosshairTex;

    // Where the click lands, in texture pixels.
    public static Vector2 Hotspot(Texture2D tex)
    {
        if (tex == null) return Vector2.zero;
        // 32x32 gives (16,16), which lies inside the empty ring around the centre.
        return new Vector2(tex.width * 0.5f, tex.height * 0.5f);
    }

    // A 32x32 plus with a dark outline: a white cross is invisible against
    // pale surfaces, and a black one against dark backgrounds. The arms
    // leave an empty ring around the centre, where the hotspot sits.
    public static Texture2D Crosshair()
    {
        // Built once and shared; every caller gets the same texture.
        if (crosshairTex != null) return crosshairTex;

        const int size = 32;
        // 15.5, so the cross is symmetric on an even-sized grid with no single centre pixel.
        const float centre = (size - 1) * 0.5f;
        const float half = 1f;          // arm half-thickness
        const float gap = 3.5f;         // empty ring around the hotspot
        const float reach = 11f;        // how far an arm runs from it

        bool[] on = new bool[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - centre;
                float dy = y - centre;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool hit = false;
                // Pixels within 1 of the vertical axis and 3.5 to 11 from the centre form the
                // vertical arm.
                if (Mathf.Abs(dx) <= half && r >= gap && r <= reach) hit = true;
                if (Mathf.Abs(dy) <= half && r >= gap && r <= reach) hit = true;
                on[y * size + x] = hit;
            }
        }

        crosshairTex = Bake(on, size);
        return crosshairTex;
    }

    // White fill plus a one-pixel, semi-transparent black rim, as an RGBA32
    // texture with bilinear filtering and clamped edges.
    static Texture2D Bake(bool[] on, int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        Color32[] px = new Color32[size * size];
        Color32 clear = new Color32(0, 0, 0, 0);
        Color32 outline = new Color32(0, 0, 0, 170);
        Color32 fill = new Color32(255, 255, 255, 255);

        for (int i = 0; i < px.Length; i++) px[i] = clear;

        // Outline first, then fill over it, so the fill is never rimmed from
        // the inside.
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (on[y * size + x]) continue;
                // Only pixels outside the shape are rimmed, so the outline surrounds the cross
                // instead of eating into it.
                if (NearSet(on, size, x, y)) px[y * size + x] = outline;
            }
        }
        for (int i = 0; i < px.Length; i++)
            if (on[i]) px[i] = fill;

        tex.SetPixels32(px);
        // No mipmaps, and the texture stays readable.
        tex.Apply(false, false);
        return tex;
    }

    static bool NearSet(bool[] on, int size, int x, int y)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            int yy = y + oy;
            if (yy < 0 || yy >= size) continue;
            for (int ox = -1; ox <= 1; ox++)
            {
                int xx = x + ox;
                if (xx < 0 || xx >= size) continue;
                if (on[yy * size + xx]) return true;
            }
        }
        return false;
    }
}
