// Stand-in for UnityEngine.InputSystem.Pen (Unity Input System package, not available here). No pen device exists, so current is null.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Creates its tip, eraser, barrel, range and pressure controls up front; MakeCurrent sets both
    /// Pointer.current and Pen.current.
    /// </summary>
    public class Pen : Pointer
    {
        public Pen()
        {
            name = "Pen";
            tip = Control<ButtonControl>("tip");
            eraser = Control<ButtonControl>("eraser");
            firstBarrelButton = Control<ButtonControl>("barrel1");
            secondBarrelButton = Control<ButtonControl>("barrel2");
            inRange = Control<ButtonControl>("inRange");
            pressure = Control<AxisControl>("pressure");
        }

        public static new Pen current { get; private set; }
        public ButtonControl tip { get; }
        public ButtonControl eraser { get; }
        public ButtonControl firstBarrelButton { get; }
        public ButtonControl secondBarrelButton { get; }
        public ButtonControl inRange { get; }
        public AxisControl pressure { get; }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }
    }
}
