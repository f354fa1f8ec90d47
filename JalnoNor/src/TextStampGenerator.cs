using UnityEngine;

/// <summary>
/// Renders text into a stamp texture for TextDecalManager. The font asset's source font puts the
/// glyphs into its font texture (RequestCharactersInTexture); each glyph is copied from there in
/// the chosen colour, lines centred under each other. The stamp is cut to the drawn pixels plus
/// a margin. Generate returns null, with the reason in lastError, when nothing can be drawn.
/// </summary>
public class TextStampGenerator : MonoBehaviour
{
    public string lastError = "";

    /// <summary>Pixel size the glyphs are drawn at (one em).</summary>
    public int glyphPixels = 128;
    /// <summary>Clear border round the text, as a share of glyphPixels.</summary>
    public float margin = 0.08f;
    public int maxSize = 4096;

    public Texture2D Generate(string text, TMPro.TMP_FontAsset font, Color color)
    {
        lastError = "";
        Font source = font != null ? font.sourceFontFile : null;
        if (string.IsNullOrEmpty(text) || source == null)
        {
            lastError = string.IsNullOrEmpty(text) ? "no text" : "the font has no source font to draw with";
            Debug.LogWarning("[TextStamp] not generated: " + lastError + ".");
            return null;
        }
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int size = Mathf.Max(8, glyphPixels);
        source.RequestCharactersInTexture(text.Replace("\n", "").Replace("\r", ""), size, FontStyle.Normal);
        Color32[] atlas = ReadFontTexture(source, out int atlasW, out int atlasH);
        if (atlas == null)
        {
            lastError = "the font texture could not be read";
            Debug.LogWarning("[TextStamp] not generated: " + lastError + ".");
            return null;
        }

        // Pen positions per line, then the drawn glyphs' pixel rectangles give the stamp's size.
        float lineStep = source.lineHeight * size / (float)Mathf.Max(1, source.fontSize);
        int[] widths = new int[lines.Length];
        int widest = 0;
        for (int l = 0; l < lines.Length; l++)
        {
            foreach (char c in lines[l])
                if (source.GetCharacterInfo(c, out CharacterInfo ci, size, FontStyle.Normal)) widths[l] += ci.advance;
            widest = Mathf.Max(widest, widths[l]);
        }
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        for (int l = 0; l < lines.Length; l++)
        {
            int pen = (widest - widths[l]) / 2, baseline = -Mathf.RoundToInt(l * lineStep);
            foreach (char c in lines[l])
            {
                if (!source.GetCharacterInfo(c, out CharacterInfo ci, size, FontStyle.Normal)) continue;
                if (ci.glyphWidth > 0 && ci.glyphHeight > 0)
                {
                    minX = Mathf.Min(minX, pen + ci.minX); maxX = Mathf.Max(maxX, pen + ci.maxX);
                    minY = Mathf.Min(minY, baseline + ci.minY); maxY = Mathf.Max(maxY, baseline + ci.maxY);
                }
                pen += ci.advance;
            }
        }
        if (maxX <= minX || maxY <= minY)
        {
            lastError = "the text has no glyph this font can draw";
            Debug.LogWarning("[TextStamp] not generated: " + lastError + ".");
            return null;
        }
        int pad = Mathf.CeilToInt(size * margin);
        int w = maxX - minX + 2 * pad, h = maxY - minY + 2 * pad;
        if (w > maxSize || h > maxSize)
        {
            lastError = "the text is too long for one stamp";
            Debug.LogWarning("[TextStamp] not generated: " + lastError + ".");
            return null;
        }

        Color32[] px = new Color32[w * h];
        for (int l = 0; l < lines.Length; l++)
        {
            int pen = (widest - widths[l]) / 2, baseline = -Mathf.RoundToInt(l * lineStep);
            foreach (char c in lines[l])
            {
                if (!source.GetCharacterInfo(c, out CharacterInfo ci, size, FontStyle.Normal)) continue;
                DrawGlyph(ci, atlas, atlasW, atlasH, pen + ci.minX - minX + pad, baseline + ci.minY - minY + pad, color, px, w, h);
                pen += ci.advance;
            }
        }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = "TextDecal";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    // The glyph's texels are found between its four uv corners, so a glyph stored turned in the font
    // texture is drawn upright. Coverage is the texture's alpha.
    static void DrawGlyph(CharacterInfo ci, Color32[] atlas, int atlasW, int atlasH, int x0, int y0, Color color, Color32[] px, int w, int h)
    {
        int gw = ci.glyphWidth, gh = ci.glyphHeight;
        for (int y = 0; y < gh; y++)
        {
            float v = (y + 0.5f) / gh;
            for (int x = 0; x < gw; x++)
            {
                float u = (x + 0.5f) / gw;
                Vector2 bottom = Vector2.Lerp(ci.uvBottomLeft, ci.uvBottomRight, u);
                Vector2 top = Vector2.Lerp(ci.uvTopLeft, ci.uvTopRight, u);
                Vector2 uv = Vector2.Lerp(bottom, top, v);
                int ax = Mathf.Clamp((int)(uv.x * atlasW), 0, atlasW - 1), ay = Mathf.Clamp((int)(uv.y * atlasH), 0, atlasH - 1);
                float cover = atlas[ay * atlasW + ax].a / 255f * color.a;
                int tx = x0 + x, ty = y0 + y;
                if (cover <= 0f || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                Color32 old = px[ty * w + tx];
                if (old.a / 255f >= cover) continue;
                px[ty * w + tx] = new Color(color.r, color.g, color.b, cover);
            }
        }
    }

    // The font texture is not readable; it is copied through a render texture and read back.
    static Color32[] ReadFontTexture(Font font, out int width, out int height)
    {
        Texture atlas = font.material != null ? font.material.mainTexture : null;
        width = atlas != null ? atlas.width : 0;
        height = atlas != null ? atlas.height : 0;
        if (atlas == null) return null;
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        RenderTexture prev = RenderTexture.active;
        var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(atlas, rt);
            RenderTexture.active = rt;
            copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            copy.Apply();
            return copy.GetPixels32();
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(copy);
        }
    }
}
