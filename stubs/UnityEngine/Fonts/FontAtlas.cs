// The glyph texture of a Font stand-in (Unity engine not available here): requested glyphs packed in rows into an Alpha8 texture, which grows and is packed again when full.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Caches glyphs keyed by character, pixel size and style, placing them left to right in rows,
    /// each in a cell one pixel larger than the glyph. When a glyph does not fit, including one
    /// wider than the texture, the side doubles from 256 until all glyphs fit, and every glyph is
    /// placed and drawn again on a new texture. UV rects returned by TryGet before that, and any
    /// reference to the old texture, then no longer match.
    /// </summary>
    internal sealed class FontAtlas
    {
        sealed class Entry
        {
            public FontRaster.Glyph glyph;
            public int x;
            public int y;
        }

        const int Pad = 1;

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        readonly List<Entry> order = new List<Entry>();
        int size = 256;
        int penX, penY, rowHeight;

        public Texture2D texture;

        static string Key(char c, int pixelSize, FontStyle style) => (int)c + ":" + pixelSize + ":" + (int)style;

        public bool Has(char c, int pixelSize, FontStyle style) => entries.ContainsKey(Key(c, pixelSize, style));

        public void Add(char c, int pixelSize, FontStyle style, FontRaster.Glyph glyph)
        {
            string key = Key(c, pixelSize, style);
            if (entries.ContainsKey(key))
            {
                return;
            }
            Entry e = new Entry { glyph = glyph };
            entries[key] = e;
            order.Add(e);
            if (!Place(e))
            {
                Repack();
            }
            else
            {
                Draw(e);
                texture.Apply();
            }
        }

        public bool TryGet(char c, int pixelSize, FontStyle style, out FontRaster.Glyph glyph, out Rect uv)
        {
            Entry e;
            if (!entries.TryGetValue(Key(c, pixelSize, style), out e))
            {
                glyph = null;
                uv = new Rect();
                return false;
            }
            glyph = e.glyph;
            uv = new Rect(e.x / (float)size, e.y / (float)size, e.glyph.width / (float)size, e.glyph.height / (float)size);
            return true;
        }

        bool Place(Entry e)
        {
            if (texture == null)
            {
                texture = new Texture2D(size, size, TextureFormat.Alpha8, false);
                texture.name = "Font Texture";
                texture.SetPixels32(new Color32[size * size]);
            }
            int w = e.glyph.width + Pad, h = e.glyph.height + Pad;
            if (penX + w > size)
            {
                penX = 0;
                penY += rowHeight;
                rowHeight = 0;
            }
            if (w > size || penY + h > size)
            {
                return false;
            }
            e.x = penX;
            e.y = penY;
            penX += w;
            rowHeight = Mathf.Max(rowHeight, h);
            return true;
        }

        // Doubles the texture until every glyph fits, then draws them all again at their new places.
        void Repack()
        {
            while (true)
            {
                size *= 2;
                texture = null;
                penX = penY = rowHeight = 0;
                bool fits = true;
                foreach (Entry e in order)
                {
                    if (!Place(e))
                    {
                        fits = false;
                        break;
                    }
                }
                if (fits)
                {
                    break;
                }
            }
            foreach (Entry e in order)
            {
                Draw(e);
            }
            texture.Apply();
        }

        // Glyph rows run top down; texture rows bottom up.
        void Draw(Entry e)
        {
            FontRaster.Glyph g = e.glyph;
            for (int y = 0; y < g.height; y++)
            {
                for (int x = 0; x < g.width; x++)
                {
                    texture.SetPixel(e.x + x, e.y + g.height - 1 - y, new Color(1f, 1f, 1f, g.alpha[y * g.width + x] / 255f));
                }
            }
        }
    }
}
