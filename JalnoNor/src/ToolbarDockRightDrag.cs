// Right-dragging on the tool dock scrolls it, without the drag turning the camera.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A right-button press on the "tool-seg" dock starts a drag that scrolls the dock with the pointer (through the
/// scroller) and holds the orbit camera's input until the button is released.
/// </summary>
public class ToolbarDockRightDrag : MonoBehaviour
{
    public ToolbarDockScroller scroller;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;

    private VisualElement dock;
    private bool dragging;
    private bool cameraWasBlocked;
    private float lastY;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        dock = uiDocument.rootVisualElement.Q("tool-seg");
        if (dock == null) return;
        dock.RegisterCallback<PointerDownEvent>(OnDown);
        dock.RegisterCallback<PointerMoveEvent>(OnMove);
        dock.RegisterCallback<PointerUpEvent>(OnUp);
    }

    private void OnDown(PointerDownEvent evt)
    {
        if (evt.button != 1 || scroller == null) return;
        dragging = true;
        lastY = evt.position.y;
        dock.CapturePointer(evt.pointerId);
        if (orbitCamera != null)
        {
            cameraWasBlocked = orbitCamera.blockInput;
            orbitCamera.blockInput = true;
        }
        evt.StopPropagation();
    }

    private void OnMove(PointerMoveEvent evt)
    {
        if (!dragging) return;
        scroller.ScrollBy(lastY - evt.position.y);
        lastY = evt.position.y;
        evt.StopPropagation();
    }

    private void OnUp(PointerUpEvent evt)
    {
        if (!dragging || evt.button != 1) return;
        End(evt.pointerId);
        evt.StopPropagation();
    }

    private void End(int pointerId)
    {
        dragging = false;
        if (dock != null) dock.ReleasePointer(pointerId);
        if (orbitCamera != null) orbitCamera.blockInput = cameraWasBlocked;
    }

    private void OnDestroy()
    {
        if (dragging && orbitCamera != null) orbitCamera.blockInput = cameraWasBlocked;
        if (dock == null) return;
        dock.UnregisterCallback<PointerDownEvent>(OnDown);
        dock.UnregisterCallback<PointerMoveEvent>(OnMove);
        dock.UnregisterCallback<PointerUpEvent>(OnUp);
    }
}
