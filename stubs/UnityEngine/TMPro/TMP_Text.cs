// Stand-in for TMPro.TMP_Text (TextMeshPro package, not available here): keeps text and style; ForceMeshUpdate lays the glyphs out
// from the source font's metrics (FontRaster), and a camera's Render draws them (DrawInto), since text strips are rendered by camera.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        // Glyph placements are kept at this raster size; one em is fontSize / 10 local units.
        const int LayoutPixels = 64;

        struct Placed
        {
            public char c;
            public float penX;
            public float baseline;
        }

        string content = "";
        readonly TMP_TextInfo info = new TMP_TextInfo();
        readonly List<Placed> placed = new List<Placed>();
        Bounds bounds;
        float layoutEm;

        public virtual string text
        {
            get => content;
            set => content = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public TMP_TextInfo textInfo => info;
        public Bounds textBounds => bounds;

        /// <summary>
        /// Glyphs come only from the font asset's source font file at normal style, and with no
        /// font nothing is laid out or drawn, whereas TextMeshPro draws from the asset's atlas and
        /// falls back to its default font asset when none is set.
        /// </summary>
        FontRaster Raster() => font != null && font.sourceFontFile != null ? FontRaster.For(font.sourceFontFile.name, FontStyle.Normal) : null;

        // Lines are stacked down from y = 0 and aligned left, centre or right on x = 0; character spacing and
        // line spacing add hundredths of an em, as TextMeshPro counts them.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored and textWrappingMode is never read: lines break only at
            // newline characters, never at a width as in TextMeshPro, and rich-text tags are laid
            // out as literal characters instead of being parsed.
            placed.Clear();
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            info.lineCount = 0;
            info.lineInfo = new TMP_LineInfo[0];
            FontRaster raster = Raster();
            if (raster == null || content.Length == 0)
            {
                return;
            }
            float em = fontSize * 0.1f;
            float unit = em / LayoutPixels;
            layoutEm = em;
            string[] lines = content.Replace("\r\n", "\n").Split('\n');
            float[] widths = new float[lines.Length];
            float widest = 0f;
            for (int l = 0; l < lines.Length; l++)
            {
                foreach (char c in lines[l])
                {
                    // Advances are summed with no kerning, unlike TextMeshPro, which applies the
                    // font's kerning.
                    widths[l] += raster.Get(c, LayoutPixels).advance * unit + characterSpacing * 0.01f * em;
                }
                widest = Mathf.Max(widest, widths[l]);
            }
            float ascent = raster.Ascent(LayoutPixels) * unit, descent = raster.Descent(LayoutPixels) * unit;
            float step = raster.LineSpacing(LayoutPixels) * unit + lineSpacing * 0.01f * em;
            // Only lineCount and each line's ascender and descender are filled in textInfo,
            // whereas TextMeshPro also fills character, word and mesh data.
            info.lineCount = lines.Length;
            info.lineInfo = new TMP_LineInfo[lines.Length];
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int l = 0; l < lines.Length; l++)
            {
                float baseline = -ascent - l * step;
                info.lineInfo[l].ascender = baseline + ascent;
                info.lineInfo[l].descender = baseline - descent;
                // Only the horizontal part of the alignment is used, so top, middle and bottom
                // never move the lines, while TextMeshPro aligns the text within its rect.
                float pen = Start(widths[l], widest);
                foreach (char c in lines[l])
                {
                    FontRaster.Glyph g = raster.Get(c, LayoutPixels);
                    placed.Add(new Placed { c = c, penX = pen, baseline = baseline });
                    if (g.width > 0)
                    {
                        Vector3 lo = new Vector3(pen + g.left * unit, baseline + (g.top - g.height) * unit, 0f);
                        Vector3 hi = new Vector3(lo.x + g.width * unit, baseline + g.top * unit, 0f);
                        min = any ? Vector3.Min(min, lo) : lo;
                        max = any ? Vector3.Max(max, hi) : hi;
                        any = true;
                    }
                    pen += g.advance * unit + characterSpacing * 0.01f * em;
                }
            }
            if (any)
            {
                bounds.SetMinMax(min, max);
            }
        }

        float Start(float width, float widest)
        {
            switch (alignment)
            {
                case TextAlignmentOptions.Left:
                case TextAlignmentOptions.TopLeft:
                case TextAlignmentOptions.BottomLeft:
                    return -widest * 0.5f;
                case TextAlignmentOptions.Right:
                case TextAlignmentOptions.TopRight:
                case TextAlignmentOptions.BottomRight:
                    return widest * 0.5f - width;
                default:
                    return -width * 0.5f;
            }
        }

        // Draws the laid-out glyphs into the target in the text's colour, blended over what is there. Glyphs
        // are rasterised at the size one em takes on the target, and mapped through the camera's view.
        internal void DrawInto(Camera cam, PixelBuffer target)
        {
            FontRaster raster = Raster();
            if (raster == null || placed.Count == 0 || target == null)
            {
                return;
            }
            Transform t = transform;
            Vector2 o = Screen(cam, target, t.TransformPoint(Vector3.zero));
            Vector2 up = Screen(cam, target, t.TransformPoint(new Vector3(0f, layoutEm, 0f)));
            int px = Mathf.Clamp(Mathf.RoundToInt((up - o).magnitude), 4, 512);
            float unit = layoutEm / px;
            Color tint = color;
            foreach (Placed p in placed)
            {
                FontRaster.Glyph g = raster.Get(p.c, px);
                if (g.width == 0)
                {
                    continue;
                }
                float x0 = p.penX + g.left * unit, x1 = x0 + g.width * unit;
                float y1 = p.baseline + g.top * unit, y0 = y1 - g.height * unit;
                Vector2 a = Screen(cam, target, t.TransformPoint(new Vector3(x0, y0, 0f)));
                Vector2 b = Screen(cam, target, t.TransformPoint(new Vector3(x1, y0, 0f)));
                Vector2 c = Screen(cam, target, t.TransformPoint(new Vector3(x0, y1, 0f)));
                DrawGlyph(g, a, b - a, c - a, tint, target);
            }
        }

        static Vector2 Screen(Camera cam, PixelBuffer target, Vector3 world)
        {
            Vector3 v = cam.WorldToViewportPoint(world);
            return new Vector2(v.x * target.width, v.y * target.height);
        }

        // The glyph's bottom-left corner lands at a, and its width and height run along du and dv.
        static void DrawGlyph(FontRaster.Glyph g, Vector2 a, Vector2 du, Vector2 dv, Color tint, PixelBuffer target)
        {
            float det = du.x * dv.y - du.y * dv.x;
            if (Mathf.Abs(det) < 1e-6f)
            {
                return;
            }
            Vector2 b = a + du, c = a + dv, d = a + du + dv;
            int xMin = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x))));
            int xMax = Mathf.Min(target.width - 1, Mathf.CeilToInt(Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x))));
            int yMin = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y))));
            int yMax = Mathf.Min(target.height - 1, Mathf.CeilToInt(Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y))));
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    float rx = x + 0.5f - a.x, ry = y + 0.5f - a.y;
                    float u = (rx * dv.y - ry * dv.x) / det;
                    float v = (du.x * ry - du.y * rx) / det;
                    if (u < 0f || u > 1f || v < 0f || v > 1f)
                    {
                        continue;
                    }
                    float cover = Coverage(g, u * g.width - 0.5f, (1f - v) * g.height - 0.5f) * tint.a;
                    if (cover <= 0f)
                    {
                        continue;
                    }
                    Color dst = target.Get(x, y);
                    Color src = new Color(tint.r, tint.g, tint.b, 1f);
                    Color rgb = src * cover + dst * (1f - cover);
                    rgb.a = cover + dst.a * (1f - cover);
                    target.Set(x, y, rgb);
                }
            }
        }

        static float Coverage(FontRaster.Glyph g, float x, float y)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float top = Mathf.Lerp(Alpha(g, x0, y0), Alpha(g, x0 + 1, y0), fx);
            float bottom = Mathf.Lerp(Alpha(g, x0, y0 + 1), Alpha(g, x0 + 1, y0 + 1), fx);
            return Mathf.Lerp(top, bottom, fy);
        }

        static float Alpha(FontRaster.Glyph g, int x, int y)
        {
            if (x < 0 || y < 0 || x >= g.width || y >= g.height)
            {
                return 0f;
            }
            return g.alpha[y * g.width + x] / 255f;
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
