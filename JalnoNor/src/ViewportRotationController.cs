/*
 * Each LateUpdate, maps the gizmo-display's center and the viewport-overlay's right edge from
 * panel coordinates into screen pixels and passes them to OrbitCamera.SetRotateStrips. Initialize
 * must run first, because until it binds the document and elements LateUpdate does nothing. The
 * lock button flips the camera's rotationLocked flag and marks itself with a USS class.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Updates the rotate-drag hotspot strips each LateUpdate and shows a lock toggle.
/// Strip positions are screen-space values computed from the gizmo-display and
/// viewport-overlay world bounds, handed to OrbitCamera.
/// </summary>
public class ViewportRotationController : MonoBehaviour
{
    public OrbitCamera orbitCamera;

    UIDocument uiDocument;
    Button lockButton;
    VisualElement gizmoDisplay;
    VisualElement viewportOverlay;

    const string ActiveClass = "lock-active";

    /// <summary>Binds lock button + gizmo-display + viewport-overlay.</summary>
    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        // Elements are looked up by name, and any of them may come back null.
        lockButton = root.Q<Button>("lock-btn");
        gizmoDisplay = root.Q<VisualElement>("gizmo-display");
        viewportOverlay = root.Q<VisualElement>("viewport-overlay");
        if (lockButton != null)
        {
            lockButton.clicked += ToggleLock;
            RefreshLockVisual();
        }
    }

    void ToggleLock()
    {
        if (orbitCamera == null) return;
        orbitCamera.rotationLocked = !orbitCamera.rotationLocked;
        RefreshLockVisual();
    }

    void RefreshLockVisual()
    {
        if (lockButton == null) return;
        // Shows unlocked when no camera is bound.
        bool locked = orbitCamera != null && orbitCamera.rotationLocked;
        if (locked) lockButton.AddToClassList(ActiveClass);
        else lockButton.RemoveFromClassList(ActiveClass);
        lockButton.tooltip = locked ? "Rotation locked (click to unlock)" : "Lock rotation";
    }

    void LateUpdate()
    {
        if (orbitCamera == null || gizmoDisplay == null || uiDocument == null) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null || panel.visualTree == null) return;
        Rect panelSpace = panel.visualTree.worldBound;
        // Skips frames before layout, when a zero size would make the scale below divide by zero.
        if (panelSpace.width <= 0 || panelSpace.height <= 0) return;
        Rect rect = gizmoDisplay.worldBound;
        if (rect.width <= 0 || rect.height <= 0) return;

        // Converts panel units to pixels. For example, a 960-wide panel on a 1920-pixel screen
        // gives a scale of 2.
        float scaleX = Screen.width / panelSpace.width;
        float scaleY = Screen.height / panelSpace.height;

        float centerX = rect.center.x * scaleX;
        // Flips Y because panel Y grows downward while screen Y grows upward. For example, a
        // height of 1080, a scale of 2 and a center y of 100 give 880.
        float centerScreenY = Screen.height - (rect.center.y * scaleY);

        float rightX = Screen.width;
        if (viewportOverlay != null)
        {
            Rect overlayRect = viewportOverlay.worldBound;
            // Falls back to the full screen width when the overlay is missing or has no width yet.
            if (overlayRect.width > 0f) rightX = overlayRect.xMax * scaleX;
        }

        orbitCamera.SetRotateStrips(centerX, rightX, centerScreenY);
    }
}
