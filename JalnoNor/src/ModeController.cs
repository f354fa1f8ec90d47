/*
 * Shows one UI Toolkit sidebar at a time for the current tab or option overlay, styles the five
 * top tab buttons, and turns a scene-light editing mode on and off. Initialize looks up every
 * button and sidebar by name, wires the tab clicks, subscribes to AppManager state changes, and
 * then renders the starting mode. Each layout change ends in ApplyMode, which rebuilds visibility
 * and tab styling from three values: currentMode, sidebarVisible and photoParamsOpen. Lighting
 * mode creates a LightController on first use, turns off the paint InputController and
 * reconfigures the orbit camera. DeactivateLightingControls reverses this, and HandleStateChanged
 * calls it when the app leaves Viewing and Painting.
 */
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint.Controllers;
using XDPaint.Tools.Raycast;
using XDPaint.Utils;
using Object = UnityEngine.Object;

/// <summary>
/// Initialize must run with the UIDocument before the layout does anything. Until then the element
/// fields are null, and ApplyMode's helpers skip each null one without error.
/// </summary>
public class ModeController : MonoBehaviour
{
    public AppManager appManager;
    public LightingPanel lightingPanel;
    /// <summary>
    /// Its blockingSuppressed flag is set while lighting controls are active and cleared when they
    /// are turned off.
    /// </summary>
    public PaintInputBlocker paintInputBlocker;
    public UIThemeController theme;
    public ToolsPanel toolsPanel;
    /// <summary>
    /// Passed as the prefab to the LightController only when that controller is first created, so
    /// later changes here do not reach an existing controller.
    /// </summary>
    public GameObject lightSourceModel;
    /// <summary>
    /// While true, every mode sidebar is hidden, no tab is highlighted, and only the photo-params
    /// element is shown. Writing this field directly does not refresh the UI; SetPhotoParamsOpen
    /// does.
    /// </summary>
    public bool photoParamsOpen;
    /// <summary>
    /// ClosePhotoParams hides this controller's panel; SetPhotoParamsOpen does not touch it.
    /// </summary>
    public PhotoParamSidebarController photoParamSidebar;

    /// <summary>Which main tab or overlay content is shown.</summary>
    public UIMode currentMode = UIMode.Library;
    /// <summary>
    /// When false, all top-tab sidebars are hidden. Clicking the active tab toggles this.
    /// </summary>
    public bool sidebarVisible = true;
    /// <summary>True while the full scene light gizmo/controls are active over a model.</summary>
    public bool LightingControlsActive { get; private set; }

    /// <summary>
    /// Cached element references. A name missing from the UXML leaves its field null, and all later
    /// code skips that element.
    /// </summary>
    private UIDocument uiDocument;
    private Button paintModeBtn, meshesModeBtn, lightingModeBtn, libraryModeBtn, settingsModeBtn;
    private VisualElement paintSidebar, meshesSidebar, lightingSidebar, settingsSidebar, librarySidebar, idealTexelHelpSidebar;
    private VisualElement sandingOptionsSidebar, retopoOptionsSidebar, paletteMatchOptionsSidebar, lightMeshOptionsSidebar, brushOptionsSidebar, dirtOptionsSidebar;
    private VisualElement edgeNormalOptionsSidebar, pbrDecalOptionsSidebar, ribbonOptionsSidebar, skeletonOptionsSidebar, mechaLineOptionsSidebar, snowOptionsSidebar, terrainOptionsSidebar, sandstormOptionsSidebar, spiderWebOptionsSidebar;
    private VisualElement cablePipeOptionsSidebar, dropletOptionsSidebar, vineOptionsSidebar, screenshotOptionsSidebar, photoMeshOptionsSidebar, strataOptionsSidebar, simplifyOptionsSidebar, planetOptionsSidebar, texturizeOptionsSidebar, ornamentOptionsSidebar, auspexOptionsSidebar, polytoriaOptionsSidebar, printSliceOptionsSidebar, craterOptionsSidebar;
    private VisualElement photoParamsSidebarElement;
    /// <summary>
    /// Created lazily by ActivateLightingControls and then reused. Deactivation only disables it
    /// and never destroys it.
    /// </summary>
    private LightController lightController;

    /// <summary>
    /// Order matters here: lookups come first, then icons and click handlers, then the AppManager
    /// subscription. A single call to HandleStateChanged syncs the current state, and ApplyMode
    /// then renders currentMode (Library by default).
    /// </summary>
    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
        var root = uiDocument.rootVisualElement;

        // Q looks up by element name and returns null when nothing matches, which the later null
        // checks allow for.
        paintModeBtn = root.Q<Button>("paint-mode-btn");
        meshesModeBtn = root.Q<Button>("meshes-mode-btn");
        lightingModeBtn = root.Q<Button>("lighting-mode-btn");
        libraryModeBtn = root.Q<Button>("library-mode-btn");
        settingsModeBtn = root.Q<Button>("settings-mode-btn");

        paintSidebar = root.Q("sidebar");
        meshesSidebar = root.Q("meshes-sidebar");
        lightingSidebar = root.Q("lighting-sidebar");
        settingsSidebar = root.Q("settings-sidebar");
        librarySidebar = root.Q("library-sidebar");
        idealTexelHelpSidebar = root.Q("ideal-texel-help-sidebar");
        sandingOptionsSidebar = root.Q("sanding-options-sidebar");
        retopoOptionsSidebar = root.Q("retopo-options-sidebar");
        paletteMatchOptionsSidebar = root.Q("palette-match-options-sidebar");
        lightMeshOptionsSidebar = root.Q("lightmesh-options-sidebar");
        brushOptionsSidebar = root.Q("brush-options-sidebar");
        dirtOptionsSidebar = root.Q("dirt-options-sidebar");
        edgeNormalOptionsSidebar = root.Q("edgenormal-options-sidebar");
        pbrDecalOptionsSidebar = root.Q("pbrdecal-options-sidebar");
        ribbonOptionsSidebar = root.Q("ribbon-options-sidebar");
        skeletonOptionsSidebar = root.Q("skeleton-options-sidebar");
        mechaLineOptionsSidebar = root.Q("mechaline-options-sidebar");
        snowOptionsSidebar = root.Q("snow-options-sidebar");
        sandstormOptionsSidebar = root.Q("sandstorm-options-sidebar");
        terrainOptionsSidebar = root.Q("terrain-options-sidebar");
        spiderWebOptionsSidebar = root.Q("spiderweb-options-sidebar");
        cablePipeOptionsSidebar = root.Q("cablepipe-options-sidebar");
        dropletOptionsSidebar = root.Q("droplets-options-sidebar");
        vineOptionsSidebar = root.Q("vine-options-sidebar");
        screenshotOptionsSidebar = root.Q("screenshot-options-sidebar");
        photoMeshOptionsSidebar = root.Q("photomesh-options-sidebar");
        strataOptionsSidebar = root.Q("strata-options-sidebar");
        simplifyOptionsSidebar = root.Q("simplify-options-sidebar");
        craterOptionsSidebar = root.Q("crater-options-sidebar");
        planetOptionsSidebar = root.Q("planet-options-sidebar");
        texturizeOptionsSidebar = root.Q("texturize-options-sidebar");
        ornamentOptionsSidebar = root.Q("ornament-options-sidebar");
        printSliceOptionsSidebar = root.Q("printslice-options-sidebar");
        polytoriaOptionsSidebar = root.Q("polytoria-options-sidebar");
        auspexOptionsSidebar = root.Q("auspex-options-sidebar");
        photoParamsSidebarElement = root.Q("photo-params-sidebar");

        // Textures load from a Resources folder under "Icons/". A missing texture leaves the
        // button's current background in place.
        SetTabIcon(paintModeBtn, "brush");
        SetTabIcon(meshesModeBtn, "stack");
        SetTabIcon(lightingModeBtn, "lightbulb");
        SetTabIcon(libraryModeBtn, "Library");
        SetTabIcon(settingsModeBtn, "gear-six");

        // These handlers are anonymous lambdas, so OnDestroy cannot remove them; only the
        // AppManager subscription is undone there.
        if (paintModeBtn != null) paintModeBtn.clicked += () => OnTabClicked(UIMode.Paint);
        if (meshesModeBtn != null) meshesModeBtn.clicked += () => OnTabClicked(UIMode.Meshes);
        if (lightingModeBtn != null) lightingModeBtn.clicked += () => OnTabClicked(UIMode.Lighting);
        if (libraryModeBtn != null) libraryModeBtn.clicked += () => OnTabClicked(UIMode.Library);
        if (settingsModeBtn != null) settingsModeBtn.clicked += () => OnTabClicked(UIMode.Settings);

        appManager.OnStateChanged += HandleStateChanged;

        // Runs the handler once with the current state, so the starting setup matches the state
        // AppManager already holds.
        HandleStateChanged(appManager.currentState);
        ApplyMode();
    }

    /// <summary>
    /// Removes the handler added in Initialize, so AppManager events no longer reach this destroyed
    /// component. The null check covers the case where Initialize never ran.
    /// </summary>
    private void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    /// <summary>
    /// Closes photo params first, because a flag left open would make ApplyMode hide the newly
    /// chosen sidebar. Forcing sidebarVisible back to true reopens a collapsed stack on every
    /// switch. ClosePhotoParams does not refresh the layout itself; the ApplyMode call here does.
    /// </summary>
    public void SetMode(UIMode mode)
    {
        ClosePhotoParams();
        currentMode = mode;
        sidebarVisible = true;
        ApplyMode();
    }

    /// <summary>Tab pick: switch section, or collapse entire sidebar stack if same active tab.</summary>
    public void OnTabClicked(UIMode mode)
    {
        // Worked example: in Paint with the stack shown, clicking Paint sets sidebarVisible to
        // false and hides everything. Clicking Paint again fails the check and goes through
        // SetMode, which shows the stack again. If photo params is open, a click on the current
        // tab closes it and shows the tab's sidebar instead of collapsing.
        if (mode == currentMode && sidebarVisible && !photoParamsOpen)
        {
            sidebarVisible = false;
            ApplyMode();
            return;
        }
        SetMode(mode);
    }

    /// <summary>Acts like a click on the Settings tab.</summary>
    public void ToggleSettings()
    {
        // If Settings is already open, this collapses the stack; from any other mode it opens
        // Settings.
        OnTabClicked(UIMode.Settings);
    }

    /// <summary>
    /// Only sets the flag and re-renders. ApplyMode then shows or hides the photo-params element by
    /// this flag alone, whatever sidebarVisible holds.
    /// </summary>
    public void SetPhotoParamsOpen(bool open)
    {
        photoParamsOpen = open;
        ApplyMode();
    }

    /// <summary>
    /// Does not call ApplyMode, so a caller must refresh the layout afterwards, as SetMode does.
    /// When the flag is already false it returns early, and SetVisible is not called.
    /// </summary>
    public void ClosePhotoParams()
    {
        if (!photoParamsOpen) return;
        photoParamsOpen = false;
        if (photoParamSidebar != null) photoParamSidebar.SetVisible(false);
    }

    /// <summary>X on Ideal Texel overlay: always Paint.</summary>
    public void CloseIdealTexelHelp()
    {
        // Each Close method has the same guard: it switches to Paint only when its own overlay is
        // the current mode. A stale close button therefore cannot pull the user out of some other
        // mode.
        if (currentMode != UIMode.IdealTexelHelp) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Selection → Sanding overlay: always Paint.</summary>
    public void CloseSandingOptions()
    {
        if (currentMode != UIMode.SandingOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Selection → Retopo overlay: always Paint.</summary>
    public void CloseRetopoOptions()
    {
        if (currentMode != UIMode.RetopoOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Light Meshes overlay: always Paint.</summary>
    public void CloseLightMeshOptions()
    {
        if (currentMode != UIMode.LightMeshOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Generate From Photo overlay: always Paint.</summary>
    public void ClosePhotoMeshOptions()
    {
        if (currentMode != UIMode.PhotoMeshOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Strata overlay: always Paint.</summary>
    public void CloseStrataOptions()
    {
        if (currentMode != UIMode.StrataOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Simplify Mesh overlay: always Paint.</summary>
    public void CloseSimplifyOptions()
    {
        if (currentMode != UIMode.SimplifyOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Brush Options overlay: always Paint.</summary>
    public void CloseBrushOptions()
    {
        if (currentMode != UIMode.BrushOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Dirt Options overlay: always Paint.</summary>
    public void CloseDirtOptions()
    {
        if (currentMode != UIMode.DirtOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Edge Normal overlay: always Paint.</summary>
    public void CloseEdgeNormalOptions()
    {
        if (currentMode != UIMode.EdgeNormalOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on PBR Decal overlay: always Paint.</summary>
    public void ClosePbrDecalOptions()
    {
        if (currentMode != UIMode.PbrDecalOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Ribbon Options overlay: always Paint.</summary>
    public void CloseRibbonOptions()
    {
        if (currentMode != UIMode.RibbonOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Skeleton overlay: always Paint.</summary>
    public void CloseSkeletonOptions()
    {
        if (currentMode != UIMode.SkeletonOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on MechaLine overlay: always Paint.</summary>
    public void CloseMechaLineOptions()
    {
        if (currentMode != UIMode.MechaLineOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Snow overlay: always Paint.</summary>
    public void CloseSnowOptions()
    {
        if (currentMode != UIMode.SnowOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Sandstorm overlay: always Paint.</summary>
    public void CloseSandstormOptions()
    {
        if (currentMode != UIMode.SandstormOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Planet overlay: always Paint.</summary>
    public void ClosePlanetOptions()
    {
        if (currentMode != UIMode.PlanetOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Texturize overlay: always Paint.</summary>
    public void CloseTexturizeOptions()
    {
        if (currentMode != UIMode.TexturizeOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Ornaments overlay: always Paint.</summary>
    public void CloseOrnamentOptions()
    {
        if (currentMode != UIMode.OrnamentOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Print Slice overlay: always Paint.</summary>
    public void ClosePrintSliceOptions()
    {
        if (currentMode != UIMode.PrintSliceOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Polytoria overlay: always Paint.</summary>
    public void ClosePolytoriaOptions()
    {
        if (currentMode != UIMode.PolytoriaOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Auspex overlay: always Paint.</summary>
    public void CloseAuspexOptions()
    {
        if (currentMode != UIMode.AuspexOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>
    /// Same guard as the other closers: it does nothing unless Crater options is the current mode.
    /// </summary>
    public void CloseCraterOptions()
    {
        if (currentMode != UIMode.CraterOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>
    /// Returns to Paint only when the screenshot overlay is the current mode.
    /// </summary>
    public void CloseScreenshotOptions()
    {
        if (currentMode != UIMode.ScreenshotOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>X on Palette Match overlay: always Paint.</summary>
    public void ClosePaletteMatchOptions()
    {
        if (currentMode != UIMode.PaletteMatchOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>
    /// Returns to Paint only from the terrain overlay; any other mode stays as it is.
    /// </summary>
    public void CloseTerrainOptions()
    {
        if (currentMode != UIMode.TerrainOptions) return;
        SetMode(UIMode.Paint);
    }

    public void CloseSpiderWebOptions()
    {
        if (currentMode != UIMode.SpiderWebOptions) return;
        SetMode(UIMode.Paint);
    }

    public void CloseCablePipeOptions()
    {
        if (currentMode != UIMode.CablePipeOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>
    /// Returns to Paint only when the droplet overlay is the current mode.
    /// </summary>
    public void CloseDropletOptions()
    {
        if (currentMode != UIMode.DropletOptions) return;
        SetMode(UIMode.Paint);
    }

    public void CloseVineOptions()
    {
        if (currentMode != UIMode.VineOptions) return;
        SetMode(UIMode.Paint);
    }

    /// <summary>Hide the top-tab sidebar stack (works in any mode, including Meshes / Lighting).</summary>
    public void HideSidebar()
    {
        if (!sidebarVisible) return;
        sidebarVisible = false;
        ApplyMode();
    }

    /// <summary>Lighting controls are only available while Viewing or Painting.</summary>
    public bool CanActivateLighting()
    {
        // With no AppManager set this returns false, so ActivateLightingControls does nothing.
        if (appManager == null) return false;
        var s = appManager.currentState;
        return s == AppManager.AppState.Viewing || s == AppManager.AppState.Painting;
    }

    /// <summary>
    /// Order matters. SetMode runs first, so photo params closes and the lighting sidebar shows
    /// before the controls are set up. LightingControlsActive is set last, after every other step
    /// has run.
    /// </summary>
    public void ActivateLightingControls()
    {
        if (!CanActivateLighting()) return;

        SetMode(UIMode.Lighting);

        // Created once, with appManager and the prefab assigned only here. Later activations
        // re-enable the same instance.
        if (lightController == null)
        {
            var gameObject = new GameObject("LightController");
            lightController = gameObject.AddComponent<LightController>();
            lightController.appManager = appManager;
            lightController.lightSourceModelPrefab = lightSourceModel;
        }
        lightController.enabled = true;
        // Re-read on every activation, so a camera swapped on AppManager since the last activation
        // is picked up.
        lightController.orbitCamera = appManager != null ? appManager.orbitCamera : null;

        // Turns off the XDPaint InputController component while lighting is active;
        // DeactivateLightingControls turns it back on.
        if (InputController.Instance != null) InputController.Instance.enabled = false;
        if (appManager.orbitCamera != null)
        {
            appManager.orbitCamera.blockInput = false;
            appManager.orbitCamera.blockZoom = false;
            // Plain-left drag should rotate the LIGHT, not the camera.
            appManager.orbitCamera.suppressPlainLeftRotate = true;
            // Switches the orbit camera's scroll handling into its lighting variant; deactivation
            // clears this flag.
            appManager.orbitCamera.lightingScrollMode = true;
        }

        // Stops PaintInputBlocker from blocking while the light is being edited.
        if (paintInputBlocker != null) paintInputBlocker.blockingSuppressed = true;
        if (lightingPanel != null)
        {
            lightingPanel.lightingActive = true;
            // lightingActive is set before the sync, so the panel is already in lighting state
            // when it reads values from the controller.
            lightingPanel.SyncFromScene(lightController);
        }
        LightingControlsActive = true;
    }

    /// <summary>
    /// Every step is null-guarded and only sets flags, so calling this when lighting was never
    /// active just resets the camera flags, re-enables InputController and clears the blocker. With
    /// returnToPaint true, the mode switches to Paint only if Lighting is still the current mode;
    /// another tab chosen meanwhile is kept.
    /// </summary>
    public void DeactivateLightingControls(bool returnToPaint)
    {
        if (lightController != null) lightController.enabled = false;
        if (InputController.Instance != null) InputController.Instance.enabled = true;
        if (appManager != null && appManager.orbitCamera != null)
        {
            // blockInput and blockZoom are set to false here as well as on activation, so
            // deactivation never leaves camera input blocked.
            appManager.orbitCamera.blockInput = false;
            appManager.orbitCamera.blockZoom = false;
            appManager.orbitCamera.suppressPlainLeftRotate = false;
            appManager.orbitCamera.lightingScrollMode = false;
        }
        if (paintInputBlocker != null) paintInputBlocker.blockingSuppressed = false;
        if (lightingPanel != null) lightingPanel.lightingActive = false;
        LightingControlsActive = false;

        if (returnToPaint && currentMode == UIMode.Lighting) SetMode(UIMode.Paint);
    }

    /// <summary>
    /// Worked example: with currentMode set to Meshes, sidebarVisible true and photoParamsOpen
    /// false, show is true, so only meshesSidebar gets Flex and only the Meshes tab is styled
    /// active. With photoParamsOpen true, every mode sidebar gets None, the photo-params element
    /// shows, and no tab is active. Overlay modes such as BrushOptions highlight no tab, because
    /// only five buttons map to modes. A new UIMode needs its own field, a lookup in Initialize and
    /// a line here, or its sidebar never appears.
    /// </summary>
    private void ApplyMode()
    {
        bool show = sidebarVisible && !photoParamsOpen;
        SetSidebarVisible(paintSidebar, show && currentMode == UIMode.Paint);
        SetSidebarVisible(meshesSidebar, show && currentMode == UIMode.Meshes);
        SetSidebarVisible(lightingSidebar, show && currentMode == UIMode.Lighting);
        SetSidebarVisible(settingsSidebar, show && currentMode == UIMode.Settings);
        SetSidebarVisible(librarySidebar, show && currentMode == UIMode.Library);
        SetSidebarVisible(idealTexelHelpSidebar, show && currentMode == UIMode.IdealTexelHelp);
        SetSidebarVisible(sandingOptionsSidebar, show && currentMode == UIMode.SandingOptions);
        SetSidebarVisible(retopoOptionsSidebar, show && currentMode == UIMode.RetopoOptions);
        SetSidebarVisible(paletteMatchOptionsSidebar, show && currentMode == UIMode.PaletteMatchOptions);
        SetSidebarVisible(lightMeshOptionsSidebar, show && currentMode == UIMode.LightMeshOptions);
        SetSidebarVisible(brushOptionsSidebar, show && currentMode == UIMode.BrushOptions);
        SetSidebarVisible(dirtOptionsSidebar, show && currentMode == UIMode.DirtOptions);
        SetSidebarVisible(edgeNormalOptionsSidebar, show && currentMode == UIMode.EdgeNormalOptions);
        SetSidebarVisible(pbrDecalOptionsSidebar, show && currentMode == UIMode.PbrDecalOptions);
        SetSidebarVisible(ribbonOptionsSidebar, show && currentMode == UIMode.RibbonOptions);
        SetSidebarVisible(skeletonOptionsSidebar, show && currentMode == UIMode.SkeletonOptions);
        SetSidebarVisible(mechaLineOptionsSidebar, show && currentMode == UIMode.MechaLineOptions);
        SetSidebarVisible(snowOptionsSidebar, show && currentMode == UIMode.SnowOptions);
        SetSidebarVisible(sandstormOptionsSidebar, show && currentMode == UIMode.SandstormOptions);
        SetSidebarVisible(terrainOptionsSidebar, show && currentMode == UIMode.TerrainOptions);
        SetSidebarVisible(spiderWebOptionsSidebar, show && currentMode == UIMode.SpiderWebOptions);
        SetSidebarVisible(cablePipeOptionsSidebar, show && currentMode == UIMode.CablePipeOptions);
        SetSidebarVisible(dropletOptionsSidebar, show && currentMode == UIMode.DropletOptions);
        SetSidebarVisible(vineOptionsSidebar, show && currentMode == UIMode.VineOptions);
        SetSidebarVisible(screenshotOptionsSidebar, show && currentMode == UIMode.ScreenshotOptions);
        SetSidebarVisible(photoMeshOptionsSidebar, show && currentMode == UIMode.PhotoMeshOptions);
        SetSidebarVisible(strataOptionsSidebar, show && currentMode == UIMode.StrataOptions);
        SetSidebarVisible(simplifyOptionsSidebar, show && currentMode == UIMode.SimplifyOptions);
        SetSidebarVisible(craterOptionsSidebar, show && currentMode == UIMode.CraterOptions);
        SetSidebarVisible(planetOptionsSidebar, show && currentMode == UIMode.PlanetOptions);
        SetSidebarVisible(texturizeOptionsSidebar, show && currentMode == UIMode.TexturizeOptions);
        SetSidebarVisible(ornamentOptionsSidebar, show && currentMode == UIMode.OrnamentOptions);
        SetSidebarVisible(printSliceOptionsSidebar, show && currentMode == UIMode.PrintSliceOptions);
        SetSidebarVisible(polytoriaOptionsSidebar, show && currentMode == UIMode.PolytoriaOptions);
        SetSidebarVisible(auspexOptionsSidebar, show && currentMode == UIMode.AuspexOptions);
        // Depends only on photoParamsOpen, not on sidebarVisible.
        SetSidebarVisible(photoParamsSidebarElement, photoParamsOpen);
        SetButtonActive(paintModeBtn, show && currentMode == UIMode.Paint);
        SetButtonActive(meshesModeBtn, show && currentMode == UIMode.Meshes);
        SetButtonActive(lightingModeBtn, show && currentMode == UIMode.Lighting);
        SetButtonActive(libraryModeBtn, show && currentMode == UIMode.Library);
        SetButtonActive(settingsModeBtn, show && currentMode == UIMode.Settings);
    }

    /// <summary>
    /// DisplayStyle.None removes the element from layout entirely, so hidden sidebars take up no
    /// space.
    /// </summary>
    private void SetSidebarVisible(VisualElement sidebar, bool visible)
    {
        if (sidebar == null) return;
        sidebar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Takes the first descendant with class mode-tab-icon and sets the icon as that element's
    /// background image.
    /// </summary>
    private void SetTabIcon(Button btn, string iconName)
    {
        if (btn == null) return;
        var imgEl = btn.Q(null, "mode-tab-icon");
        if (imgEl == null) return;
        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null) imgEl.style.backgroundImage = new StyleBackground(tex);
    }

    /// <summary>
    /// The theme is looked up lazily, including inactive objects, and the search repeats on each
    /// call while none is found. Without a theme, the active tab still gets its USS classes but no
    /// inline accent colours.
    /// </summary>
    private void SetButtonActive(Button btn, bool on)
    {
        if (btn == null) return;
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
        var imgEl = btn.Q(null, "mode-tab-icon");
        var labelEl = btn.Q(null, "mode-tab-label");
        var underline = btn.Q(null, "mode-tab-underline");

        if (on)
        {
            btn.AddToClassList("mode-tab-active");
            btn.AddToClassList("accent-fill");
            if (imgEl != null) imgEl.AddToClassList("accent-vivid-image");
            if (labelEl != null) labelEl.AddToClassList("accent-vivid-fg");
            // Inline styles take priority over stylesheet rules, so the theme's current accent
            // colours win over whatever the classes supply.
            if (theme != null)
            {
                var vivid = theme.GetAccentVivid();
                btn.style.backgroundColor = theme.GetAccentFill();
                if (imgEl != null) imgEl.style.unityBackgroundImageTintColor = vivid;
                if (labelEl != null)
                {
                    labelEl.style.color = vivid;
                    labelEl.style.unityFontStyleAndWeight = FontStyle.Normal;
                }
                if (underline != null)
                    underline.style.backgroundColor = vivid;
            }
        }
        else
        {
            // The inactive branch removes the accent classes and resets each inline style to
            // StyleKeyword.Null. This hands control back to the stylesheet, so a tab that was
            // active earlier does not keep its accent colours.
            btn.RemoveFromClassList("mode-tab-active");
            btn.RemoveFromClassList("accent-soft-bg");
            btn.RemoveFromClassList("accent-fill");
            if (imgEl != null) imgEl.RemoveFromClassList("accent-vivid-image");
            if (labelEl != null) labelEl.RemoveFromClassList("accent-vivid-fg");
            if (underline != null) underline.AddToClassList("accent-bg");
            btn.style.backgroundColor = StyleKeyword.Null;
            if (imgEl != null) imgEl.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            if (labelEl != null)
            {
                labelEl.style.color = StyleKeyword.Null;
                labelEl.style.unityFontStyleAndWeight = StyleKeyword.Null;
            }
            if (underline != null) underline.style.backgroundColor = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// This condition mirrors CanActivateLighting. When the app enters any state other than Viewing
    /// or Painting while lighting is on, the controls are torn down, Lighting mode falls back to
    /// Paint, and the brush tool is selected again. If lighting is off, no state change does
    /// anything here.
    /// </summary>
    private void HandleStateChanged(AppManager.AppState state)
    {
        if ((state == AppManager.AppState.Viewing || state == AppManager.AppState.Painting) == false && LightingControlsActive)
        {
            DeactivateLightingControls(returnToPaint: true);
            if (toolsPanel != null) toolsPanel.SelectBrush();
        }
    }

    /// <summary>
    /// The values are explicit and not grouped by category; Library is 28. Unity stores enum fields
    /// such as currentMode as their integer values, so keep the existing numbers and add new modes
    /// with new values.
    /// </summary>
    public enum UIMode
    {
        Paint = 0,
        Meshes = 1,
        Lighting = 2,
        Settings = 3,
        IdealTexelHelp = 4,
        SandingOptions = 5,
        RetopoOptions = 6,
        PaletteMatchOptions = 7,
        LightMeshOptions = 8,
        BrushOptions = 9,
        DirtOptions = 10,
        EdgeNormalOptions = 11,
        PbrDecalOptions = 12,
        RibbonOptions = 13,
        SkeletonOptions = 14,
        MechaLineOptions = 15,
        SnowOptions = 16,
        SpiderWebOptions = 17,
        CablePipeOptions = 18,
        DropletOptions = 19,
        VineOptions = 20,
        SandstormOptions = 21,
        TerrainOptions = 22,
        ScreenshotOptions = 23,
        PhotoMeshOptions = 24,
        StrataOptions = 25,
        SimplifyOptions = 26,
        CraterOptions = 27,
        Library = 28,
        PlanetOptions = 29,
        TexturizeOptions = 30,
        OrnamentOptions = 31,
        PrintSliceOptions = 32,
        PolytoriaOptions = 33,
        AuspexOptions = 34,
    }
}
