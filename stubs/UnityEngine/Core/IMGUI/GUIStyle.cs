// Stand-in for UnityEngine.GUIStyle and GUIStyleState (Unity engine, not available here): the style's settings are kept;
// sizes are measured from the font size, as no font is rasterized.
namespace UnityEngine
{
    public class GUIStyle
    {
        public static GUIStyle none
        {
            get { return new GUIStyle(); }
        }

        public GUIStyle()
        {
            name = "";
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                name = "";
                return;
            }
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = Copy(other.border);
            margin = Copy(other.margin);
            padding = Copy(other.padding);
            overflow = Copy(other.overflow);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        static RectOffset Copy(RectOffset r)
        {
            return new RectOffset(r.left, r.right, r.top, r.bottom);
        }

        public static implicit operator GUIStyle(string styleName)
        {
            GUIStyle s = GUI.skin.FindStyle(styleName);
            return s ?? new GUIStyle { name = styleName };
        }

        public string name { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState hover { get; set; } = new GUIStyleState();

        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        public GUIStyleState onHover { get; set; } = new GUIStyleState();

        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();

        public RectOffset margin { get; set; } = new RectOffset();

        public RectOffset padding { get; set; } = new RectOffset();

        public RectOffset overflow { get; set; } = new RectOffset();

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public TextClipping clipping { get; set; }

        public ImagePosition imagePosition { get; set; }

        public Vector2 contentOffset { get; set; }

        public float fixedWidth { get; set; }

        public float fixedHeight { get; set; }

        public bool stretchWidth { get; set; } = true;

        public bool stretchHeight { get; set; }

        public float lineHeight
        {
            get { return Mathf.Round(EffectiveFontSize * 1.2f); }
        }

        int EffectiveFontSize
        {
            get { return fontSize > 0 ? fontSize : 13; }
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content != null ? content.text ?? "" : "";
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }
            float w = fixedWidth > 0f ? fixedWidth : longest * EffectiveFontSize * 0.55f + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f)
            {
                return fixedHeight;
            }
            Vector2 size = CalcSize(content);
            float inner = Mathf.Max(1f, width - padding.horizontal);
            int rows = wordWrap ? Mathf.Max(1, Mathf.CeilToInt((size.x - padding.horizontal) / inner)) : 1;
            return (size.y - padding.vertical) * rows + padding.vertical;
        }

        public override string ToString()
        {
            return "GUIStyle '" + name + "'";
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = Color.black;

        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
        }
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
        Ellipsis = 2
    }

    public enum ImagePosition
    {
        ImageLeft = 0,
        ImageAbove = 1,
        ImageOnly = 2,
        TextOnly = 3
    }
}
