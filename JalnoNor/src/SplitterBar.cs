using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A thin bar between two panels in a row (or column): dragging it resizes the panel before
/// it, within minSize and maxSize, and the panel after takes up the rest.
/// </summary>
public class SplitterBar : VisualElement
{
    public float minSize = 120f;
    public float maxSize = 1200f;
    readonly bool vertical;
    bool dragging;
    float startPointer, startSize;

    /// <param name="vertical">True for a bar between panels stacked top to bottom.</param>
    public SplitterBar(bool vertical = false)
    {
        this.vertical = vertical;
        AddToClassList("splitter-bar");
        style.flexShrink = 0;
        if (vertical) style.height = 6; else style.width = 6;
        RegisterCallback<PointerDownEvent>(OnDown);
        RegisterCallback<PointerMoveEvent>(OnMove);
        RegisterCallback<PointerUpEvent>(OnUp);
    }

    VisualElement Before()
    {
        if (parent == null) return null;
        int i = parent.IndexOf(this);
        return i > 0 ? parent[i - 1] : null;
    }

    void OnDown(PointerDownEvent e)
    {
        VisualElement b = Before();
        if (b == null) return;
        dragging = true;
        startPointer = vertical ? e.position.y : e.position.x;
        startSize = vertical ? b.resolvedStyle.height : b.resolvedStyle.width;
        this.CapturePointer(e.pointerId);
        e.StopPropagation();
    }

    void OnMove(PointerMoveEvent e)
    {
        if (!dragging) return;
        VisualElement b = Before();
        if (b == null) return;
        float size = Mathf.Clamp(startSize + (vertical ? e.position.y : e.position.x) - startPointer, minSize, maxSize);
        if (vertical) b.style.height = size; else b.style.width = size;
        e.StopPropagation();
    }

    void OnUp(PointerUpEvent e)
    {
        if (!dragging) return;
        dragging = false;
        if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
        e.StopPropagation();
    }
}
