// Rasterises a font's glyphs on the CPU through Mono's System.Drawing (libgdiplus, fonts found by fontconfig), for the Font and TextMeshPro stand-ins (Unity engine not available here).
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SD = System.Drawing;

namespace UnityEngine
{
    internal sealed class FontRaster
    {
        // One glyph's coverage: rows from the top down. left is the pen-to-bitmap offset and top the
        // height of the bitmap's top row above the baseline, both in pixels.
        internal sealed class Glyph
        {
            public int width;
            public int height;
            public float left;
            public float top;
            public float advance;
            public byte[] alpha = new byte[0];
        }

        static readonly Dictionary<string, FontRaster> byFont = new Dictionary<string, FontRaster>();

        readonly SD.FontFamily family;
        readonly SD.FontStyle style;
        readonly Dictionary<long, Glyph> glyphs = new Dictionary<long, Glyph>();
        // The font file's own ascender and descender (its 'hhea' table) as shares of the em, as text
        // layout reads them, and where libgdiplus puts the baseline below a path's origin; GDI's cell
        // metrics (the Windows ones) stand in when the file is not known.
        float lineAscent = -1f, lineDescent = -1f;

        FontRaster(SD.FontFamily family, SD.FontStyle style)
        {
            this.family = family;
            this.style = family.IsStyleAvailable(style) ? style : SD.FontStyle.Regular;
        }

        // A font file path is read for its family and style; any other name is taken as a family name.
        public static FontRaster For(string fontName, FontStyle requested)
        {
            string key = (fontName ?? "") + "|" + requested;
            FontRaster raster;
            if (byFont.TryGetValue(key, out raster))
            {
                return raster;
            }
            string familyName = fontName;
            string styleName = "";
            if (!string.IsNullOrEmpty(fontName) && File.Exists(fontName))
            {
                OSFontFile file = OSFontFile.Read(fontName);
                if (file != null)
                {
                    familyName = file.family;
                    styleName = file.style ?? "";
                }
            }
            SD.FontStyle s = SD.FontStyle.Regular;
            if (styleName.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0 || requested == FontStyle.Bold || requested == FontStyle.BoldAndItalic)
            {
                s |= SD.FontStyle.Bold;
            }
            if (styleName.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || styleName.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0
                || requested == FontStyle.Italic || requested == FontStyle.BoldAndItalic)
            {
                s |= SD.FontStyle.Italic;
            }
            SD.FontFamily family;
            try
            {
                family = string.IsNullOrEmpty(familyName) ? SD.FontFamily.GenericSansSerif : new SD.FontFamily(familyName);
            }
            catch (ArgumentException)
            {
                family = SD.FontFamily.GenericSansSerif;
            }
            raster = new FontRaster(family, s);
            if (!string.IsNullOrEmpty(fontName) && File.Exists(fontName))
            {
                raster.ReadLineMetrics(fontName);
            }
            byFont[key] = raster;
            return raster;
        }

        float Em => family.GetEmHeight(style);

        public float Ascent(float size) => lineAscent >= 0f ? size * lineAscent : size * family.GetCellAscent(style) / Em;

        public float Descent(float size) => lineDescent >= 0f ? size * lineDescent : size * family.GetCellDescent(style) / Em;

        void ReadLineMetrics(string file)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
                {
                    long head = OSFontFile.TableOffset(r, "head"), hhea = OSFontFile.TableOffset(r, "hhea");
                    if (head < 0 || hhea < 0)
                    {
                        return;
                    }
                    r.BaseStream.Position = head + 18;
                    float em = Math.Max(1, OSFontFile.U16(r));
                    r.BaseStream.Position = hhea + 4;
                    lineAscent = (short)OSFontFile.U16(r) / em;
                    lineDescent = -(short)OSFontFile.U16(r) / em;
                }
            }
            catch (IOException)
            {
            }
        }

        public float LineSpacing(float size) => size * family.GetLineSpacing(style) / Em;

        public Glyph Get(char c, int size)
        {
            size = Mathf.Clamp(size, 1, 1024);
            long key = ((long)c << 16) | (long)size;
            Glyph g;
            if (!glyphs.TryGetValue(key, out g))
            {
                g = Rasterise(c, size);
                glyphs[key] = g;
            }
            return g;
        }

        // The advance is the step a following "H" takes: the right edge of c+"H" less that of "H".
        Glyph Rasterise(char c, int size)
        {
            Glyph g = new Glyph();
            g.advance = Mathf.Max(0f, RightEdge(c + "H", size) - RightEdge("H", size));
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                return g;
            }
            using (GraphicsPath path = Path(c.ToString(), size))
            {
                SD.RectangleF b = path.GetBounds();
                if (path.PointCount == 0 || b.Width <= 0f || b.Height <= 0f)
                {
                    return g;
                }
                int x0 = Mathf.FloorToInt(b.X) - 1, y0 = Mathf.FloorToInt(b.Y) - 1;
                int w = Mathf.CeilToInt(b.Right) + 1 - x0, h = Mathf.CeilToInt(b.Bottom) + 1 - y0;
                byte[] cover = new byte[w * h];
                using (SD.Bitmap bmp = new SD.Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (SD.Graphics gr = SD.Graphics.FromImage(bmp))
                    {
                        gr.Clear(SD.Color.Transparent);
                        gr.SmoothingMode = SmoothingMode.AntiAlias;
                        gr.TranslateTransform(-x0, -y0);
                        gr.FillPath(SD.Brushes.White, path);
                    }
                    BitmapData data = bmp.LockBits(new SD.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    byte[] row = new byte[w * 4];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < w; x++)
                        {
                            cover[y * w + x] = row[x * 4 + 3];
                        }
                    }
                    bmp.UnlockBits(data);
                }
                Crop(g, cover, w, h, x0, y0, Ascent(size));
            }
            return g;
        }

        // Keeps only the rows and columns that hold drawn pixels.
        static void Crop(Glyph g, byte[] cover, int w, int h, int x0, int y0, float ascent)
        {
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (cover[y * w + x] == 0)
                    {
                        continue;
                    }
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            if (maxX < 0)
            {
                return;
            }
            g.width = maxX - minX + 1;
            g.height = maxY - minY + 1;
            g.alpha = new byte[g.width * g.height];
            for (int y = 0; y < g.height; y++)
            {
                Buffer.BlockCopy(cover, (minY + y) * w + minX, g.alpha, y * g.width, g.width);
            }
            g.left = x0 + minX;
            g.top = ascent - (y0 + minY);
        }

        float RightEdge(string s, int size)
        {
            using (GraphicsPath path = Path(s, size))
            {
                return path.PointCount == 0 ? 0f : path.GetBounds().Right;
            }
        }

        // The path's layout origin is the top of the line; the baseline lies one ascent below it.
        GraphicsPath Path(string s, int size)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddString(s, family, (int)style, size, SD.PointF.Empty, SD.StringFormat.GenericTypographic);
            return path;
        }
    }
}
