// Stand-in for UnityEngine.UIElements.INotifyValueChanged<T> and its extension methods (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    internal static class ValueChange
    {
        internal static void Send<T>(VisualElement target, T previous, T next)
        {
            if (target.panel == null)
            {
                return;
            }
            using (ChangeEvent<T> e = ChangeEvent<T>.GetPooled(previous, next))
            {
                e.target = target;
                target.SendEvent(e);
            }
        }
    }
}
