// Stand-in for UnityEngine.UIElements Manipulator and Clickable (Unity UI Toolkit, not available here): a left press released over the element clicks it.
using System;

namespace UnityEngine.UIElements
{
    public abstract class Manipulator
    {
        private VisualElement targetElement;

        public VisualElement target
        {
            get { return targetElement; }
            set
            {
                if (targetElement != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                targetElement = value;
                if (targetElement != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }

        protected abstract void RegisterCallbacksOnTarget();

        protected abstract void UnregisterCallbacksFromTarget();
    }

    public class Clickable : Manipulator
    {
        /// <summary>
        /// The handler is held apart from clicked, so clicked -= handler never drops it; Unity's
        /// Clickable(Action) assigns the handler to clicked.
        /// </summary>
        private readonly Action handler;
        private bool active;
        private int activePointer = -1;

        public Clickable(Action handler)
        {
            this.handler = handler;
        }

        public event Action clicked;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        private void OnPointerDown(PointerDownEvent e)
        {
            if (!active && e.button == (int)MouseButton.LeftMouse && target.enabledInHierarchy)
            {
                // Unity also gives the target the :active pseudo-state while it is pressed; this
                // stub changes no pseudo-state, so :active styles never apply.
                active = true;
                activePointer = e.pointerId;
                target.CapturePointer(e.pointerId);
                e.StopPropagation();
            }
        }

        private void OnPointerUp(PointerUpEvent e)
        {
            if (!active || e.pointerId != activePointer || e.button != (int)MouseButton.LeftMouse)
            {
                return;
            }
            active = false;
            target.ReleasePointer(e.pointerId);
            if (target.ContainsPoint(e.localPosition))
            {
                Invoke();
            }
            e.StopPropagation();
        }

        private void OnCaptureOut(PointerCaptureOutEvent e)
        {
            if (e.pointerId == activePointer)
            {
                active = false;
            }
        }

        internal void Invoke()
        {
            handler?.Invoke();
            clicked?.Invoke();
        }
    }
}
