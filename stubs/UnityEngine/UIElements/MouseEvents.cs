// Stand-in for the UnityEngine.UIElements mouse and wheel events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public interface IMouseEvent
    {
        int button { get; }
        int pressedButtons { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        Vector2 mouseDelta { get; }
        int clickCount { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 mouseDelta { get; set; }
        public int clickCount { get; set; }
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool commandKey { get; set; }
        public bool altKey { get; set; }
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        public Vector2 localMousePosition
        {
            get
            {
                var ve = currentTarget as VisualElement;
                return ve == null ? mousePosition : ve.WorldToLocal(mousePosition);
            }
        }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            button = 0;
            pressedButtons = 0;
            mousePosition = Vector2.zero;
            mouseDelta = Vector2.zero;
            clickCount = 0;
            shiftKey = ctrlKey = commandKey = altKey = false;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent>
    {
    }

    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent>
    {
    }

    public sealed class MouseMoveEvent : MouseEventBase<MouseMoveEvent>
    {
    }

    public sealed class MouseOverEvent : MouseEventBase<MouseOverEvent>
    {
    }

    public sealed class MouseOutEvent : MouseEventBase<MouseOutEvent>
    {
    }

    public sealed class ContextClickEvent : MouseEventBase<ContextClickEvent>
    {
    }

    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }

        protected override void Init()
        {
            base.Init();
            delta = Vector3.zero;
        }
    }
}
