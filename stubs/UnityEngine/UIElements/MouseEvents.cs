// Stand-in for the UnityEngine.UIElements mouse enter/leave and wheel events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public abstract class MouseEventBase<T> : ButtonEventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; set; }
        public Vector2 mouseDelta { get; set; }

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
            button = 0;
            mousePosition = Vector2.zero;
            mouseDelta = Vector2.zero;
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
