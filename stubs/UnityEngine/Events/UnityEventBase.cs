// Stand-in for UnityEngine.Events.UnityEventBase (Unity engine, not available here): keeps the listeners added at run time.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        internal void Add(Delegate call)
        {
            if (call != null)
            {
                listeners.Add(call);
            }
        }

        internal void Remove(Delegate call)
        {
            int i = listeners.LastIndexOf(call);
            if (i >= 0)
            {
                listeners.RemoveAt(i);
            }
        }

        internal Delegate[] Snapshot()
        {
            return listeners.ToArray();
        }
    }
}
