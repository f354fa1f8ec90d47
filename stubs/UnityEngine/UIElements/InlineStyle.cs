// Stand-in for the inline style store behind VisualElement.style (Unity UI Toolkit, not available here): keeps every value as assigned; unset values read as StyleKeyword.Null.
namespace UnityEngine.UIElements
{
    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement owner;
        private StyleEnum<Align> alignContentValue = StyleKeyword.Null;
        private StyleEnum<Align> alignItemsValue = StyleKeyword.Null;
        private StyleEnum<Align> alignSelfValue = StyleKeyword.Null;
        private StyleColor backgroundColorValue = StyleKeyword.Null;
        private StyleBackground backgroundImageValue = StyleKeyword.Null;
        private StyleBackgroundSize backgroundSizeValue = StyleKeyword.Null;
        private StyleColor borderBottomColorValue = StyleKeyword.Null;
        private StyleLength borderBottomLeftRadiusValue = StyleKeyword.Null;
        private StyleLength borderBottomRightRadiusValue = StyleKeyword.Null;
        private StyleFloat borderBottomWidthValue = StyleKeyword.Null;
        private StyleColor borderLeftColorValue = StyleKeyword.Null;
        private StyleFloat borderLeftWidthValue = StyleKeyword.Null;
        private StyleColor borderRightColorValue = StyleKeyword.Null;
        private StyleFloat borderRightWidthValue = StyleKeyword.Null;
        private StyleColor borderTopColorValue = StyleKeyword.Null;
        private StyleLength borderTopLeftRadiusValue = StyleKeyword.Null;
        private StyleLength borderTopRightRadiusValue = StyleKeyword.Null;
        private StyleFloat borderTopWidthValue = StyleKeyword.Null;
        private StyleLength bottomValue = StyleKeyword.Null;
        private StyleColor colorValue = StyleKeyword.Null;
        private StyleEnum<DisplayStyle> displayValue = StyleKeyword.Null;
        private StyleLength flexBasisValue = StyleKeyword.Null;
        private StyleEnum<FlexDirection> flexDirectionValue = StyleKeyword.Null;
        private StyleFloat flexGrowValue = StyleKeyword.Null;
        private StyleFloat flexShrinkValue = StyleKeyword.Null;
        private StyleEnum<Wrap> flexWrapValue = StyleKeyword.Null;
        private StyleLength fontSizeValue = StyleKeyword.Null;
        private StyleLength heightValue = StyleKeyword.Null;
        private StyleEnum<Justify> justifyContentValue = StyleKeyword.Null;
        private StyleLength leftValue = StyleKeyword.Null;
        private StyleLength letterSpacingValue = StyleKeyword.Null;
        private StyleLength marginBottomValue = StyleKeyword.Null;
        private StyleLength marginLeftValue = StyleKeyword.Null;
        private StyleLength marginRightValue = StyleKeyword.Null;
        private StyleLength marginTopValue = StyleKeyword.Null;
        private StyleLength maxHeightValue = StyleKeyword.Null;
        private StyleLength maxWidthValue = StyleKeyword.Null;
        private StyleLength minHeightValue = StyleKeyword.Null;
        private StyleLength minWidthValue = StyleKeyword.Null;
        private StyleFloat opacityValue = StyleKeyword.Null;
        private StyleEnum<Overflow> overflowValue = StyleKeyword.Null;
        private StyleLength paddingBottomValue = StyleKeyword.Null;
        private StyleLength paddingLeftValue = StyleKeyword.Null;
        private StyleLength paddingRightValue = StyleKeyword.Null;
        private StyleLength paddingTopValue = StyleKeyword.Null;
        private StyleEnum<Position> positionValue = StyleKeyword.Null;
        private StyleLength rightValue = StyleKeyword.Null;
        private StyleRotate rotateValue = StyleKeyword.Null;
        private StyleScale scaleValue = StyleKeyword.Null;
        private StyleEnum<TextOverflow> textOverflowValue = StyleKeyword.Null;
        private StyleLength topValue = StyleKeyword.Null;
        private StyleTransformOrigin transformOriginValue = StyleKeyword.Null;
        private StyleTranslate translateValue = StyleKeyword.Null;
        private StyleColor unityBackgroundImageTintColorValue = StyleKeyword.Null;
        private StyleEnum<ScaleMode> unityBackgroundScaleModeValue = StyleKeyword.Null;
        private StyleFont unityFontValue = StyleKeyword.Null;
        private StyleEnum<FontStyle> unityFontStyleAndWeightValue = StyleKeyword.Null;
        private StyleEnum<OverflowClipBox> unityOverflowClipBoxValue = StyleKeyword.Null;
        private StyleLength unityParagraphSpacingValue = StyleKeyword.Null;
        private StyleInt unitySliceBottomValue = StyleKeyword.Null;
        private StyleInt unitySliceLeftValue = StyleKeyword.Null;
        private StyleInt unitySliceRightValue = StyleKeyword.Null;
        private StyleInt unitySliceTopValue = StyleKeyword.Null;
        private StyleEnum<TextAnchor> unityTextAlignValue = StyleKeyword.Null;
        private StyleColor unityTextOutlineColorValue = StyleKeyword.Null;
        private StyleFloat unityTextOutlineWidthValue = StyleKeyword.Null;
        private StyleEnum<TextOverflowPosition> unityTextOverflowPositionValue = StyleKeyword.Null;
        private StyleEnum<Visibility> visibilityValue = StyleKeyword.Null;
        private StyleEnum<WhiteSpace> whiteSpaceValue = StyleKeyword.Null;
        private StyleLength widthValue = StyleKeyword.Null;
        private StyleLength wordSpacingValue = StyleKeyword.Null;

        internal InlineStyle(VisualElement owner)
        {
            this.owner = owner;
        }

        public StyleEnum<Align> alignContent
        {
            get { return alignContentValue; }
            set { alignContentValue = value; }
        }

        public StyleEnum<Align> alignItems
        {
            get { return alignItemsValue; }
            set { alignItemsValue = value; }
        }

        public StyleEnum<Align> alignSelf
        {
            get { return alignSelfValue; }
            set { alignSelfValue = value; }
        }

        public StyleColor backgroundColor
        {
            get { return backgroundColorValue; }
            set { backgroundColorValue = value; }
        }

        public StyleBackground backgroundImage
        {
            get { return backgroundImageValue; }
            set { backgroundImageValue = value; }
        }

        public StyleBackgroundSize backgroundSize
        {
            get { return backgroundSizeValue; }
            set { backgroundSizeValue = value; }
        }

        public StyleColor borderBottomColor
        {
            get { return borderBottomColorValue; }
            set { borderBottomColorValue = value; }
        }

        public StyleLength borderBottomLeftRadius
        {
            get { return borderBottomLeftRadiusValue; }
            set { borderBottomLeftRadiusValue = value; }
        }

        public StyleLength borderBottomRightRadius
        {
            get { return borderBottomRightRadiusValue; }
            set { borderBottomRightRadiusValue = value; }
        }

        public StyleFloat borderBottomWidth
        {
            get { return borderBottomWidthValue; }
            set { borderBottomWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleColor borderLeftColor
        {
            get { return borderLeftColorValue; }
            set { borderLeftColorValue = value; }
        }

        public StyleFloat borderLeftWidth
        {
            get { return borderLeftWidthValue; }
            set { borderLeftWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleColor borderRightColor
        {
            get { return borderRightColorValue; }
            set { borderRightColorValue = value; }
        }

        public StyleFloat borderRightWidth
        {
            get { return borderRightWidthValue; }
            set { borderRightWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleColor borderTopColor
        {
            get { return borderTopColorValue; }
            set { borderTopColorValue = value; }
        }

        public StyleLength borderTopLeftRadius
        {
            get { return borderTopLeftRadiusValue; }
            set { borderTopLeftRadiusValue = value; }
        }

        public StyleLength borderTopRightRadius
        {
            get { return borderTopRightRadiusValue; }
            set { borderTopRightRadiusValue = value; }
        }

        public StyleFloat borderTopWidth
        {
            get { return borderTopWidthValue; }
            set { borderTopWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength bottom
        {
            get { return bottomValue; }
            set { bottomValue = value; owner.OnStyleChanged(); }
        }

        public StyleColor color
        {
            get { return colorValue; }
            set { colorValue = value; }
        }

        public StyleEnum<DisplayStyle> display
        {
            get { return displayValue; }
            set { displayValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength flexBasis
        {
            get { return flexBasisValue; }
            set { flexBasisValue = value; owner.OnStyleChanged(); }
        }

        public StyleEnum<FlexDirection> flexDirection
        {
            get { return flexDirectionValue; }
            set { flexDirectionValue = value; owner.OnStyleChanged(); }
        }

        public StyleFloat flexGrow
        {
            get { return flexGrowValue; }
            set { flexGrowValue = value; owner.OnStyleChanged(); }
        }

        public StyleFloat flexShrink
        {
            get { return flexShrinkValue; }
            set { flexShrinkValue = value; }
        }

        public StyleEnum<Wrap> flexWrap
        {
            get { return flexWrapValue; }
            set { flexWrapValue = value; }
        }

        public StyleLength fontSize
        {
            get { return fontSizeValue; }
            set { fontSizeValue = value; }
        }

        public StyleLength height
        {
            get { return heightValue; }
            set { heightValue = value; owner.OnStyleChanged(); }
        }

        public StyleEnum<Justify> justifyContent
        {
            get { return justifyContentValue; }
            set { justifyContentValue = value; }
        }

        public StyleLength left
        {
            get { return leftValue; }
            set { leftValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength letterSpacing
        {
            get { return letterSpacingValue; }
            set { letterSpacingValue = value; }
        }

        public StyleLength marginBottom
        {
            get { return marginBottomValue; }
            set { marginBottomValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength marginLeft
        {
            get { return marginLeftValue; }
            set { marginLeftValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength marginRight
        {
            get { return marginRightValue; }
            set { marginRightValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength marginTop
        {
            get { return marginTopValue; }
            set { marginTopValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength maxHeight
        {
            get { return maxHeightValue; }
            set { maxHeightValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength maxWidth
        {
            get { return maxWidthValue; }
            set { maxWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength minHeight
        {
            get { return minHeightValue; }
            set { minHeightValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength minWidth
        {
            get { return minWidthValue; }
            set { minWidthValue = value; owner.OnStyleChanged(); }
        }

        public StyleFloat opacity
        {
            get { return opacityValue; }
            set { opacityValue = value; }
        }

        public StyleEnum<Overflow> overflow
        {
            get { return overflowValue; }
            set { overflowValue = value; }
        }

        public StyleLength paddingBottom
        {
            get { return paddingBottomValue; }
            set { paddingBottomValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength paddingLeft
        {
            get { return paddingLeftValue; }
            set { paddingLeftValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength paddingRight
        {
            get { return paddingRightValue; }
            set { paddingRightValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength paddingTop
        {
            get { return paddingTopValue; }
            set { paddingTopValue = value; owner.OnStyleChanged(); }
        }

        public StyleEnum<Position> position
        {
            get { return positionValue; }
            set { positionValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength right
        {
            get { return rightValue; }
            set { rightValue = value; owner.OnStyleChanged(); }
        }

        public StyleRotate rotate
        {
            get { return rotateValue; }
            set { rotateValue = value; owner.OnStyleChanged(); }
        }

        public StyleScale scale
        {
            get { return scaleValue; }
            set { scaleValue = value; owner.OnStyleChanged(); }
        }

        public StyleEnum<TextOverflow> textOverflow
        {
            get { return textOverflowValue; }
            set { textOverflowValue = value; }
        }

        public StyleLength top
        {
            get { return topValue; }
            set { topValue = value; owner.OnStyleChanged(); }
        }

        public StyleTransformOrigin transformOrigin
        {
            get { return transformOriginValue; }
            set { transformOriginValue = value; }
        }

        public StyleTranslate translate
        {
            get { return translateValue; }
            set { translateValue = value; owner.OnStyleChanged(); }
        }

        public StyleColor unityBackgroundImageTintColor
        {
            get { return unityBackgroundImageTintColorValue; }
            set { unityBackgroundImageTintColorValue = value; }
        }

        public StyleEnum<ScaleMode> unityBackgroundScaleMode
        {
            get { return unityBackgroundScaleModeValue; }
            set { unityBackgroundScaleModeValue = value; }
        }

        public StyleFont unityFont
        {
            get { return unityFontValue; }
            set { unityFontValue = value; }
        }

        public StyleEnum<FontStyle> unityFontStyleAndWeight
        {
            get { return unityFontStyleAndWeightValue; }
            set { unityFontStyleAndWeightValue = value; }
        }

        public StyleEnum<OverflowClipBox> unityOverflowClipBox
        {
            get { return unityOverflowClipBoxValue; }
            set { unityOverflowClipBoxValue = value; }
        }

        public StyleLength unityParagraphSpacing
        {
            get { return unityParagraphSpacingValue; }
            set { unityParagraphSpacingValue = value; }
        }

        public StyleInt unitySliceBottom
        {
            get { return unitySliceBottomValue; }
            set { unitySliceBottomValue = value; }
        }

        public StyleInt unitySliceLeft
        {
            get { return unitySliceLeftValue; }
            set { unitySliceLeftValue = value; }
        }

        public StyleInt unitySliceRight
        {
            get { return unitySliceRightValue; }
            set { unitySliceRightValue = value; }
        }

        public StyleInt unitySliceTop
        {
            get { return unitySliceTopValue; }
            set { unitySliceTopValue = value; }
        }

        public StyleEnum<TextAnchor> unityTextAlign
        {
            get { return unityTextAlignValue; }
            set { unityTextAlignValue = value; }
        }

        public StyleColor unityTextOutlineColor
        {
            get { return unityTextOutlineColorValue; }
            set { unityTextOutlineColorValue = value; }
        }

        public StyleFloat unityTextOutlineWidth
        {
            get { return unityTextOutlineWidthValue; }
            set { unityTextOutlineWidthValue = value; }
        }

        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition
        {
            get { return unityTextOverflowPositionValue; }
            set { unityTextOverflowPositionValue = value; }
        }

        public StyleEnum<Visibility> visibility
        {
            get { return visibilityValue; }
            set { visibilityValue = value; }
        }

        public StyleEnum<WhiteSpace> whiteSpace
        {
            get { return whiteSpaceValue; }
            set { whiteSpaceValue = value; }
        }

        public StyleLength width
        {
            get { return widthValue; }
            set { widthValue = value; owner.OnStyleChanged(); }
        }

        public StyleLength wordSpacing
        {
            get { return wordSpacingValue; }
            set { wordSpacingValue = value; }
        }
    }
}
