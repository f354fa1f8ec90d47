// Places a pop-up menu that lives in a host element (outside its owner's layout) right under an anchor element.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The menu is absolutely positioned in its parent, left-aligned with the anchor and just
/// below it, and pulled back inside the parent when it would run past its right or bottom
/// edge (then it opens above the anchor). It is placed again whenever its own size or the
/// owner's position changes, so it follows layout until it is closed.
/// </summary>
public static class RefWindowMenuPlacer
{
    public const float Gap = 2f;

    public static void Detach(VisualElement menu, VisualElement owner, VisualElement anchor)
    {
        if (menu == null) return;
        menu.style.position = Position.Absolute;
        VisualElement target = anchor != null ? anchor : owner;
        Place(menu, target);
        EventCallback<GeometryChangedEvent> follow = null;
        follow = evt =>
        {
            if (menu.parent == null)
            {
                menu.UnregisterCallback(follow);
                if (owner != null) owner.UnregisterCallback(follow);
                return;
            }
            Place(menu, target);
        };
        menu.RegisterCallback(follow);
        if (owner != null) owner.RegisterCallback(follow);
    }

    public static void Place(VisualElement menu, VisualElement anchor)
    {
        VisualElement host = menu.parent;
        if (host == null || anchor == null) return;
        Rect a = anchor.worldBound;
        Vector2 below = host.WorldToLocal(new Vector2(a.xMin, a.yMax + Gap));
        Vector2 above = host.WorldToLocal(new Vector2(a.xMin, a.yMin - Gap));
        float w = menu.resolvedStyle.width, h = menu.resolvedStyle.height;
        Rect bounds = host.contentRect;
        float left = below.x, top = below.y;
        if (!float.IsNaN(w) && left + w > bounds.xMax) left = Mathf.Max(bounds.xMin, bounds.xMax - w);
        if (!float.IsNaN(h) && top + h > bounds.yMax && above.y - h >= bounds.yMin) top = above.y - h;
        menu.style.left = left;
        menu.style.top = top;
    }
}
