// Stand-in for UnityEngine.UI.Dropdown (Unity UI package, not available here).
namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
    }
}
