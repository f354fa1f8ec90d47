/*
 * Supplies 64x64 icon textures for docked list rows, one public method per factory. Each method
 * returns a PNG from Resources/Icons when one loads, and otherwise draws a white-on-transparent
 * mark procedurally and caches it. The drawing goes through shared steps: NewCanvas gives a blank
 * pixel array, Dot, Line and Rect paint into it, and Bake uploads it as a texture. A loaded PNG is
 * not cached, so Resources.Load runs on every call, while each procedural fallback is built once
 * and then reused from its static field.
 */
using UnityEngine;

/// <summary>
/// The docked list rows' icons, for the factories whose model thumbnails would
/// otherwise show the object instead of the tool (flat quads: the pattern grid
/// and the texture frame). A PNG under Resources/Icons is used when present;
/// otherwise these procedural marks stand in.
/// </summary>
public static class FactoryDockIcons
{
    /// <summary>
    /// Lazily built fallbacks; null until their method first finds no PNG.
    /// </summary>
    static Texture2D patternFallback, textureFallback, furFallback, scaleFallback,
        rustFallback, featherFallback, mpbrFallback;

    /// <summary>3x3 grid of squares - the pattern factory's pixel cells.</summary>
    public static Texture2D PatternFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/patternfactory");
        if (file != null) return file;
        if (patternFallback != null) return patternFallback;
        var px = NewCanvas();
        // Three 16 px cells with two 4 px gaps span 56 px, so origin is (64 - 56) / 2 = 4 and the
        // cells start at 4, 24 and 44, centring the grid.
        int cell = 16, gap = 4, origin = (64 - (cell * 3 + gap * 2)) / 2;
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
            {
                int x = origin + col * (cell + gap), y = origin + row * (cell + gap);
                Rect(px, x, y, x + cell - 1, y + cell - 1, 2);
            }
        patternFallback = Bake(px);
        return patternFallback;
    }

    /// <summary>A framed square with a couple of grain specks - the texture presets.</summary>
    public static Texture2D TextureFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/texturefactory");
        if (file != null) return file;
        if (textureFallback != null) return textureFallback;
        var px = NewCanvas();
        Rect(px, 10, 10, 53, 53, 3);
        // Tiny deterministic speck pattern.
        var rng = new System.Random(20260909);
        for (int i = 0; i < 90; i++)
        {
            // Next(30) gives 0..29, so specks land in 17..46, inside the frame drawn from 10 to
            // 53.
            int x = 17 + rng.Next(30), y = 17 + rng.Next(30);
            Dot(px, x, y);
            if ((i % 2) == 0) Dot(px, x + 1, y);
        }
        textureFallback = Bake(px);
        return textureFallback;
    }

    /// <summary>Fur factory: three rows of slanted hair strokes.</summary>
    public static Texture2D FurFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/furfactory");
        if (file != null) return file;
        if (furFallback != null) return furFallback;
        var px = NewCanvas();
        Rect(px, 10, 10, 53, 53, 3);
        for (int tuft = 0; tuft < 3; tuft++)
        {
            int baseY = 20 + tuft * 11;
            // Odd rows shift right by 4: row 0 strokes start at x 16, 24, 32, 40 and row 1 at 20,
            // 28, 36, 44.
            int lean = (tuft % 2) * 4;
            for (int s = 0; s < 4; s++)
            {
                int x = 16 + lean + s * 8;
                if (x > 44) continue;
                // Because y grows downward on the canvas, each stroke rises to the right, from (x,
                // baseY + 8) to (x + 6, baseY).
                Line(px, x, baseY + 8, x + 6, baseY, 1);
            }
        }
        furFallback = Bake(px);
        return furFallback;
    }

    /// <summary>Scale factory: three rows of overlapping arcs (shingles).</summary>
    public static Texture2D ScaleFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/scalefactory");
        if (file != null) return file;
        if (scaleFallback != null) return scaleFallback;
        var px = NewCanvas();
        Rect(px, 10, 10, 53, 53, 3);
        for (int row = 0; row < 3; row++)
        {
            int cy = 20 + row * 10, shift = (row % 2) * 5;
            for (int c = 0; c < 4; c++)
            {
                int cx = 17 + shift + c * 10;
                // On the shifted middle row the fourth arc would sit at cx 52, so it is skipped
                // and that row has three arcs.
                if (cx > 47) continue;
                for (int a = 0; a <= 180; a += 6)
                {
                    double rad = a * System.Math.PI / 180.0;
                    int x = cx + (int)System.Math.Round(5 * System.Math.Cos(rad));
                    // Sin is non-negative over 0..180 degrees and y points down, so each arc is
                    // the lower half of a radius-5 circle; the two dots per step thicken it to 2
                    // px.
                    int y = cy + (int)System.Math.Round(5 * System.Math.Sin(rad));
                    Dot(px, x, y); Dot(px, x, y + 1);
                }
            }
        }
        scaleFallback = Bake(px);
        return scaleFallback;
    }

    /// <summary>Rust factory: three dripping blobs.</summary>
    public static Texture2D RustFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/rustfactory");
        if (file != null) return file;
        if (rustFallback != null) return rustFallback;
        var px = NewCanvas();
        Rect(px, 10, 10, 53, 53, 3);
        int[] drip = { 22, 14, 26, 18 };
        // Draws four blobs at x 18, 27, 36 and 45, each with its own drip length from the array.
        for (int blob = 0; blob < 4; blob++)
        {
            int bx = 18 + blob * 9;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    if (dx * dx + dy * dy <= 5) Dot(px, bx + dx, 19 + dy);
            Line(px, bx, 23, bx, 23 + drip[blob], 0);
            Dot(px, bx + 1, 23 + drip[blob]); Dot(px, bx, 24 + drip[blob]);
        }
        rustFallback = Bake(px);
        return rustFallback;
    }

    /// <summary>Feather factory: a quill with barbs.</summary>
    public static Texture2D FeatherFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/featherfactory");
        if (file != null) return file;
        if (featherFallback != null) return featherFallback;
        var px = NewCanvas();
        Rect(px, 10, 10, 53, 53, 3);
        Line(px, 18, 46, 46, 17, 0);                 // quill
        for (int b = 1; b < 9; b++)
        {
            int x = 18 + b * 28 / 9, y = 46 - b * 29 / 9;
            // Barbs are 8 px long for b 1..5, then shorten to 6, 4 and 2 toward the tip.
            int len = b < 6 ? 8 : 8 - (b - 5) * 2;
            Line(px, x, y, x + len / 3, y - len, 0); // barb up-right
            Line(px, x, y, x + len, y - len / 3, 0); // barb right
        }
        featherFallback = Bake(px);
        return featherFallback;
    }

    /// <summary>Modular PBR channel tree: two branches and leaves.</summary>
    public static Texture2D ModularPbrFactoryIcon()
    {
        var file = Resources.Load<Texture2D>("Icons/mpbrfactory");
        if (file != null) return file;
        if (mpbrFallback != null) return mpbrFallback;
        var px = NewCanvas();
        Line(px, 24, 8, 55, 8, 1);     // top bar
        Line(px, 55, 8, 55, 39, 1);    // down the right side
        Line(px, 16, 16, 47, 16, 1);   // second bar
        Line(px, 47, 16, 47, 47, 1);   // down
        Line(px, 16, 16, 16, 24, 1);   // left branch to the leaf
        Line(px, 40, 47, 47, 47, 1);   // middle branch to the leaf
        Rect(px, 8, 24, 39, 55, 3);    // leaf
        mpbrFallback = Bake(px);
        return mpbrFallback;
    }

    private static Color32[] NewCanvas(int size = 64)
    {
        // Color32 defaults to (0, 0, 0, 0), so the canvas starts fully transparent.
        var px = new Color32[size * size];
        return px;
    }

    private static void Dot(Color32[] px, int x, int y)
    {
        // Out-of-range points are dropped, so shapes near the edge are clipped instead of wrapping
        // or throwing; the hardcoded 64 means the canvas must be 64x64.
        if (x < 0 || x >= 64 || y < 0 || y >= 64) return;
        // Rows are stored bottom-up in the texture, so flipping y makes y = 0 the top row of the
        // icon as displayed.
        px[(63 - y) * 64 + x] = new Color32(255, 255, 255, 255);
    }

    /// <summary>Straight line, 2 * halfW + 1 pixels wide.</summary>
    private static void Line(Color32[] px, int x0, int y0, int x1, int y1, int halfW)
    {
        // Taking the longer axis as the step count gives one stamp per pixel along the major axis,
        // with no gaps.
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int i = 0; i <= steps; i++)
        {
            // Max(1, steps) avoids division by zero when both endpoints coincide; then the loop
            // runs once and stamps a single point.
            int cx = x0 + (x1 - x0) * i / Mathf.Max(1, steps);
            int cy = y0 + (y1 - y0) * i / Mathf.Max(1, steps);
            for (int dy = -halfW; dy <= halfW; dy++)
                for (int dx = -halfW; dx <= halfW; dx++)
                    Dot(px, cx + dx, cy + dy);
        }
    }

    private static void Rect(Color32[] px, int x0, int y0, int x1, int y1, int thickness)
    {
        // Integer halving means thickness 2 and 3 both give halfW 1, a 3 px border, and thickness
        // 1 gives a 1 px border.
        int h = Mathf.Max(0, thickness / 2);
        Line(px, x0, y0, x1, y0, h);   // top
        Line(px, x0, y1, x1, y1, h);   // bottom
        Line(px, x0, y0, x0, y1, h);   // left
        Line(px, x1, y0, x1, y1, h);   // right
    }

    private static Texture2D Bake(Color32[] px)
    {
        const int size = 64;
        // No mipmaps are made, so Apply uploads only the full-size 64x64 level.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
