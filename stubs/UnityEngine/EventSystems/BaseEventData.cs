// Stand-in for UnityEngine.EventSystems.BaseEventData (Unity UI package, not available here).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
