// Stand-in for the UnityEngine.UIElements pointer events (Unity UI Toolkit, not available here): PointerDown/Move/Up/Enter/Leave, Click and pointer capture events.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only part of Unity's IPointerEvent is declared: pen and touch data such as
    /// tangentialPressure, altitudeAngle, twist, tilt and radius are left out.
    /// </summary>
    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        float pressure { get; }
        EventModifiers modifiers { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }

    /// <summary>
    /// Unity's PointerId also declares maxPointers and the id bases for touch and pen pointers,
    /// which this class does not have.
    /// </summary>
    public static class PointerId
    {
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
    }

    public abstract class PointerEventBase<T> : ButtonEventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; }
        public bool isPrimary { get; set; }
        public Vector3 position { get; set; }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public float pressure { get; set; }

        public Vector3 localPosition
        {
            get
            {
                var ve = currentTarget as VisualElement;
                return ve == null ? position : (Vector3)ve.WorldToLocal(position);
            }
        }

        protected override void Init()
        {
            base.Init();
            pointerId = 0;
            pointerType = PointerType.mouse;
            isPrimary = true;
            button = -1;
            position = Vector3.zero;
            deltaPosition = Vector3.zero;
            deltaTime = 0f;
            pressure = 0f;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }


    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }


    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; set; }
        public int pointerId { get; set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            relatedTarget = null;
            pointerId = PointerId.invalidPointerId;
        }

        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.pointerId = pointerId;
            return e;
        }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent>
    {
    }

    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent>
    {
    }

}
