// Stand-in for UnityEngine.EventSystems.BaseInputModule and StandaloneInputModule (Unity UI package, not available here): no input reaches them.
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }
}
