// Stand-in for UnityEngine.UIElements.PointerCaptureHelper (Unity UI Toolkit, not available here): which handler holds each pointer, per panel.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> detached = new Dictionary<int, IEventHandler>();

        /// <summary>
        /// Handlers that are not in a panel share this one static table, so they can still hold and
        /// report capture. Unity's helper does nothing for a handler with no panel.
        /// </summary>
        private static Dictionary<int, IEventHandler> Table(IEventHandler handler) => (handler as VisualElement)?.elementPanelInternal?.captures ?? detached;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return handler != null && Table(handler).TryGetValue(pointerId, out IEventHandler h) && h == handler;
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler == null)
            {
                return;
            }
            Dictionary<int, IEventHandler> table = Table(handler);
            if (table.TryGetValue(pointerId, out IEventHandler old) && old == handler)
            {
                return;
            }
            table[pointerId] = handler;
            if (old != null)
            {
                Send(PointerCaptureOutEvent.GetPooled(old, handler, pointerId), old);
            }
            // The capture and capture-out events are sent at once, inside this call; Unity sends
            // them later, when the panel next processes pointer events.
            Send(PointerCaptureEvent.GetPooled(handler, old, pointerId), handler);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler == null)
            {
                return;
            }
            Dictionary<int, IEventHandler> table = Table(handler);
            if (table.TryGetValue(pointerId, out IEventHandler h) && h == handler)
            {
                table.Remove(pointerId);
                Send(PointerCaptureOutEvent.GetPooled(handler, null, pointerId), handler);
            }
        }

        internal static void ForgetWithin(Panel panel, VisualElement removed)
        {
            foreach (KeyValuePair<int, IEventHandler> kv in new List<KeyValuePair<int, IEventHandler>>(panel.captures))
            {
                if (kv.Value is VisualElement ve && (ve == removed || removed.Contains(ve)))
                {
                    panel.captures.Remove(kv.Key);
                }
            }
        }

        private static void Send(EventBase e, IEventHandler target)
        {
            using (e)
            {
                target.SendEvent(e);
            }
        }
    }

}
