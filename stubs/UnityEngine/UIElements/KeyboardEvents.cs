// Stand-in for the UnityEngine.UIElements keyboard events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public interface IKeyboardEvent
    {
        char character { get; }
        KeyCode keyCode { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool commandKey { get; set; }
        public bool altKey { get; set; }
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            character = '\0';
            keyCode = KeyCode.None;
            shiftKey = ctrlKey = commandKey = altKey = false;
        }

        public static T GetPooled(char c, KeyCode keyCode, bool shift = false, bool ctrl = false, bool alt = false, bool command = false)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.shiftKey = shift;
            e.ctrlKey = ctrl;
            e.altKey = alt;
            e.commandKey = command;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent>
    {
    }
}
