// Stand-in for UnityEngine.UIElements.EventBase and EventBase<T> (Unity UI Toolkit, not available here): target, phases, propagation and default-prevention flags.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        protected EventBase()
        {
            Init();
        }

        public long timestamp { get; private set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        protected virtual void Init()
        {
            timestamp = clock.ElapsedMilliseconds;
            bubbles = false;
            tricklesDown = false;
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            isPropagationStopped = false;
            isImmediatePropagationStopped = false;
            isDefaultPrevented = false;
        }

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault()
        {
            isDefaultPrevented = true;
        }

        public virtual void Dispose()
        {
        }

        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt.target == null)
            {
                evt.target = target;
            }
            if (evt.target is VisualElement explicitTarget)
            {
                target = explicitTarget;
            }
            var path = new List<VisualElement>();
            for (VisualElement p = target.hierarchy.parent; p != null; p = p.hierarchy.parent)
            {
                path.Add(p);
            }
            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                evt.currentTarget = target;
                target.HandleEvent(evt);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                {
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }
            if (!evt.isDefaultPrevented)
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                target.RunDefaultActions(evt, true);
                evt.propagationPhase = PropagationPhase.DefaultAction;
                target.RunDefaultActions(evt, false);
            }
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// This stub always builds a new event here, and Dispose does nothing; Unity takes events
        /// from a pool and Dispose returns them, so there an event must not be used after its using
        /// block.
        /// </summary>
        public static T GetPooled()
        {
            return new T();
        }
    }
}
