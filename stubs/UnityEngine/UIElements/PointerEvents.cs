// Stand-in for the UnityEngine.UIElements pointer events (Unity UI Toolkit, not available here): PointerDown/Move/Up/Enter/Leave/Over/Out/Cancel, Click and capture events.
namespace UnityEngine.UIElements
{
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

    public static class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; }
        public bool isPrimary { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public float tangentialPressure { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
        public float twist { get; set; }
        public Vector2 tilt { get; set; }
        public Vector2 radius { get; set; }
        public Vector2 radiusVariance { get; set; }
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool commandKey { get; set; }
        public bool altKey { get; set; }
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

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
            bubbles = true;
            tricklesDown = true;
            pointerId = 0;
            pointerType = PointerType.mouse;
            isPrimary = true;
            button = -1;
            pressedButtons = 0;
            position = Vector3.zero;
            deltaPosition = Vector3.zero;
            deltaTime = 0f;
            clickCount = 0;
            pressure = 0f;
            shiftKey = ctrlKey = commandKey = altKey = false;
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

    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent>
    {
    }

    public sealed class PointerStationaryEvent : PointerEventBase<PointerStationaryEvent>
    {
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent>
    {
    }

    public sealed class PointerOutEvent : PointerEventBase<PointerOutEvent>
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

    public sealed class MouseCaptureEvent : PointerCaptureEventBase<MouseCaptureEvent>
    {
    }

    public sealed class MouseCaptureOutEvent : PointerCaptureEventBase<MouseCaptureOutEvent>
    {
    }
}
