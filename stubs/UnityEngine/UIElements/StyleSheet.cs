// Stand-in for UnityEngine.UIElements StyleSheet, ThemeStyleSheet, VectorImage and the element's style sheet list (Unity UI Toolkit, not available here): sheets are kept, not parsed.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    public sealed class VectorImage : Object
    {
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement owner;

        internal VisualElementStyleSheetSet(VisualElement owner)
        {
            this.owner = owner;
        }

        private List<StyleSheet> list => owner.styleSheetList;

        public int count => list.Count;

        public StyleSheet this[int index] => list[index];

        public void Add(StyleSheet styleSheet)
        {
            // A null sheet is silently skipped here, while Unity's Add throws
            // ArgumentNullException.
            if (styleSheet != null && !list.Contains(styleSheet))
            {
                list.Add(styleSheet);
            }
        }

        public bool Remove(StyleSheet styleSheet) => list.Remove(styleSheet);

        public bool Contains(StyleSheet styleSheet) => list.Contains(styleSheet);

        public void Clear()
        {
            list.Clear();
        }
    }

}
