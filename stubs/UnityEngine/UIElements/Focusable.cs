// Stand-in for UnityEngine.UIElements.Focusable and FocusController (Unity UI Toolkit, not available here): the panel's focused element and the focus events.
namespace UnityEngine.UIElements
{
    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }
        public bool focusable { get; set; }
        public int tabIndex { get; set; }

        public virtual bool canGrabFocus => focusable;

        public virtual void Focus()
        {
            FocusController fc = focusController;
            if (fc != null && canGrabFocus)
            {
                fc.SwitchFocus(this);
            }
        }

        public virtual void Blur()
        {
            FocusController fc = focusController;
            if (fc != null && fc.focusedElement == this)
            {
                fc.SwitchFocus(null);
            }
        }
    }

    public class FocusController
    {
        public FocusController(IPanel panel)
        {
            this.panel = panel;
        }

        internal IPanel panel { get; }

        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Events go FocusOut, then Blur, FocusIn and Focus, each sent at once, so FocusIn handlers
        /// already see focusedElement as the new element; Unity documents the order FocusOut,
        /// FocusIn, Blur, Focus, with FocusIn sent before the focus changes.
        /// </summary>
        internal void SwitchFocus(Focusable next)
        {
            Focusable previous = focusedElement;
            if (previous == next)
            {
                return;
            }
            if (previous != null)
            {
                Send(FocusOutEvent.GetPooled(previous, next), previous);
            }
            focusedElement = next;
            if (previous != null)
            {
                Send(BlurEvent.GetPooled(previous, next), previous);
            }
            if (next != null)
            {
                Send(FocusInEvent.GetPooled(next, previous), next);
                Send(FocusEvent.GetPooled(next, previous), next);
            }
        }

        internal void ForgetIfWithin(VisualElement removed)
        {
            if (focusedElement is VisualElement ve && (ve == removed || removed.Contains(ve)))
            {
                focusedElement = null;
            }
        }

        private static void Send(EventBase e, Focusable target)
        {
            using (e)
            {
                target.SendEvent(e);
            }
        }
    }
}
