/*
 * Resizes a window RectTransform by moving its offsets while one of its edge or corner grips is
 * dragged. OnBeginDrag stores the pointer position. Each OnDrag applies only the movement since
 * the previous event, converts it from screen pixels to the window's units using its scale, and
 * clamps it so the window never gets narrower or shorter than minSize.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace JalsaVo
{
    /// <summary>
    /// One edge or corner grip of the render window: dragging it moves that side (or the two
    /// sides of the corner) with the pointer, never below minSize. A maximised window keeps its size.
    /// </summary>
    public class TorsavanWindowResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform targetWindow;
        public JalsaVoViewUI viewUI;
        public JalsaVoViewUI.ResizeDirection direction;
        public Vector2 minSize = new Vector2(240f, 160f);

        Vector2 last;

        public void OnBeginDrag(PointerEventData eventData)
        {
            last = eventData.position;
        }

        public void OnDrag(PointerEventData eventData)
        {
            // last is updated before the early return, so movement during a maximised drag is
            // dropped rather than saved up for later.
            Vector2 d = eventData.position - last;
            last = eventData.position;
            if (targetWindow == null || (viewUI != null && viewUI.isMaximized)) return;
            d /= Mathf.Max(1e-4f, targetWindow.lossyScale.x);
            Vector2 min = targetWindow.offsetMin, max = targetWindow.offsetMax;
            var dir = direction;
            bool left = dir == JalsaVoViewUI.ResizeDirection.Left || dir == JalsaVoViewUI.ResizeDirection.TopLeft || dir == JalsaVoViewUI.ResizeDirection.BottomLeft;
            bool right = dir == JalsaVoViewUI.ResizeDirection.Right || dir == JalsaVoViewUI.ResizeDirection.TopRight || dir == JalsaVoViewUI.ResizeDirection.BottomRight;
            bool top = dir == JalsaVoViewUI.ResizeDirection.Top || dir == JalsaVoViewUI.ResizeDirection.TopLeft || dir == JalsaVoViewUI.ResizeDirection.TopRight;
            bool bottom = dir == JalsaVoViewUI.ResizeDirection.Bottom || dir == JalsaVoViewUI.ResizeDirection.BottomLeft || dir == JalsaVoViewUI.ResizeDirection.BottomRight;
            Vector2 size = targetWindow.rect.size;
            // The clamp stops the edge at minSize. For a 300-wide window with a minimum of 240,
            // dragging the left edge 100 to the right moves it only 60. Right and top edges clamp
            // the other way, using Max.
            if (left) min.x += Mathf.Min(d.x, size.x - minSize.x);
            if (right) max.x += Mathf.Max(d.x, minSize.x - size.x);
            if (bottom) min.y += Mathf.Min(d.y, size.y - minSize.y);
            if (top) max.y += Mathf.Max(d.y, minSize.y - size.y);
            targetWindow.offsetMin = min;
            targetWindow.offsetMax = max;
        }
    }
}
