using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Confines a camera's render to the UI document's viewport-overlay region by driving
/// Camera.rect (normalized, bottom-left origin). Runs late so overlay layout is already
/// resolved. Inert until elements bind; falls back to the main camera when none is set.
/// </summary>
public class ViewportRectController : MonoBehaviour
{
    public UIDocument uiDocument;
    public Camera targetCamera;

    public VisualElement root;
    public VisualElement viewportOverlay;

    /// <summary>Binds the document and camera. Elements resolve lazily on first LateUpdate.</summary>
    public void Initialize(UIDocument doc, Camera cam)
    {
        uiDocument = doc;
        targetCamera = cam;
    }

    void LateUpdate()
    {
        Camera cam = ResolveCamera();
        if (cam == null) return;
        if (!ResolveElements()) return;

        // Both bounds are panel-space worldBound values, so the ratio between them does not depend
        // on panel scaling.
        Rect panel = root.worldBound;
        Rect viewport = viewportOverlay.worldBound;
        // A zero width means layout has not resolved yet; the camera rect is left as it was.
        if (panel.width <= 0f || viewport.width <= 0f) return;

        // Example: panel 1000 wide, viewport from x 250 with width 500, giving left 0.25 and width
        // 0.5. Clamping keeps the values inside 0..1 if the overlay extends past the panel.
        float left = Mathf.Clamp01((viewport.xMin - panel.xMin) / panel.width);
        float width = Mathf.Clamp01(viewport.width / panel.width);

        // Only the horizontal extent is fitted; the render keeps the full height.
        var normalized = new Rect(left, 0f, width, 1f);
        // Assigns only when the rect changes, avoiding a camera rect write every frame.
        if (cam.rect != normalized) cam.rect = normalized;
    }

    Camera ResolveCamera()
    {
        if (targetCamera != null) return targetCamera;
        // Camera.main is cached once found; while it is null, each frame retries.
        targetCamera = Camera.main;
        return targetCamera;
    }

    bool ResolveElements()
    {
        // Once both elements are found they are kept; a rebuilt document tree is not re-queried.
        if (viewportOverlay != null && root != null) return true;
        if (uiDocument == null) return false;
        root = uiDocument.rootVisualElement;
        if (root == null) return false;
        viewportOverlay = root.Q<VisualElement>("viewport-overlay");
        return viewportOverlay != null;
    }
}
