// Stand-in for UnityEngine.EventSystems.UIBehaviour (Unity UI package, not available here).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
