// Stand-in for the UnityEngine.UIElements keyboard events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{

    public abstract class KeyboardEventBase<T> : ModifierEventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public char character { get; set; }
        public KeyCode keyCode { get; set; }

        protected override void Init()
        {
            base.Init();
            character = '\0';
            keyCode = KeyCode.None;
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
