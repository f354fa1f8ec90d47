// Stand-in for UnityEngine.InputSystem.Mouse (Unity Input System package, not available here). No mouse device exists, so current is null.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Creates its scroll and five buttons in the constructor; MakeCurrent sets both
    /// Pointer.current and Mouse.current.
    /// </summary>
    public class Mouse : Pointer
    {
        public Mouse()
        {
            name = "Mouse";
            scroll = Control<Vector2Control>("scroll");
            leftButton = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
            backButton = Control<ButtonControl>("backButton");
            forwardButton = Control<ButtonControl>("forwardButton");
        }

        public static new Mouse current { get; private set; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }
    }
}
