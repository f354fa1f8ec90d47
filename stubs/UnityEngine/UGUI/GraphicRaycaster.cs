// Stand-in for UnityEngine.UI.GraphicRaycaster (Unity UI package, not available here): no pointer exists, so it never hits anything.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
