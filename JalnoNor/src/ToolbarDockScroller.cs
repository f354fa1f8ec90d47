// Lets the tool dock scroll when it holds more tools than fit its column.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The dock is the layout's "tool-seg" element inside its column. When it is taller than the column, the
/// mouse wheel over it (or ScrollBy) slides it up and down, never past its first or last tool.
/// </summary>
public class ToolbarDockScroller : MonoBehaviour
{
    public UIDocument uiDocument;
    public float wheelStepPx = 40f;

    private VisualElement dock;
    private float offset;

    public float Offset
    {
        get { return offset; }
    }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (dock != null) dock.UnregisterCallback<WheelEvent>(OnWheel);
        dock = uiDocument.rootVisualElement.Q("tool-seg");
        if (dock == null) return;
        dock.style.position = Position.Relative;
        dock.RegisterCallback<WheelEvent>(OnWheel);
        ScrollBy(0f);
    }

    /// <summary>Slides the dock by px (positive shows tools further down), kept within its overflow.</summary>
    public void ScrollBy(float px)
    {
        if (dock == null) return;
        VisualElement column = dock.parent;
        float overflow = column != null ? Mathf.Max(0f, dock.layout.height - column.layout.height) : 0f;
        offset = Mathf.Clamp(offset + px, 0f, overflow);
        dock.style.top = -offset;
    }

    private void OnWheel(WheelEvent evt)
    {
        if (Mathf.Abs(evt.delta.y) < 0.01f) return;
        ScrollBy(Mathf.Sign(evt.delta.y) * wheelStepPx);
        evt.StopPropagation();
    }

    private void OnDestroy()
    {
        if (dock != null) dock.UnregisterCallback<WheelEvent>(OnWheel);
    }
}
