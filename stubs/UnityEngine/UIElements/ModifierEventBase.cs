// Stand-in for the modifier-key and button state shared by the UnityEngine.UIElements keyboard, mouse and pointer events (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public abstract class ModifierEventBase<T> : EventBase<T> where T : ModifierEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        /// <summary>
        /// Only OSXPlayer selects the Command key here; Unity also selects it when running in the
        /// macOS editor (OSXEditor).
        /// </summary>
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer ? commandKey : ctrlKey;

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            modifiers = EventModifiers.None;
        }
    }

    public abstract class ButtonEventBase<T> : ModifierEventBase<T> where T : ButtonEventBase<T>, new()
    {
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public int clickCount { get; set; }

        protected override void Init()
        {
            base.Init();
            pressedButtons = 0;
            clickCount = 0;
        }
    }
}
