// Stand-in for UnityEngine.GUIStyle and GUIStyleState (Unity engine, not available here): the style's settings are kept;
// sizes are measured from the font size, as no font is rasterized.
namespace UnityEngine
{
    public class GUIStyle
    {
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
            border = Copy(other.border);
            padding = Copy(other.padding);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        static RectOffset Copy(RectOffset r)
        {
            return new RectOffset(r.left, r.right, r.top, r.bottom);
        }

        public static implicit operator GUIStyle(string styleName)
        {
            // An unknown name gives a new empty style with that name, while Unity reports an error
            // when the style is not found.
            return GUI.skin.FindStyle(styleName) ?? new GUIStyle { name = styleName };
        }

        public string name { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState hover { get; set; } = new GUIStyleState();

        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public RectOffset border { get; set; } = new RectOffset();

        public RectOffset padding { get; set; } = new RectOffset();

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public float fixedHeight { get; set; }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content != null ? content.text ?? "" : "";
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Mathf.Max(longest, line.Length);
            }
            // Width allows 0.55 of the font size per character of the longest line, and wordWrap
            // is ignored. For example, "Hello" at size 13 with padding 3 per side gives
            // ceil(35.75+6) = 42 by 16+6 = 22.
            int size = fontSize > 0 ? fontSize : 13;
            float w = longest * size * 0.55f + padding.horizontal;
            float h = lines.Length * Mathf.Round(size * 1.2f) + padding.vertical;
            return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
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

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }
}
