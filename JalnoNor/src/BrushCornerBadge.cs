using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

// A corner notification badge that rides the brush cursor and warns when the surface under
// the brush cannot be painted: a hidden layer, a ghosted layer, or a layer with no data.
// The cursor is resolved through the engine's own PaintRaycast, so the badge sits at the
// corner of the brush ring on the surface actually hit.
public class BrushCornerBadge : MonoBehaviour
{
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;
    public BadgeIconPainter painter;
    public bool showHiddenLayer;
    public bool showNoData;
    public bool showGhosted;
    /// <summary>
    /// A negative value means no override; see TryPanelRadius.
    /// </summary>
    public float ghostWorldRadius = -1f;

    // Sizes and radii in panel pixels.
    public float badgeSize = 26f;
    public float ringGap = 2f;
    public float minRadius = 5f;
    public float maxRadius = 600f;
    public float lastRadiusPanel = 40f;
    public string showing = "none";

    VisualElement host;
    VisualElement badge;
    Texture2D shownTex;
    bool visible;

    void Update()
    {
        // Picks the badge texture and places it. Hidden when there is nothing to badge or when
        // no pointer is present.
        //
        // The order of precedence:
        //   a hidden layer wins;
        //   a ghosted layer wins second;
        //   a layer with no data comes last.
        Texture2D texture = null;
        if (painter != null)
        {
            // Built before reading the textures, so the first frame gets them.
            painter.EnsureBuilt();
            if (showHiddenLayer)
            {
                texture = painter.noEyeTex;
            }
            else if (showGhosted)
            {
                texture = painter.noGhostTex;
            }
            else if (showNoData)
            {
                texture = painter.noDataTex;
            }
        }

        // A badge is shown only when some flag is set and a pointer device exists.
        if (texture == null || !PointerInput.HasDevice())
        {
            Hide();
            return;
        }

        if (!EnsureBuilt())
        {
            return;
        }

        if (brushSettings == null)
        {
            brushSettings = FindObjectOfType<DecalSettings>(true);
        }

        // A document not yet attached to a panel has no panel, so it cannot place the badge.
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            Hide();
            return;
        }

        Vector2 fingerScreen = PointerInput.Position();
        Vector2 panelXY = ToPanel(panel, fingerScreen);

        // Keeps the last radius when nothing paintable is hit.
        TryPanelRadius(panel, fingerScreen, out lastRadiusPanel);

        float safeRadius = Mathf.Clamp(lastRadiusPanel, minRadius, maxRadius);
        // Offset along both axes. With a 40px radius and a 26px badge, max(14, 40·0.7071 + 2 ≈
        // 30.3) ≈ 30.3, which puts the badge just past the 45° point of the ring.
        float o = Mathf.Max(safeRadius - badgeSize, safeRadius * 0.7071f + ringGap);

        Vector2 hostPos = host.WorldToLocal(panelXY);
        // The background image is set only when the texture changes, not every frame.
        if (shownTex != texture)
        {
            badge.style.backgroundImage = new StyleBackground(texture);
            shownTex = texture;
        }

        badge.style.left = hostPos.x + o;
        badge.style.top = hostPos.y + o;
        badge.style.width = badgeSize;
        badge.style.height = badgeSize;

        // Shown and brought to front once per appearance rather than every frame.
        if (!visible)
        {
            badge.style.display = DisplayStyle.Flex;
            badge.BringToFront();
            visible = true;
        }

        showing = showHiddenLayer ? "hidden layer" : showGhosted ? "ghosted" : "no data";
    }

    void OnDisable()
    {
        Hide();
    }

    bool EnsureBuilt()
    {
        if (badge != null)
        {
            return true;
        }

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        VisualElement root = uiDocument.rootVisualElement;
        host = ViewportLayers.SceneLayer(root) ?? root;

        badge = new VisualElement();
        badge.name = "brush-corner-badge";
        badge.pickingMode = PickingMode.Ignore;
        badge.style.position = Position.Absolute;
        badge.style.display = DisplayStyle.None;
        host.Add(badge);

        return true;
    }

    void Hide()
    {
        showing = "none";
        if (!visible)
        {
            return;
        }

        if (badge != null)
        {
            badge.style.display = DisplayStyle.None;
        }
        visible = false;
    }

    static Vector2 ToPanel(IPanel panel, Vector2 screen)
    {
        // Screen space has y up while the panel expects y down, so y is flipped before converting.
        return RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
    }

    Camera ViewCamera()
    {
        if (orbitCamera != null)
        {
            Camera camera = orbitCamera.GetComponent<Camera>();
            if (camera != null)
            {
                return camera;
            }
        }
        return Camera.main;
    }

    // On-screen radius of the world brush around the surface point under the cursor,
    // measured along the camera's right axis.
    public bool TryPanelRadius(IPanel panel, Vector2 screenPos, out float panelRadius)
    {
        // Seeded with the last radius so a miss leaves the caller's value unchanged.
        panelRadius = lastRadiusPanel;

        Camera cam = ViewCamera();
        if (cam == null)
        {
            return false;
        }

        Ray ray = cam.ScreenPointToRay(screenPos);

        // Only paintable surfaces count, through the engine's own raycast when it is wired.
        bool hit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit found)
            : Physics.Raycast(ray, out found, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hit)
        {
            return false;
        }

        float actualWorldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        // The ghost radius applies only when the ghosted badge is the one shown and an override is
        // set.
        if (showGhosted && !showHiddenLayer && ghostWorldRadius >= 0f)
        {
            actualWorldRadius = ghostWorldRadius;
        }

        Vector3 hitScreen = cam.WorldToScreenPoint(found.point);
        // Projecting a point one radius along the camera's right axis measures the brush's screen
        // size at the depth of the hit, so perspective shrinks distant brushes.
        Vector3 edgeScreen = cam.WorldToScreenPoint(found.point + cam.transform.right * actualWorldRadius);

        Vector2 center = ToPanel(panel, new Vector2(hitScreen.x, hitScreen.y));
        Vector2 edge = ToPanel(panel, new Vector2(edgeScreen.x, edgeScreen.y));
        panelRadius = Vector2.Distance(center, edge);
        return true;
    }
}
