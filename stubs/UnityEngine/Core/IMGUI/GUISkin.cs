// Stand-in for UnityEngine.GUISkin (Unity engine, not available here): the default skin's styles, kept as set.
using System.Collections.Generic;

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
            textArea = Make("textarea", TextAnchor.UpperLeft, true);
            toggle = Make("toggle", TextAnchor.UpperLeft, false);
            window = Make("window", TextAnchor.UpperCenter, false);
            horizontalSlider = Make("horizontalslider", TextAnchor.UpperLeft, false);
            horizontalSliderThumb = Make("horizontalsliderthumb", TextAnchor.UpperLeft, false);
            verticalSlider = Make("verticalslider", TextAnchor.UpperLeft, false);
            verticalSliderThumb = Make("verticalsliderthumb", TextAnchor.UpperLeft, false);
            scrollView = Make("scrollview", TextAnchor.UpperLeft, false);
        }

        static GUIStyle Make(string name, TextAnchor alignment, bool wrap)
        {
            GUIStyle s = new GUIStyle();
            s.name = name;
            s.alignment = alignment;
            s.wordWrap = wrap;
            s.fontSize = 0;
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.padding = new RectOffset(3, 3, 3, 3);
            s.margin = new RectOffset(4, 4, 4, 4);
            return s;
        }

        public Font font { get; set; }

        public GUIStyle label { get; set; }

        public GUIStyle button { get; set; }

        public GUIStyle box { get; set; }

        public GUIStyle textField { get; set; }

        public GUIStyle textArea { get; set; }

        public GUIStyle toggle { get; set; }

        public GUIStyle window { get; set; }

        public GUIStyle horizontalSlider { get; set; }

        public GUIStyle horizontalSliderThumb { get; set; }

        public GUIStyle verticalSlider { get; set; }

        public GUIStyle verticalSliderThumb { get; set; }

        public GUIStyle scrollView { get; set; }

        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new List<GUIStyle> { label, button, box, textField, textArea, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, scrollView })
            {
                if (s != null && string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            foreach (GUIStyle s in customStyles)
            {
                if (s != null && s.name == styleName)
                {
                    return s;
                }
            }
            return null;
        }

        public GUIStyle GetStyle(string styleName)
        {
            return FindStyle(styleName) ?? new GUIStyle();
        }
    }
}
