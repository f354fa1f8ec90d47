// Stand-in for UnityEngine.CharacterInfo (Unity engine, not available here): one glyph's metrics in pixels and its place in the font texture.
namespace UnityEngine
{
    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;

        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public int glyphWidth => maxX - minX;
        public int glyphHeight => maxY - minY;
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }
}
