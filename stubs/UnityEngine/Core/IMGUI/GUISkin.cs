// Stand-in for UnityEngine.GUISkin (Unity engine, not available here): the default skin's styles, kept as set.
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        public GUISkin()
        {
            label = Make("label", TextAnchor.UpperLeft, true);
            button = Make("button", TextAnchor.MiddleCenter, false);
            box = Make("box", TextAnchor.UpperCenter, false);
            textField = Make("textfield", TextAnchor.UpperLeft, false);
        }

        static GUIStyle Make(string name, TextAnchor alignment, bool wrap)
        {
            GUIStyle s = new GUIStyle();
            s.name = name;
            s.alignment = alignment;
            s.wordWrap = wrap;
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.padding = new RectOffset(3, 3, 3, 3);
            return s;
        }

        public GUIStyle label { get; set; }

        public GUIStyle button { get; set; }

        public GUIStyle box { get; set; }

        public GUIStyle textField { get; set; }

        internal GUIStyle FindStyle(string styleName)
        {
            // Only these four styles are searched, while Unity's FindStyle also searches the
            // skin's other built-in styles and its custom styles.
            foreach (GUIStyle s in new[] { label, button, box, textField })
            {
                if (s != null && string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }
    }
}
