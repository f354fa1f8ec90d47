// Stand-in for UnityEngine.UIElements.IResolvedStyle (Unity UI Toolkit, not available here): the inline values, inherited ones from ancestors, Unity's defaults otherwise, and sizes from the layout.
namespace UnityEngine.UIElements
{
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color unityBackgroundImageTintColor { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        FlexDirection flexDirection { get; }
        Overflow overflow { get; }
        float opacity { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float fontSize { get; }
        float borderTopWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float paddingTop { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float marginTop { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginBottom { get; }
        Color borderTopColor { get; }
        Color borderLeftColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        TextAnchor unityTextAlign { get; }
        FontStyle unityFontStyleAndWeight { get; }
        WhiteSpace whiteSpace { get; }
        Background backgroundImage { get; }
        Vector3 scale { get; }
        Translate translate { get; }
        Rotate rotate { get; }
    }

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

        private float ParentWidth => e.hierarchy.parent?.layout.width ?? 0f;
        private static float F(StyleFloat f, float fallback) => Has(f) ? f.value : fallback;
        private static Color C(StyleColor c, Color fallback) => Has(c) ? c.value : fallback;
        private static T E<T>(StyleEnum<T> v, T fallback) where T : struct, System.IConvertible => Has(v) ? v.value : fallback;

        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float right => Len(s.right, ParentWidth);
        public float bottom => Len(s.bottom, e.hierarchy.parent?.layout.height ?? 0f);
        public Color color => Inherited(st => st.color, new Color(0f, 0f, 0f, 1f));
        public Color backgroundColor => C(s.backgroundColor, new Color(0f, 0f, 0f, 0f));
        public Color unityBackgroundImageTintColor => C(s.unityBackgroundImageTintColor, new Color(1f, 1f, 1f, 1f));
        public DisplayStyle display => E(s.display, DisplayStyle.Flex);
        public Visibility visibility => Inherited(st => st.visibility, Visibility.Visible);
        public Position position => E(s.position, Position.Relative);
        public FlexDirection flexDirection => E(s.flexDirection, FlexDirection.Column);
        public Overflow overflow => E(s.overflow, Overflow.Visible);
        public float opacity => F(s.opacity, 1f);
        public float flexGrow => F(s.flexGrow, 0f);
        public float flexShrink => F(s.flexShrink, 1f);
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
        public float marginTop => Len(s.marginTop, ParentWidth);
        public float marginLeft => Len(s.marginLeft, ParentWidth);
        public float marginRight => Len(s.marginRight, ParentWidth);
        public float marginBottom => Len(s.marginBottom, ParentWidth);
        public Color borderTopColor => C(s.borderTopColor, new Color(0f, 0f, 0f, 1f));
        public Color borderLeftColor => C(s.borderLeftColor, new Color(0f, 0f, 0f, 1f));
        public Color borderRightColor => C(s.borderRightColor, new Color(0f, 0f, 0f, 1f));
        public Color borderBottomColor => C(s.borderBottomColor, new Color(0f, 0f, 0f, 1f));
        public float borderTopLeftRadius => Len(s.borderTopLeftRadius, e.layout.width);
        public float borderTopRightRadius => Len(s.borderTopRightRadius, e.layout.width);
        public float borderBottomLeftRadius => Len(s.borderBottomLeftRadius, e.layout.width);
        public float borderBottomRightRadius => Len(s.borderBottomRightRadius, e.layout.width);
        public TextAnchor unityTextAlign => Inherited(st => st.unityTextAlign, TextAnchor.UpperLeft);
        public FontStyle unityFontStyleAndWeight => Inherited(st => st.unityFontStyleAndWeight, FontStyle.Normal);
        public WhiteSpace whiteSpace => Inherited(st => st.whiteSpace, WhiteSpace.Normal);
        public Background backgroundImage => Has(s.backgroundImage) ? s.backgroundImage.value : default(Background);
        public Vector3 scale => Has(s.scale) ? s.scale.value.value : Vector3.one;
        public Translate translate => Has(s.translate) ? s.translate.value : Translate.None();
        public Rotate rotate => Has(s.rotate) ? s.rotate.value : Rotate.None();
    }
}
