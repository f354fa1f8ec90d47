// Stand-in for UnityEngine.EventSystems.BaseRaycaster (Unity UI package, not available here).
namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}
