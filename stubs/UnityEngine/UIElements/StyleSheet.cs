// Stand-in for UnityEngine.UIElements StyleSheet, ThemeStyleSheet, VectorImage and the element's style sheet list (Unity UI Toolkit, not available here): sheets are kept, not parsed.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        public bool importedWithErrors { get; set; }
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

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    public struct CustomStyleProperty<T>
    {
        public CustomStyleProperty(string propertyName)
        {
            name = propertyName;
        }

        public string name { get; }
    }

    internal sealed class CustomStyle : ICustomStyle
    {
        internal static readonly CustomStyle Empty = new CustomStyle();

        public bool TryGetValue(CustomStyleProperty<float> property, out float value) => None(out value);
        public bool TryGetValue(CustomStyleProperty<int> property, out int value) => None(out value);
        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value) => None(out value);
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) => None(out value);
        public bool TryGetValue(CustomStyleProperty<string> property, out string value) => None(out value);

        private static bool None<T>(out T value)
        {
            value = default(T);
            return false;
        }
    }
}
