// Stand-in for UnityEngine.EventSystems.BaseEventData (Unity UI package, not available here).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentInputModule = eventSystem == null ? null : eventSystem.GetComponent<BaseInputModule>();
            selectedObject = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
        }

        public BaseInputModule currentInputModule { get; }
        public GameObject selectedObject { get; set; }
        public bool used { get; private set; }

        public void Use()
        {
            used = true;
        }

        public void Reset()
        {
            used = false;
        }
    }
}
