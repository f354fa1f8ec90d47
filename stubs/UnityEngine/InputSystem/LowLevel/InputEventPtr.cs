// Stand-in for UnityEngine.InputSystem.LowLevel.InputEventPtr, StateEvent and DeltaStateEvent (Unity Input System package, not available here).
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr
    {
        readonly Type eventType;

        internal InputEventPtr(Type eventType)
        {
            this.eventType = eventType;
        }

        public bool IsA<TOtherEvent>() where TOtherEvent : struct
        {
            return eventType == typeof(TOtherEvent);
        }
    }

    public struct StateEvent
    {
    }

    public struct DeltaStateEvent
    {
    }
}
