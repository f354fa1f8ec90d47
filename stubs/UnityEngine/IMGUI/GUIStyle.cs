// Stand-in for UnityEngine.GUIStyle and GUIStyleState (Unity engine, not available here): keeps its settings; no glyphs are measured, so sizes come from padding and fixed sizes only.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public Vector2 CalcSize(GUIContent content)
        {
            float w = fixedWidth > 0f ? fixedWidth : padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : padding.vertical;
            return new Vector2(w, h);
        }

        public static implicit operator GUIStyle(string str)
        {
            return GUI.skin.Find(str) ?? new GUIStyle { name = str };
        }

        static GUIStyleState Copy(GUIStyleState s)
        {
            return new GUIStyleState { background = s.background, textColor = s.textColor };
        }
    }
}
