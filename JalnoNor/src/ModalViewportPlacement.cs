using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Places a modal dialog's box over the centre of the 3D viewport ("viewport-overlay") rather
/// than the whole window, so side panels do not push it off-centre. Re-centres whenever the
/// box or the viewport changes size.
/// </summary>
public static class ModalViewportPlacement
{
    public static void CenterInViewport(VisualElement box, VisualElement modalRoot)
    {
        if (box == null || modalRoot == null) return;
        VisualElement root = modalRoot;
        while (root.parent != null) root = root.parent;
        VisualElement viewport = root.Q("viewport-overlay");
        box.style.position = Position.Absolute;
        EventCallback<GeometryChangedEvent> place = evt => Place(box, modalRoot, viewport);
        box.RegisterCallback(place);
        if (viewport != null) viewport.RegisterCallback(place);
        Place(box, modalRoot, viewport);
    }

    static void Place(VisualElement box, VisualElement modalRoot, VisualElement viewport)
    {
        Rect area = viewport != null ? viewport.worldBound : modalRoot.worldBound;
        if (float.IsNaN(area.width) || area.width <= 0f || area.height <= 0f) area = modalRoot.worldBound;
        Rect host = box.parent != null ? box.parent.worldBound : modalRoot.worldBound;
        float w = box.resolvedStyle.width, h = box.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || float.IsNaN(host.x)) return;
        float left = area.center.x - host.x - w * 0.5f;
        float top = area.center.y - host.y - h * 0.5f;
        box.style.left = Mathf.Max(0f, Mathf.Min(left, host.width - w));
        box.style.top = Mathf.Max(0f, Mathf.Min(top, host.height - h));
    }
}
