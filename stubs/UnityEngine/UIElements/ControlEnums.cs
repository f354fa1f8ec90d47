// Stand-in for the enumerations used by UnityEngine.UIElements elements and controls (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum SelectionType { None, Single, Multiple }
    public enum CollectionVirtualizationMethod { FixedHeight, DynamicHeight }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }
}
