using UnityEngine;

/// <summary>
/// Icons of the Guides tool, drawn on the 64x64 grid the sculpt icons use.
/// </summary>
public static class GuideGlyphs
{
    private static Texture2D toolIcon;

    /// <summary>A frame with rulers along two edges and one horizontal and one vertical guide crossing it.</summary>
    public static Texture2D ToolIcon()
    {
        if (toolIcon != null) return toolIcon;
        Color32[] px = new Color32[64 * 64];
        float[] fx = { 8f, 56f, 56f, 8f, 8f };
        float[] fy = { 8f, 8f, 56f, 56f, 8f };
        SculptIconPainter.Poly(px, fx, fy, 1.2f);
        for (int i = 0; i < 5; i++)
        {
            float t = 16f + i * 9f;
            SculptIconPainter.Line(px, t, 56f, t, 50f, 1f);
            SculptIconPainter.Line(px, 8f, t, 14f, t, 1f);
        }
        for (float x = 12f; x < 54f; x += 8f) SculptIconPainter.Line(px, x, 30f, x + 4f, 30f, 1.3f);
        for (float y = 12f; y < 54f; y += 8f) SculptIconPainter.Line(px, 38f, y, 38f, y + 4f, 1.3f);
        toolIcon = SculptIconPainter.Finish(px);
        return toolIcon;
    }
}
