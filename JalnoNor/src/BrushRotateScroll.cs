using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shift + mouse wheel turns the brush stamp: each wheel notch rotates the decal brush's angle by
/// stepDegrees. While Shift is held the wheel belongs to this (the camera and lights leave it
/// alone), unless the pointer is over the UI.
/// </summary>
public class BrushRotateScroll : MonoBehaviour
{
    public DecalSettings decalSettings;
    public DecalBrushController decalBrush;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public BrushOptionBar brushOptionBar;
    public BrushSettingsPanel brushSettingsPanel;

    public float stepDegrees = 5f;
    public bool rotateEnabled = true;

    static BrushRotateScroll instance;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>True while the brush-rotate modifier (Shift) is held and rotation is on.</summary>
    public static bool RotateModifierHeld()
    {
        if (instance == null || !instance.isActiveAndEnabled || !instance.rotateEnabled) return false;
        return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }

    void Update()
    {
        if (decalSettings == null || !RotateModifierHeld()) return;
        float scroll = PointerInput.ScrollY();
        if (Mathf.Abs(scroll) < 0.01f || PointerOverUI()) return;
        Rotate(scroll > 0f ? stepDegrees : -stepDegrees);
    }

    /// <summary>Turns the brush by degrees, kept within 0..360.</summary>
    public void Rotate(float degrees)
    {
        if (decalSettings == null) return;
        decalSettings.angle = Mathf.Repeat(decalSettings.angle + degrees, 360f);
        if (brushOptionBar != null) brushOptionBar.RefreshChipValues();
    }

    bool PointerOverUI()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        VisualElement picked = panel.Pick(panelPos);
        return picked != null && picked != uiDocument.rootVisualElement;
    }
}
