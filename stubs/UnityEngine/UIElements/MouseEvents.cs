// Stand-in for the UnityEngine.UIElements mouse enter/leave and wheel events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 mouseDelta { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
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
            modifiers = EventModifiers.None;
        }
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
