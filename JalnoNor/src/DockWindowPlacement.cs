using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Places floating windows against the dock's right edge so they never cover it.
/// </summary>
public static class DockWindowPlacement
{
    public const float GapPixels = 12f;
    public const float DefaultTop = 60f;

    /// <summary>
    /// Positions a floating window to the right of the dock.
    /// anchorTop is the world-space Y used as the window's top edge,
    /// typically because the window opened from a dock button.
    /// </summary>
    public static bool PlaceRightOfDock(VisualElement window, float anchorTop = float.NaN)
    {
        if (window == null) return false;
        var panel = window.parent;
        if (panel == null) return false;

        // A window that has not been laid out yet reports NaN or near-zero sizes; placing it then
        // would pin it to a wrong spot, so the caller should retry later.
        float w = window.layout.width;
        float h = window.layout.height;
        float panelW = panel.contentRect.width;
        float panelH = panel.contentRect.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 1f || h <= 1f ||
            panelW <= 1f || panelH <= 1f)
            return false;

        if (!TryPosition(window, anchorTop, out var desired)) return false;
        // Clamping keeps the whole window inside its parent. When the window is wider than the
        // parent the upper bound drops to 0, so it sits at the left edge instead of taking a
        // negative range.
        window.style.left = Mathf.Clamp(desired.x, 0f, Mathf.Max(0f, panelW - w));
        window.style.top = Mathf.Clamp(desired.y, 0f, Mathf.Max(0f, panelH - h));
        return true;
    }

    /// <summary>
    /// Computes the left/top (in the window's parent's coordinate space) the window would take
    /// if anchored as in <see cref="PlaceRightOfDock"/>, without writing to it. Returns false when
    /// the layout is still settling.
    /// </summary>
    public static bool TryPosition(VisualElement window, float anchorTop, out Vector2 pos)
    {
        pos = Vector2.zero;
        if (window == null || window.parent == null || window.panel == null) return false;

        var panel = window.parent;
        // Written as a negated greater-than so that NaN sizes also fail.
        if (!(panel.contentRect.width > 1f) || !(panel.contentRect.height > 1f)) return false;

        // Only the X of this point matters; the world-space Y of 0 is thrown away.
        float tx = panel.WorldToLocal(new Vector2(DockRightEdge(window) + GapPixels, 0f)).x;
        float ty = DefaultTop;
        // DefaultTop is already in parent-local units, while an anchor is in world space and must
        // be converted.
        if (!float.IsNaN(anchorTop))
            ty = panel.WorldToLocal(new Vector2(0f, anchorTop)).y;
        pos = new Vector2(tx, ty);
        return true;
    }

    /// <summary>World-space top of the last activated dock button, or NaN when there is none.</summary>
    public static float LastAnchorTop()
    {
        var back = DockLabelOverlay.LastActivatedButton;
        if (back == null || back.panel == null) return float.NaN;
        var wb = back.worldBound;
        // The negated test also rejects a NaN height, and a zero height marks a button that was
        // never laid out.
        if (!(wb.height > 0f)) return float.NaN;
        return wb.yMin;
    }

    /// <summary>Right-of-dock placement anchored at the last activated dock button.</summary>
    public static bool Place(VisualElement window)
    {
        return PlaceRightOfDock(window, LastAnchorTop());
    }

    /// <summary>
    /// Right edge of the dock in world space. Measures the <c>toolbar-center</c> element — the
    /// actual dock bar — and falls back to the given element's left edge when it is not found.
    /// </summary>
    public static float DockRightEdge(VisualElement anyElementInPanel)
    {
        var dock = FindDock(anyElementInPanel);
        if (dock == null)
            return anyElementInPanel != null ? anyElementInPanel.worldBound.xMin : 0f;

        // The dock labels column sits to the dock's right while "ICONS ON DOCK" is on,
        // so the window anchors past it too.
        return dock.worldBound.xMax + Mathf.Max(0f, DockLabelOverlay.LastColumnWidth);
    }

    private static VisualElement FindDock(VisualElement ve)
    {
        if (ve == null || ve.panel == null) return null;
        var root = ve.panel.visualTree;
        // The dock is looked up by name from the panel root on every call; it is not cached.
        return root == null ? null : root.Q<VisualElement>("toolbar-center");
    }
}
