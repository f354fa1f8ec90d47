using UnityEngine;
using UnityEngine.UIElements;

// The solid parts of a referenced 3D model get a highlight: an alpha-keyed, dark-haloed wire edge
// drawn along their silhouette inside the active reference window. Runtime/preview only: nothing
// is baked into exports.
//
// Rendering: the model's current pose is rasterised into a full-panel R8 mask (RefOutlineMask
// shader), then RefOutlineEdge thins that mask into line-width edges and blits them into an
// offscreen RT shown by a UI element inside the window. The mask pass uses the camera's GPU
// projection and view matrices, so the outline lines up with what the user sees. The re-raster
// only happens when the camera, the model's matrix, the visible-renderer count or the panel size
// changes, or when the safety refresh counter runs out.
//
// Cursor overlay: ReferenceOverlayCursorOverlay draws the brush cursor ring inside the window's
// own UI document, computing its panel-space center and brush radius from the pointer position,
// so the ring sits exactly on the cursor and a blocked cursor shows the blocked color.

public class ReferenceModelOutline : MonoBehaviour {
    public const string PrefKey = "smp.refs.modeloutline";

    public bool showOutline = true;
    public Color lineColor = new Color(0.25f, 0.95f, 1f, 1f);   // bright cyan wire
    public Color haloColor = new Color(0f, 0f, 0f, 0.85f);      // dark contrast halo
    public float lineWidthPx = 1.0f;
    public float haloWidthPx = 1.0f;
    public int forceRefreshFrames = 20;                          // safety re-raster interval

    // ---------------------------- wiring ----------------------------

    public ReferenceImageController controller;
    public AppManager appManager;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public bool flipY;

    public ReferenceImageWindow targetWindow;   // the window the outline element lives inside

    // ---------------------------- public surface ---------------------------

    public void SetShowOutline(bool on) {
        showOutline = on;
        PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
        PlayerPrefs.Save();
        if (!on) HideOutline();
        // Filling the counter makes the next LateUpdate re-raster immediately once the outline is
        // turned back on.
        framesSinceRender = forceRefreshFrames;
    }

    public void ToggleShowOutline() { SetShowOutline(!showOutline); }

    // ---------------------------- lifecycle ----------------------------

    public RenderTexture maskRT;     // R8 silhouette mask of the posed model
    public RenderTexture outlineRT;  // line+halo layer shown by the UI element
    public VisualElement outlineElement;

    public int lastDrawnRenderers;

    void Awake() {
        showOutline = PlayerPrefs.GetInt(PrefKey, 1) != 0;
    }

    // ---------------------------- per-frame ----------------------------

    public bool isShowing;

    void LateUpdate() {
        ReferenceImageWindow win = ActiveWindow();
        GameObject model = CurrentModel();
        if (!showOutline || win == null || model == null || win.root == null || win.hidden || win.minimized) {
            HideOutline();
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !EnsureMaterials()) {
            HideOutline();
            return;
        }

        EnsureElement();
        // The parent check catches the element being removed when the window rebuilt its root,
        // even when the target window is unchanged.
        if (targetWindow != win || outlineElement.parent != win.root) {
            AttachTo(win);
            // The outline RT may be stale for this window, so reattaching forces a fresh raster.
            framesSinceRender = forceRefreshFrames;
        }

        if (NeedsRender(model)) {
            RenderOutline(model);
            outlineElement.MarkDirtyRepaint();
        }
        PlaceElement(win);
        if (!isShowing) {
            outlineElement.style.display = DisplayStyle.Flex;
            isShowing = true;
        }
    }

    // ---------------------------- window / model sources ----------------------------

    ReferenceImageWindow ActiveWindow() {
        if (controller == null) return null;
        if (controller.activeOverlayWindow != null) return controller.activeOverlayWindow;
        return controller.activeDecalWindow;
    }

    GameObject CurrentModel() {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    public void HideOutline() {
        // Display is set only when currently showing, so repeated hides each frame write no style.
        if (outlineElement != null && isShowing) outlineElement.style.display = DisplayStyle.None;
        isShowing = false;
    }

    // ---------------------------- materials / RT ----------------------------

    public Material maskMaterial;
    public Material edgeMaterial;

    /// <summary>
    /// Returns false while either shader is missing, and LateUpdate then hides the outline; a
    /// material already created is kept for the next try.
    /// </summary>
    bool EnsureMaterials() {
        if (maskMaterial == null) {
            Shader shader = Resources.Load<Shader>("Shaders/RefOutlineMask");
            if (shader == null) shader = Shader.Find("Hidden/SMP/RefOutlineMask");
            if (shader == null) return false;
            maskMaterial = new Material(shader);
            // HideAndDontSave keeps these materials out of the scene, so OnDestroy must destroy
            // them explicitly.
            maskMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        if (edgeMaterial == null) {
            Shader shader = Resources.Load<Shader>("Shaders/RefOutlineEdge");
            if (shader == null) shader = Shader.Find("Hidden/SMP/RefOutlineEdge");
            if (shader == null) return false;
            edgeMaterial = new Material(shader);
            edgeMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    void EnsureElement() {
        if (outlineElement != null) return;
        outlineElement = new VisualElement();
        outlineElement.name = "ref-window-model-outline";
        outlineElement.pickingMode = PickingMode.Ignore;
        outlineElement.style.position = Position.Absolute;
        outlineElement.style.display = DisplayStyle.None;
        isShowing = false;
    }

    void AttachTo(ReferenceImageWindow win) {
        outlineElement.RemoveFromHierarchy();
        // Sit just above the image content.
        int index = win.imageContent != null ? win.root.IndexOf(win.imageContent) + 1 : 0;
        if (index < 0) index = 0;
        if (index > win.root.childCount) index = win.root.childCount;
        win.root.Insert(index, outlineElement);
        targetWindow = win;
        // NaN in x makes every difference test in PlaceElement fail, so the first placement after
        // attaching is always written.
        lastPlacement = new Rect(float.NaN, 0f, 0f, 0f);
    }

    // ---------------------------- render-on-change ----------------------------

    int lastRendererCount = -1;
    int framesSinceRender;
    Renderer[] cachedRenderers;
    GameObject cachedModel;

    // Re-raster only when the panel size, the camera, the model's world matrix, the
    // visible-renderer count changes, or the safety refresh counter runs out.
    bool NeedsRender(GameObject model) {
        // Renderers are cached per model and include inactive children, so a child enabled later
        // is picked up through the visible count without another search.
        if (model != cachedModel || cachedRenderers == null) {
            cachedModel = model;
            cachedRenderers = model.GetComponentsInChildren<Renderer>(true);
            // A new model forces a render on the next check by filling the refresh counter.
            framesSinceRender = forceRefreshFrames;
        }
        Rect panel = viewCamera.pixelRect;
        int w = Mathf.Clamp(Mathf.CeilToInt(panel.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(panel.height), 8, 8192);
        bool sizeChanged = maskRT == null || maskRT.width != w || maskRT.height != h;
        // The CPU-side projection is compared here rather than the GPU one; both change together,
        // which is all the comparison needs.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Matrix4x4 modelMatrix = model.transform.localToWorldMatrix;
        int count = CountVisible();
        // The counter increments before the comparison, so with forceRefreshFrames at 20 an
        // unchanged scene re-rasters every 20th frame.
        framesSinceRender++;
        if (!sizeChanged && vp == lastVP && modelMatrix == lastModelMatrix
            && count == lastRendererCount && framesSinceRender < forceRefreshFrames) {
            return false;
        }
        lastVP = vp;
        lastModelMatrix = modelMatrix;
        lastRendererCount = count;
        framesSinceRender = 0;
        return true;
    }

    int CountVisible() {
        int n = 0;
        for (int i = 0; i < cachedRenderers.Length; i++) if (IsDrawable(cachedRenderers[i])) n++;
        return n;
    }

    static bool IsDrawable(Renderer r) {
        if (r == null) return false;
        bool mesh = r is MeshRenderer || r is SkinnedMeshRenderer;
        return mesh && r.enabled && r.gameObject.activeInHierarchy;
    }

    bool EnsureRT(ref RenderTexture rt, int w, int h, RenderTextureFormat fmt, string name) {
        if (rt != null && rt.width == w && rt.height == h) return true;
        // An RT of the wrong size is released and destroyed before replacing it, so resizing does
        // not leak GPU memory.
        if (rt != null) { rt.Release(); Destroy(rt); }
        rt = new RenderTexture(w, h, 0, fmt, RenderTextureReadWrite.Linear);
        rt.name = name;
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.useMipMap = false;
        // On a failed Create the reference is nulled, so the next call tries again instead of
        // using a dead texture.
        if (!rt.Create()) { Destroy(rt); rt = null; return false; }
        return true;
    }

    // Matrices the outline was last rasterised with: a moving camera re-rasters on this frame
    // instead of waiting for the forced refresh.
    Matrix4x4 lastVP;
    Matrix4x4 lastModelMatrix;

    /// <summary>
    /// The panel size is clamped to 8..8192 on each axis, so a 0x0 camera rect still yields an 8x8
    /// texture and a 10000-pixel rect stops at 8192.
    /// </summary>
    public void RenderOutline(GameObject model) {
        Rect panel = viewCamera.pixelRect;
        int w = Mathf.Clamp(Mathf.CeilToInt(panel.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(panel.height), 8, 8192);
        RenderTextureFormat maskFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
            ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;
        // The mask falls back to ARGB32 where R8 render textures are unsupported; the edge pass is
        // blitted from it either way.
        if (!EnsureRT(ref maskRT, w, h, maskFormat, "ReferenceModelOutline.Mask")) return;
        // This check must come before EnsureRT, which replaces the texture, so that a recreated RT
        // is noticed and the background re-pointed.
        bool outlineSizeChanged = outlineRT == null || outlineRT.width != w || outlineRT.height != h;
        if (!EnsureRT(ref outlineRT, w, h, RenderTextureFormat.ARGB32, "ReferenceModelOutline.Line")) return;
        if (outlineSizeChanged) {
            // New RT: re-point the element's background at it.
            outlineElement.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(outlineRT));
        }

        // Rasterise the posed silhouette with the camera's GPU projection and view.
        Matrix4x4 view = GL.GetGPUProjectionMatrix(viewCamera.projectionMatrix, true)
            * viewCamera.worldToCameraMatrix;
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = maskRT;
        GL.Clear(false, true, Color.clear);
        int drawn = 0;
        for (int i = 0; i < cachedRenderers.Length; i++) {
            Renderer r = cachedRenderers[i];
            if (!IsDrawable(r)) continue;
            // Skinned renderers are drawn from a snapshot mesh, so the mask follows the current
            // pose rather than the bind pose.
            Mesh mesh = SkinnedMeshSnapshot.MeshFor(r);
            if (mesh == null) continue;
            // Each renderer gets its own MVP, and DrawMeshNow is passed identity so the world
            // transform is applied once, in the shader.
            maskMaterial.SetMatrix("_OutlineMVP", view * r.transform.localToWorldMatrix);
            maskMaterial.SetPass(0);
            // A mesh reporting zero submeshes is still drawn once, as submesh 0.
            int subs = Mathf.Max(1, mesh.subMeshCount);
            for (int s = 0; s < subs; s++) Graphics.DrawMeshNow(mesh, Matrix4x4.identity, s);
            drawn++;
        }
        lastDrawnRenderers = drawn;
        // RenderTexture.active is restored before the edge blit so other rendering this frame
        // keeps its target.
        RenderTexture.active = previous;

        // Thin the mask into wire lines + halo.
        edgeMaterial.SetColor("_LineColor", lineColor);
        edgeMaterial.SetColor("_HaloColor", haloColor);
        edgeMaterial.SetFloat("_LineWidth", lineWidthPx);
        edgeMaterial.SetFloat("_HaloWidth", haloWidthPx);
        Graphics.Blit(maskRT, outlineRT, edgeMaterial);
    }

    // ---------------------------- placement ----------------------------

    Rect lastPlacement = new Rect(float.NaN, 0f, 0f, 0f);

    // Element is placed in the window's own root coordinate space (WorldToLocal of the camera
    // rect's corner, minus the root border), so it matches the camera view in any UI scaling.
    void PlaceElement(ReferenceImageWindow win) {
        if (uiDocument == null) uiDocument = win.uiDocument;
        if (uiDocument == null) return;
        Rect world = uiDocument.rootVisualElement.worldBound;
        if (world.width <= 0f || world.height <= 0f) return;
        // Screen pixels per panel unit: for a 1920-wide screen and a 960-wide root, sx is 2, so a
        // 400-pixel camera rect becomes 200 panel units.
        float sx = Screen.width / world.width;
        float sy = Screen.height / world.height;
        Rect panel = viewCamera.pixelRect;
        Vector2 topLeft = new Vector2(world.x + panel.x / sx,
            world.y + (Screen.height - panel.yMax) / sy);
        Vector2 local = win.root.WorldToLocal(topLeft);
        float left = local.x - win.root.resolvedStyle.borderLeftWidth;
        float top = local.y - win.root.resolvedStyle.borderTopWidth;
        float width = panel.width / sx;
        float height = panel.height / sy;
        var next = new Rect(left, top, width, height);
        // Moves under 0.1 panel units are ignored to avoid restyling, and relayout, every frame
        // from float jitter.
        if (Mathf.Abs(next.x - lastPlacement.x) < 0.1f && Mathf.Abs(next.y - lastPlacement.y) < 0.1f
            && Mathf.Abs(next.width - lastPlacement.width) < 0.1f
            && Mathf.Abs(next.height - lastPlacement.height) < 0.1f) return;
        lastPlacement = next;
        outlineElement.style.left = left;
        outlineElement.style.top = top;
        outlineElement.style.width = width;
        outlineElement.style.height = height;
        // The flip is applied as a UI scale so the RT itself need not be re-rendered when the
        // orientation differs.
        outlineElement.style.scale = new Scale(new Vector2(1f, flipY ? -1f : 1f));
    }

    void OnDestroy() {
        if (outlineElement != null) outlineElement.RemoveFromHierarchy();
        if (maskRT != null) { maskRT.Release(); Destroy(maskRT); }
        if (outlineRT != null) { outlineRT.Release(); Destroy(outlineRT); }
        if (maskMaterial != null) Destroy(maskMaterial);
        if (edgeMaterial != null) Destroy(edgeMaterial);
    }
}

public class ReferenceOverlayCursorOverlay : MonoBehaviour {
    public ReferenceImageController controller;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public PaintInputBlocker paintInputBlocker;
    public AppManager appManager;
    public UIThemeController theme;

    // Brush-reticle pref: when off, the on-window ring is hidden.
    public bool showReticle = true;

    UIDocument uiDocument;
    VisualElement root;
    VisualElement ring;
    VisualElement left, right, up, down;
    Label status;
    public float armLength = 8f;
    public float thickness = 1.5f;
    public float gap = 3f;
    public float minCircleRadius = 5f;
    public float maxCircleRadius = 600f;
    public Color missColor = new Color(1f, 0.75f, 0.1f, 1f);     // armed, not over the model
    public Color blockedColor = new Color(1f, 0.25f, 0.25f, 1f); // a higher-priority target is blocking
    public bool showWhenBlocked = true;
    public bool showStatusLabel = true;
    float lastRadiusPanel = 40f;
    bool built;

    public void Initialize(UIDocument doc) {
        uiDocument = doc;
        showReticle = UserPreferences.GetBrushReticle(true);
        Build();
    }

    public void SetReticleEnabled(bool on) {
        showReticle = on;
        if (!on) Hide();
    }

    // The root lives inside the window's own UIDocument = exactly the cursor's screen space. It
    // is sized 0x0 and shown at the cursor position; children centered on it via negative offsets.
    void Build() {
        // Build runs once; until the document has a root it is retried from Update each frame.
        if (built || uiDocument == null || uiDocument.rootVisualElement == null) return;
        var panel = uiDocument.rootVisualElement;
        root = new VisualElement();
        root.pickingMode = PickingMode.Ignore;
        root.style.position = Position.Absolute;
        root.style.width = 0;
        root.style.height = 0;
        // The root is 0x0, so children with negative offsets lie outside its box and need visible
        // overflow to be drawn.
        root.style.overflow = Overflow.Visible; // let children draw past the root box
        root.style.display = DisplayStyle.None;
        panel.Add(root);

        ring = new VisualElement();
        ring.pickingMode = PickingMode.Ignore;
        ring.style.position = Position.Absolute;
        root.Add(ring);

        left = MakeBar(); right = MakeBar(); up = MakeBar(); down = MakeBar();

        status = new Label();
        status.pickingMode = PickingMode.Ignore;
        status.style.position = Position.Absolute;
        status.style.fontSize = 10;
        status.style.unityFontStyleAndWeight = FontStyle.Bold;
        root.Add(status);

        built = true;
        Hide();
    }

    VisualElement MakeBar() {
        var e = new VisualElement();
        e.pickingMode = PickingMode.Ignore;
        e.style.position = Position.Absolute;
        root.Add(e);
        return e;
    }

    void Update() {
        if (!built) { Build(); if (!built) return; }
        if (!showReticle) { Hide(); return; }
        if (controller == null) { Hide(); return; }
        ReferenceImageWindow win = controller.activeOverlayWindow;
        if (win == null) { Hide(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) { Hide(); return; }

        if (!PointerInput.HasDevice()) { Hide(); return; }
        if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
        IPanel p = uiDocument.rootVisualElement.panel;
        if (p == null) { Hide(); return; }

        Vector2 screen = PointerInput.Position();
        Vector2 panelPos = ToPanel(screen);

        // Hover test in this document: if the pointer is over some other UI element the ring hides.
        VisualElement under = p.Pick(panelPos);
        // Pick returns the topmost element; anything other than the window root, including the
        // outline or image content if pickable, hides the ring.
        if (under != null && under != win.root) { Hide(); return; }

        // Block reason: a higher-priority tool or navigation wins over painting.
        string block = null;
        // The block reasons are checked in priority order: ghost tool, then face tool, then camera
        // navigation.
        if (paintInputBlocker != null && paintInputBlocker.ghostToolActive) block = "GHOST";
        else if (paintInputBlocker != null && paintInputBlocker.faceToolActive) block = "FACE";
        else {
            OrbitCamera orbit = appManager != null ? appManager.orbitCamera : null;
            if (orbit != null && (orbit.paintSuppressedByNav || orbit.IsInMagicArea(screen))) block = "NAV";
        }
        bool blocked = block != null;
        if (blocked && !showWhenBlocked) { Hide(); return; }

        // On a miss the radius stays at the last hit's value, so the ring keeps its size while it
        // shows the miss color.
        bool overModel = TryScreenRadius(screen, out float radiusPanel);
        Color c; string label;
        if (blocked) { c = blockedColor; label = "blocked: " + block; }
        else if (!overModel) { c = missColor; label = "armed - no hit"; }
        else {
            // The theme is looked up once, lazily, including inactive objects; until one exists a
            // fixed cyan is used.
            if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
            c = theme != null ? theme.GetAccent() : new Color(0.1f, 0.9f, 1f, 1f);
            label = "armed";
        }
        Place(panelPos, radiusPanel, c, label);
    }

    // centerPanel / radius are in the window document's panel units.
    void Place(Vector2 centerPanel, float radius, Color c, string label) {
        if (root == null) return;
        root.style.left = centerPanel.x;
        root.style.top = centerPanel.y;

        // The radius is clamped to 5..600 panel units by default, so a distant or tiny brush stays
        // visible and a huge one stays bounded.
        float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
        float d = r * 2f;
        // A corner radius equal to r makes the square box a circle; rectangular brushes keep
        // square corners.
        float corner = (brushSettings != null && brushSettings.rectangular) ? 0f : r;
        var s = ring.style;
        s.left = -r; s.top = -r; s.width = d; s.height = d;
        s.borderTopLeftRadius = corner; s.borderTopRightRadius = corner;
        s.borderBottomLeftRadius = corner; s.borderBottomRightRadius = corner;
        s.borderTopWidth = thickness; s.borderBottomWidth = thickness;
        s.borderLeftWidth = thickness; s.borderRightWidth = thickness;
        s.borderTopColor = c; s.borderBottomColor = c; s.borderLeftColor = c; s.borderRightColor = c;

        // The four crosshair arms start gap units from the center and are centred across their
        // thickness on the axis.
        PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
        PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
        PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);

        if (status != null) {
            if (showStatusLabel) {
                status.text = label;
                status.style.color = c;
                status.style.left = r + 6f;
                status.style.top = -6f;
                status.style.display = DisplayStyle.Flex;
            } else {
                status.style.display = DisplayStyle.None;
            }
        }
        root.style.display = DisplayStyle.Flex;
    }

    static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c) {
        if (e == null) return;
        e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        e.style.backgroundColor = c;
    }

    Vector2 ToPanel(Vector2 screen) {
        return RuntimePanelUtils.ScreenToPanel(uiDocument.rootVisualElement.panel,
            new Vector2(screen.x, Screen.height - screen.y));
    }

    // Physics ray against the paint raycast mask; the brush radius is projected from a world point
    // offset along the camera's right axis and converted into window panel units.
    bool TryScreenRadius(Vector2 screenPos, out float panelRadius) {
        panelRadius = lastRadiusPanel;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        if (!Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return false;
        float radius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 p0 = viewCamera.WorldToScreenPoint(hit.point);
        // The brush radius is measured along the camera's right axis, so it stays perpendicular to
        // the view ray; for a radius of 0.25 projecting to 30 panel units the ring is 60 units
        // across.
        Vector3 p1 = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
        Vector2 c0 = ToPanel(new Vector2(p0.x, p0.y));
        Vector2 c1 = ToPanel(new Vector2(p1.x, p1.y));
        // The result is floored at minCircleRadius before it is cached.
        panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(c0, c1));
        lastRadiusPanel = panelRadius;
        return true;
    }

    void Hide() {
        if (root != null) root.style.display = DisplayStyle.None;
    }
}
