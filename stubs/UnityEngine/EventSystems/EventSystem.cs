// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI package, not available here): no pointer exists, so nothing is ever under it.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }

        public bool IsPointerOverGameObject(int pointerId)
        {
            return false;
        }

        void OnEnable()
        {
            if (!systems.Contains(this))
            {
                systems.Add(this);
            }
        }

        void OnDisable()
        {
            systems.Remove(this);
        }
    }
}
