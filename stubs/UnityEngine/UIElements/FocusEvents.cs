// Stand-in for the UnityEngine.UIElements focus events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }

        protected override void Init()
        {
            base.Init();
            tricklesDown = true;
            relatedTarget = null;
        }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = true;
        }
    }

    public sealed class BlurEvent : FocusEventBase<BlurEvent>
    {
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = true;
        }
    }

    public sealed class FocusEvent : FocusEventBase<FocusEvent>
    {
    }
}
