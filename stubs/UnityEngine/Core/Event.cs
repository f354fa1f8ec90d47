// Stand-in for UnityEngine.Event, EventType and EventModifiers, the immediate-mode GUI's events (Unity engine, not available here).
// Nothing is drawn and OnGUI is not called, so Event.current is null as outside an OnGUI pass.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds one GUI event's fields. Shift, control, alt and command are only read from the
    /// modifiers bits, because here they have no setters, unlike Unity, where they can be set.
    /// </summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public int clickCount { get; set; }

        public KeyCode keyCode { get; set; }

        public EventModifiers modifiers { get; set; }

        public bool shift
        {
            get { return (modifiers & EventModifiers.Shift) != 0; }
        }

        public bool control
        {
            get { return (modifiers & EventModifiers.Control) != 0; }
        }

        public bool alt
        {
            get { return (modifiers & EventModifiers.Alt) != 0; }
        }

        public bool command
        {
            get { return (modifiers & EventModifiers.Command) != 0; }
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        DragExited = 15,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
        Numeric = 16,
        CapsLock = 32,
        FunctionKey = 64
    }
}
