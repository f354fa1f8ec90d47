// Stand-in for UnityEngine.InputSystem.Touchscreen (Unity Input System package, not available here). No touchscreen exists, so current is null.
namespace UnityEngine.InputSystem
{
    public class Touchscreen : Pointer
    {
        public Touchscreen()
        {
            name = "Touchscreen";
        }

        public static new Touchscreen current { get; private set; }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }
    }
}
