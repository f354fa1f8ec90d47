// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control (Unity Input System package, not available here).
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
    }
}
