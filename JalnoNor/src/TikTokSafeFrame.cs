using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The portrait 9:16 frame a TikTok-style vertical video shows, centred in the viewport at
/// its full height (or full width when the viewport is narrower than 9:16). Rects are given in
/// the coordinates of a chosen element, space.
/// </summary>
public static class TikTokSafeFrame
{
    public const float Aspect = 9f / 16f;

    /// <summary>The viewport's rect in space's coordinates; false before layout or without elements.</summary>
    public static bool TryGetViewport(VisualElement viewport, VisualElement space, out Rect rect)
    {
        rect = default(Rect);
        if (viewport == null || space == null) return false;
        Rect wb = viewport.worldBound;
        if (float.IsNaN(wb.width) || float.IsNaN(wb.height) || wb.width <= 1f || wb.height <= 1f) return false;
        Vector2 min = space.WorldToLocal(wb.min), max = space.WorldToLocal(wb.max);
        rect = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        return true;
    }

    /// <summary>The 9:16 frame centred in the viewport, in space's coordinates.</summary>
    public static bool TryGet(VisualElement viewport, VisualElement space, out Rect frame)
    {
        frame = default(Rect);
        Rect v;
        if (!TryGetViewport(viewport, space, out v)) return false;
        float h = v.height, w = h * Aspect;
        if (w > v.width) { w = v.width; h = w / Aspect; }
        frame = new Rect(v.x + (v.width - w) * 0.5f, v.y + (v.height - h) * 0.5f, w, h);
        return true;
    }
}
