// Stand-in for the inline style store behind VisualElement.style (Unity UI Toolkit, not available here): keeps every value as assigned; unset values read as StyleKeyword.Null.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement owner;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// CallerMemberName supplies the property's own name as the key, so each property reads its
        /// own entry and an unset one gives the unset argument, which every property passes as
        /// StyleKeyword.Null.
        /// </summary>
        private T Get<T>(T unset, [CallerMemberName] string key = null) => values.TryGetValue(key, out object v) ? (T)v : unset;

        /// <summary>
        /// The only side effect is owner.OnStyleChanged, reached only for properties that pass
        /// layout as true and only when the new value differs by Equals from the stored one. Every
        /// other property is stored without any notice, whereas Unity updates the element's style
        /// on every changed inline value.
        /// </summary>
        private void Set<T>(T value, bool layout, [CallerMemberName] string key = null)
        {
            bool same = values.TryGetValue(key, out object old) && Equals(old, value);
            values[key] = value;
            if (layout && !same)
            {
                owner.OnStyleChanged();
            }
        }

        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor backgroundColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(StyleKeyword.Null); set => Set(value, false); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(StyleKeyword.Null); set => Set(value, false); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, false); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor borderRightColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor borderTopColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, false); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength bottom { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor color { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength flexBasis { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, true); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength fontSize { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength height { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength left { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength letterSpacing { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength marginBottom { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength marginLeft { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength marginRight { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength marginTop { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength maxHeight { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength maxWidth { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength minHeight { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength minWidth { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleFloat opacity { get => Get<StyleFloat>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength paddingBottom { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength paddingLeft { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength paddingRight { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength paddingTop { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength right { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleRotate rotate { get => Get<StyleRotate>(StyleKeyword.Null); set => Set(value, false); }
        public StyleScale scale { get => Get<StyleScale>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleLength top { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
        public StyleTranslate translate { get => Get<StyleTranslate>(StyleKeyword.Null); set => Set(value, true); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get<StyleEnum<ScaleMode>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get => Get<StyleEnum<TextOverflowPosition>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(StyleKeyword.Null); set => Set(value, false); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(StyleKeyword.Null); set => Set(value, true); }
        public StyleLength width { get => Get<StyleLength>(StyleKeyword.Null); set => Set(value, true); }
    }
}
