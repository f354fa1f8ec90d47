using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The camera-brush tool: point at part of the model, get a texture of what the camera sees,
/// with the brush already set the way the patch was taken.
/// </summary>
public class QuickTextureController : MonoBehaviour
{
    /// <summary>
    /// Loaded from user preferences in Initialize, so the inspector value only holds until then.
    /// </summary>
    public bool autoTile = true;

    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    public PaintEngine paintEngine;
    public PaintInputBlocker paintInputBlocker;
    public ScreenshotCapture screenshotCapture;
    public TextureLibraryManager textureLibrary;
    public TexturesPanel texturesPanel;
    public ToolsPanel toolsPanel;
    public DecalSettings brushSettings;
    public BrushSettingsPanel brushSettingsPanel;
    public StatusBarController statusBar;
    public QuickTextureBrushHandoff brushHandoff;

    /// <summary>
    /// Aligns the new brush to the patch it was captured from.
    /// </summary>
    public QuickTextureMatchPhase matchPhase;
    /// <summary>
    /// Passed to QuickTextureMaker.Make and shown in the dump. Unlike the other options, it is not
    /// saved to preferences here.
    /// </summary>
    public bool flattenLighting;

    public bool detailOnly;

    /// <summary>
    /// Whether Tile Size is set to the world size of the captured patch.
    /// </summary>
    public bool matchScale = true;

    /// <summary>
    /// Whether the patch is rendered as a flat unlit image rather than a lit rendering.
    /// </summary>
    public bool captureAlbedo = true;

    /// <summary>
    /// The LayerManager that holds the layers, found on first use.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// The last* fields record the most recent capture for the dump and the heartbeat line. Nothing
    /// in this class reads them back to decide anything.
    /// </summary>
    public int lastScreenSide;
    public int lastLayerTexels;
    public int lastRenderSide;

    /// <summary>
    /// Whether the patch is shot at the resolution the mesh is painted at, so a stroke
    /// reproduces the surface instead of stamping one sample per mark.
    /// </summary>
    public bool captureAtLayerResolution = true;

    /// <summary>
    /// Not read in this class.
    /// </summary>
    public int minCaptureSide = 64;
    public float lastAppliedTileSize;

    public bool quickTextureActive;
    public int capturesTaken;
    public string lastRenderMode = "never run";
    public string lastRefusal = "";
    public bool capturing;
    /// <summary>
    /// Stays set after capturing ends until the pointer is released, so the press that captured
    /// cannot reach the paint engine.
    /// </summary>
    bool suppressPaintUntilRelease;

    public CameraBrushCaptureDump captureDump;

    public void Initialize(UIDocument doc, OrbitCamera cam)
    {
        uiDocument = doc;
        orbitCamera = cam;

        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;

        autoTile = UserPreferences.GetQuickTextureTile(true);
        detailOnly = UserPreferences.GetQuickTextureDetail(false);
        matchScale = UserPreferences.GetQuickTextureMatchScale(true);
    }

    public void Arm()
    {
        quickTextureActive = true;
        lastRefusal = "";
        SyncBlocker();
    }

    public void Disarm()
    {
        quickTextureActive = false;
        SyncBlocker();
    }

    public void SetActive(bool on)
    {
        if (on) Arm(); else Disarm();
    }

    void SyncBlocker()
    {
        if (paintInputBlocker == null) return;
        // Painting is blocked while the tool is armed, while a capture is in flight, and during
        // the post-capture release latch. Dropping any one of these lets a stroke slip through.
        paintInputBlocker.quickTextureActive = quickTextureActive || capturing || suppressPaintUntilRelease;
    }

    public void SetAutoTile(bool on)
    {
        autoTile = on;
        UserPreferences.SaveQuickTextureTile(on);
    }

    public void SetDetailOnly(bool on)
    {
        detailOnly = on;
        UserPreferences.SaveQuickTextureDetail(on);
    }

    public void SetMatchScale(bool on)
    {
        matchScale = on;
        UserPreferences.SaveQuickTextureMatchScale(on);
    }

    /// <summary>
    /// The screen-space square a stamp at this point would cover, and the world size of that square,
    /// or why there is none.
    /// </summary>
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal)
    {
        float unused;
        return TryCaptureSquare(screenPos, out region, out refusal, out unused);
    }

    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal, out float worldSize)
    {
        Vector3 unused;
        return TryCaptureSquare(screenPos, out region, out refusal, out worldSize, out unused);
    }

    /// <returns>whether there is a square to capture, with its world size; otherwise
    /// <c>false</c> and why.</returns>
    public bool TryCaptureSquare(Vector2 screenPos, out Rect region, out string refusal,
        out float worldSize, out Vector3 centerWorld)
    {
        // Resolved here as well as in Update, because the cursor overlay calls this every frame,
        // possibly before a click has run Update's lookup.
        if (viewCamera == null && orbitCamera != null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;

        // Without brush settings a fixed radius of 0.25 is used, so the preview and the capture
        // still agree with each other.
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        return CaptureSquareMath.TrySquare(viewCamera, orbitCamera, paintEngine, screenshotCapture,
            worldRadius, screenPos, out region, out refusal, out worldSize, out centerWorld);
    }

    /// <summary>
    /// How many of the layer's texels go across <paramref name="region"/> when the mesh is what
    /// fills it, measured between two reads of the mesh rather than derived from a UV area.
    /// 0 when it cannot be measured - then the capture stays at the screen resolution.
    /// </summary>
    public int LayerTexelsAcross(Rect region)
    {
        if (viewCamera == null || paintEngine == null)
            return 0;
        if (layerManager == null)
            layerManager = FindAnyObjectByType<LayerManager>();
        if (layerManager == null)
            return 0;

        // The layer's extent, for the UV maths below.
        int layerW = 0;
        int layerH = 0;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized)
                continue;
            var rt = layerManager.GetActiveLayerRenderTexture(pm);
            if (rt == null)
                continue;
            // With several paint managers the largest layer wins, so the render resolution follows
            // the finest layer that could be touched.
            layerW = Mathf.Max(layerW, rt.width);
            layerH = Mathf.Max(layerH, rt.height);
        }
        // With no initialized manager holding an active layer, there is nothing to measure
        // against, and 0 keeps the capture at screen resolution.
        if (layerW <= 0 || layerH <= 0)
            return 0;

        int mask = OrientationGizmo.PaintRaycastMask();
        // Sampling inside the square rather than at its edges keeps both rays on the mesh near
        // silhouettes.
        float span = region.width * 0.25f;
        // A quarter of the square either side of centre: the samples span half its width.
        Vector2 mid = region.center;

        if (!paintEngine.PaintRaycast(viewCamera.ScreenPointToRay(new Vector3(mid.x - span, mid.y, 0f)),
                float.PositiveInfinity, mask, out RaycastHit a))
            return 0;
        if (!paintEngine.PaintRaycast(viewCamera.ScreenPointToRay(new Vector3(mid.x + span, mid.y, 0f)),
                float.PositiveInfinity, mask, out RaycastHit b))
            return 0;

        // Across a seam or off the edge the two halves are not the same surface, and dividing
        // across that reports the size of nothing.
        if (a.collider != b.collider || !(a.collider is MeshCollider))
            return 0;

        Vector2 du = b.textureCoord - a.textureCoord;
        // The UV step between the two hits scaled to texels is the texel count across the sampled
        // half of the square, so doubling gives the full width. For example, a step of (0.05, 0)
        // on a 2048-wide layer is 102.4 texels, which gives 205 across.
        Vector2 texelsPerScreenPixel = new Vector2(du.x * layerW, du.y * layerH);

        return Mathf.RoundToInt(texelsPerScreenPixel.magnitude * 2f);
    }

    /// <summary>
    /// Hands the grabbed patch, the texture made from it, and the numbers that decide the fit to
    /// the capture dump, when it is switched on in the editor.
    /// </summary>
    void DumpCapture(Rect region, Texture2D shot, Texture2D made)
    {
        if (captureDump == null)
            captureDump = GetComponent<CameraBrushCaptureDump>();
        if (captureDump == null)
            captureDump = gameObject.AddComponent<CameraBrushCaptureDump>();
        if (!captureDump.dumpOn || !Application.isEditor)
            return;

        var layer = LayerUvRect(region, out var layerRt);
        string report =
            $"screen square {region.width:F0} x {region.height:F0} px\n" +
            $"layer {(layerRt != null ? $"{layerRt.width} x {layerRt.height} sRGB={layerRt.sRGB} filter={layerRt.filterMode}" : "none")}\n" +
            $"layer texels across (measured) {lastLayerTexels}\n" +
            $"render side {lastRenderSide}\n" +
            $"raw capture {(shot != null ? $"{shot.width} x {shot.height}" : "none")}\n" +
            $"tile {(made != null ? $"{made.width} x {made.height}" : "none")}\n" +
            $"uv rect {layer.xMin:F4},{layer.yMin:F4} - {layer.xMax:F4},{layer.yMax:F4}\n" +
            $"render mode {lastRenderMode}  autoTile {autoTile}  flatten {flattenLighting}  detailOnly {detailOnly}";
        captureDump.Dump(shot, made, layerRt, layer, report);
    }

    /// <summary>
    /// The square <paramref name="region"/> covers as a fraction of the layer's UVs: the span of
    /// the UVs at the square's corners, which for a whole UV island is the island's bounding box.
    /// </summary>
    public Rect LayerUvRect(Rect region, out RenderTexture layer)
    {
        // Returns an empty rect and a null layer whenever any corner misses the mesh, so a partial
        // UV span is never reported.
        layer = null;
        if (viewCamera == null || paintEngine == null)
            return default;
        if (layerManager == null)
            layerManager = FindAnyObjectByType<LayerManager>();
        if (layerManager == null)
            return default;

        // Only the first manager with an active layer is used, unlike LayerTexelsAcross, which
        // takes the largest.
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized)
                continue;
            layer = layerManager.GetActiveLayerRenderTexture(pm);
            if (layer != null)
                break;
        }
        if (layer == null)
            return default;

        int mask = OrientationGizmo.PaintRaycastMask();
        // Seeded inverted so the first hit sets both bounds. This assumes UVs lie in 0..1.
        float u0 = 1f, v0 = 1f, u1 = 0f, v1 = 0f;
        for (int i = 0; i < 4; i++)
        {
            // Inset one pixel: at the very corner the ray is not on the mesh.
            float x = (i & 1) == 0 ? region.xMin + 1f : region.xMax - 1f;
            float y = (i & 2) == 0 ? region.yMin + 1f : region.yMax - 1f;
            if (!paintEngine.PaintRaycast(viewCamera.ScreenPointToRay(new Vector3(x, y, 0f)), float.PositiveInfinity,
                    mask, out var h))
                return default;
            Vector2 uv = h.textureCoord;
            u0 = Mathf.Min(u0, uv.x);
            v0 = Mathf.Min(v0, uv.y);
            u1 = Mathf.Max(u1, uv.x);
            v1 = Mathf.Max(v1, uv.y);
        }
        return Rect.MinMaxRect(u0, v0, u1, v1);
    }
    void Update()
    {
        // The blocker stays up until the button is really released, so the click that
        // captured does not also paint.
        if (suppressPaintUntilRelease)
        {
            // Released only once the capture has finished as well, so a quick click cannot unlatch
            // mid-capture.
            if (!capturing && (!PointerInput.HasDevice() || !PointerInput.IsPressed()))
                suppressPaintUntilRelease = false;
            // Re-synced every latched frame so the blocker drops the same frame the latch clears.
            SyncBlocker();
        }

        if (!quickTextureActive)
            return;
        if (capturing)
            return;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
            return;
        if (orbitCamera == null)
            return;
        if (viewCamera == null)
            viewCamera = orbitCamera.GetComponent<Camera>();
        if (viewCamera == null)
            viewCamera = Camera.main;
        if (viewCamera == null)
            return;
        // Only the frame of the press captures. Holding the button does nothing more.
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame())
            return;

        Vector2 screenPos = PointerInput.Position();
        if (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)
            return;
        if (orbitCamera.IsInMagicArea(screenPos) || IsPointerOverUI(screenPos))
            return;

        if (!TryCaptureSquare(screenPos, out var region, out var refusal, out var worldSize,
                out var centerWorld))
        {
            lastRefusal = refusal;
            return;
        }

        lastRefusal = "";
        // Latch and capturing are set before the coroutine starts, so the blocker is already up on
        // this same frame.
        suppressPaintUntilRelease = true;
        capturing = true;
        SyncBlocker();
        StartCoroutine(CaptureRoutine(region, worldSize, centerWorld));
    }

    System.Collections.IEnumerator CaptureRoutine(Rect region, float worldSize, Vector3 centerWorld)
    {
        // Hides this tool's own chrome so the shot is the model with its texture on it,
        // not the model with a white square and a reticle around it.
        if (screenshotCapture != null)
            screenshotCapture.SetOverlaysHidden(true);

        // One frame lets the hidden overlays leave the screen, then end of frame waits until
        // rendering is complete before reading it.
        yield return null;
        yield return new WaitForEndOfFrame();

        // Declared outside the try so the overlays are restored in finally even if rendering
        // throws, and raw can still be checked afterwards.
        Texture2D raw = null;
        try
        {
            // The square is expected to be square already. Taking the smaller side guards against
            // a rect clipped by the screen edge.
            int side = Mathf.RoundToInt(Mathf.Min(region.width, region.height));

            // The resolution the mesh is painted at, which the screen square rarely matches.
            int touched = captureAtLayerResolution ? LayerTexelsAcross(region) : 0;
            // At screen resolution when the user has switched layer resolution off.
            int renderSide = captureAtLayerResolution
                ? QuickTextureMaker.RenderSide(side, touched)
                : QuickTextureMaker.OutputSide(side);
            lastScreenSide = side;
            lastLayerTexels = touched;
            lastRenderSide = renderSide;
            Debug.Log($"[CameraBrush] screen {side} px, layer {touched} texels across, render {renderSide}");

            if (screenshotCapture != null)
            {
                // The patch is rendered flat and unlit unless the lit capture is chosen.
                raw = captureAlbedo
                    ? screenshotCapture.RenderRegionAlbedo(region, renderSide)
                    : screenshotCapture.RenderRegion(region, renderSide);
                lastRenderMode = captureAlbedo
                    ? $"albedo ({(screenshotCapture.albedoRig != null ? screenshotCapture.albedoRig.lastResult : "RIG NOT WIRED")})"
                    : "lit";
            }
        }
        finally
        {
            if (screenshotCapture != null)
                screenshotCapture.SetOverlaysHidden(false);
        }

        if (raw == null)
        {
            lastRefusal = "The capture did not render - nothing was photographed.";
            FinishCapture();
            yield break;
        }

        // The count goes up before the name is built so the name is unique. It is taken back on
        // every later failure so numbering stays gapless.
        capturesTaken++;
        string name = "CameraBrush " + capturesTaken;

        Texture2D made = QuickTextureMaker.Make(raw, autoTile, detailOnly, name, flattenLighting);
        DumpCapture(region, raw, made);
        // The raw shot is destroyed only after the dump has used it.
        Destroy(raw);
        if (made == null)
        {
            capturesTaken--;
            lastRefusal = "The capture could not be turned into a texture.";
            FinishCapture();
            yield break;
        }

        int index = textureLibrary != null ? textureLibrary.AddTextureFromTexture(made, name, false) : -1;
        // Destroyed right after adding, so the library must keep its own copy of the pixels.
        Destroy(made);

        if (index < 0)
        {
            capturesTaken--;
            lastRefusal = "The texture library refused the capture.";
            FinishCapture();
            yield break;
        }

        if (texturesPanel != null) texturesPanel.RefreshAndSelect(index);
        else if (textureLibrary != null) textureLibrary.SelectTexture(index);

        // Switching to the brush tool is expected to disarm this tool by its own route. Without
        // the tools panel, the tool disarms directly.
        if (toolsPanel != null)
        {
            toolsPanel.SelectBrush();
        }
        else
        {
            Disarm();
        }

        // Tile size is set before the handoff and the phase match so that they work from the
        // matched scale.
        lastAppliedTileSize = ApplyMatchedScale(worldSize);

        if (brushHandoff != null)
            brushHandoff.Apply(autoTile);

        // Phase alignment only applies when tiling is on. With Auto Tile off, the stamp is a
        // single image centred on the click.
        if (matchPhase != null && autoTile)
            matchPhase.Apply(centerWorld, worldSize, autoTile, viewCamera);

        string phase = "";
        if (!autoTile)
            phase = " Auto Tile is off - tiling is off too, so it stamps as one image centered where you click.";
        else if (matchPhase != null && matchPhase.matchPhase)
            phase = matchPhase.MatchedExactly()
                ? " Aligned to the patch it came from."
                : (matchPhase.lastAutoTileRolled
                    ? " Aligned to the patch - Auto Tile blends the border, turn it off for an exact fit."
                    : " Aligned to the patch - Rotation Jitter / Follow Stroke re-roll the angle, so it is approximate.");

        Report($"\"{name}\" captured and selected - paint it anywhere." +
               (lastAppliedTileSize > 0f ? $" Tile Size set to {lastAppliedTileSize:0.###} to match." : "") +
               phase);
        // Every exit path calls FinishCapture. Missing it would leave capturing set and painting
        // blocked for good.
        FinishCapture();
    }

    void FinishCapture()
    {
        capturing = false;
        SyncBlocker();
    }

    /// <summary>
    /// Sets the brush to the patch's size - unless the user has switched that off - returning the
    /// size that was set, or 0 if it was left alone. Goes through the settings panel so the slider knows.
    /// </summary>
    public float ApplyMatchedScale(float worldSize)
    {
        if (!matchScale) return 0f;
        if (worldSize <= 0f) return 0f;
        if (brushSettings == null) return 0f;

        // The panel route returns whatever the slider actually accepted, which may differ from
        // worldSize.
        if (brushSettingsPanel != null)
            return brushSettingsPanel.SetTileSizeWorld(worldSize);

        // The floor keeps tile size positive, because a zero or negative size cannot tile.
        brushSettings.tileSize = Mathf.Max(0.0001f, worldSize);
        UserPreferences.SaveBrushTileSize(brushSettings.tileSize);
        return brushSettings.tileSize;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
            return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
            return false;
        // Input positions have their origin at the bottom left, while panel coordinates start at
        // the top left, so y is flipped before conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element counts as UI, including the full-screen panel root if it is pickable.
        return panel.Pick(panelPos) != null;
    }

    void Report(string message)
    {
        if (statusBar != null)
            statusBar.SetStatus(message);
    }

    /// <summary>One line on what QuickTexture is doing, for the [Heartbeat] in the log - so a
    /// report that it did nothing arrives already saying whether it was asked to do anything.</summary>
    public string DebugState()
    {
        // Field order and names are read from logs, so changes here alter what existing reports
        // look like.
        return $"armed={quickTextureActive} capturing={capturing} latch={suppressPaintUntilRelease} " +
               $"taken={capturesTaken} tile={autoTile} detail={detailOnly} matchScale={matchScale} " +
               $"albedo={captureAlbedo} render={lastRenderMode} lastTileSize={lastAppliedTileSize:0.####} " +
               $"lastRefusal=\"{lastRefusal}\" handoff={(brushHandoff != null ? brushHandoff.lastResult : "NOT WIRED")} " +
               $"phase={(matchPhase != null ? matchPhase.lastResult : "NOT WIRED")}";
    }
}
