// Stand-in for UnityEngine.UIElements.IResolvedStyle (Unity UI Toolkit, not available here): the inline values, inherited ones from ancestors, Unity's defaults otherwise, and sizes from the layout.
namespace UnityEngine.UIElements
{
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        Color color { get; }
        Color backgroundColor { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Overflow overflow { get; }
        float opacity { get; }
        float fontSize { get; }
        float borderTopWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float paddingTop { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        Background backgroundImage { get; }
    }

    /// <summary>
    /// Only inline values are read, either on this element or, for inherited properties, on its
    /// ancestors. Unity also applies USS style sheets before it falls back to defaults.
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement e;

        internal ResolvedStyle(VisualElement e)
        {
            this.e = e;
        }

        private IStyle s => e.style;

        private static bool Has<T>(IStyleValue<T> v) => v.keyword == StyleKeyword.Undefined;

        private T Inherited<T>(System.Func<IStyle, IStyleValue<T>> get, T fallback)
        {
            for (VisualElement v = e; v != null; v = v.hierarchy.parent)
            {
                IStyleValue<T> value = get(v.style);
                if (Has(value))
                {
                    return value.value;
                }
            }
            return fallback;
        }

        private float Len(StyleLength l, float basis) => Has(l) && !l.value.IsAuto() && !l.value.IsNone() ? (l.value.unit == LengthUnit.Percent ? l.value.value * basis / 100f : l.value.value) : 0f;

        private float Offset(StyleLength l, float basis) => Has(l) && !l.value.IsAuto() && !l.value.IsNone() ? Len(l, basis) : float.NaN;

        private float ParentWidth => e.hierarchy.parent?.layout.width ?? 0f;
        private static float F(StyleFloat f, float fallback) => Has(f) ? f.value : fallback;
        private static Color C(StyleColor c, Color fallback) => Has(c) ? c.value : fallback;
        private static T E<T>(StyleEnum<T> v, T fallback) where T : struct, System.IConvertible => Has(v) ? v.value : fallback;

        public float width => e.layout.width;
        public float height => e.layout.height;
        /// <summary>
        /// Left and top come only from the inline value. They are NaN when that value is unset,
        /// auto or none, and a percent value is taken against the parent's layout size. Unity's
        /// resolved left and top instead come from the computed layout position.
        /// </summary>
        public float left => Offset(s.left, ParentWidth);
        public float top => Offset(s.top, e.hierarchy.parent?.layout.height ?? 0f);
        public Color color => Inherited(st => st.color, new Color(0f, 0f, 0f, 1f));
        public Color backgroundColor => C(s.backgroundColor, new Color(0f, 0f, 0f, 0f));
        public DisplayStyle display => E(s.display, DisplayStyle.Flex);
        public Visibility visibility => Inherited(st => st.visibility, Visibility.Visible);
        public Overflow overflow => E(s.overflow, Overflow.Visible);
        public float opacity => F(s.opacity, 1f);
        public float fontSize
        {
            get
            {
                for (VisualElement v = e; v != null; v = v.hierarchy.parent)
                {
                    StyleLength f = v.style.fontSize;
                    if (Has(f) && f.value.unit == LengthUnit.Pixel)
                    {
                        return f.value.value;
                    }
                }
                return 12f;
            }
        }
        public float borderTopWidth => F(s.borderTopWidth, 0f);
        public float borderLeftWidth => F(s.borderLeftWidth, 0f);
        public float borderRightWidth => F(s.borderRightWidth, 0f);
        public float borderBottomWidth => F(s.borderBottomWidth, 0f);
        public float paddingTop => Len(s.paddingTop, ParentWidth);
        public float paddingLeft => Len(s.paddingLeft, ParentWidth);
        public float paddingRight => Len(s.paddingRight, ParentWidth);
        public float paddingBottom => Len(s.paddingBottom, ParentWidth);
        public Background backgroundImage => Has(s.backgroundImage) ? s.backgroundImage.value : default(Background);
    }
}
