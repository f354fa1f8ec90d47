// Stand-in for UnityEngine.EventSystems.PointerEventData (Unity UI package, not available here).
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }
}
