using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Reticle of a surface brush: a ring of the brush radius projected at the surface under the
/// pointer, in the theme accent colour. Hidden over UI, while tools are dormant, when its tool is
/// not armed, or when the reticle is switched off in the cursor settings.
/// </summary>
public abstract class BrushRingCursorOverlay : MonoBehaviour
{
    public float thickness = 1.5f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public bool showReticle = true;

    public UIThemeController theme;

    UIDocument uiDocument;
    VisualElement ring;
    float lastRadiusPanel = 40f;

    /// <summary>Master on/off for the reticle; off keeps it hidden.</summary>
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    /// <summary>Name of the ring element.</summary>
    protected abstract string RingName { get; }

    /// <summary>Finds the tool when needed; true while it is armed and tools are not dormant.</summary>
    protected abstract bool ToolArmed();

    protected abstract UIDocument ToolDocument { get; }
    protected abstract Camera ToolCamera { get; }
    protected abstract float BrushRadius { get; }

    void Start()
    {
        showReticle = UserPreferences.GetBrushReticle(true);
    }

    void Update()
    {
        if (!showReticle || !ToolArmed() || !PointerInput.HasDevice()) { Hide(); return; }
        if (ring == null && !Build()) return;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }
        Vector2 mouse = PointerInput.Position();
        Vector2 local = ToPanel(mouse);
        if (panel.Pick(local) != null && !PointerInput.IsPressed()) { Hide(); return; }
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
        float r = Mathf.Clamp(ScreenRadius(mouse), minCircleRadius, maxCircleRadius);
        var s = ring.style;
        s.left = local.x - r; s.top = local.y - r; s.width = r * 2f; s.height = r * 2f;
        s.borderTopLeftRadius = r; s.borderTopRightRadius = r; s.borderBottomLeftRadius = r; s.borderBottomRightRadius = r;
        s.borderTopWidth = thickness; s.borderBottomWidth = thickness; s.borderLeftWidth = thickness; s.borderRightWidth = thickness;
        s.borderTopColor = c; s.borderBottomColor = c; s.borderLeftColor = c; s.borderRightColor = c;
        s.display = DisplayStyle.Flex;
    }

    bool Build()
    {
        uiDocument = ToolDocument != null ? ToolDocument : FindObjectOfType<UIDocument>();
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        ring = new VisualElement { name = RingName };
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        ring.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(ring);
        return true;
    }

    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    float ScreenRadius(Vector2 screenPos)
    {
        Camera cam = ToolCamera != null ? ToolCamera : Camera.main;
        if (cam == null) return lastRadiusPanel;
        RaycastHit hit;
        if (!Physics.Raycast(cam.ScreenPointToRay(screenPos), out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return lastRadiusPanel;
        float radius = BrushRadius;
        Vector3 a = cam.WorldToScreenPoint(hit.point);
        Vector3 b = cam.WorldToScreenPoint(hit.point + cam.transform.right * radius);
        lastRadiusPanel = Vector2.Distance(ToPanel(a), ToPanel(b));
        return lastRadiusPanel;
    }

    void Hide()
    {
        if (ring != null) ring.style.display = DisplayStyle.None;
    }
}
