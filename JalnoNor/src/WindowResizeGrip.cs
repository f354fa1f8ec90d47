/*
 * Adds a draggable corner handle to a window element and resizes that window while the handle is
 * dragged. A left-button press captures the pointer and records the starting pointer position and
 * size. Each move sets the width and height to that start plus the pointer delta, kept between the
 * minimums and the room left in the parent, and nudges the window back inside the parent if it
 * would overflow. A release or a loss of capture ends the drag; onResized fires on every move and
 * once more at the end.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class WindowResizeGrip
{
    public const float GripSize = 14f;

    public VisualElement window;
    public VisualElement grip;
    public float minWidth = 220f;
    public float minHeight = 180f;
    public Action onResized;
    public bool resizing;
    /// <summary>
    /// Holds -1 while no drag is active; during a drag, only events from this pointer drive the
    /// resize.
    /// </summary>
    public int pointerId = -1;
    public Color idleColor = new Color(1f, 1f, 1f, 0.35f);
    public Color hoverColor = new Color(1f, 1f, 1f, 0.85f);
    public Color lineColor;

    private Vector2 startPointer;
    private float startWidth;
    private float startHeight;
    /// <summary>
    /// Max width and height are cleared on the first drag only, which lets the window grow past any
    /// stylesheet ceiling.
    /// </summary>
    private bool ceilingsCleared;

    public static WindowResizeGrip Attach(VisualElement window, float minWidth, float minHeight, Action onResized = null)
    {
        var c = new WindowResizeGrip { window = window, minWidth = minWidth, minHeight = minHeight, onResized = onResized };
        c.Build();
        return c;
    }

    private void Build()
    {
        if (window == null) return;

        grip = new VisualElement();
        grip.name = "window-resize-grip";
        grip.tooltip = "Drag to resize this window";
        grip.style.position = Position.Absolute;
        grip.style.right = 3f;
        grip.style.bottom = 3f;
        grip.style.width = GripSize;
        grip.style.height = GripSize;
        grip.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
        lineColor = idleColor;
        grip.generateVisualContent += DrawLines;
        grip.RegisterCallback<MouseEnterEvent>(evt => { lineColor = hoverColor; grip.MarkDirtyRepaint(); });
        grip.RegisterCallback<MouseLeaveEvent>(evt => { lineColor = idleColor; grip.MarkDirtyRepaint(); });
        grip.RegisterCallback<PointerDownEvent>(OnDown);
        grip.RegisterCallback<PointerMoveEvent>(OnMove);
        grip.RegisterCallback<PointerUpEvent>(OnUp);
        grip.RegisterCallback<PointerCaptureOutEvent>(evt => End());
        window.Add(grip);
        grip.BringToFront();
    }

    /// <summary>
    /// Draws three parallel diagonal strokes toward the bottom-right corner. With a 14px content
    /// box and an inset of 1.5, the offsets are 4.17, 8.33 and 12.5, and the last stroke runs from
    /// (12.5, 1.5) to (1.5, 12.5).
    /// </summary>
    private void DrawLines(MeshGenerationContext mgc)
    {
        Rect r = grip.contentRect;
        float w = r.width, h = r.height;
        if (w < 2f || h < 2f) return;

        var p = mgc.painter2D;
        p.strokeColor = lineColor;
        p.lineWidth = 1.5f;
        p.lineCap = LineCap.Round;
        float inset = 1.5f;
        for (int i = 1; i <= 3; i++)
        {
            float o = (w - inset) * i / 3f;
            p.BeginPath();
            p.MoveTo(new Vector2(w - inset, h - o));
            p.LineTo(new Vector2(w - o, h - inset));
            p.Stroke();
        }
    }

    /// <summary>
    /// The resizing check makes this run once per drag, even when both the release and the
    /// capture-out reach it.
    /// </summary>
    private void End()
    {
        if (!resizing) return;
        resizing = false;
        pointerId = -1;
        if (onResized != null) onResized();
    }

    private void OnDown(PointerDownEvent evt)
    {
        if (window == null || evt.button != 0) return;
        window.BringToFront();
        if (!ceilingsCleared)
        {
            window.style.maxHeight = StyleKeyword.None;
            window.style.maxWidth = StyleKeyword.None;
            ceilingsCleared = true;
        }
        resizing = true;
        pointerId = evt.pointerId;
        startPointer = evt.position;
        startWidth = window.resolvedStyle.width;
        startHeight = window.resolvedStyle.height;
        grip.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    private void OnMove(PointerMoveEvent evt)
    {
        if (!resizing || window == null || evt.pointerId != pointerId) return;

        Vector2 delta = (Vector2)evt.position - startPointer;
        float parentW = window.parent != null ? window.parent.contentRect.width : 0f;
        float parentH = window.parent != null ? window.parent.contentRect.height : 0f;
        // A parent 1px wide or less is treated as not laid out and sets no ceiling. For example, a
        // parent 800 wide with left 300 and a minimum of 220 gives maxW 500.
        float maxW = parentW > 1f ? Mathf.Max(minWidth, parentW - window.resolvedStyle.left) : float.MaxValue;
        float maxH = parentH > 1f ? Mathf.Max(minHeight, parentH - window.resolvedStyle.top) : float.MaxValue;
        float width = Mathf.Clamp(startWidth + delta.x, minWidth, maxW);
        float height = Mathf.Clamp(startHeight + delta.y, minHeight, maxH);
        window.style.width = width;
        window.style.height = height;
        float t = window.resolvedStyle.top;
        // Shifts the window up or left so its far edge stays inside the parent, never past 0.
        if (parentH > 1f && t + height > parentH) window.style.top = Mathf.Max(0f, parentH - height);
        float l = window.resolvedStyle.left;
        if (parentW > 1f && l + width > parentW) window.style.left = Mathf.Max(0f, parentW - width);
        if (onResized != null) onResized();
        evt.StopPropagation();
    }

    private void OnUp(PointerUpEvent evt)
    {
        if (!resizing || evt.pointerId != pointerId) return;
        if (grip.HasPointerCapture(evt.pointerId)) grip.ReleasePointer(evt.pointerId);
        End();
        evt.StopPropagation();
    }
}
