// Stand-in for UnityEngine.Font (Unity engine, not available here): keeps its name or file; the installed-font list is read from the machine's font folders;
// requested glyphs are rasterised on the CPU (FontRaster) into the font texture that its material holds.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        readonly FontAtlas atlas = new FontAtlas();
        Material fontMaterial;

        FontRaster Raster(FontStyle style) => FontRaster.For(name, style);

        // The size a dynamic font is made at when none is asked for.
        public int fontSize => 16;

        public int ascent => Mathf.RoundToInt(Raster(FontStyle.Normal).Ascent(fontSize));

        public int lineHeight => Mathf.RoundToInt(Raster(FontStyle.Normal).LineSpacing(fontSize));

        public Material material
        {
            get
            {
                if (fontMaterial == null)
                {
                    fontMaterial = new Material(Shader.Find("GUI/Text Shader"));
                }
                atlas.Add(' ', fontSize, FontStyle.Normal, Raster(FontStyle.Normal).Get(' ', fontSize));
                fontMaterial.mainTexture = atlas.texture;
                return fontMaterial;
            }
            set { fontMaterial = value; }
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (string.IsNullOrEmpty(characters))
            {
                return;
            }
            int px = size > 0 ? size : fontSize;
            FontRaster raster = Raster(style);
            foreach (char c in characters)
            {
                if (!atlas.Has(c, px, style))
                {
                    atlas.Add(c, px, style, raster.Get(c, px));
                }
            }
            // Only the material's texture is swapped here, even after the atlas repacks into a new
            // texture; Unity also raises Font.textureRebuilt when a font's texture is rebuilt.
            if (fontMaterial != null)
            {
                fontMaterial.mainTexture = atlas.texture;
            }
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int px = size > 0 ? size : fontSize;
            info = new CharacterInfo();
            FontRaster.Glyph g;
            Rect uv;
            if (!atlas.TryGet(ch, px, style, out g, out uv))
            {
                return false;
            }
            int minX = Mathf.RoundToInt(g.left), maxY = Mathf.RoundToInt(g.top);
            info.index = ch;
            info.size = px;
            info.style = style;
            info.advance = Mathf.RoundToInt(g.advance);
            info.minX = minX;
            info.maxX = minX + g.width;
            info.maxY = maxY;
            info.minY = maxY - g.height;
            info.uvBottomLeft = new Vector2(uv.xMin, uv.yMin);
            info.uvBottomRight = new Vector2(uv.xMax, uv.yMin);
            info.uvTopLeft = new Vector2(uv.xMin, uv.yMax);
            info.uvTopRight = new Vector2(uv.xMax, uv.yMax);
            return true;
        }

        public static string[] GetOSInstalledFontNames()
        {
            SortedSet<string> families = new SortedSet<string>();
            foreach (OSFontFile f in OSFontFile.All())
            {
                families.Add(f.family);
            }
            string[] result = new string[families.Count];
            families.CopyTo(result);
            return result;
        }
    }
}
