/*
 * Builds a zero-size overlay root holding a ring and a centre square, then every frame checks the
 * gating conditions, projects the brush radius at the surface under the pointer into panel pixels,
 * and moves and restyles both children around the pointer. Initialize must supply the UIDocument;
 * until its root element exists Build does nothing and Update retries it each frame. The last good
 * panel radius is kept so the ring keeps its size when the raycast misses.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Reticle for the eraser only: a small centre square plus a ring sized to the
// brush radius projected at the surface under the cursor, drawn in the theme
// accent colour (square corners for a rectangular brush).
//
// Hidden over UI, while tools are dormant, or when the eraser is not armed.
// Geometry is pure USS - no GPU/GL work.
public class EraseCursorOverlay : MonoBehaviour
{
    public float squareSize = 12f;
    public float thickness = 1.5f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    public DecalBrushController decalBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private VisualElement root;
    private VisualElement ring;
    private VisualElement centerSquare;
    private bool built;
    /// <summary>
    /// Fallback panel radius, used until the first successful raycast.
    /// </summary>
    private float lastRadiusPanel = 40f;
    private bool pressStartedOverUI;
    public bool showReticle = true;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // The stored preference decides whether the reticle starts on, defaulting to on.
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    // Master on/off for the reticle; off keeps the overlay hidden.
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        // Turning it on shows nothing by itself; the next Update places the reticle if the other
        // conditions hold.
        if (!on) Hide();
    }

    private void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var doc = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // The zero-size root sits exactly on the pointer, and visible overflow lets the children
        // hang off it at negative offsets.
        root.style.width = 0;
        root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        doc.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        centerSquare = new VisualElement();
        centerSquare.pickingMode = PickingMode.Ignore;
        centerSquare.style.position = Position.Absolute;
        root.Add(centerSquare);

        built = true;
        Hide();
    }

    void Update()
    {
        if (!built) { Build(); if (!built) return; }
        // Reticle off: keep the overlay dormant no matter the tool state.
        if (!showReticle) { Hide(); return; }

        // Only while the eraser is armed.
        if (decalBrush == null || !decalBrush.brushActive || !decalBrush.eraseMode)
        {
            Hide(); return;
        }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide(); return;
        }
        if (!PointerInput.HasDevice())
        {
            Hide(); return;
        }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 mousePos = PointerInput.Position();
        Vector2 localPos = ToPanel(mousePos);

        // Hide over pickable UI, and for the whole of a press that started
        // over UI.
        bool hoverUI = panel.Pick(localPos) != null;
        bool pressed = PointerInput.IsPressed();
        // The press origin is recorded only on the press frame and cleared on release, so a drag
        // begun over UI stays hidden even after leaving the UI, while a drag begun on the scene
        // stays visible when crossing UI.
        if (PointerInput.WasPressedThisFrame())
            pressStartedOverUI = hoverUI;
        if (!pressed) pressStartedOverUI = false;
        if (pressStartedOverUI) { Hide(); return; }
        if (!pressed && hoverUI) { Hide(); return; }

        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        // Without a theme controller a fixed cyan-like accent is used.
        Color c = (theme != null) ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);
		float panelRadius;
		// The return value is ignored: on a miss panelRadius still holds lastRadiusPanel.
		TryScreenRadius(mousePos, out panelRadius);
		Place(localPos, panelRadius, c);
    }

    private void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The ring is clamped to the inspector limits; with the defaults a 2 px projected radius
        // becomes 5 and 900 becomes 600.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        // A corner radius equal to half the side turns the square box into a circle: r = 30 gives
        // a 60 by 60 box with radius 30. Zero keeps sharp corners.
        float br = (brushSettings != null && brushSettings.rectangular) ? 0f : r;

        var rs = ring.style;
        rs.left = -r; rs.top = -r; rs.width = d; rs.height = d;
        rs.borderTopLeftRadius = br; rs.borderTopRightRadius = br;
        rs.borderBottomLeftRadius = br; rs.borderBottomRightRadius = br;
        rs.borderTopWidth = thickness; rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness; rs.borderRightWidth = thickness;
        rs.borderTopColor = c; rs.borderBottomColor = c; rs.borderLeftColor = c; rs.borderRightColor = c;

        // Small square BORDER (outline only) at the exact cursor center.
        float hs = squareSize * 0.5f;
        var ss = centerSquare.style;
        ss.left = -hs; ss.top = -hs; ss.width = squareSize; ss.height = squareSize;
        ss.borderTopWidth = thickness; ss.borderBottomWidth = thickness;
        ss.borderLeftWidth = thickness; ss.borderRightWidth = thickness;
        ss.borderTopColor = c; ss.borderBottomColor = c; ss.borderLeftColor = c; ss.borderRightColor = c;

        root.style.display = DisplayStyle.Flex;
    }

    private Vector2 ToPanel(Vector2 screen)
    {
        // Screen coordinates start at the bottom left while panel coordinates start at the top
        // left, so y is flipped before conversion.
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    private bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
    {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;

        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centerScreen = viewCamera.WorldToScreenPoint(hit.point);
        // Offsetting the hit point by the brush radius along the camera's right axis and
        // projecting both points gives the on-screen length of the radius at that depth, so the
        // ring shrinks as the surface moves away.
        Vector3 edgeScreen = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
        Vector2 centerPanel = ToPanel(new Vector2(centerScreen.x, centerScreen.y));
        Vector2 edgePanel = ToPanel(new Vector2(edgeScreen.x, edgeScreen.y));
        // The measured radius is floored at minCircleRadius and remembered for later misses.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, edgePanel));
        lastRadiusPanel = panelRadius;
        return true;
    }

    private void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
