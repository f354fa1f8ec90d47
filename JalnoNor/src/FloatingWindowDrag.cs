using UnityEngine;
using UnityEngine.UIElements;

// Makes a floating window draggable by a handle (or by the window itself).
//
// A window anchored to the bottom-right is sized from the right and bottom
// edges, so setting style.left / style.top alone does not move it freely.
// MoveTo() runs after the window has been converted to a left/top anchor, and
// it clamps the window to its parent so it can't be dragged off screen.
//
// The drag starts from a PointerDown on the handle, which then captures the
// pointer. Real controls (buttons, sliders, toggles and the like) are left to
// their own logic, so clicks still click.
public static class FloatingWindowDrag
{
    /// <summary>
    /// Drags by the window itself when no separate handle is given.
    /// </summary>
    public static void Attach(VisualElement window)
    {
        Attach(window, window);
    }

    public static void Attach(VisualElement window, VisualElement handle)
    {
        if (window == null) return;
        // A null handle falls back to the window, so the whole window becomes the drag surface.
        if (handle == null) handle = window;

        bool dragging = false;
        int pointerId = -1;
        bool anchorFixed = false;
        float posX = 0f, posY = 0f;
        // Every handler shares this state through the closure, so each Attach call gets its own
        // drag state.
        VisualElement grab = handle; // where the handlers are registered

        grab.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Presses on buttons, sliders and the other controls fall through to the control
            // itself, so clicks still click.
            if (!IsDragSurface(grab, evt.target as VisualElement)) return;
            dragging = true;
            pointerId = evt.pointerId;
            // Start from the laid-out position, which is valid whether the window is anchored
            // left/top or right/bottom.
            posX = window.layout.x;
            posY = window.layout.y;
            // Capturing keeps move and up events coming to the handle even when the pointer leaves
            // it mid-drag.
            PointerCaptureHelper.CapturePointer(grab, evt.pointerId);
            evt.StopPropagation();
        });

        grab.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!dragging || evt.pointerId != pointerId) return;
            // The anchor is converted on the first move rather than on press, so a plain click
            // leaves a right/bottom anchored window untouched.
            if (!anchorFixed) { ConvertToLeftTop(window); anchorFixed = true; }
            Vector2 d = evt.deltaPosition;
            // posX/posY are overwritten with the clamped values, so pushing past an edge and
            // coming back moves at once instead of paying back the overshoot.
            MoveTo(window, posX + d.x, posY + d.y, out posX, out posY);
            evt.StopPropagation();
        });

        // Losing capture for any reason ends the drag, so a later move with the same id does
        // nothing.
        grab.RegisterCallback<PointerCaptureOutEvent>(_ => { dragging = false; pointerId = -1; });

        grab.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (!dragging || evt.pointerId != pointerId) return;
            dragging = false;
            pointerId = -1;
            // Capture may already be gone by now, so release only while it is held.
            if (PointerCaptureHelper.HasPointerCapture(grab, evt.pointerId))
                PointerCaptureHelper.ReleasePointer(grab, evt.pointerId);
            evt.StopPropagation();
        });
    }

    // Decides whether a press should start dragging the window. Returns false
    // for the real controls (buttons, sliders, toggles) so clicks keep clicking;
    // everything else - the title bar, the labels, the gaps between controls -
    // starts a drag of the whole window.
    public static bool IsDragSurface(VisualElement window, VisualElement target)
    {
        for (VisualElement e = target; e != null; e = e.parent)
        {
            // Reaching the window means no control sat between it and the target; a target outside
            // the window returns false.
            if (e == window) return true;
            if (e is Button || e is TextField || e is Toggle
                || e is SliderInt || e is Slider || e is ScrollView || e is DarkDropdown)
                return false;
        }
        return false;
    }

    static void ConvertToLeftTop(VisualElement window)
    {
        float x = window.layout.x;
        float y = window.layout.y;
        // Before the first layout the rect is NaN; writing it into style.left/top would break the
        // window, so the anchor stays as is.
        if (float.IsNaN(x) || float.IsNaN(y)) return;
        window.style.right = StyleKeyword.Null;
        window.style.bottom = StyleKeyword.Null;
        window.style.left = x;
        window.style.top = y;
    }

    static void MoveTo(VisualElement window, float left, float top, out float outLeft, out float outTop)
    {
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Mathf.Max keeps the range valid when the window is bigger than its parent; it then
            // pins to 0. Example: parent 800 wide, window 300 gives left in 0..500.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
        outLeft = left;
        outTop = top;
    }
}
