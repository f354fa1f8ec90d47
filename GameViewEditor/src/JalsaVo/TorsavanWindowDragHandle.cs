using UnityEngine;
using UnityEngine.EventSystems;

namespace JalsaVo
{
    /// <summary>
    /// The render window's title bar: dragging it moves the window by the pointer's travel
    /// (screen pixels turned into canvas units). A maximised window stays put.
    /// </summary>
    public class TorsavanWindowDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform targetWindow;
        public JalsaVoViewUI viewUI;

        Vector2 last;

        public void OnBeginDrag(PointerEventData eventData)
        {
            last = eventData.position;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 d = eventData.position - last;
            last = eventData.position;
            if (targetWindow == null || (viewUI != null && viewUI.isMaximized)) return;
            float scale = Mathf.Max(1e-4f, targetWindow.lossyScale.x);
            targetWindow.anchoredPosition += d / scale;
        }
    }
}
