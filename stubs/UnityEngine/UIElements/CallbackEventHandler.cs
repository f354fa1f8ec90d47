// Stand-in for UnityEngine.UIElements.IEventHandler and CallbackEventHandler (Unity UI Toolkit, not available here): callback lists per event type and phase.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry
        {
            public Type eventType;
            public Delegate callback;
            public bool trickleDown;
            public Action<EventBase> invoke;
        }

        private List<Entry> entries;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e));
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
            Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e, userArgs));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Remove(typeof(TEventType), callback, useTrickleDown);
        }

        private void Add(Type type, Delegate callback, TrickleDown phase, Action<EventBase> invoke)
        {
            if (callback == null)
            {
                return;
            }
            if (entries == null)
            {
                entries = new List<Entry>();
            }
            bool trickle = phase == TrickleDown.TrickleDown;
            foreach (Entry e in entries)
            {
                if (e.eventType == type && e.trickleDown == trickle && e.callback.Equals(callback))
                {
                    return;
                }
            }
            entries.Add(new Entry { eventType = type, callback = callback, trickleDown = trickle, invoke = invoke });
        }

        private void Remove(Type type, Delegate callback, TrickleDown phase)
        {
            if (entries == null || callback == null)
            {
                return;
            }
            bool trickle = phase == TrickleDown.TrickleDown;
            entries.RemoveAll(e => e.eventType == type && e.trickleDown == trickle && e.callback.Equals(callback));
        }

        internal void InvokeCallbacks(EventBase evt, bool trickleDown)
        {
            if (entries == null)
            {
                return;
            }
            Type type = evt.GetType();
            foreach (Entry e in entries.ToArray())
            {
                if (evt.isImmediatePropagationStopped)
                {
                    return;
                }
                if (e.trickleDown == trickleDown && e.eventType == type && entries.Contains(e))
                {
                    e.invoke(evt);
                }
            }
        }

        public abstract void SendEvent(EventBase e);

        /// <summary>
        /// This stub's HandleEvent only runs callbacks and ignores the DefaultActionAtTarget and
        /// DefaultAction phases, which Dispatch serves through RunDefaultActions instead; Unity's
        /// HandleEvent calls ExecuteDefaultActionAtTarget and ExecuteDefaultAction itself in those
        /// phases.
        /// </summary>
        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null)
            {
                return;
            }
            bool trickle = evt.propagationPhase == PropagationPhase.TrickleDown;
            if (evt.propagationPhase == PropagationPhase.AtTarget)
            {
                InvokeCallbacks(evt, true);
                InvokeCallbacks(evt, false);
            }
            else if (evt.propagationPhase == PropagationPhase.TrickleDown || evt.propagationPhase == PropagationPhase.BubbleUp)
            {
                InvokeCallbacks(evt, trickle);
            }
        }

        protected virtual void ExecuteDefaultAction(EventBase evt)
        {
        }

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt)
        {
        }

        internal void RunDefaultActions(EventBase evt, bool atTarget)
        {
            if (atTarget)
            {
                ExecuteDefaultActionAtTarget(evt);
            }
            else
            {
                ExecuteDefaultAction(evt);
            }
        }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);
}
