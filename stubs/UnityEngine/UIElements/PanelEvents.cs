// Stand-in for UnityEngine.UIElements AttachToPanelEvent, DetachFromPanelEvent, GeometryChangedEvent, ChangeEvent and NavigationSubmitEvent (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            T e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent>
    {
    }

    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent>
    {
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            GeometryChangedEvent e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }


    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            previousValue = default(T);
            newValue = default(T);
        }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }


    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
        }
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent>
    {
    }


}
