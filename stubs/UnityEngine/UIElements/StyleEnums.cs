// Stand-in for the style enumerations of UnityEngine.UIElements (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum BackgroundSizeType { Length, Cover, Contain }
    /// <summary>
    /// Only five modes here; Unity's EasingMode also lists sine, cubic, circ, elastic, back and
    /// bounce variants.
    /// </summary>
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseInOut, Linear }
}
