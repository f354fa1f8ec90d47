using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Screen-space cursor for the decal brush, built as UI Toolkit elements on the given document and
/// repositioned every frame. Every element ignores picking, so the cursor never becomes the thing
/// panel.Pick finds under the pointer.
/// </summary>
public class BrushCursorOverlay : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;

    // tip shape indicators
    public float armLength    = 8f;
    public float thickness    = 1.5f;
    public float gap          = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;

    // When "stick to surface" is on and the pointer is over the mesh, the disc is rotated to
    // the projected surface normal and squashed by how head-on the surface faces the view.
    // minSquash is the floor of that squash so the disc never collapses to a line.
    public bool  flatToSurface = true;
    public float minSquash     = 0.12f;

    // A normal line is drawn from the tip off the surface. Its pixel length is
    // normalLinePixels scaled by the sine of the tilt, never shorter than normalLineMinPixels.
    // tiltAngleMinSin suppresses the angle readout at near-zero tilt where the projected
    // angle swings wildly for nothing much.
    public float normalLinePixels = 24f;
    public float normalLineMinPixels = 2f;
    public float normalLineThickness = 1.5f;

    public float rollTickPixels    = 7f;
    public float rollTickThickness = 2f;

    public float tiltAngleMinSin = 0.17f;

    // Fixed (not theme-tinted) so it reads as a separate channel from the reticle.
    public Color normalLineColor = new Color(0.25f, 0.45f, 1f);

    public bool showReticle = true;
    public bool showTipOffSurface = true;
    private int shownBakes = -1;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement disc;        // yaw + squash wrapper
    VisualElement rollFrame;   // in-plane roll lives here
    VisualElement ring;
    VisualElement tipPreview;  // the shape, baked at the tip
    BrushTipPreview tipBaker;
    Texture2D shownTip;        // the stamp currently shown
    VisualElement rollTick;
    VisualElement left, right, up, down;
    VisualElement normalRoot;  // wrapper, surface-aligned
    VisualElement normalBar;
    bool built;

    // lastAngleDeg persists across frames: when the surface normal is head-on to the
    // camera the projected normal collapses, so the readout holds its last good angle.
    float lastAngleDeg;

    // lastRadiusPanel is the held value for the projected stamp radius: it is only
    // re-projected when the mesh is hit, and kept otherwise (e.g. while the pointer is off the mesh).
    float lastRadiusPanel = 40f;

    // lastSquash mirrors lastAngleDeg for the disc squash.
    float lastSquash = 1f;
    // Normal line length in panel px.
    float lastNormalPixels;

    // Whether the last raycast actually hit painted geometry.
    bool hasSurface;

    // Where the last good surface sample landed on the panel.
    Vector2 lastHitPanel;

    // Tracks whether the current mouse press started over the UI. Set on the press edge;
    // cleared on release.
    bool pressStartedOverUI;

    /// <summary>
    /// Reads the saved reticle preference before building, so the first frame already honours an
    /// earlier "off".
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    // Off, and the in-scene reticle is gone: Hide() clears whatever frame we're already showing.
    public void SetReticleEnabled(bool on)
    {
        showReticle = on;
        if (!on) Hide();
    }

    /// <summary>
    /// Tree order matters: disc holds yaw and squash, rollFrame inside it adds brush roll, and
    /// normalRoot is a sibling of disc so the normal line is yawed but never squashed or rolled.
    /// Returns without effect until the document has a root, so Update retries it each frame.
    /// </summary>
    void Build()
    {
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement doc = uiDocument.rootVisualElement;

        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        // Zero-size roots with visible overflow act as a pivot at the pointer. Children use
        // negative offsets around the origin, and rotate and scale turn about that point.
        root.style.width = 0; root.style.height = 0;
        root.style.overflow = Overflow.Visible;
        root.style.display = DisplayStyle.None;
        doc.Add(root);

        // disc = yaw + squash. rollFrame = brush roll.
        disc = new VisualElement();
        disc.pickingMode = PickingMode.Ignore;
        disc.style.position = Position.Absolute;
        disc.style.left = 0; disc.style.top = 0;
        disc.style.width = 0; disc.style.height = 0;
        disc.style.overflow = Overflow.Visible;
        root.Add(disc);

        rollFrame = new VisualElement();
        rollFrame.pickingMode = PickingMode.Ignore;
        rollFrame.style.position = Position.Absolute;
        rollFrame.style.left = 0; rollFrame.style.top = 0;
        rollFrame.style.width = 0; rollFrame.style.height = 0;
        rollFrame.style.overflow = Overflow.Visible;
        disc.Add(rollFrame);

        // the shape, baked at the tip. a background-image with contain scale fits the whole
        // stamp inside the box.
        tipPreview = new VisualElement();
        tipPreview.pickingMode = PickingMode.Ignore;
        tipPreview.style.position = Position.Absolute;
        tipPreview.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
        tipPreview.style.display = DisplayStyle.None;
        rollFrame.Add(tipPreview);

        // the brush's extent: circle for a round brush, square corners for a rectangular one.
        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        rollFrame.Add(ring);

        rollTick = MakeBar(rollFrame);

        left  = MakeBar(disc);
        right = MakeBar(disc);
        up    = MakeBar(disc);
        down  = MakeBar(disc);

        normalRoot = new VisualElement();
        normalRoot.pickingMode = PickingMode.Ignore;
        normalRoot.style.position = Position.Absolute;
        normalRoot.style.left = 0; normalRoot.style.top = 0;
        normalRoot.style.width = 0; normalRoot.style.height = 0;
        normalRoot.style.overflow = Overflow.Visible;
        root.Add(normalRoot);
        normalBar = MakeBar(normalRoot);

        built = true;
        // Starts hidden; Update shows it only once every gate passes.
        Hide();
    }

    VisualElement MakeBar(VisualElement parent)
    {
        VisualElement e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        parent.Add(e);
        return e;
    }

    /// <summary>
    /// Every early exit calls Hide, so a cursor placed on an earlier frame never lingers when a
    /// gate closes.
    /// </summary>
    void Update()
    {
        if (!built) { Build(); if (!built) return; }

        if (!showReticle) { Hide(); return; }
        if (decalBrush == null || !decalBrush.brushActive || decalBrush.eraseMode) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormantExceptLayerPick) { Hide(); return; }
        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }

        Vector2 screenPos = PointerInput.Position();
        Vector2 cp = ToPanel(screenPos);
        // Same rule as the other overlays: a press that landed over a panel belongs
        // to the panel, so the stroke cursor stays hidden while it's held.
        bool cursorOverUI = panel.Pick(cp) != null;
        bool pressed = PointerInput.IsPressed();
        // The press edge decides ownership for the whole press. A stroke that starts on the mesh
        // and drags over a panel keeps its cursor, while a press that starts on a panel hides it
        // until release.
        if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = cursorOverUI;
        if (!pressed) pressStartedOverUI = false;

        if (pressStartedOverUI) { Hide(); return; }
        // Hovering over a panel with no button held also hides it.
        if (!pressed && cursorOverUI) { Hide(); return; }

        // Crosshair-only mode skips the raycast and the ring entirely, and is checked before the
        // stylus hover suppression so it applies even while hovering.
        if (PointerInput.StylusCrosshairOnly())
        {
            if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
            Color crosshairColor = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
            PlaceCrosshairOnly(cp, crosshairColor);
            return;
        }

        if (!pressed && PointerInput.SuppressStylusHoverCursor()) { Hide(); return; }

        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        Color accent = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);

        // On a miss, panelRadius is the held radius from the last hit and the crosshair follows
        // the raw pointer. On a hit, the cursor snaps to the projected hit point.
        hasSurface = TryReadSurface(screenPos, out float panelRadius);
        Vector2 centerPanel = hasSurface ? lastHitPanel : cp;
        Place(centerPanel, panelRadius, accent);
    }

    /// <summary>
    /// Resets yaw and squash to identity, because the disc may still carry the rotation from the
    /// last surface-aligned frame.
    /// </summary>
    public void PlaceCrosshairOnly(Vector2 centerPanel, Color c)
    {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;
        disc.style.rotate = new Rotate(new Angle(0f, AngleUnit.Degree));
        disc.style.scale = new Scale(new Vector2(1f, 1f));
        ring.style.display = DisplayStyle.None;
        rollTick.style.display = DisplayStyle.None;
        normalBar.style.display = DisplayStyle.None;
        if (tipPreview != null) tipPreview.style.display = DisplayStyle.None;

        // Arms start gap px from the centre and are centred on the axis by half their thickness.
        // With the defaults, the left arm spans x = -11 to -3.
        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right,  gap,             -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,  -thickness * 0.5f,  -gap - armLength, thickness, armLength, c);
        PlaceBar(down,-thickness * 0.5f,   gap,             thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    void Place(Vector2 centerPanel, float radius, Color c)
    {
        if (root == null) return;
        ring.style.display = DisplayStyle.Flex;

        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // Stick-to-surface on the mesh: rotate the disc to the projected normal and squash it
        // by how head-on the surface faces the view. Otherwise the disc is camera-facing.
        bool surfaceAligned = flatToSurface && hasSurface && StickToSurfaceIsWrap();
        // The squash floor applies only here, so the held lastSquash may be below minSquash
        // without the disc collapsing. For example, 0.05 is shown as 0.12.
        float squash = surfaceAligned ? Mathf.Clamp(lastSquash, minSquash, 1f) : 1f;
        // A camera-facing disc uses 0° rather than the held angle, so it never shows a stale tilt.
        float angleDeg = surfaceAligned ? lastAngleDeg : 0f;

        disc.style.rotate = new Rotate(new Angle(angleDeg, AngleUnit.Degree));
        disc.style.scale = new Scale(new Vector2(1f, squash));

        // In-plane roll applies to tip, stamp ring, and roll tick; normal line stays with yaw.
        float rollDeg = brushSettings != null ? brushSettings.angle : 0f;
        // Negated so a positive brush angle turns the opposite way to the UI rotate direction.
        rollFrame.style.rotate = new Rotate(new Angle(-rollDeg, AngleUnit.Degree));
        normalRoot.style.rotate = new Rotate(new Angle(angleDeg, AngleUnit.Degree));

        // Normal line: drawn off the tip, only in the surface-aligned readout.
        if (surfaceAligned)
        {
            float normalLenPx = Mathf.Max(normalLineMinPixels, lastNormalPixels);
            PlaceBar(normalBar, -normalLineThickness * 0.5f, 0f,
                normalLineThickness, normalLenPx, normalLineColor);
            normalBar.style.display = DisplayStyle.Flex;
        }
        else
        {
            normalBar.style.display = DisplayStyle.None;
        }

        // Ring: brush extent at the projected radius (pixels).
        float rad = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float ringDiam = rad * 2f;
        // A zero corner radius turns the same ring into a square outline for rectangular brushes.
        float cornerRad = brushSettings != null && brushSettings.rectangular ? 0f : rad;
        IStyle rs = ring.style;
        rs.left = -rad;
        rs.top = -rad;
        rs.width = ringDiam;
        rs.height = ringDiam;
        rs.borderTopLeftRadius = cornerRad;
        rs.borderTopRightRadius = cornerRad;
        rs.borderBottomLeftRadius = cornerRad;
        rs.borderBottomRightRadius = cornerRad;
        rs.borderTopWidth = thickness;
        rs.borderBottomWidth = thickness;
        rs.borderLeftWidth = thickness;
        rs.borderRightWidth = thickness;
        rs.borderTopColor = c;
        rs.borderBottomColor = c;
        rs.borderLeftColor = c;
        rs.borderRightColor = c;

        PlaceTipPreview(rad);

        // Roll indicator: a short tick from the ring edge, hidden when the roll is 0
        // or the brush is rectangular.
        if (cornerRad > 0f && Mathf.Abs(Mathf.DeltaAngle(0f, rollDeg)) > 0.5f)
        {
            // The tick sits just outside the ring's top edge; rollFrame's rotation carries it
            // round to show the roll.
            PlaceBar(rollTick, -rollTickThickness * 0.5f, -rad - rollTickPixels,
                rollTickThickness, rollTickPixels, c);
            rollTick.style.display = DisplayStyle.Flex;
        }
        else
        {
            rollTick.style.display = DisplayStyle.None;
        }

        PlaceBar(left,  -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right,  gap,             -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up,  -thickness * 0.5f,  -gap - armLength, thickness, armLength, c);
        PlaceBar(down,-thickness * 0.5f,   gap,             thickness, armLength, c);

        root.style.display = DisplayStyle.Flex;
    }

    public bool StickToSurfaceIsWrap()
    {
        return decalBrush != null && decalBrush.stickToSurface;
    }

    // Shows the baked tip shape while the pointer is off the surface, sized to the stamp ring.
    void PlaceTipPreview(float rad)
    {
        if (tipPreview == null) return;
        // Only shown off the surface: on the mesh, the ring alone marks the stamp.
        if (!showTipOffSurface || hasSurface || brushSettings == null)
        {
            tipPreview.style.display = DisplayStyle.None;
            return;
        }
        // The baker is found or added lazily, on the first frame a preview is needed.
        if (tipBaker == null)
        {
            tipBaker = GetComponent<BrushTipPreview>();
            if (tipBaker == null) tipBaker = gameObject.AddComponent<BrushTipPreview>();
        }
        Texture2D a = tipBaker.Current(decalBrush, brushSettings);
        if (a == null) { tipPreview.style.display = DisplayStyle.None; return; }
        IStyle s = tipPreview.style;
        // only redraw the background when the shape actually changed
        if (a != shownTip)
        {
            s.backgroundImage = new StyleBackground(UnityEngine.UIElements.Background.FromTexture2D(a));
            shownTip = a;
        }
        // The tint's alpha only carries the brush opacity, clamped to 0..1.
        s.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 1f, 1f,
            Mathf.Clamp01(brushSettings.opacity)));
        float discDiam = rad * 2f;
        s.left = -rad; s.top = -rad;
        s.width = discDiam; s.height = discDiam;
        s.display = DisplayStyle.Flex;
        // The same texture object can be rebaked in place. The bakes counter catches that case,
        // which the reference check above misses, and forces a repaint.
        if (tipBaker.bakes != shownBakes)
        {
            shownBakes = tipBaker.bakes;
            tipPreview.MarkDirtyRepaint();
        }
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
    {
        if (e == null) return;
        e.style.left = x;
        e.style.top = y;
        e.style.width = w;
        e.style.height = h;
        e.style.backgroundColor = c;
    }

    /// <summary>
    /// Screen coordinates have their origin at the bottom; panel coordinates have it at the top.
    /// Hence the Y flip before conversion.
    /// </summary>
    Vector2 ToPanel(Vector2 screen)
    {
        return RuntimePanelUtils.ScreenToPanel(
            uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y)
        );
    }

    // Raycast the mesh under the cursor and read what the overlay needs: the projected stamp
    // radius, how head-on the surface faces the view (squash), the normal line length and the
    // projected normal angle. Miss => false, and the held values stay as they were.
    bool TryReadSurface(Vector2 screenPos, out float panelRadius)
    {
        // Preset to the held radius so every false return still yields a usable size.
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        Ray r = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (!Physics.Raycast(r, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return false;
        float brushRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 centerScreen = viewCamera.WorldToScreenPoint(hit.point);
        // The radius is measured along the camera's right axis, so it reads as the on-screen size
        // regardless of surface tilt. For example, the centre at (400,300) and the offset point at
        // (460,300) give 60 px.
        Vector3 stampScreen = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * brushRadius);
        Vector2 centerPanel = ToPanel(new Vector2(centerScreen.x, centerScreen.y));
        Vector2 stampPanel = ToPanel(new Vector2(stampScreen.x, stampScreen.y));
        // Floored at minCircleRadius, so a far-away hit never shrinks the ring below it.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(centerPanel, stampPanel));
        lastRadiusPanel = panelRadius;
        lastHitPanel = centerPanel;
        Vector3 n = hit.normal.normalized;
        Vector3 view = (hit.point - viewCamera.transform.position).normalized;
        // squash = 1 when head-on, 0 when the surface is edge-on.
        float squash = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(n, view)));
        // sin of the angle between the normal and the view ray.
        float sinAx = Mathf.Sqrt(Mathf.Max(0f, 1f - squash * squash));
        // Squash and the normal line length update on every hit. The angle is held while it's
        // unreliable.
        lastSquash = squash;
        // With the default 24 px, a 30° tilt (sin 0.5) gives a 12 px line. A head-on surface gives
        // 0, which Place raises to normalLineMinPixels.
        lastNormalPixels = normalLinePixels * sinAx;
        Vector3 normalScreen = viewCamera.WorldToScreenPoint(hit.point + n * brushRadius);
        Vector2 dirPx = ToPanel(new Vector2(normalScreen.x, normalScreen.y)) - centerPanel;
        // Below tiltAngleMinSin, or when the projected normal has no length, lastAngleDeg keeps
        // its previous value.
        if (sinAx >= tiltAngleMinSin && dirPx.sqrMagnitude > 1e-6f)
        {
            dirPx.Normalize();
            // The arguments are swapped and the x is negated so 0° points down the panel's +Y.
            // That is the direction the normal bar is drawn along before rotation.
            lastAngleDeg = Mathf.Atan2(-dirPx.x, dirPx.y) * Mathf.Rad2Deg;
        }
        return true;
    }

    void Hide()
    {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
