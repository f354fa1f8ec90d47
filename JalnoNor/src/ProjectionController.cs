// The viewport's Perspective / Orthographic switch.

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Uses the layout's "projection-toggle-btn" button, or adds one to the viewport overlay. A click switches
/// the orbit camera between perspective and orthographic (keeping the framing); the label shows the current one.
/// </summary>
public class ProjectionController : MonoBehaviour
{
    public UIDocument uiDocument;
    public OrbitCamera orbitCamera;
    public UIThemeController theme;

    private Button button;
    private bool shownOrtho;

    public void Initialize(UIDocument doc, OrbitCamera orbit)
    {
        uiDocument = doc;
        orbitCamera = orbit;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        button = root.Q<Button>("projection-toggle-btn");
        if (button == null)
        {
            button = new Button();
            button.name = "projection-toggle-btn";
            button.AddToClassList("tbtn");
            (root.Q("viewport-overlay") ?? root).Add(button);
        }
        button.clicked -= Toggle;
        button.clicked += Toggle;
        Show();
    }

    private void Toggle()
    {
        if (orbitCamera == null) return;
        orbitCamera.SetProjection(!orbitCamera.orthographic);
        Show();
    }

    private void Update()
    {
        // The camera can also be switched elsewhere (keys, views), so the label follows it.
        if (button != null && orbitCamera != null && orbitCamera.orthographic != shownOrtho) Show();
    }

    private void Show()
    {
        if (button == null) return;
        shownOrtho = orbitCamera != null && orbitCamera.orthographic;
        button.text = shownOrtho ? "Ortho" : "Persp";
        button.tooltip = shownOrtho
            ? "Orthographic: no perspective, sizes read the same at any depth. Click for perspective."
            : "Perspective: the natural view. Click for orthographic.";
        if (theme != null) theme.SetAccentBorder(button, shownOrtho);
    }

    private void OnDestroy()
    {
        if (button != null) button.clicked -= Toggle;
    }
}
