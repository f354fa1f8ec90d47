// Stand-in for TMPro.TMP_FontAsset (TextMeshPro package, not available here): names its source font, whose glyphs the Font and TMP_Text stand-ins rasterise.
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic,
            bool enableMultiAtlasSupport = true)
        {
            if (font == null)
            {
                return null;
            }
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.sourceFontFile = font;
            return asset;
        }

        // Finds the installed font of that family and style, as TMP does for OS fonts; null when none is installed.
        // "Regular" also finds a family's upright face where its file names it Book, Normal or Roman.
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            foreach (OSFontFile f in OSFontFile.All())
            {
                if (string.Equals(f.family, familyName, System.StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(f.style, styleName, System.StringComparison.OrdinalIgnoreCase) || IsRegular(styleName) && IsRegular(f.style)))
                {
                    TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
                    asset.name = f.family + " - " + f.style;
                    asset.sourceFontFile = new Font(f.path);
                    return asset;
                }
            }
            return null;
        }

        static bool IsRegular(string style)
        {
            switch ((style ?? "").ToLowerInvariant())
            {
                case "regular": case "book": case "normal": case "roman":
                    return true;
            }
            return false;
        }
    }
}
