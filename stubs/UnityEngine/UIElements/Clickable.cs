// Stand-in for UnityEngine.UIElements Manipulator, PointerManipulator, ManipulatorActivationFilter and Clickable (Unity UI Toolkit, not available here): a press released over the element clicks it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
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

    public struct ManipulatorActivationFilter
    {
        public MouseButton button { get; set; }
        public int clickCount { get; set; }
    }

    public abstract class PointerManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IPointerEvent e)
        {
            if (activators.Count == 0)
            {
                return true;
            }
            foreach (ManipulatorActivationFilter f in activators)
            {
                if ((int)f.button == e.button && (f.clickCount == 0 || e.clickCount >= f.clickCount))
                {
                    return true;
                }
            }
            return false;
        }

        protected bool CanStopManipulation(IPointerEvent e)
        {
            foreach (ManipulatorActivationFilter f in activators)
            {
                if ((int)f.button == e.button)
                {
                    return true;
                }
            }
            return activators.Count == 0;
        }
    }

    public class Clickable : PointerManipulator
    {
        private readonly Action handler;
        private bool active;
        private int activePointer = -1;

        public Clickable(Action handler)
        {
            this.handler = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public Clickable(Action<EventBase> handler)
        {
            clickedWithEventInfo += handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        public Vector2 lastMousePosition { get; private set; }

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
            if (!active && CanStartManipulation(e) && target.enabledInHierarchy)
            {
                active = true;
                activePointer = e.pointerId;
                lastMousePosition = e.localPosition;
                target.CapturePointer(e.pointerId);
                e.StopPropagation();
            }
        }

        private void OnPointerUp(PointerUpEvent e)
        {
            if (!active || e.pointerId != activePointer || !CanStopManipulation(e))
            {
                return;
            }
            active = false;
            target.ReleasePointer(e.pointerId);
            lastMousePosition = e.localPosition;
            if (target.ContainsPoint(e.localPosition))
            {
                Invoke(e);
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

        internal void Invoke(EventBase evt)
        {
            handler?.Invoke();
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }
}
