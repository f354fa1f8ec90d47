// Stand-in for the UnityEngine.UIElements keyboard events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            character = '\0';
            keyCode = KeyCode.None;
            modifiers = EventModifiers.None;
        }

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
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
