// Stand-in for UnityEngine.InputSystem.Controls.AxisControl (Unity Input System package, not available here).
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
    }
}
