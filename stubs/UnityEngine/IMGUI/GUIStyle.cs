// Stand-in for UnityEngine.GUIStyle and GUIStyleState (Unity engine, not available here): keeps its settings; no glyphs are measured, so a size is its padding only.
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
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(padding.horizontal, padding.vertical);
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
