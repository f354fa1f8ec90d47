/*
 * Runs as a coroutine one frame after it starts, themes the UIDocument's root, then wires and
 * initializes every sidebar panel, window, option bar, tool and backend helper of the paint scene
 * in one fixed order. Coroutine parameters and a few core fields are used without null checks,
 * while most optional scene fields are skipped when empty. Other components come from GetOrAddUI
 * or GetOrAddBackend, or from new GameObjects. The order is the contract: references a component
 * needs inside its Initialize are assigned first, and back-links set later only exist after that
 * call. Feature-seeder window fields fill up along the way and are consumed by Seed near the end.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections;
using TMPro;

public partial class TestSceneSetup : MonoBehaviour
{
    /// <summary>
    /// Defers UI Toolkit initialization to the next frame so the document
    /// has fully loaded its visual tree and is ready to accept styleSheets.
    /// </summary>
    private IEnumerator InitUIToolkitNextFrame(SidebarController sidebar, ToolbarController toolbar, ToolsPanel toolsPanel, BrushSettingsPanel brushSettingsPanel, ResolutionPanel resolutionPanel, ColorPanel colorPanel, VertexColorPanel vertexColorPanel, StampsPanel stampsPanel, LayersPanel layersPanel, UVPreviewController uvPreview, StatusBarController statusBar, PaintInputBlocker inputBlocker, PaintingRigController paintingRig, LightingPanel lightingPanel, ModeController modeController, SliderStyler sliderStyler, LineToolController lineTool, LineSettingsPanel lineSettingsPanel, OrientationGizmo gizmo, OrientationGizmoPanel gizmoPanel, GizmoSettingsPanel gizmoSettingsPanel, UIDocument uiDoc, PaintEngine paintEngine, StampManager stampManager, LayerManager layerManager, ModelImporter modelImporter)
    {
        // Wait one frame to ensure UIDocument has fully loaded its source asset
        yield return null;

        // Load and apply the dark theme USS so UI Toolkit elements
        // pick up the theme colors, borders, and radii.
        var themeSheet = uiToolkitStyleSheet;
        // A stylesheet assigned in the Inspector takes priority. The Resources lookup runs only
        // when that field is empty.
        if (themeSheet == null)
        {
            // Load via Resources by relative path (no .uss extension).
            themeSheet = Resources.Load<StyleSheet>("PaintTool");
        }

        // When neither the Inspector field nor the Resources lookup produced a sheet, nothing is
        // added to the root. The warning below reports that case.
        if (themeSheet != null)
        {
            // The Contains check stops the same sheet from being added twice when the root already
            // carries it. A duplicate entry would apply the theme rules twice.
            if (!uiDoc.rootVisualElement.styleSheets.Contains(themeSheet))
            {
                uiDoc.rootVisualElement.styleSheets.Add(themeSheet);
            }
        }

        // A missing theme only logs a warning. Setup carries on and every panel below still
        // initializes, just without the theme styles.
        if (themeSheet == null)
        {
            Debug.LogWarning("[TestSceneSetup] PaintTool.uss was not assigned and Resources/PaintTool.uss was not found.");
        }

        // Each panel gets its references from this point on. Almost every Initialize call receives
        // the same uiDoc, so every panel queries the one visual tree that has just been themed.
        sidebar.Initialize(uiDoc);
        // sidebar and toolbar are called without a null check, like the other coroutine
        // parameters. If either is missing, the coroutine stops here with an exception and no
        // panel below initializes.
        toolbar.Initialize(uiDoc, appManager);
        // From here on, optional scene objects follow one pattern. An empty field skips that
        // object, and only its own setup is left out.
        if (meshPanel != null)
            meshPanel.Initialize(uiDoc, appManager);
        if (newProjectWindow != null)
            newProjectWindow.Initialize(uiDoc, appManager);

        if (meshFileSection != null)
            meshFileSection.Initialize(uiDoc);

        if (fileInfoWindow != null)
            fileInfoWindow.Initialize(uiDoc);

        // Notes UI — wire the store, camera, importer and mesh-picker references.
        if (notesController != null)
        {
            // Every reference is assigned before notesController.Initialize, so the controller can
            // use the camera, importer, layers and windows while it builds. This notesStore is the
            // same instance later given to the app manager, the memory wiper and the web exporter.
            notesController.store = notesStore;
            notesController.orbitCamera = orbitCam;
            notesController.modelImporter = modelImporter;
            notesController.submeshVisibility = submeshVisibilityController;
            notesController.toolsPanel = toolsPanel;
            notesController.pointerLayer = notesPointerLayer;
            notesController.markerLayer = notesMarkerLayer;
            notesController.optionBar = notesOptionBar;
            notesController.listWindow = notesListWindow;
            notesController.Initialize(uiDoc);
            // The notes controller is handed to the tools panel before ToolsPanel.Initialize runs
            // further down, so the tools panel already holds it at initialization.
            toolsPanel.notesTool = notesController;
            // Hand the same store + controller to the app so project
            // save/load and memory wipes include the notes.
            if (appManager != null)
            {
                // The app manager and memory wiper receive the same store and controller instances
                // that notes UI uses. This keeps saved and wiped data consistent with what is on
                // screen.
                appManager.notesStore = notesStore;
                appManager.notesController = notesController;
                // The memory wiper is reached through the app manager and is updated only when it
                // exists.
                if (appManager.memoryWiper != null)
                {
                    appManager.memoryWiper.notesStore = notesStore;
                    appManager.memoryWiper.notesController = notesController;
                }
            }
        }

        // Each of these windows takes only the document. An empty field leaves that window out
        // without affecting the others.
        if (normalSmoothPanel != null)
            normalSmoothPanel.Initialize(uiDoc);
        if (meshOrientationPanel != null)
            meshOrientationPanel.Initialize(uiDoc);
        if (fbxExportPanel != null)
            fbxExportPanel.Initialize(uiDoc);
        // The GetOrAddUI result is initialized directly. Its animation and pose-lock sources are
        // read from appManager at this moment.
        GetOrAddUI<AnimationTransportPanel>().Initialize(uiDoc,
            appManager.modelAnimation, appManager.poseLocker, animationFileLoader);
        if (saveDialog != null)
            saveDialog.Initialize(uiDoc);
        if (robloxExportDialog != null)
            robloxExportDialog.Initialize(uiDoc);
        if (r15ExportDialog != null)
            r15ExportDialog.Initialize(uiDoc);
        if (exportWindow != null)
            exportWindow.Initialize(uiDoc);
        if (grassExportDialog != null)
            grassExportDialog.Initialize(uiDoc);
        // The export settings panel is always created here. exportWindow is passed through even
        // when it is null.
        exportSettingsPanel = GetOrAddUI<ExportSettingsPanel>();
        // The panel is kept in the exportSettingsPanel field rather than a local, so the same
        // instance remains reachable after this method ends.
        exportSettingsPanel.Initialize(uiDoc, exportTargetSettings, exportWindow);
        if (bakeQualityDialog != null)
            bakeQualityDialog.Initialize(uiDoc, bakeQualityDialog.lightingBaker, statusBar);
        if (bakeProgressDialog != null)
            bakeProgressDialog.Initialize(uiDoc);

        if (wireframeConfirmDialog != null)
            wireframeConfirmDialog.Initialize(uiDoc);

        // The collider bake dialog takes the shared status bar through Initialize instead of as a
        // field.
        if (colliderBakeDialog != null)
            colliderBakeDialog.Initialize(uiDoc, statusBar);

        // The normal baker is given the status bar before the controller initializes with it, so
        // the baker and its controller report to one status bar. When the baker is missing, the
        // controller still initializes and receives null.
        if (bevelBakerController != null)
        {
            if (bevelNormalBaker != null)
                bevelNormalBaker.statusBar = statusBar;
            bevelBakerController.Initialize(uiDoc, appManager, bevelNormalBaker);
        }
        // The transfer baker gets the status bar, engine and layer manager before the controller
        // receives it. The controller's status bar is set as a field ahead of Initialize, and the
        // baker may be null when passed.
        if (uvTransferController != null)
        {
            if (uvTransferBaker != null)
            {
                uvTransferBaker.statusBar = statusBar;
                uvTransferBaker.paintEngine = paintEngine;
                uvTransferBaker.layerManager = layerManager;
            }
            uvTransferController.statusBar = statusBar;
            uvTransferController.Initialize(uiDoc, appManager, uvTransferBaker, modelImporter);
        }
        // The reload controller receives importer, engine, layers, status bar, file watcher,
        // surface snapshot and baker in a single Initialize call. Only the baker's status bar is
        // prepared beforehand.
        if (modelReloadController != null)
        {
            if (modelReloadBaker != null)
                modelReloadBaker.statusBar = statusBar;
            modelReloadController.Initialize(uiDoc, appManager, modelImporter,
                paintEngine, layerManager, statusBar,
                modelFileWatcher, modelSurfaceSnapshot, modelReloadBaker);
        }
        // All seven helper fields are assigned before Initialize, so the unwrap controller starts
        // with its appliers, geometry guard, size advisor, share groups and console window in
        // place. The console window has not initialized yet at this point; that happens further
        // down.
        if (uvUnwrapController != null)
        {
            uvUnwrapController.statusBar = statusBar;
            uvUnwrapController.consoleWindow = consoleWindow;
            uvUnwrapController.skinnedApplier = skinnedUVRebuildApplier;
            uvUnwrapController.sourceGuard = sourceGeometryGuard;
            uvUnwrapController.staticApplier = staticUVRebuildApplier;
            uvUnwrapController.sizeAdvisor = uvSizeAdvisor;
            uvUnwrapController.shareGroups = exportShareGroups;
            // The saver's exporter is set before the saver is handed to the unwrap controller, so
            // the controller never receives a saver without an exporter.
            if (skinnedRebuildGlbSaver != null)
                skinnedRebuildGlbSaver.layeredExporter = layeredExporter;
            uvUnwrapController.glbSaver = skinnedRebuildGlbSaver;
            uvUnwrapController.Initialize(uiDoc, appManager, uvUnwrapBaker,
                uvTransferBaker, layeredExporter, modelImporter);
        }
        // The combine controller follows the same order as the other mesh tools: status bar first,
        // then Initialize with its baker and importer.
        if (uvCombineController != null)
        {
            uvCombineController.statusBar = statusBar;
            uvCombineController.Initialize(uiDoc, appManager, uvCombineBaker, modelImporter);
        }
        // The exporter and picker are prepared first because the export window takes both in its
        // Initialize. The picker initializes on its own before the window that uses it.
        if (meshGroupExportWindow != null)
        {
            if (meshGroupExporter != null)
                meshGroupExporter.statusBar = statusBar;
            if (meshGroupPicker != null)
                meshGroupPicker.Initialize(uiDoc);
            meshGroupExportWindow.statusBar = statusBar;
            meshGroupExportWindow.Initialize(uiDoc, appManager, paintEngine,
                meshGroupAssignment, meshGroupExporter, meshGroupPicker,
                meshGroupHighlight, inputBlocker, submeshVisibilityController);
        }
        // The overlap checker, visibility controller and status bar are fields set ahead of
        // Initialize, which takes engine and group assignment directly.
        if (meshRebuildWindow != null)
        {
            meshRebuildWindow.uvOverlap = meshGroupUVOverlap;
            meshRebuildWindow.submeshVisibility = submeshVisibilityController;
            meshRebuildWindow.statusBar = statusBar;
            meshRebuildWindow.Initialize(uiDoc, paintEngine, meshGroupAssignment);
            // The seeder gets each window only when that window exists. Seed runs near the end,
            // after all of these fields have been filled.
            if (featureSeeder != null)
                featureSeeder.meshRebuildWindow = meshRebuildWindow;
        }
        if (meshToolsWindow != null)
        {
            // The mesh tools window receives the sub-controllers as they stand. Any of them may be
            // null when its scene object is absent.
            meshToolsWindow.Initialize(uiDoc, appManager,
                bevelBakerController, uvTransferController, uvUnwrapController,
                uvCombineController, meshGroupExportWindow,
                modelReloadController);
        }
        // Diagnostics receives its visibility and importer references before the diagnosis window
        // that uses it initializes.
        if (meshDiagnostics != null)
        {
            meshDiagnostics.submeshVisibility = submeshVisibilityController;
            meshDiagnostics.modelImporter = modelImporter;
        }
        if (meshDiagnosisWindow != null)
            meshDiagnosisWindow.Initialize(uiDoc, appManager, meshDiagnostics);
        // diagnosisWindow is assigned after meshToolsWindow.Initialize has run, so that Initialize
        // call cannot see it yet.
        if (meshToolsWindow != null)
            meshToolsWindow.diagnosisWindow = meshDiagnosisWindow;

        // Screenshot capture, frame guide and window share one ScreenshotCapture.
        if (screenshotCapture != null)
            screenshotCapture.Initialize(uiDoc);
        // The frame guide and the window are handed the capture instance whether or not it exists.
        // The capture initializes first so its own setup runs before theirs.
        if (screenshotFrameGuide != null)
            screenshotFrameGuide.Initialize(uiDoc, screenshotCapture);
        if (screenshotWindow != null)
            screenshotWindow.Initialize(uiDoc, screenshotCapture, screenshotFrameGuide);

        // The head jar window is linked into the feature seeder only after it has initialized.
        if (headJarWindow != null)
        {
            headJarWindow.Initialize(uiDoc, headJarController);
            if (featureSeeder != null)
                featureSeeder.headJarWindow = headJarWindow;
        }
        if (spaceMetalWindow != null)
        {
            spaceMetalWindow.Initialize(uiDoc);
            if (featureSeeder != null)
                featureSeeder.spaceMetalWindow = spaceMetalWindow;
        }

        if (webcamWindow != null)
        {
            // Reference images are attached before Initialize. The feed passed here is the scene's
            // webcamFeed, a different instance from the WebcamFeed created for barcode scanning
            // further down.
            webcamWindow.referenceImages = referenceImages;
            webcamWindow.Initialize(uiDoc, webcamFeed);
            if (featureSeeder != null)
                featureSeeder.webcamWindow = webcamWindow;
        }

        // The console window was already given to the unwrap controller above. Its own Initialize
        // happens only here.
        if (consoleWindow != null)
            consoleWindow.Initialize(uiDoc, consoleLog);

        // The tape toolbar shares the same paintMask and maskPanel that the viewport state border
        // and shortcuts use later.
        if (tapeToolbar != null)
            tapeToolbar.Initialize(uiDoc, paintMask, maskPanel);

        // toolsPanel.Initialize runs after notesTool was set and before the dock scroller. Fields
        // given to toolsPanel later in this method (opacity history, palette match tool, light
        // mesh tool, photo tools, Auspex and measure windows, part gizmo) arrive after this call.
        toolsPanel.Initialize(uiDoc, paintEngine);

        // Must run after ToolsPanel.Initialize.
        if (toolbarDockScroller != null)
            toolbarDockScroller.Initialize(uiDoc);
        // The right-drag handler is given the scroller and orbit camera before it initializes. The
        // scroller may be null here when there is no dock scroller.
        if (toolbarDockRightDrag != null)
        {
            toolbarDockRightDrag.scroller = toolbarDockScroller;
            toolbarDockRightDrag.orbitCamera = orbitCam;
            toolbarDockRightDrag.Initialize(uiDoc);
        }

        brushSettingsPanel.layerManager = layerManager;
        brushSettingsPanel.decalBrush = decalBrush;
        // layerManager and decalBrush are set as fields before Initialize, so the panel already
        // has them while it builds.
        brushSettingsPanel.Initialize(uiDoc, paintEngine, decalSettings);
        // Resolution and color panels take only the document and the engine. The color panel must
        // initialize before the gradient panel, which receives it.
        resolutionPanel.Initialize(uiDoc, paintEngine);
        colorPanel.Initialize(uiDoc, paintEngine);
        // The gradient panel is passed the color panel that has just initialized, together with
        // the gradient manager and engine.
        if (gradientPanel != null)
            gradientPanel.Initialize(uiDoc, gradientManager, colorPanel, paintEngine);
        // The opacity controller gets all five references before Initialize. uvPreview is handed
        // over here even though uvPreview.Initialize runs much later.
        PaintOpacityController paintOpacity = GetOrAddUI<PaintOpacityController>();
        paintOpacity.settings = decalSettings;
        paintOpacity.opacityController = modelOpacityController;
        paintOpacity.uvPreview = uvPreview;
        paintOpacity.submeshSelection = submeshSelection;
        paintOpacity.modelImporter = modelImporter;
        paintOpacity.Initialize(uiDoc);
        // This back-reference is set after paintOpacity has initialized. uvPreview itself
        // initializes much later, so it already holds the reference by then.
        uvPreview.paintOpacity = paintOpacity;
        // channelMaskRow is kept in a field. Its mask, plain-stroke, engine and PBR-mode
        // references are the same instances the channel bar receives next.
        channelMaskRow = GetOrAddUI<ChannelMaskRow>();
        channelMaskRow.mask = channelWriteMask;
        channelMaskRow.plainStroke = plainStrokeChannels;
        channelMaskRow.paintEngine = paintEngine;
        channelMaskRow.pbrMode = pbrPaintMode;
        // The row is initialized before the viewport channel bar, which takes this row as its
        // sourceRow.
        channelMaskRow.Initialize(uiDoc);
        ViewportChannelBar channelBar = GetOrAddUI<ViewportChannelBar>();
        channelBar.mask = channelWriteMask;
        channelBar.plainStroke = plainStrokeChannels;
        channelBar.paintEngine = paintEngine;
        channelBar.pbrMode = pbrPaintMode;
        // The bar and the row share the same mask, plain-stroke, engine and PBR-mode instances, so
        // toggling either one changes the same state.
        channelBar.sourceRow = channelMaskRow;
        // Only the channel bar is initialized in this group. The PBR tab and the slide are
        // created, given their references and passed to the bar, which then holds them during its
        // own Initialize.
        ViewportPbrTab pbrTab = GetOrAddUI<ViewportPbrTab>();
        channelBar.pbrTab = pbrTab;
        pbrTab.baseMaterialPanel = baseMaterialPanel;
        pbrTab.paintEngine = paintEngine;
        // The PBR tab and the slide are attached before channelBar.Initialize runs.
        channelBar.slide = GetOrAddUI<ViewportChannelBarSlide>();
        channelBar.Initialize(uiDoc);
        // History, auto-transparent paint and its settings panel are created and wired here. Of
        // the three, only the settings panel initializes, and that happens near the end next to
        // the dock label panels.
        submeshOpacityHistory = GetOrAddUI<SubmeshOpacityHistory>();
        submeshOpacityHistory.modelOpacity = modelOpacityController;
        submeshOpacityHistory.paintEngine = paintEngine;
        // autoTransparentPaint receives the history created just above, so both work against the
        // same model opacity controller.
        autoTransparentPaint = GetOrAddUI<AutoTransparentPaint>();
        autoTransparentPaint.modelOpacity = modelOpacityController;
        autoTransparentPaint.history = submeshOpacityHistory;
        autoTransparentPaint.statusBar = statusBar;
        autoTransparentSettingsPanel = GetOrAddUI<AutoTransparentSettingsPanel>();
        autoTransparentSettingsPanel.autoTransparent = autoTransparentPaint;
        autoTransparentSettingsPanel.statusBar = statusBar;
        // Share the same AutoTransparentPaint instance with every trigger source.
        if (decalBrush != null)
            decalBrush.autoTransparent = autoTransparentPaint;
        if (materialBucketFill != null)
            materialBucketFill.autoTransparent = autoTransparentPaint;
        // The tools panel receives the same opacity history. It has already initialized, so it
        // only sees this link afterwards.
        if (toolsPanel != null)
            toolsPanel.opacityHistory = submeshOpacityHistory;
        // plainStrokeChannels gets the decal settings here, after the row, bar and glass panel
        // received the same channel object.
        if (plainStrokeChannels != null)
            plainStrokeChannels.decalSettings = decalSettings;
        // glassPanel is kept in a field. It shares engine, plain-stroke channels, write mask and
        // opacity controller with the channel row and bar.
        glassPanel = GetOrAddUI<GlassPresetPanel>();
        glassPanel.paintEngine = paintEngine;
        glassPanel.plainStroke = plainStrokeChannels;
        glassPanel.channelMask = channelWriteMask;
        glassPanel.modelOpacity = modelOpacityController;
        // Both backends come from GetOrAddBackend, while the panel comes from GetOrAddUI, so the
        // backends sit on the backend host rather than the UI host.
        GlassBeads glassBeadsBackend = GetOrAddBackend<GlassBeads>();
        // The blur backend shares the engine and opacity controller with the panel. The bead
        // backend is created and linked without any fields of its own being set here.
        GlassBlurShell glassBlurBackend = GetOrAddBackend<GlassBlurShell>();
        glassBlurBackend.paintEngine = paintEngine;
        glassBlurBackend.modelOpacity = modelOpacityController;
        glassPanel.materialBrush = materialBrush;
        glassPanel.beads = glassBeadsBackend;
        glassPanel.blurShell = glassBlurBackend;
        // Passing true to FindObjectOfType includes inactive objects. The field is null when no
        // UIThemeController exists in the scene.
        glassPanel.theme = Object.FindObjectOfType<UIThemeController>(true);
        glassPanel.statusBar = statusBar;
        glassPanel.Initialize(uiDoc);

        // The glass window holds the panel and initializes after it. The seeder is linked only
        // after both exist.
        glassWindow = GetOrAddUI<GlassPresetWindowController>();
        glassWindow.panel = glassPanel;
        glassWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.glassWindow = glassWindow;

        // Sample Lab — plainFill falls back to a scene lookup when unwired.
        sampleLabCatalog = GetOrAddBackend<SampleLabCatalog>();
        // The catalog is built before the panel receives it, so the panel never sees an unbuilt
        // catalog.
        sampleLabCatalog.EnsureBuilt();
        // The panel shares engine, plain-stroke channels and write mask with the glass panel, plus
        // the opacity, selection and visibility controllers.
        sampleLabPanel = GetOrAddUI<SampleLabPanel>();
        sampleLabPanel.catalog = sampleLabCatalog;
        sampleLabPanel.paintEngine = paintEngine;
        sampleLabPanel.plainStroke = plainStrokeChannels;
        sampleLabPanel.channelMask = channelWriteMask;
        // The fallback search passes true, so an inactive PlainFillChannels is also found. When
        // the scene has none, plainFill stays null.
        sampleLabPanel.plainFill = plainFillChannels != null ? plainFillChannels : Object.FindObjectOfType<PlainFillChannels>(true);
        // The layer manager here comes from a scene search rather than from the layerManager
        // parameter. The search includes inactive objects.
        sampleLabPanel.layerManager = Object.FindObjectOfType<LayerManager>(true);
        sampleLabPanel.modelOpacity = modelOpacityController;
        sampleLabPanel.submeshSelection = submeshSelection;
        sampleLabPanel.submeshVisibility = submeshVisibilityController;
        sampleLabPanel.Initialize(uiDoc);
        sampleLabWindow = GetOrAddUI<SampleLabWindowController>();
        sampleLabWindow.panel = sampleLabPanel;
        // The panel and the window point at each other. The window is initialized only after both
        // links are set.
        sampleLabPanel.window = sampleLabWindow;
        sampleLabWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.sampleLabWindow = sampleLabWindow;

        // The swatch controller gets the tools panel as a field, and engine plus stamp manager
        // through Initialize. It is later passed to the gradient window and the brush option bar.
        ColorSwatchController colorSwatch = GetOrAddUI<ColorSwatchController>();
        colorSwatch.toolsPanel = toolsPanel;
        colorSwatch.Initialize(uiDoc, paintEngine, stampManager);
        // The gradient window is created here, but its Initialize waits until both fill helpers
        // are attached.
        GradientWindowController gradientWindow = GetOrAddUI<GradientWindowController>();
        GradientPartFill gradientPartFill = GetOrAddUI<GradientPartFill>();
        gradientPartFill.paintEngine = paintEngine;
        // The part fill finds the LayerManager with its own scene search, inactive objects
        // included, instead of using the layerManager parameter.
        gradientPartFill.layerManager = Object.FindObjectOfType<LayerManager>(true);
        gradientPartFill.gradientManager = gradientManager;
        gradientPartFill.modelOpacity = modelOpacityController;
        gradientPartFill.submeshSelection = submeshSelection;
        gradientPartFill.submeshVisibility = submeshVisibilityController;
        gradientPartFill.decalSettings = decalSettings;
        gradientWindow.partFill = gradientPartFill;

        // The model fill gets engine, gradient manager, visibility and decal settings. Unlike the
        // part fill, it receives no opacity controller or submesh selection.
        GradientModelFill gradientModelFill = GetOrAddUI<GradientModelFill>();
        gradientModelFill.paintEngine = paintEngine;
        // This reuses the part fill's lookup, so both gradient fills target the same LayerManager.
        gradientModelFill.layerManager = gradientPartFill.layerManager;
        gradientModelFill.gradientManager = gradientManager;
        gradientModelFill.submeshVisibility = submeshVisibilityController;
        gradientModelFill.decalSettings = decalSettings;
        gradientWindow.modelFill = gradientModelFill;

        // The window initializes only after both fills are attached.
        gradientWindow.Initialize(uiDoc, gradientManager, gradientPanel, colorSwatch);
        // The gradient window fab is created and initialized in one statement with the gradient
        // window it is given.
        GetOrAddUI<GradientWindowFab>().Initialize(uiDoc, gradientWindow);

        // Gradient references and material actions are fields, while engine, stamp manager and
        // stamps panel go through Initialize. stampsPanel has not initialized yet at this point;
        // that happens a little further down.
        ColorFavoritesController colorFavorites = GetOrAddUI<ColorFavoritesController>();
        colorFavorites.gradientManager = gradientManager;
        colorFavorites.gradientPanel = gradientPanel;
        colorFavorites.materialActions = materialSwatchActions;
        colorFavorites.Initialize(uiDoc, paintEngine, stampManager, stampsPanel);
        // This favorites instance is shared with the online panel, the gradient window, the
        // project manager, auto swatches, the palette lab and the palette match source, so all of
        // them read and change one list.
        if (onlinePanel != null)
            onlinePanel.favorites = colorFavorites;
        gradientWindow.colorFavorites = colorFavorites;
        if (projectManager != null)
            projectManager.colorFavorites = colorFavorites;

        // Auto swatches take the same favorites, engine and layer manager and initialize at once.
        AutoSwatchController autoSwatches = GetOrAddUI<AutoSwatchController>();
        autoSwatches.paintEngine = paintEngine;
        autoSwatches.layerManager = layerManager;
        autoSwatches.favorites = colorFavorites;
        autoSwatches.Initialize(uiDoc);

        // pbrModeButton is kept in a field. It shares pbrPaintMode with the channel row and bar.
        pbrModeButton = GetOrAddUI<PbrModeButton>();
        pbrModeButton.mode = pbrPaintMode;
        pbrModeButton.paintEngine = paintEngine;
        pbrModeButton.Initialize(uiDoc);

        stampsPanel.decalSettings = decalSettings;
        stampsPanel.brushSettingsPanel = brushSettingsPanel;
        // The stamps panel and the brush settings panel reference each other. Both links are set
        // before stampsPanel.Initialize runs.
        brushSettingsPanel.stampsPanel = stampsPanel;

        // brushBuilderWindow is attached before stampsPanel.Initialize, but the window's own
        // Initialize comes much later, after the brush builder panel.
        stampsPanel.brushBuilderWindow = brushBuilderWindow;

        stampsPanel.Initialize(uiDoc, stampManager);
        // The panel initializes whether or not a stamps window exists. The two-way link and the
        // window's Initialize happen only when the window is present.
        if (stampsWindow != null)
        {
            stampsPanel.stampsWindow = stampsWindow;
            stampsWindow.stampsPanel = stampsPanel;
            stampsWindow.Initialize(uiDoc);
        }

        if (texturesPanel != null)
        {
            // The engine is taken from the stamp manager and becomes null when there is no stamp
            // manager.
            texturesPanel.paintEngine = stampManager != null ? stampManager.paintEngine : null;
            // The textures window is linked and initialized only inside this block. It is
            // therefore skipped whenever texturesPanel is missing, even if the window itself
            // exists.
            texturesPanel.Initialize(uiDoc, textureLibrary);
            if (texturesWindow != null)
            {
                texturesPanel.texturesWindow = texturesWindow;
                texturesWindow.texturesPanel = texturesPanel;
                texturesWindow.Initialize(uiDoc);
            }
        }

        // projectManager is set before the online panel initializes with its catalog, downloader
        // and applier.
        if (onlinePanel != null)
        {
            onlinePanel.projectManager = projectManager;
            onlinePanel.Initialize(uiDoc, onlineCatalog, onlineDownloader, onlineApplier);
        }

        if (onlineWindow != null)
            onlineWindow.Initialize(uiDoc);

        if (onlineSettingsPanel != null)
            onlineSettingsPanel.Initialize(uiDoc);

        // Both of these panels use importErrorDialog as their alert dialog. That dialog's own
        // Initialize runs far below, after them.
        if (cs2Panel != null)
        {
            cs2Panel.modelImporter = modelImporter;
            cs2Panel.alertDialog = importErrorDialog;
            cs2Panel.Initialize(uiDoc, cs2Catalog, cs2Downloader);
        }
        if (cs2Window != null)
            cs2Window.Initialize(uiDoc);

        // The finish panel gets layers, exporter, importer, catalog, status bar and alert dialog
        // as fields before its Initialize. Its window initializes separately below.
        if (cs2FinishPanel != null)
        {
            cs2FinishPanel.layerManager = layerManager;
            cs2FinishPanel.layeredExporter = layeredExporter;
            cs2FinishPanel.modelImporter = modelImporter;
            cs2FinishPanel.weaponCatalog = cs2Catalog;
            cs2FinishPanel.statusBar = statusBar;
            cs2FinishPanel.alertDialog = importErrorDialog;
            cs2FinishPanel.Initialize(uiDoc);
        }
        if (cs2FinishWindow != null)
            cs2FinishWindow.Initialize(uiDoc);

        // The palette lab panel receives the favorites controller through Initialize. The window
        // then follows the same panel-then-window pattern as the glass and sample lab windows.
        paletteLabPanel = GetOrAddUI<PaletteLabPanel>();
        paletteLabPanel.Initialize(uiDoc, paintEngine, colorFavorites);
        paletteLabWindow = GetOrAddUI<PaletteLabWindowController>();
        paletteLabWindow.panel = paletteLabPanel;
        paletteLabWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.paletteLabWindow = paletteLabWindow;

        // paintDatabase is only created here. It is later handed to the barcode lookup, the picker
        // panel and the unified catalog, and it has no Initialize call in this method.
        paintDatabase = GetOrAddUI<PaintDatabase>();

        // jarSwatches initializes with only the status bar and the engine. Its use log, library,
        // picker window and favorites links all arrive after this call.
        JarSwatchController jarSwatches = GetOrAddUI<JarSwatchController>();
        jarSwatches.statusBar = statusBar;
        jarSwatches.Initialize(uiDoc, paintEngine);
        if (projectManager != null)
            projectManager.jarSwatches = jarSwatches;
        // paintUseLog is kept in a field and shared with the project manager, jar swatches, list
        // panel and picker panel.
        paintUseLog = GetOrAddUI<PaintUseLog>();
        // The undo journal is read only when an engine exists. Otherwise null is passed.
        paintUseLog.Initialize(paintEngine, paintEngine != null ? paintEngine.undoJournal : null);
        if (projectManager != null)
            projectManager.paintUseLog = paintUseLog;
        // The use log is assigned after jarSwatches.Initialize, so it is not available during that
        // call.
        jarSwatches.useLog = paintUseLog;

        // The list panel takes jar swatches as a field and the use log through Initialize. Its
        // window is created only after the panel has initialized.
        paintListPanel = GetOrAddUI<PaintListPanel>();
        paintListPanel.jarSwatches = jarSwatches;
        paintListPanel.statusBar = statusBar;
        paintListPanel.Initialize(uiDoc, paintEngine, paintUseLog);
        paintListWindow = GetOrAddUI<PaintListWindowController>();
        paintListWindow.panel = paintListPanel;
        paintListWindow.Initialize(uiDoc);

        // Barcode scan stack — webcam feed, scanner, barcode book and lookup,
        // hosted on their own object under the backend root.
        GameObject barcodeHolder = new GameObject("BarcodeScanner");
        // The parent prefers backendRoot, then the app object. If both are missing, the holder
        // stays at the scene root.
        Transform barcodeParent = backendRoot != null ? backendRoot
            : (appObj != null ? appObj.transform : null);
        // SetParent with false keeps the holder's local transform values rather than its world
        // position.
        if (barcodeParent != null)
            barcodeHolder.transform.SetParent(barcodeParent, false);
        // This creates a new WebcamFeed on the holder. It is a separate instance from the
        // webcamFeed used by the webcam window.
        WebcamFeed scribeFeed = barcodeHolder.AddComponent<WebcamFeed>();
        // Scanner, book and lookup are components on the same holder. The scanner reads from the
        // new feed, and the lookup is given the database and the book.
        BarcodeScanner scribeScanner = barcodeHolder.AddComponent<BarcodeScanner>();
        scribeScanner.feed = scribeFeed;
        PaintBarcodeBook barcodeBook = barcodeHolder.AddComponent<PaintBarcodeBook>();
        barcodeBook.statusBar = statusBar;
        PaintBarcodeLookup barcodeLookup = barcodeHolder.AddComponent<PaintBarcodeLookup>();
        barcodeLookup.database = paintDatabase;
        barcodeLookup.book = barcodeBook;
        // The scan window collects its feed, scanner, lookup, book, jar swatches, webcam window
        // and status bar now. It is created here so the picker panel below can hold it before it
        // initializes.
        BarcodeScanWindowController barcodeScanWindow = GetOrAddUI<BarcodeScanWindowController>();
        barcodeScanWindow.feed = scribeFeed;
        barcodeScanWindow.scanner = scribeScanner;
        barcodeScanWindow.lookup = barcodeLookup;
        barcodeScanWindow.book = barcodeBook;
        barcodeScanWindow.jarSwatches = jarSwatches;
        barcodeScanWindow.webcamWindow = webcamWindow;
        barcodeScanWindow.statusBar = statusBar;
        // The picker panel receives the scan window before that window has initialized, along with
        // the use log and the list window.
        paintPickerPanel = GetOrAddUI<PaintPickerPanel>();
        paintPickerPanel.jarSwatches = jarSwatches;
        paintPickerPanel.barcodeScanWindow = barcodeScanWindow;
        paintPickerPanel.useLog = paintUseLog;
        paintPickerPanel.paintListWindow = paintListWindow;
        paintPickerPanel.Initialize(uiDoc, paintEngine, paintDatabase);
        paintPickerWindow = GetOrAddUI<PaintPickerWindowController>();
        paintPickerWindow.panel = paintPickerPanel;
        paintPickerWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.paintPickerWindow = paintPickerWindow;
        // The scan window is initialized last, after the picker panel and picker window exist,
        // because it takes both of them.
        barcodeScanWindow.paintPicker = paintPickerPanel;
        barcodeScanWindow.paintPickerWindow = paintPickerWindow;
        barcodeScanWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.barcodeScanWindow = barcodeScanWindow;
        // The list window is linked into the seeder only here, after the barcode chain, even
        // though it initialized further up.
        if (featureSeeder != null)
            featureSeeder.paintListWindow = paintListWindow;

        // Personal color library.
        personalLibrary = GetOrAddUI<PersonalLibrary>();
        personalLibrary.statusBar = statusBar;
        libraryApplier = GetOrAddUI<LibraryApplier>();
        libraryApplier.paintEngine = paintEngine;
        libraryApplier.jarSwatches = jarSwatches;
        libraryApplier.textureLibrary = textureLibrary;
        libraryApplier.texturesPanel = texturesPanel;
        libraryApplier.stampManager = stampManager;
        libraryApplier.stampsPanel = stampsPanel;
        libraryApplier.referenceImages = referenceImages;
        libraryApplier.statusBar = statusBar;
        libraryApplier.materialFolderImporter = materialFolderImporter;

        // The panel initializes with the library and the applier. The window holds both the panel
        // and the library before its own Initialize.
        libraryPanel = GetOrAddUI<PersonalLibraryPanel>();
        libraryPanel.statusBar = statusBar;
        libraryPanel.Initialize(uiDoc, personalLibrary, libraryApplier);
        libraryWindow = GetOrAddUI<PersonalLibraryWindowController>();
        libraryWindow.panel = libraryPanel;
        libraryWindow.library = personalLibrary;
        libraryWindow.Initialize(uiDoc);
        if (featureSeeder != null)
            featureSeeder.libraryWindow = libraryWindow;
        // These library links, and the ones below, are set after jarSwatches.Initialize has
        // already run.
        jarSwatches.personalLibrary = personalLibrary;
        jarSwatches.libraryWindow = libraryWindow;
        barcodeScanWindow.personalLibrary = personalLibrary;
        // topToolbarIcons receives the library window here. It initializes much later with the
        // other top toolbar parts.
        if (topToolbarIcons != null) topToolbarIcons.libraryWindow = libraryWindow;

        // realPaints is the paint picker window, not the picker panel.
        jarSwatches.realPaints = paintPickerWindow;
        jarSwatches.colorFavorites = colorFavorites;

        // Unified library — catalog, thumbnail caches, actions, decal loader,
        // search providers and panel on one host object.
        GameObject unifiedLibraryHost = new GameObject("UnifiedLibrary");
        // The unified library host is parented under the UIDocument's object without moving it in
        // world space.
        unifiedLibraryHost.transform.SetParent(uiDoc.transform, false);

        // The catalog collects every content source, including the online catalog, texture and
        // stamp libraries, the personal library, the paint database and the four factories. Any of
        // them may be null when its scene field is empty.
        UnifiedLibraryCatalog unifiedCatalog = unifiedLibraryHost.AddComponent<UnifiedLibraryCatalog>();
        unifiedCatalog.pbrCatalog = onlineCatalog;
        // The presets stay null when there is no gradient manager.
        unifiedCatalog.gradientPresets = gradientManager != null ? gradientManager.presets : null;
        unifiedCatalog.textureLibrary = textureLibrary;
        unifiedCatalog.stampManager = stampManager;
        unifiedCatalog.referenceImages = referenceImages;
        unifiedCatalog.personalLibrary = personalLibrary;
        unifiedCatalog.paintDatabase = paintDatabase;
        unifiedCatalog.rustFactory = rustFactory;
        unifiedCatalog.featherFactory = featherFactory;
        unifiedCatalog.furFactory = furFactory;
        unifiedCatalog.scaleFactory = scaleFactory;

        // The generated-thumbnail disk cache is shared through unifiedThumbs.genDisk.
        UnifiedLibraryThumbDisk unifiedDisk = unifiedLibraryHost.AddComponent<UnifiedLibraryThumbDisk>();

        // The factory thumbnail helper gets the same four factories that the catalog and the
        // actions receive.
        UnifiedLibraryFactoryThumbs unifiedFactoryThumbs = unifiedLibraryHost.AddComponent<UnifiedLibraryFactoryThumbs>();
        unifiedFactoryThumbs.rustFactory = rustFactory;
        unifiedFactoryThumbs.featherFactory = featherFactory;
        unifiedFactoryThumbs.furFactory = furFactory;
        unifiedFactoryThumbs.scaleFactory = scaleFactory;

        UnifiedLibraryThumbs unifiedThumbs = unifiedLibraryHost.AddComponent<UnifiedLibraryThumbs>();
        unifiedThumbs.pbrCatalog = onlineCatalog;
        // The PBR thumbnail disk is borrowed from the online panel when one exists, so both share
        // one cache. The preview dialog below reuses it too.
        unifiedThumbs.pbrDisk = onlinePanel != null ? onlinePanel.thumbDisk : null;
        unifiedThumbs.genDisk = unifiedDisk;
        unifiedThumbs.factoryThumbs = unifiedFactoryThumbs;
        // This reads the value back from the catalog so that thumbnails and catalog hold the same
        // preset reference.
        unifiedThumbs.gradientPresets = unifiedCatalog.gradientPresets;
        // The sphere component is added to the same host and linked to the thumbnails in one
        // statement.
        unifiedThumbs.sphere = unifiedLibraryHost.AddComponent<UnifiedLibrarySphere>();

        // Actions collect every window, panel and library an item can be sent to. The decal loader
        // and preview dialog are added after they are created further down.
        UnifiedLibraryActions unifiedActions = unifiedLibraryHost.AddComponent<UnifiedLibraryActions>();
        unifiedActions.statusBar = statusBar;
        unifiedActions.libraryApplier = libraryApplier;
        unifiedActions.personalLibraryWindow = libraryWindow;
        unifiedActions.onlineWindow = onlineWindow;
        unifiedActions.onlinePanel = onlinePanel;
        unifiedActions.textureLibrary = textureLibrary;
        unifiedActions.texturesPanel = texturesPanel;
        unifiedActions.stampManager = stampManager;
        unifiedActions.stampsPanel = stampsPanel;
        unifiedActions.referenceImages = referenceImages;
        unifiedActions.jarSwatches = jarSwatches;
        unifiedActions.paintPickerWindow = paintPickerWindow;
        unifiedActions.rustFactory = rustFactory;
        unifiedActions.featherFactory = featherFactory;
        unifiedActions.furFactory = furFactory;
        unifiedActions.scaleFactory = scaleFactory;
        unifiedActions.factoryThumbs = unifiedFactoryThumbs;

        UnifiedLibraryDecalLoader unifiedDecalLoader = unifiedLibraryHost.AddComponent<UnifiedLibraryDecalLoader>();
        unifiedDecalLoader.stampManager = stampManager;
        unifiedDecalLoader.stampsPanel = stampsPanel;
        // The decal loader is attached to the actions after it is created. Actions do not receive
        // it until this line.
        unifiedActions.decalLoader = unifiedDecalLoader;

        // The fab link gets only the status bar and is passed to the panel.
        UnifiedLibraryFabLink unifiedFabLink = unifiedLibraryHost.AddComponent<UnifiedLibraryFabLink>();
        unifiedFabLink.statusBar = statusBar;

        FabMegascansSearch unifiedFabSearch = unifiedLibraryHost.AddComponent<FabMegascansSearch>();
        unifiedFabSearch.pbrCatalog = onlineCatalog;
        // Both search providers are linked to the catalog and, further down, to the panel, so one
        // instance serves both.
        unifiedCatalog.fabSearch = unifiedFabSearch;
        SketchfabSearch unifiedSketchfabSearch = unifiedLibraryHost.AddComponent<SketchfabSearch>();
        unifiedSketchfabSearch.pbrCatalog = onlineCatalog;
        unifiedCatalog.sketchfabSearch = unifiedSketchfabSearch;

        // The preview dialog shares the thumbnail service and its PBR disk. That disk is null when
        // there is no online panel.
        MegascanPreviewDialog uiMegascanPreview = unifiedLibraryHost.AddComponent<MegascanPreviewDialog>();
        uiMegascanPreview.uiDocument = uiDoc;
        uiMegascanPreview.thumbs = unifiedThumbs;
        uiMegascanPreview.disk = unifiedThumbs.pbrDisk;
        uiMegascanPreview.pbrCatalog = onlineCatalog;
        unifiedActions.megascanPreview = uiMegascanPreview;

        // The panel receives catalog, thumbnails, actions, link, both search providers and the
        // mode controller. The mode controller has not initialized yet at this point.
        UnifiedLibraryPanel unifiedPanel = unifiedLibraryHost.AddComponent<UnifiedLibraryPanel>();
        unifiedPanel.catalog = unifiedCatalog;
        unifiedPanel.thumbs = unifiedThumbs;
        unifiedPanel.actions = unifiedActions;
        unifiedPanel.fabLink = unifiedFabLink;
        unifiedPanel.fabSearch = unifiedFabSearch;
        unifiedPanel.sketchfabSearch = unifiedSketchfabSearch;
        unifiedPanel.modeController = modeController;

        // The panel initializes only after every collaborator on the host has been wired.
        unifiedPanel.Initialize(uiDoc);

        // The welcome window gets the mode controller now, but it initializes much later with the
        // UI scale panel.
        if (welcomeWindow != null)
            welcomeWindow.modeController = modeController;

        // All six references are set before the builder panel initializes with its canvas. The
        // builder window initializes right after, whether or not the panel exists.
        if (brushBuilderPanel != null)
        {
            brushBuilderPanel.stampManager = stampManager;
            brushBuilderPanel.textureLibrary = textureLibrary;
            brushBuilderPanel.stampsPanel = stampsPanel;
            brushBuilderPanel.texturesPanel = texturesPanel;
            brushBuilderPanel.decalSettings = decalSettings;
            brushBuilderPanel.statusBar = statusBar;
            brushBuilderPanel.Initialize(uiDoc, brushBuilderCanvas);
        }
        if (brushBuilderWindow != null)
            brushBuilderWindow.Initialize(uiDoc);

        // The badge is created and initialized in one statement with the tools panel.
        GetOrAddUI<ActiveToolBadge>().Initialize(uiDoc, toolsPanel);

        // regionFillTool is passed here before regionFillTool.Initialize runs further down.
        GetOrAddUI<BrushModeBar>().Initialize(uiDoc, toolsPanel, regionFillTool);

        // The option bar gets brushes, windows and the swatch controller as fields.
        // materialsWindow is the online window. Engine and decal settings go through Initialize.
        BrushOptionBar brushOptionBar = GetOrAddUI<BrushOptionBar>();
        brushOptionBar.stampManager = stampManager;
        brushOptionBar.textureLibrary = textureLibrary;
        brushOptionBar.stampsWindow = stampsWindow;
        brushOptionBar.texturesWindow = texturesWindow;
        brushOptionBar.colorSwatch = colorSwatch;
        brushOptionBar.materialsWindow = onlineWindow;
        brushOptionBar.materialBrush = materialBrush;
        brushOptionBar.decalBrush = decalBrush;
        brushOptionBar.followBrush = smoothFollowBrush;
        brushOptionBar.Initialize(uiDoc, toolsPanel, paintEngine, decalSettings);

        // The rotate scroll only receives references here, including the option bar and settings
        // panel; no Initialize is called for it in this method.
        BrushRotateScroll brushRotateScroll = GetOrAddUI<BrushRotateScroll>();
        brushRotateScroll.decalSettings = decalSettings;
        brushRotateScroll.decalBrush = decalBrush;
        brushRotateScroll.orbitCamera = orbitCam;
        brushRotateScroll.uiDocument = uiDoc;
        brushRotateScroll.brushOptionBar = brushOptionBar;
        brushRotateScroll.brushSettingsPanel = brushSettingsPanel;

        // The handoff shares the settings panel, decal settings, follow brush, option bar and
        // gradient references. It is attached to quickTexture only when that object exists.
        QuickTextureBrushHandoff quickTextureHandoff = GetOrAddUI<QuickTextureBrushHandoff>();
        quickTextureHandoff.brushSettingsPanel = brushSettingsPanel;
        quickTextureHandoff.decalSettings = decalSettings;
        // As with the textures panel, this engine comes from the stamp manager and is null without
        // one.
        quickTextureHandoff.paintEngine = stampManager != null ? stampManager.paintEngine : null;
        quickTextureHandoff.followBrush = smoothFollowBrush;
        quickTextureHandoff.brushOptionBar = brushOptionBar;
        quickTextureHandoff.gradientPanel = gradientPanel;
        quickTextureHandoff.gradientManager = gradientManager;
        if (quickTexture != null)
            quickTexture.brushHandoff = quickTextureHandoff;

        if (tilingAutoOn != null)
            tilingAutoOn.brushSettingsPanel = brushSettingsPanel;

        // The match phase, like the handoff, is attached to quickTexture only when present.
        QuickTextureMatchPhase quickTextureMatchPhase = GetOrAddUI<QuickTextureMatchPhase>();
        quickTextureMatchPhase.decalSettings = decalSettings;
        quickTextureMatchPhase.brushSettingsPanel = brushSettingsPanel;
        if (quickTexture != null)
            quickTexture.matchPhase = quickTextureMatchPhase;
        // Created before the light option bar, which binds it.
        StudioLightRig studioLightRig = new GameObject("StudioLightRig").AddComponent<StudioLightRig>();

        LightOptionBar lightOptionBar = GetOrAddUI<LightOptionBar>();
        // The light option bar binds the studio rig during its Initialize call, so the rig has to
        // be assigned first.
        lightOptionBar.studioRig = studioLightRig;
        lightOptionBar.Initialize(uiDoc, toolsPanel, paintEngine, lightingPanel);

        // Both rulers initialize here. The calibrator and the option bar further down receive the
        // same two instances.
        if (idealTexelRuler != null)
            idealTexelRuler.Initialize(uiDoc);
        if (idealTexelHeightRuler != null)
            idealTexelHeightRuler.Initialize(uiDoc);

        // The help panel is given the scanner that the calibrator and the option bar also use.
        IdealTexelHelpPanel idealTexelHelp = GetOrAddUI<IdealTexelHelpPanel>();
        idealTexelHelp.scanner = idealTexelScanner;
        idealTexelHelp.Initialize(uiDoc);

        // sandTool is passed as it stands and may be null.
        SandingOptionsPanel sandingOptionsPanel = GetOrAddUI<SandingOptionsPanel>();
        sandingOptionsPanel.Initialize(uiDoc, sandTool);

        // The grime panel is read from dirtTool and is null when there is no dirt tool. dirtTool
        // itself is passed to Initialize unchanged.
        DirtOptionsPanel dirtOptionsPanel = GetOrAddUI<DirtOptionsPanel>();
        dirtOptionsPanel.toolsPanel = toolsPanel;
        dirtOptionsPanel.grimePanel = dirtTool != null ? dirtTool.grimePanel : null;
        dirtOptionsPanel.Initialize(uiDoc, dirtTool);
        // The edge normal panel gets the tools panel first. edgeNormalTool initializes much later,
        // after this panel.
        EdgeNormalOptionsPanel edgeNormalOptionsPanel = GetOrAddUI<EdgeNormalOptionsPanel>();
        edgeNormalOptionsPanel.toolsPanel = toolsPanel;
        edgeNormalOptionsPanel.Initialize(uiDoc, edgeNormalTool);

        if (retopoCursorRing != null)
            retopoCursorRing.Initialize(uiDoc);

        // Option bar, baker and scene saver are fields, while the tool and exporter go through
        // Initialize.
        RetopoOptionsPanel retopoOptionsPanel = GetOrAddUI<RetopoOptionsPanel>();
        retopoOptionsPanel.optionBar = retopoOptionBar;
        retopoOptionsPanel.baker = retopoBaker;
        retopoOptionsPanel.sceneSaver = retopoSceneSaver;
        retopoOptionsPanel.Initialize(uiDoc, retopoTool, retopoExporter);

        // Palette match tool — quantizer, source, layer session, tool and its bars.
        {
            // The palette match backends are shared. The same quantizer goes to both the layer
            // session and the tool.
            PaletteMatchQuantizer paletteMatchQuantizer = GetOrAddBackend<PaletteMatchQuantizer>();
            // The source draws colors from the favorites and jar swatches wired above.
            PaletteMatchSource paletteMatchSource = GetOrAddBackend<PaletteMatchSource>();
            paletteMatchSource.favorites = colorFavorites;
            paletteMatchSource.jars = jarSwatches;
            // The session works through the shared engine, layer manager and paintMask, the same
            // mask the tape toolbar and viewport state components use.
            PaletteMatchLayerSession paletteMatchSession = GetOrAddBackend<PaletteMatchLayerSession>();
            paletteMatchSession.paintEngine = paintEngine;
            paletteMatchSession.layerManager = layerManager;
            paletteMatchSession.paintMask = paintMask;
            paletteMatchSession.quantizer = paletteMatchQuantizer;
            PaletteMatchTool paletteMatchTool = GetOrAddUI<PaletteMatchTool>();
            paletteMatchTool.paintEngine = paintEngine;
            paletteMatchTool.layerManager = layerManager;
            paletteMatchTool.paintInputBlocker = inputBlocker;
            paletteMatchTool.statusBar = statusBar;
            paletteMatchTool.modeController = modeController;
            paletteMatchTool.quantizer = paletteMatchQuantizer;
            paletteMatchTool.source = paletteMatchSource;
            paletteMatchTool.session = paletteMatchSession;
            PaletteMatchOptionBar paletteMatchOptionBar = GetOrAddUI<PaletteMatchOptionBar>();
            paletteMatchOptionBar.uiDocument = uiDoc;
            paletteMatchOptionBar.tool = paletteMatchTool;
            paletteMatchOptionBar.modeController = modeController;
            // The tool and its option bar reference each other before either one initializes.
            paletteMatchTool.optionBar = paletteMatchOptionBar;
            // The options panel gets the bar through its field and the tool only through
            // Initialize.
            PaletteMatchOptionsPanel paletteMatchOptionsPanel = GetOrAddUI<PaletteMatchOptionsPanel>();
            paletteMatchOptionsPanel.optionBar = paletteMatchOptionBar;
            // The tool initializes before its options panel, which receives the tool in its own
            // Initialize call.
            paletteMatchTool.Initialize();
            paletteMatchOptionsPanel.Initialize(uiDoc, paletteMatchTool);
            // The braces keep these locals inside the block. After it ends, the tool is reached
            // through toolsPanel, which receives it after the tool has initialized.
            toolsPanel.paletteMatchTool = paletteMatchTool;
        }

        // Light mesh tool — only built when a grayscale heightmap builder is present.
        if (grayscaleHeightmapBuilder != null)
        {
            // The whole light mesh group is built only with a heightmap builder. The tool, option
            // bar, settings panel, freezer and progress helper are cross-linked before any of them
            // initializes.
            LightMeshTool lightMesh = GetOrAddUI<LightMeshTool>();
            lightMesh.builder = grayscaleHeightmapBuilder;
            lightMesh.modeController = modeController;
            lightMesh.paintInputBlocker = inputBlocker;
            lightMesh.pickerWindow = grayscaleHeightmapPanel;
            lightMesh.cameraHold = photoMeshCameraHold;
            lightMesh.statusBar = statusBar;
            LightMeshOptionBar lightMeshBar = GetOrAddUI<LightMeshOptionBar>();
            lightMeshBar.uiDocument = uiDoc;
            lightMeshBar.tool = lightMesh;
            lightMeshBar.modeController = modeController;
            lightMesh.optionBar = lightMeshBar;
            LightMeshSettingsPanel lightMeshSettings = GetOrAddUI<LightMeshSettingsPanel>();
            lightMeshSettings.tool = lightMesh;
            lightMeshSettings.modeController = modeController;
            lightMeshSettings.toolsPanel = toolsPanel;
            lightMeshSettings.statusBar = statusBar;
            LightMeshFreezer lightMeshFreezer = GetOrAddUI<LightMeshFreezer>();
            lightMeshFreezer.builder = grayscaleHeightmapBuilder;
            lightMeshFreezer.tool = lightMesh;
            lightMeshFreezer.toolsPanel = toolsPanel;
            lightMeshFreezer.uvUnwrapController = uvUnwrapController;
            lightMeshFreezer.statusBar = statusBar;
            // The progress helper reports through taskProgressWindow, which initializes far below.
            // It also shares the unwrap controller and its baker.
            FreezeWatertightProgress watertightProgress = GetOrAddUI<FreezeWatertightProgress>();
            watertightProgress.window = taskProgressWindow;
            watertightProgress.freezer = lightMeshFreezer;
            watertightProgress.uvController = uvUnwrapController;
            watertightProgress.baker = uvUnwrapBaker;
            // The freezer and its watertight progress reference each other. The settings panel
            // receives the freezer before it initializes.
            lightMeshFreezer.watertightProgress = watertightProgress;
            lightMeshSettings.freezer = lightMeshFreezer;
            lightMeshSettings.Initialize(uiDoc);
            lightMesh.settingsPanel = lightMeshSettings;
            // The gradient list comes from GetOrAddUI and is attached before the options panel
            // initializes with the tool.
            LightMeshOptionsPanel lightMeshOptions = GetOrAddUI<LightMeshOptionsPanel>();
            lightMeshOptions.gradientList = GetOrAddUI<LightMeshGradientList>();
            lightMeshOptions.Initialize(uiDoc, lightMesh);
            toolsPanel.lightMeshTool = lightMesh;
            // This block runs only when a heightmap builder exists. It writes to
            // grayscaleHeightmapPanel without checking it for null.
            grayscaleHeightmapPanel.toolsPanel = toolsPanel;
        }

        // Ideal Texel backend — one shared calibrator.
        IdealTexelCalibrator idealTexelCalibrator = GetOrAddBackend<IdealTexelCalibrator>();
        idealTexelCalibrator.ruler = idealTexelRuler;
        idealTexelCalibrator.heightRuler = idealTexelHeightRuler;
        idealTexelCalibrator.scanner = idealTexelScanner;
        // The overlay takes the calibrator and initializes immediately.
        IdealTexelCalibrationOverlay idealTexelTuneOverlay = GetOrAddUI<IdealTexelCalibrationOverlay>();
        idealTexelTuneOverlay.calibrator = idealTexelCalibrator;
        idealTexelTuneOverlay.Initialize(uiDoc);
        // The option bar takes the same ruler, scanner and calibrator instances as the help panel
        // and overlay, plus idealTexelsPainter, whose status bar and opacity are set only later.
        IdealTexelOptionBar idealTexelMode = GetOrAddUI<IdealTexelOptionBar>();
        idealTexelMode.ruler = idealTexelRuler;
        idealTexelMode.scanner = idealTexelScanner;
        idealTexelMode.painter = idealTexelsPainter;
        idealTexelMode.calibrator = idealTexelCalibrator;
        idealTexelMode.modeController = modeController;
        idealTexelMode.statusBar = statusBar;
        idealTexelMode.Initialize(uiDoc, toolsPanel);

        // Auspex — draw-to-measure tool.
        if (auspexPick != null)
            auspexPick.Initialize(uiDoc, orbitCam);
        // The window is created even without auspexPick. It is linked into the tools panel after
        // it initializes.
        auspexWindow = GetOrAddUI<AuspexImageWindow>();
        auspexWindow.measurement = auspexMeasurement;
        auspexWindow.referenceImages = referenceImages;
        auspexWindow.photoMeshBuilder = photoMeshBuilder;
        auspexWindow.photoMeshWindow = photoMeshWindow;
        auspexWindow.statusBar = statusBar;
        auspexWindow.Initialize(uiDoc);
        toolsPanel.auspexWindow = auspexWindow;
        // The options panel is created and given references but is not initialized here. The
        // option bar holds it and initializes with the tools panel.
        AuspexOptionsPanel auspexOptionsPanel = GetOrAddUI<AuspexOptionsPanel>();
        auspexOptionsPanel.uiDocument = uiDoc;
        auspexOptionsPanel.measurement = auspexMeasurement;
        auspexOptionsPanel.exporter = auspexExporter;
        AuspexOptionBar auspexOptionBar = GetOrAddUI<AuspexOptionBar>();
        auspexOptionBar.optionsPanel = auspexOptionsPanel;
        auspexOptionBar.measurement = auspexMeasurement;
        auspexOptionBar.imageWindow = auspexWindow;
        auspexOptionBar.modelPick = auspexPick;
        auspexOptionBar.exporter = auspexExporter;
        auspexOptionBar.Initialize(uiDoc, toolsPanel);

        // Measure mode — ruler, its calibrate window, and its bar.
        if (measureRuler != null)
            measureRuler.Initialize(uiDoc, orbitCam);
        // The calibrate window is created unconditionally. It receives measureRuler, which may be
        // null when there is no ruler.
        MeasureCalibrateWindow measureCalibrateWindow = GetOrAddUI<MeasureCalibrateWindow>();
        measureCalibrateWindow.measureState = measureState;
        measureCalibrateWindow.ruler = measureRuler;
        measureCalibrateWindow.statusBar = statusBar;
        measureCalibrateWindow.Initialize(uiDoc);
        toolsPanel.measureWindow = measureCalibrateWindow;
        MeasureOptionBar measureOptionBar = GetOrAddUI<MeasureOptionBar>();
        measureOptionBar.measureState = measureState;
        measureOptionBar.calibrateWindow = measureCalibrateWindow;
        // Measure mode reuses the Auspex exporter instance.
        measureOptionBar.exporter = auspexExporter;
        measureOptionBar.statusBar = statusBar;
        measureOptionBar.Initialize(uiDoc, toolsPanel);

        // The bar is given quickTexture as it stands, which may be null.
        QuickTextureOptionBar quickTextureOptionBar = GetOrAddUI<QuickTextureOptionBar>();
        quickTextureOptionBar.quickTexture = quickTexture;
        quickTextureOptionBar.decalSettings = decalSettings;
        quickTextureOptionBar.paintEngine = paintEngine;
        quickTextureOptionBar.Initialize(uiDoc, toolsPanel);

        // The bar is given the feature revealer, whose own Initialize runs near the end next to
        // feature search.
        NanoBananaOptionBar nanoBananaOptionBar = GetOrAddUI<NanoBananaOptionBar>();
        nanoBananaOptionBar.nanoBrush = nanoBrush;
        nanoBananaOptionBar.revealer = featureReveal;
        nanoBananaOptionBar.decalSettings = decalSettings;
        nanoBananaOptionBar.paintEngine = paintEngine;
        nanoBananaOptionBar.Initialize(uiDoc, toolsPanel);

        // multiverseBar is kept in a field. It takes the bake progress dialog and the sidebar, and
        // the reference panel below links back to it.
        multiverseBar = GetOrAddUI<MultiverseOptionBar>();
        multiverseBar.layerManager = layerManager;
        multiverseBar.brush = multiverseBrush;
        multiverseBar.decalSettings = decalSettings;
        multiverseBar.paintEngine = paintEngine;
        multiverseBar.referenceLoader = referenceMeshLoader;
        multiverseBar.referenceSource = referenceMeshSource;
        multiverseBar.corrBaker = multiverseCorrBaker;
        multiverseBar.corrCache = multiverseCorrCache;
        multiverseBar.bakeDialog = bakeProgressDialog;
        multiverseBar.sidebar = sidebar;
        multiverseBar.modeController = modeController;
        multiverseBar.Initialize(uiDoc, toolsPanel);

        // The panel shares the reference fit helper and loader with the gizmo built next. It
        // initializes before that gizmo exists.
        referenceMeshPanel = GetOrAddUI<ReferenceMeshPanel>();
        referenceMeshPanel.loader = referenceMeshLoader;
        referenceMeshPanel.source = referenceMeshSource;
        referenceMeshPanel.ghost = referenceMeshRenderer;
        referenceMeshPanel.corrCache = multiverseCorrCache;
        // The reference panel and the Multiverse bar share the same loader, source and
        // correspondence cache.
        referenceMeshPanel.multiverseBar = multiverseBar;
        referenceMeshPanel.statusBar = statusBar;
        referenceMeshPanel.fit = referenceFit;
        referenceMeshPanel.appManager = appManager;
        referenceMeshPanel.Initialize(uiDoc);

        if (projectManager != null)
            projectManager.referencePanel = referenceMeshPanel;

        // 3D gizmo for the reference mesh, with its overlay and option bar.
        referenceGizmo = GetOrAddUI<ReferenceGizmoController>();
        referenceGizmo.fit = referenceFit;
        referenceGizmo.loader = referenceMeshLoader;
        referenceGizmo.ghost = referenceMeshRenderer;
        referenceGizmo.panel = referenceMeshPanel;
        referenceGizmo.paintInputBlocker = inputBlocker;
        referenceGizmo.orbitCamera = orbitCam;
        // When there is no orbit camera, Camera.main is used instead. An orbit camera object
        // without a Camera component yields null.
        referenceGizmo.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;
        referenceGizmo.statusBar = statusBar;
        referenceGizmo.uiDocument = uiDoc;
        // The overlay initializes with its gizmo already set. The gizmo then gets the overlay
        // back.
        referenceGizmoOverlay = GetOrAddUI<ReferenceGizmoOverlay>();
        referenceGizmoOverlay.gizmo = referenceGizmo;
        referenceGizmoOverlay.Initialize(uiDoc);
        referenceGizmo.overlay = referenceGizmoOverlay;
        // The option bar only holds the document and gizmo; it is not initialized here.
        referenceGizmoBar = GetOrAddUI<ReferenceGizmoOptionBar>();
        referenceGizmoBar.uiDocument = uiDoc;
        referenceGizmoBar.gizmo = referenceGizmo;
        referenceGizmo.optionBar = referenceGizmoBar;
        referenceMeshPanel.gizmo = referenceGizmo;
        // The panel initialized before the gizmo existed, so its gizmo button is refreshed now
        // that panel.gizmo is set.
        referenceMeshPanel.RefreshGizmoButton();

        // Part transform gizmo, with its overlay and option bar.
        PartTransformController partTransform = GetOrAddUI<PartTransformController>();
        partTransform.appManager = appManager;
        partTransform.paintEngine = paintEngine;
        partTransform.modelImporter = modelImporter;
        partTransform.submeshSelection = submeshSelection;
        partTransform.paintInputBlocker = inputBlocker;
        partTransform.orbitCamera = orbitCam;
        // This uses the same camera choice as the reference gizmo.
        partTransform.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;
        partTransform.statusBar = statusBar;
        partTransform.uiDocument = uiDoc;
        partTransform.projectManager = projectManager;
        partTransform.exportDirty = exportDirtyTracker;
        PartTransformOverlay partTransformOverlay = GetOrAddUI<PartTransformOverlay>();
        partTransformOverlay.gizmo = partTransform;
        partTransformOverlay.Initialize(uiDoc);
        partTransform.overlay = partTransformOverlay;
        PartTransformOptionBar partTransformBar = GetOrAddUI<PartTransformOptionBar>();
        partTransformBar.uiDocument = uiDoc;
        partTransformBar.gizmo = partTransform;
        // The part gizmo and its overlay and option bar cross-reference each other. Only the
        // overlay is initialized here.
        partTransform.optionBar = partTransformBar;

        // Mesh add / merge / delete / combine.
        AddMeshLoader addMeshLoader = GetOrAddUI<AddMeshLoader>();
        addMeshLoader.modelImporter = modelImporter;
        addMeshLoader.appManager = appManager;
        MeshMergeShareDialog mergeShareDialog = GetOrAddUI<MeshMergeShareDialog>();
        mergeShareDialog.uiDocument = uiDoc;
        // The merge controller ties the loader, dialog and part gizmo to the shared engine,
        // layers, canvas resizer, share groups, project manager and export dirty tracker.
        MeshMergeController meshMergeController = GetOrAddUI<MeshMergeController>();
        meshMergeController.appManager = appManager;
        meshMergeController.paintEngine = paintEngine;
        meshMergeController.modelImporter = modelImporter;
        meshMergeController.layerManager = layerManager;
        meshMergeController.canvasResizer = canvasResizer;
        meshMergeController.shareGroups = exportShareGroups;
        meshMergeController.loader = addMeshLoader;
        meshMergeController.dialog = mergeShareDialog;
        meshMergeController.partGizmo = partTransform;
        meshMergeController.statusBar = statusBar;
        meshMergeController.projectManager = projectManager;
        meshMergeController.exportDirty = exportDirtyTracker;
        ModelTextureMissWatcher textureMissWatcher = GetOrAddUI<ModelTextureMissWatcher>();
        textureMissWatcher.modelImporter = modelImporter;
        textureMissWatcher.statusBar = statusBar;
        // Hook attaches the watcher to the importer that was assigned just above, so both
        // references must be set first.
        textureMissWatcher.Hook();
        // The sidecar backend reads its capture from appManager at this moment, along with the
        // folder importer and suffix map.
        ModelSidecarMaps sidecarMaps = GetOrAddBackend<ModelSidecarMaps>();
        sidecarMaps.paintEngine = paintEngine;
        sidecarMaps.capture = appManager.importedPbrMapCapture;
        sidecarMaps.folderImporter = materialFolderImporter;
        sidecarMaps.suffixMap = megascansSuffixMap;
        sidecarMaps.statusBar = statusBar;
        // The app manager receives the same sidecar instance that was configured here.
        appManager.modelSidecarMaps = sidecarMaps;
        // The delete controller gets the same shared set as the merge controller, plus selection,
        // opacity, priority and the merge controller itself.
        MeshDeleteController meshDeleteController = GetOrAddUI<MeshDeleteController>();
        meshDeleteController.appManager = appManager;
        meshDeleteController.paintEngine = paintEngine;
        meshDeleteController.modelImporter = modelImporter;
        meshDeleteController.layerManager = layerManager;
        meshDeleteController.canvasResizer = canvasResizer;
        meshDeleteController.shareGroups = exportShareGroups;
        meshDeleteController.submeshSelection = submeshSelection;
        meshDeleteController.partGizmo = partTransform;
        meshDeleteController.meshMerge = meshMergeController;
        meshDeleteController.statusBar = statusBar;
        meshDeleteController.projectManager = projectManager;
        meshDeleteController.exportDirty = exportDirtyTracker;
        meshDeleteController.modelOpacity = modelOpacityController;
        meshDeleteController.submeshPriority = submeshPriority;
        // Combine-in-place reuses both the delete and merge controllers and adds the two export
        // bakers.
        MeshGroupCombineInPlace combineInPlace = GetOrAddUI<MeshGroupCombineInPlace>();
        combineInPlace.appManager = appManager;
        combineInPlace.paintEngine = paintEngine;
        combineInPlace.modelImporter = modelImporter;
        combineInPlace.layerManager = layerManager;
        combineInPlace.canvasResizer = canvasResizer;
        combineInPlace.shareGroups = exportShareGroups;
        combineInPlace.submeshSelection = submeshSelection;
        combineInPlace.partGizmo = partTransform;
        combineInPlace.meshDelete = meshDeleteController;
        combineInPlace.meshMerge = meshMergeController;
        combineInPlace.statusBar = statusBar;
        combineInPlace.projectManager = projectManager;
        combineInPlace.exportDirty = exportDirtyTracker;
        combineInPlace.modelOpacity = modelOpacityController;
        combineInPlace.submeshPriority = submeshPriority;
        combineInPlace.baker = meshGroupExportBaker;
        combineInPlace.keepUVBaker = meshGroupKeepUVBaker;
        // The combiner is attached to the export window only after the window has already
        // initialized.
        if (meshGroupExportWindow != null)
            meshGroupExportWindow.combiner = combineInPlace;
        // The merge panel is the only one of these mesh controllers initialized in this method.
        MeshMergePanel mergePanel = GetOrAddUI<MeshMergePanel>();
        mergePanel.merge = meshMergeController;
        mergePanel.deleter = meshDeleteController;
        mergePanel.partGizmo = partTransform;
        mergePanel.statusBar = statusBar;
        mergePanel.Initialize(uiDoc);
        // toolsPanel has already initialized, so the part gizmo links set here and below arrive
        // after that call.
        partTransform.toolsPanel = toolsPanel;
        partTransform.meshMerge = meshMergeController;
        if (toolsPanel != null)
            toolsPanel.partGizmo = partTransform;
        // ToolSettingsEdgeTint is only created; no references are set and no Initialize is called
        // for it here.
        GetOrAddUI<ToolSettingsEdgeTint>();

        if (textDecalWindow != null)
            textDecalWindow.Initialize(uiDoc);
        if (textDecalTool != null)
            textDecalTool.Initialize(uiDoc);

        // The layer manager is initialized before the layer windows below and before
        // layersPanel.Initialize, all of which take it.
        layerManager.Initialize(paintEngine);
        // The hue/saturation window uses the layer manager initialized just above, and layersPanel
        // links it before its own Initialize.
        if (hueSatAdjustWindow != null)
        {
            hueSatAdjustWindow.statusBar = statusBar;
            hueSatAdjustWindow.Initialize(uiDoc, layerColorAdjuster, paintEngine, layerManager, inputBlocker);
            layersPanel.adjustWindow = hueSatAdjustWindow;
        }
        // The effects window is wired only when both the window and the registry exist.
        if (layerEffectsWindow != null && layerEffectsRegistry != null)
        {
            layerEffectsWindow.statusBar = statusBar;
            layerEffectsWindow.Initialize(uiDoc, layerEffectsRegistry, layerManager, paintEngine);
            layersPanel.effectsWindow = layerEffectsWindow;
            layersPanel.layerEffects = layerEffectsRegistry;
        }
        // Channel bake needs both the window and the bake object.
        if (layerChannelBakeWindow != null && layerChannelBake != null)
        {
            layerChannelBakeWindow.statusBar = statusBar;
            // A status bar already set on the bake object is kept. This fills it only when it is
            // empty.
            if (layerChannelBake.statusBar == null)
                layerChannelBake.statusBar = statusBar;
            layerChannelBakeWindow.Initialize(uiDoc, layerChannelBake, layerManager, paintEngine);
            layersPanel.channelBakeWindow = layerChannelBakeWindow;
        }
        if (exportFormatsWindow != null)
        {
            exportFormatsWindow.statusBar = statusBar;
            exportFormatsWindow.Initialize(uiDoc);
        }
        // The guard registers on the root visual element, so it applies to the whole UI tree.
        NativeDialogGuard.Register(uiDoc.rootVisualElement);

        // Export plan window with its decal and web exporters.
        if (exportPlanWindow != null)
        {
            // The plan window receives every exporter, avatar target and dialog first. Its two
            // helper backends are built inside this block only.
            exportPlanWindow.statusBar = statusBar;
            exportPlanWindow.runner = exportPlanRunner;
            exportPlanWindow.layeredExporter = layeredExporter;
            exportPlanWindow.pbrExporter = pbrExporter;
            exportPlanWindow.sharedMerger = sharedTextureMerger;
            exportPlanWindow.appManager = appManager;
            exportPlanWindow.modelImporter = modelImporter;
            exportPlanWindow.exportLink = textureExportLink;
            exportPlanWindow.paintEngine = paintEngine;
            exportPlanWindow.measureState = measureState;
            exportPlanWindow.projectManager = projectManager;
            exportPlanWindow.skyboxController = skyboxController;
            exportPlanWindow.skyboxExporter = skyboxExporter;
            exportPlanWindow.robloxAvatar = robloxAvatar;
            exportPlanWindow.robloxExportDialog = robloxExportDialog;
            exportPlanWindow.r15Avatar = r15Avatar;
            exportPlanWindow.r15ExportDialog = r15ExportDialog;
            exportPlanWindow.polytoriaAvatar = polytoriaAvatar;
            exportPlanWindow.polytoriaExporter = polytoriaExporter;
            exportPlanWindow.iconController = iconBuilder;
            exportPlanWindow.iconExporter = iconExporter;
            // The decal exporter shares the PBR exporter. It finds its library by a scene search
            // that includes inactive objects and is null when there is none.
            PbrDecalExporter decalPbrExporter = GetOrAddBackend<PbrDecalExporter>();
            decalPbrExporter.pbrExporter = pbrExporter;
            decalPbrExporter.layerManager = layerManager;
            decalPbrExporter.appManager = appManager;
            decalPbrExporter.statusBar = statusBar;
            decalPbrExporter.library = Object.FindObjectOfType<PbrDecalLibrary>(true);
            exportPlanWindow.pbrDecalExporter = decalPbrExporter;
            // The web exporter's texture exporter is read from pbrExporter and is null without it.
            // It also takes notes, screenshots, lighting and the studio rig created earlier.
            WebExporter planWebExporter = GetOrAddBackend<WebExporter>();
            planWebExporter.appManager = appManager;
            planWebExporter.paintEngine = paintEngine;
            planWebExporter.layeredExporter = layeredExporter;
            planWebExporter.textureExporter = pbrExporter != null ? pbrExporter.textureExporter : null;
            planWebExporter.planRunner = exportPlanRunner;
            planWebExporter.skyboxController = skyboxController;
            planWebExporter.skyboxExporter = skyboxExporter;
            planWebExporter.sphericalPainter = sphericalPainter;
            planWebExporter.statusBar = statusBar;
            planWebExporter.screenshotCapture = screenshotCapture;
            planWebExporter.notesStore = notesStore;
            planWebExporter.notesController = notesController;
            planWebExporter.lightingPanel = lightingPanel;
            planWebExporter.studioRig = studioLightRig;
            exportPlanWindow.webExporter = planWebExporter;
            // All export helpers are assigned before the window initializes.
            exportPlanWindow.Initialize(uiDoc);
        }
        // The router only receives references here. The import window that holds it initializes
        // right after.
        if (importRouter != null)
        {
            importRouter.statusBar = statusBar;
            importRouter.paintEngine = paintEngine;
            importRouter.openFileRouter = openFileRouter;
            importRouter.modelImporter = modelImporter;
            importRouter.projectsPanel = projectsPanel;
            importRouter.referenceMeshLoader = referenceMeshLoader;
            importRouter.referenceImages = referenceImages;
            importRouter.layersPanel = layersPanel;
        }
        if (importWindow != null)
        {
            importWindow.statusBar = statusBar;
            importWindow.router = importRouter;
            importWindow.Initialize(uiDoc);
        }

        // The scanner and the preview window share the layer manager. layersPanel and the seeder
        // get the window before layersPanel initializes.
        BlendPreviewModelScanner blendScanner = GetOrAddUI<BlendPreviewModelScanner>();
        blendScanner.layerManager = layerManager;
        BlendPreviewWindow blendWindow = GetOrAddUI<BlendPreviewWindow>();
        blendWindow.layerManager = layerManager;
        blendWindow.paintEngine = paintEngine;
        blendWindow.scanner = blendScanner;
        blendWindow.Initialize(uiDoc);
        layersPanel.blendPreview = blendWindow;
        if (featureSeeder != null)
            featureSeeder.blendPreviewWindow = blendWindow;

        // The layers panel initializes after its adjust, effects, channel-bake and blend-preview
        // windows have been attached.
        layersPanel.Initialize(uiDoc, layerManager);
        // uvPreview builds its panels here. The channel toggle below reads uvPreview.previewPanel,
        // so it has to come after this call.
        uvPreview.Initialize(uiDoc, paintEngine, appManager);
        // The UV channel toggle and its Use button fill the UV window built just above.
        UVChannelToggleController uvChannelToggle = GetOrAddUI<UVChannelToggleController>();
        uvChannelToggle.paintEngine = paintEngine;
        uvChannelToggle.preview = uvPreview.previewPanel;
        // Both UV channel controllers initialize against the root visual element instead of the
        // UIDocument.
        uvChannelToggle.Initialize(uiDoc.rootVisualElement);
        UVChannelUseController uvChannelUse = GetOrAddUI<UVChannelUseController>();
        uvChannelUse.toggle = uvChannelToggle;
        uvChannelUse.paintEngine = paintEngine;
        uvChannelUse.appManager = appManager;
        uvChannelUse.Initialize(uiDoc.rootVisualElement);
        // Whenever the toggle reports a new channel, the Use controller refreshes. The lambda
        // ignores the channel value.
        uvChannelToggle.OnChannelChanged += c => uvChannelUse.Refresh();
        // statusBar has been handed to many components above, but its own Initialize runs only
        // now.
        statusBar.Initialize(uiDoc, appManager);
        inputBlocker.Initialize(uiDoc, appManager);
        // The orbit camera is set after Initialize for the blocker, the line tool and the spray
        // tool, so it is not available during those calls.
        inputBlocker.orbitCamera = orbitCam;
        // lineTool is called without a null check, like the other coroutine parameters.
        lineTool.Initialize(uiDoc, paintEngine, appManager, inputBlocker);
        lineTool.orbitCamera = orbitCam;
        lineTool.decalBrush = decalBrush;
        if (sprayTool != null)
        {
            sprayTool.Initialize(uiDoc, paintEngine, appManager, inputBlocker);
            sprayTool.orbitCamera = orbitCam;
            sprayTool.gradientManager = gradientManager;
        }
        if (airbrushTool != null)
        {
            airbrushTool.Initialize(uiDoc, paintEngine, appManager, inputBlocker);
            airbrushTool.orbitCamera = orbitCam;
        }
        // The eyedropper gets the brush and brush settings after its Initialize.
        if (eyedropper != null)
        {
            eyedropper.Initialize(uiDoc, paintEngine);
            eyedropper.decalBrush = decalBrush;
            eyedropper.brushSettings = decalSettings;
        }
        if (eyedropperCursorOverlay != null)
            eyedropperCursorOverlay.Initialize(uiDoc);
        if (eyedropperModeBar != null)
            eyedropperModeBar.Initialize(uiDoc);
        if (eraserLasso != null)
            eraserLasso.Initialize(uiDoc);
        if (eraserOptionBar != null)
            eraserOptionBar.Initialize(uiDoc);
        // polygonFill gets its settings before Initialize and is then passed to the crosshair
        // overlay.
        if (polygonFill != null)
        {
            polygonFill.settings = decalSettings;
            polygonFill.Initialize(uiDoc);
        }
        if (bucketTool != null)
            bucketTool.Initialize(uiDoc);
        // regionFillTool was already passed to BrushModeBar above. Its own Initialize runs here.
        if (regionFillTool != null)
            regionFillTool.Initialize(uiDoc);
        if (selectionTool != null)
        {
            // The tool initializes before the settings panel, which receives it.
            // selectionSettingsPanel is kept in a field.
            selectionTool.Initialize(uiDoc);
            selectionSettingsPanel = GetOrAddUI<SelectionSettingsPanel>();
            // The selection settings panel is created only when a selection tool exists.
            selectionSettingsPanel.Initialize(uiDoc, selectionTool);
        }
        // polygonFill may be null when passed here.
        if (crosshairOverlay != null)
            crosshairOverlay.Initialize(uiDoc, polygonFill);
        // The normal lines overlay goes in as a field. The wireframe, seam and grid overlays go
        // through Initialize.
        if (viewportToggles != null)
        {
            viewportToggles.normalLinesOverlay = normalLinesOverlay;
            viewportToggles.Initialize(uiDoc, wireframeOverlay, uvSeamOverlay, originGridRenderer);
        }
        if (grassSettingsPanel != null)
            grassSettingsPanel.Initialize(uiDoc);
        if (iconSizeMenu != null)
            iconSizeMenu.Initialize(uiDoc);
        if (iconOptionBar != null)
            iconOptionBar.Initialize(uiDoc);
        if (iconPreviewWindow != null)
            iconPreviewWindow.Initialize(uiDoc);
        if (skyboxViewportGuide != null)
            skyboxViewportGuide.Initialize(uiDoc);
        if (viewportStateBorder != null)
        {
            viewportStateBorder.paintMask = paintMask;
            viewportStateBorder.maskOverlay = maskOverlay;
            viewportStateBorder.ghostTool = ghostTool;
            // The ghoster and selection mask are read from their tools and are null when the tool
            // is missing.
            viewportStateBorder.ghoster = ghostTool != null ? ghostTool.ghoster : null;
            viewportStateBorder.selectionMask = selectionTool != null ? selectionTool.selectionMask : null;
            viewportStateBorder.selectionTool = selectionTool;
            viewportStateBorder.Initialize(uiDoc);
        }
        // The shortcuts component is always created, and it tolerates a null selection tool or
        // ghost tool through the null checks above.
        ViewportStateShortcuts stateShortcuts = GetOrAddUI<ViewportStateShortcuts>();
        stateShortcuts.toolsPanel = toolsPanel;
        stateShortcuts.selectionTool = selectionTool;
        stateShortcuts.selectionMask = selectionTool != null ? selectionTool.selectionMask : null;
        stateShortcuts.ghostTool = ghostTool;
        stateShortcuts.ghoster = ghostTool != null ? ghostTool.ghoster : null;
        stateShortcuts.paintMask = paintMask;
        stateShortcuts.maskPanel = maskPanel;
        // stateBorder may be null when there is no viewport state border.
        stateShortcuts.stateBorder = viewportStateBorder;
        stateShortcuts.Initialize(uiDoc);
        if (selectionOutline != null)
            selectionOutline.Initialize(uiDoc);
        if (selectionSaveDialog != null && selectionLibrary != null)
            selectionSaveDialog.Initialize(uiDoc, selectionLibrary);
        if (guidesOverlay != null)
            guidesOverlay.Initialize(uiDoc);
        if (guidesController != null)
            guidesController.Initialize(uiDoc);
        if (guidesFab != null)
            guidesFab.Initialize(uiDoc);
        if (skyboxControlsPanel != null)
            skyboxControlsPanel.Initialize(uiDoc);
        if (viewportGuideSettingsPanel != null)
            viewportGuideSettingsPanel.Initialize(uiDoc, skyboxViewportGuide);
        // The view options menu is always created. It collects overlay toggles, guides, the
        // viewport guide and the notes controller, any of which may be null.
        viewOptionsMenu = GetOrAddUI<ViewOptionsMenu>();
        viewOptionsMenu.overlayToggles = viewportToggles;
        viewOptionsMenu.guidesFab = guidesFab;
        viewOptionsMenu.guidesStore = guidesStore;
        viewOptionsMenu.viewportGuide = skyboxViewportGuide;
        viewOptionsMenu.notesController = notesController;
        viewOptionsMenu.Initialize(uiDoc);
        if (skyboxPlatformDialog != null)
            skyboxPlatformDialog.Initialize(uiDoc);
        if (panoramaFitDialog != null)
            panoramaFitDialog.Initialize(uiDoc);
        if (panoramaToolsPanel != null)
            panoramaToolsPanel.Initialize(uiDoc);

        // Starter avatar window, badge and dock slot.
        StarterAvatarWindow avatarWindow = GetOrAddUI<StarterAvatarWindow>();
        avatarWindow.polytoriaAvatar = polytoriaAvatar;
        avatarWindow.polytoriaBodies = Object.FindObjectOfType<PolytoriaBodyCatalog>(true);
        avatarWindow.robloxAvatar = robloxAvatar;
        avatarWindow.robloxExportDialog = robloxExportDialog;
        avatarWindow.submeshVisibility = submeshVisibilityController;
        avatarWindow.layerManager = layerManager;
        avatarWindow.statusBar = statusBar;
        avatarWindow.Initialize(uiDoc);
        // The badge gathers avatar, skybox, spherical, panorama and photo mesh references.
        // photoMeshSettingsPanel initializes later than this badge.
        StarterBadge starterBadge = GetOrAddUI<StarterBadge>();
        starterBadge.avatarWindow = avatarWindow;
        starterBadge.polytoriaAvatar = polytoriaAvatar;
        starterBadge.polytoriaTool = Object.FindObjectOfType<PolytoriaTool>(true);
        starterBadge.robloxAvatar = robloxAvatar;
        starterBadge.skybox = skyboxController;
        starterBadge.skyboxControls = skyboxControlsPanel;
        starterBadge.spherical = sphericalPainter;
        starterBadge.panoramaTools = panoramaToolsPanel;
        starterBadge.photoMeshSettings = photoMeshSettingsPanel;
        starterBadge.toolsPanel = toolsPanel;
        starterBadge.modeController = modeController;
        starterBadge.statusBar = statusBar;
        starterBadge.Initialize(uiDoc);
        // The dock slot receives the badge after the badge has initialized.
        StarterDockSlot starterDockSlot = GetOrAddUI<StarterDockSlot>();
        starterDockSlot.starterBadge = starterBadge;
        starterDockSlot.toolsPanel = toolsPanel;
        starterDockSlot.Initialize(uiDoc);

        if (uiScalePanel != null)
            uiScalePanel.Initialize(uiDoc);
        // The memory wiper is read from appManager only when the app manager exists.
        if (memorySettingsPanel != null)
        {
            if (appManager != null)
                memorySettingsPanel.memoryWiper = appManager.memoryWiper;
            memorySettingsPanel.Initialize(uiDoc, paintEngine);
        }
        // Both the panel and the engine are required, because the panel is given
        // paintEngine.undoSettings.
        if (undoSettingsPanel != null && paintEngine != null)
            undoSettingsPanel.Initialize(uiDoc, paintEngine.undoSettings);
        // The welcome window initializes with uiScalePanel, which initialized just above and may
        // be null.
        if (welcomeWindow != null)
            welcomeWindow.Initialize(uiDoc, uiScalePanel);
        if (tutorial != null)
            tutorial.Initialize(uiDoc);
        GetOrAddUI<BrandVersionStamp>().Initialize(uiDoc);
        // AppWindowTitle is only created here; it has no Initialize call.
        GetOrAddUI<AppWindowTitle>();
        if (importErrorDialog != null)
            importErrorDialog.Initialize(uiDoc);
        // The result, progress and task dialogs are handed to the export plan runner only after
        // each has initialized, and only when a runner exists.
        if (exportResultDialog != null)
        {
            exportResultDialog.Initialize(uiDoc);
            if (exportPlanRunner != null)
                exportPlanRunner.resultDialog = exportResultDialog;
        }
        if (exportProgressDialog != null)
        {
            exportProgressDialog.Initialize(uiDoc);
            if (exportPlanRunner != null)
                exportPlanRunner.progressDialog = exportProgressDialog;
        }
        // taskProgressWindow was already given to the watertight progress helper earlier. It
        // initializes only here.
        if (taskProgressWindow != null)
        {
            taskProgressWindow.Initialize(uiDoc);
            if (exportPlanRunner != null)
                exportPlanRunner.taskProgress = taskProgressWindow;
        }
        if (resolutionChoiceDialog != null)
            resolutionChoiceDialog.Initialize(uiDoc);
        if (flat2DDialog != null)
            flat2DDialog.Initialize(uiDoc);
        if (canvasResizeConfirm != null)
            canvasResizeConfirm.Initialize(uiDoc);
        if (canvasResolutionPanel != null)
            canvasResolutionPanel.Initialize(uiDoc);
        if (roundTripTestPanel != null)
            roundTripTestPanel.Initialize(uiDoc);
        if (canvasResolutionWindow != null)
        {
            canvasResolutionWindow.Initialize(uiDoc);
            if (featureSeeder != null)
                featureSeeder.canvasResolutionWindow = canvasResolutionWindow;
        }
        if (scrollPanel != null)
            scrollPanel.Initialize(uiDoc, orbitCam);
        if (unitsPanel != null)
            unitsPanel.Initialize(uiDoc, unitDisplay);
        if (importSilhouettePanel != null)
            importSilhouettePanel.Initialize(uiDoc, appManager);
        if (autoScalePanel != null)
            autoScalePanel.Initialize(uiDoc, appManager);
        if (textureExportFormatPanel != null)
            textureExportFormatPanel.Initialize(uiDoc);
        if (rotationStylePanel != null)
            rotationStylePanel.Initialize(uiDoc, orbitCam);
        if (subPatchSettingsPanel != null)
            subPatchSettingsPanel.Initialize(uiDoc);
        if (brushSlidersSidePanel != null)
            brushSlidersSidePanel.Initialize(uiDoc);
        if (brushCursorSettingsPanel != null)
        {
            brushCursorSettingsPanel.eraseCursorOverlay = eraseCursorOverlay;
            brushCursorSettingsPanel.mirrorCursorOverlay = mirrorCursorOverlay;
            brushCursorSettingsPanel.multiverseCursorOverlay = multiverseCursorOverlay;
            brushCursorSettingsPanel.quickTextureCursorOverlay = quickTextureCursorOverlay;
            brushCursorSettingsPanel.blurCursorOverlay = blurCursorOverlay;
            brushCursorSettingsPanel.glowCursorOverlay = glowCursorOverlay;
            brushCursorSettingsPanel.dodgeBurnCursorOverlay = dodgeBurnCursorOverlay;
            brushCursorSettingsPanel.smudgeCursorOverlay = smudgeCursorOverlay;
            brushCursorSettingsPanel.streakCursorOverlay = streakCursorOverlay;
            brushCursorSettingsPanel.sharpenCursorOverlay = sharpenCursorOverlay;
            brushCursorSettingsPanel.referenceOverlayCursorOverlay = referenceOverlayCursorOverlay;
            brushCursorSettingsPanel.sandCursorOverlay = sandCursorOverlay;
            brushCursorSettingsPanel.faceViewCursorOverlay = faceViewCursorOverlay;
            brushCursorSettingsPanel.dirtCursorOverlay = dirtCursorOverlay;
            // All cursor overlays are attached before Initialize runs, and any of them may be
            // null.
            brushCursorSettingsPanel.Initialize(uiDoc, brushCursorOverlay);
        }
        if (wireframeColorPanel != null)
            wireframeColorPanel.Initialize(uiDoc, wireframeOverlay);
        // submeshSelection has been handed to many components above, and its own Initialize runs
        // only now.
        if (submeshSelection != null)
            submeshSelection.Initialize(uiDoc);
        // The highlight is set before Initialize, which takes the submesh selection initialized
        // just above.
        if (autoSelectPanel != null)
        {
            autoSelectPanel.highlight = selectedSubmeshHighlight;
            autoSelectPanel.Initialize(uiDoc, submeshSelection);
        }
        if (presentationKeyOverlay != null)
            presentationKeyOverlay.Initialize(uiDoc);
        if (presentationSettingsPanel != null)
            presentationSettingsPanel.Initialize(uiDoc, presentationKeyOverlay);
        // These panels pass their own baker and layer manager fields back into Initialize.
        if (aoPanel != null)
            aoPanel.Initialize(uiDoc, aoPanel.aoBaker, aoPanel.layerManager);
        if (bakeRegionWindow != null)
            bakeRegionWindow.Initialize(uiDoc);
        if (edgeWearRegionWindow != null)
            edgeWearRegionWindow.Initialize(uiDoc);
        if (smartWearRegionWindow != null)
            smartWearRegionWindow.Initialize(uiDoc);
        if (generatorWindow != null)
            generatorWindow.Initialize(uiDoc);
        if (grimeRegionWindow != null)
            grimeRegionWindow.Initialize(uiDoc);
        // Like the AO panel, each of these panels passes its own baker and layer manager fields
        // back into Initialize.
        if (edgeWearPanel != null)
            edgeWearPanel.Initialize(uiDoc, edgeWearPanel.edgeWearBaker, edgeWearPanel.layerManager);
        if (edgeAnglePanel != null)
            edgeAnglePanel.Initialize(uiDoc, edgeAnglePanel.edgeAngleBaker, edgeAnglePanel.layerManager);
        if (smartWearPanel != null)
            smartWearPanel.Initialize(uiDoc, smartWearPanel.wearBaker, smartWearPanel.layerManager);
        if (baseMaterialPanel != null)
            baseMaterialPanel.Initialize(uiDoc, baseMaterialPanel.baseMaterial, baseMaterialPanel.submeshSelection);
        if (pbrVerifyPanel != null)
            pbrVerifyPanel.Initialize(uiDoc);
        if (heavyBakeConfirmDialog != null)
            heavyBakeConfirmDialog.Initialize(uiDoc);
        if (interruptedSaveDialog != null)
            interruptedSaveDialog.Initialize(uiDoc);
        if (cloudSyncWarningDialog != null)
            cloudSyncWarningDialog.Initialize(uiDoc);
        if (crashReportPrompt != null)
            crashReportPrompt.Initialize(uiDoc);
        if (normalBakePanel != null)
            normalBakePanel.Initialize(uiDoc, normalBakePanel.bakeManager, normalBakePanel.bakeSource);
        if (breakupPanel != null)
            breakupPanel.Initialize(uiDoc, breakupPanel.noise);

        // Hover info and diagnosis tools.
        if (hoverInfoProbe != null)
        {
            hoverInfoProbe.submeshVisibility = submeshVisibilityController;
            hoverInfoProbe.submeshSelection = submeshSelection;
            hoverInfoProbe.modelOpacity = modelOpacityController;
            hoverInfoProbe.brushSettings = decalSettings;
            hoverInfoProbe.brushAngle = brushAngleCutoff;
        }
        if (hoverInfoOverlay != null)
        {
            hoverInfoOverlay.statusBar = statusBar;
            hoverInfoOverlay.submeshSelection = submeshSelection;
            hoverInfoOverlay.modeController = modeController;
            hoverInfoOverlay.Initialize(uiDoc);
        }
        // paintDiagnosisController.Initialize takes no document.
        if (paintDiagnosisController != null)
        {
            paintDiagnosisController.statusBar = statusBar;
            paintDiagnosisController.opacity = modelOpacityController;
            paintDiagnosisController.Initialize();
        }
        if (paintHiddenScanner != null)
            paintHiddenScanner.statusBar = statusBar;
        if (paintUnlitScanner != null)
            paintUnlitScanner.statusBar = statusBar;
        if (idealTexelsPainter != null)
        {
            idealTexelsPainter.statusBar = statusBar;
            idealTexelsPainter.opacity = modelOpacityController;
        }
        if (diagnosisKeyWindow != null)
            diagnosisKeyWindow.Initialize(uiDoc);
        if (diagnosticTool != null)
        {
            diagnosticTool.statusBar = statusBar;
            diagnosticTool.Initialize(uiDoc);
        }
        if (artCriticOverlay != null)
            artCriticOverlay.Initialize(uiDoc);
        // The controller receives the same catalog given to the finish panel and initializes
        // without the document.
        if (artCriticController != null)
        {
            artCriticController.statusBar = statusBar;
            artCriticController.modelImporter = modelImporter;
            artCriticController.cs2Catalog = cs2Catalog;
            artCriticController.Initialize();
        }
        if (artCriticWindow != null)
            artCriticWindow.Initialize(uiDoc);
        if (hoverInfoSettingsPanel != null)
        {
            hoverInfoSettingsPanel.statusBar = statusBar;
            hoverInfoSettingsPanel.audit = modelPaintAudit;
            hoverInfoSettingsPanel.toolsPanel = toolsPanel;
            hoverInfoSettingsPanel.diagnosticTool = diagnosticTool;
            if (modelPaintAudit != null)
                modelPaintAudit.statusBar = statusBar;
            // The settings panel initializes after the overlay and the probe have been configured
            // above.
            hoverInfoSettingsPanel.Initialize(uiDoc, hoverInfoOverlay, hoverInfoProbe);
        }
        if (visualDetailsPanel != null)
            visualDetailsPanel.Initialize(uiDoc, orbitCam);
        if (photoMaterialWindow != null)
            photoMaterialWindow.Initialize(uiDoc);
        if (pbrSettingsPanel != null)
            pbrSettingsPanel.Initialize(uiDoc);
        if (pbrChannelsPanel != null)
            pbrChannelsPanel.Initialize(uiDoc);
        if (channelLayersPanel != null)
            channelLayersPanel.Initialize(uiDoc);
        if (materialBrushIndicator != null)
            materialBrushIndicator.Initialize(uiDoc, materialBrush);
        if (detailNormalPanel != null)
            detailNormalPanel.Initialize(uiDoc);
        if (heightNormalPanel != null)
            heightNormalPanel.Initialize(uiDoc);
        if (normalFlipPanel != null)
            normalFlipPanel.Initialize(uiDoc);
        if (moisturePanel != null)
            moisturePanel.Initialize(uiDoc);
        // photoMeshWindow initializes before the photo mesh tool block below links its tools panel
        // and tool.
        if (photoMeshWindow != null)
            photoMeshWindow.Initialize(uiDoc);

        // Photo mesh tool, options panel, height settings and option bar.
        if (photoMeshSettingsPanel != null)
        {
            // The photo mesh tool, its options, height settings and bar are created only when the
            // settings panel exists.
            PhotoMeshTool meshFromPhotoTool = GetOrAddUI<PhotoMeshTool>();
            meshFromPhotoTool.controller = photoMeshSettingsPanel;
            meshFromPhotoTool.photoMeshWindow = photoMeshWindow;
            meshFromPhotoTool.paintInputBlocker = inputBlocker;
            meshFromPhotoTool.statusBar = statusBar;
            meshFromPhotoTool.toolsPanel = toolsPanel;
            meshFromPhotoTool.uiDocument = uiDoc;
            PhotoMeshOptionsPanel meshFromPhotoOptions = GetOrAddUI<PhotoMeshOptionsPanel>();
            meshFromPhotoOptions.uiDocument = uiDoc;
            meshFromPhotoOptions.controller = photoMeshSettingsPanel;
            meshFromPhotoOptions.modeController = modeController;
            meshFromPhotoOptions.photoMeshWindow = photoMeshWindow;
            meshFromPhotoOptions.depthModel = photoDepthModel;
            meshFromPhotoOptions.depthDownloader = photoDepthDownloader;
            PhotoMeshHeightSettings meshFromPhotoHeight = GetOrAddUI<PhotoMeshHeightSettings>();
            meshFromPhotoHeight.meshBuilder = photoMeshBuilder;
            meshFromPhotoHeight.settingsPanel = photoMeshSettingsPanel;
            meshFromPhotoHeight.photoMeshWindow = photoMeshWindow;
            meshFromPhotoHeight.statusBar = statusBar;
            meshFromPhotoOptions.heightSettings = meshFromPhotoHeight;
            PhotoMeshOptionBar meshFromPhotoBar = GetOrAddUI<PhotoMeshOptionBar>();
            meshFromPhotoBar.uiDocument = uiDoc;
            meshFromPhotoBar.controller = photoMeshSettingsPanel;
            meshFromPhotoBar.optionsPanel = meshFromPhotoOptions;
            meshFromPhotoBar.photoMeshWindow = photoMeshWindow;
            meshFromPhotoBar.tool = meshFromPhotoTool;
            meshFromPhotoTool.optionBar = meshFromPhotoBar;
            meshFromPhotoTool.optionsPanel = meshFromPhotoOptions;
            photoMeshSettingsPanel.tool = meshFromPhotoTool;
            photoMeshSettingsPanel.toolsPanel = toolsPanel;
            photoMeshSettingsPanel.modeController = modeController;
            toolsPanel.photoMeshTool = meshFromPhotoTool;
            // Both photo mesh window links share one null check each. The settings panel
            // initializes only after the tool, the options, the height settings and the bar are
            // linked.
            if (photoMeshWindow != null)
                photoMeshWindow.toolsPanel = toolsPanel;
            if (photoMeshWindow != null)
                photoMeshWindow.tool = meshFromPhotoTool;
            photoMeshSettingsPanel.Initialize(uiDoc);
        }

        // Photo material tool and its option bar.
        if (photoMaterialWindow != null)
        {
            // The photo material tool and its bar are wired but not initialized here.
            // photoMaterialWindow has already initialized above and receives the tool afterwards.
            PhotoMaterialTool materialFromPhotoTool = GetOrAddUI<PhotoMaterialTool>();
            materialFromPhotoTool.controller = photoMaterialWindow;
            materialFromPhotoTool.paramSidebar = photoParamSidebar;
            materialFromPhotoTool.paintInputBlocker = inputBlocker;
            materialFromPhotoTool.statusBar = statusBar;
            materialFromPhotoTool.toolsPanel = toolsPanel;
            materialFromPhotoTool.appManager = appManager;
            PhotoMaterialOptionBar materialFromPhotoBar = GetOrAddUI<PhotoMaterialOptionBar>();
            materialFromPhotoBar.uiDocument = uiDoc;
            materialFromPhotoBar.tool = materialFromPhotoTool;
            materialFromPhotoBar.controller = photoMaterialWindow;
            materialFromPhotoTool.optionBar = materialFromPhotoBar;
            photoMaterialWindow.tool = materialFromPhotoTool;
            toolsPanel.photoMaterialTool = materialFromPhotoTool;
            // The new project window gets the tool long after its own Initialize near the top.
            if (newProjectWindow != null)
                newProjectWindow.photoMaterialTool = materialFromPhotoTool;
        }
        if (photoMeshSidebarPanel != null)
            photoMeshSidebarPanel.Initialize(uiDoc);
        if (grayscaleHeightmapPanel != null)
            grayscaleHeightmapPanel.Initialize(uiDoc);
        if (penInputPanel != null)
            penInputPanel.Initialize(uiDoc);
        if (pressureCalibWindow != null)
            pressureCalibWindow.Initialize(uiDoc);
        if (defaultFoldersPanel != null)
            defaultFoldersPanel.Initialize(uiDoc);
        // lineSettingsPanel is used without a null check, like the other coroutine parameters.
        lineSettingsPanel.Initialize(uiDoc, lineTool);
        if (spraySettingsPanel != null)
            spraySettingsPanel.Initialize(uiDoc, sprayTool, spraySettings);
        if (airbrushSettingsPanel != null)
            airbrushSettingsPanel.Initialize(uiDoc, airbrushTool, airbrushSettings);
        // Wear, bump and edge normal tools initialize before their settings panels, and each gets
        // the status bar after its Initialize.
        if (wearTool != null)
        {
            wearTool.Initialize(uiDoc, paintEngine, appManager);
            wearTool.statusBar = statusBar;
        }
        if (wearSettingsPanel != null)
            wearSettingsPanel.Initialize(uiDoc, wearTool);
        if (bumpTool != null)
        {
            bumpTool.Initialize(uiDoc, paintEngine, appManager);
            bumpTool.statusBar = statusBar;
        }
        if (bumpSettingsPanel != null)
            bumpSettingsPanel.Initialize(uiDoc, bumpTool, paintEngine);
        if (edgeNormalTool != null)
        {
            edgeNormalTool.Initialize(uiDoc, paintEngine, appManager);
            edgeNormalTool.statusBar = statusBar;
        }
        if (edgeNormalField != null)
            edgeNormalField.statusBar = statusBar;
        if (edgeNormalSettingsPanel != null)
            edgeNormalSettingsPanel.Initialize(uiDoc, edgeNormalTool, paintEngine);
        // paintingRig initializes without the document, using only appManager and the engine.
        paintingRig.Initialize(appManager, paintEngine);
        lightingPanel.Initialize(uiDoc);
        // The mode controller initializes here, even though many components received it earlier.
        modeController.Initialize(uiDoc, appManager);
        if (panelHeader != null)
            panelHeader.Initialize(uiDoc);
        if (toolHeader != null)
            toolHeader.Initialize(uiDoc, modeController, toolsPanel);
        if (photoParamSidebar != null)
            photoParamSidebar.Initialize(uiDoc);
        if (meshesPanel != null)
            meshesPanel.Initialize(uiDoc, paintEngine, submeshVisibilityController);
        if (helpLegend != null)
            helpLegend.Initialize(uiDoc);
        if (bugReport != null)
            bugReport.Initialize(uiDoc);
        if (memoryHud != null)
            memoryHud.Initialize(uiDoc);
        if (crashReports != null)
            crashReports.Initialize(uiDoc);
        // The crash test harness only receives the document reference.
        if (crashTestHarness != null)
            crashTestHarness.uiDoc = uiDoc;
        if (featureReveal != null)
            featureReveal.Initialize(uiDoc);
        if (featureSearch != null)
            featureSearch.Initialize(uiDoc);
        // Seeding runs after every featureSeeder window field above has been assigned.
        if (featureSeeder != null)
            featureSeeder.Seed();
        // The extras seeder runs after the main seeder.
        if (featureExtrasSeeder != null)
            featureExtrasSeeder.Seed();

        // AI tools gate and its settings panel.
        aiToolsGate = GetOrAddUI<AiToolsGate>();
        aiToolsGate.toolsPanel = toolsPanel;
        aiToolsGate.registry = featureRegistry;
        aiToolsGate.sessionWindow = nanoSessionWindow;
        // The gate initializes before its settings panel, which receives the gate in its own
        // Initialize call.
        aiToolsGate.Initialize();
        aiToolsSettingsPanel = GetOrAddUI<AiToolsSettingsPanel>();
        aiToolsSettingsPanel.gate = aiToolsGate;
        aiToolsSettingsPanel.statusBar = statusBar;
        // This block gets its client and status bar and is attached to the settings panel before
        // that panel initializes with the gate.
        comfyUiSettingsBlock = GetOrAddUI<ComfyUiSettingsBlock>();
        comfyUiSettingsBlock.client = comfyUiClient;
        comfyUiSettingsBlock.statusBar = statusBar;
        aiToolsSettingsPanel.comfyBlock = comfyUiSettingsBlock;
        aiToolsSettingsPanel.Initialize(uiDoc, aiToolsGate);

        // Reference images initialize late, although many components received them earlier.
        if (referenceImages != null)
            referenceImages.Initialize(uiDoc, appManager);
        if (projectsPanel != null)
            projectsPanel.Initialize(uiDoc, projectManager, appManager);
        if (projectSaveMenu != null)
            projectSaveMenu.Initialize(uiDoc);
        if (projectSaveButton != null)
            projectSaveButton.Initialize(uiDoc);
        if (appMenuPopup != null)
            appMenuPopup.Initialize(uiDoc);
        if (quitCommand != null)
            quitCommand.Initialize(uiDoc);
        if (appMenuButton != null)
            appMenuButton.Initialize(uiDoc);
        if (topToolbarIcons != null)
            topToolbarIcons.Initialize(uiDoc);
        if (exportButtonTint != null)
            exportButtonTint.Initialize(uiDoc);
        // The registration and license panels share registrationManager.
        if (registrationPanel != null)
            registrationPanel.Initialize(uiDoc, registrationManager);
        if (licenseSettingsPanel != null)
            licenseSettingsPanel.Initialize(uiDoc, registrationManager);
        if (updateSettingsPanel != null)
            updateSettingsPanel.Initialize(uiDoc, updateChecker);
        if (autosaveSettingsPanel != null)
            autosaveSettingsPanel.Initialize(uiDoc, projectAutosave);
        if (resetPreferencesPanel != null)
        {
            resetPreferencesPanel.statusBar = statusBar;
            resetPreferencesPanel.Initialize(uiDoc);
        }
        // The startup update check runs after the update settings panel has been initialized with
        // the same checker.
        if (updateChecker != null)
            updateChecker.StartupCheck();
        // Both the dialog and the store are required, and the ghoster is read from the store.
        if (ghostSaveDialog != null && ghostStore != null)
            ghostSaveDialog.Initialize(uiDoc, ghostStore, ghostStore.ghoster);
        if (refsLibraryPanel != null)
            refsLibraryPanel.Initialize(uiDoc);
        if (liveRegionsPanel != null)
            liveRegionsPanel.Initialize(uiDoc);
        if (projectionController != null)
            projectionController.Initialize(uiDoc, orbitCam);
        if (viewportRotation != null)
            viewportRotation.Initialize(uiDoc, orbitCam);
        if (faceTool != null)
            faceTool.Initialize(uiDoc, orbitCam);
        if (uiCursorManager != null)
            uiCursorManager.Initialize(uiDoc);
        if (runtimeTooltipManager != null)
            runtimeTooltipManager.Initialize(uiDoc);
        if (dockLabelOverlay != null)
            dockLabelOverlay.Initialize(uiDoc);
        if (dockLabelSettingsPanel != null)
            dockLabelSettingsPanel.Initialize(uiDoc, dockLabelOverlay);
        // This panel was always created above, so the null check passes whenever GetOrAddUI
        // returned a component.
        if (autoTransparentSettingsPanel != null)
            autoTransparentSettingsPanel.Initialize(uiDoc);
        if (pasteButton != null)
            pasteButton.Initialize(uiDoc);
        if (focusMeshTool != null)
            focusMeshTool.Initialize(uiDoc, orbitCam);
        if (pickBottomTool != null)
            pickBottomTool.Initialize(uiDoc, orbitCam);
        if (focusPlaneTool != null)
            focusPlaneTool.Initialize(uiDoc, orbitCam);
        if (focusToolbar != null)
            focusToolbar.Initialize(uiDoc);
        // sliderStyler is a coroutine parameter and is called without a null check.
        sliderStyler.Initialize(uiDoc);
        // Setup runs on the gizmo before the gizmo panel initializes.
        gizmo.Setup();
        gizmoPanel.Initialize(uiDoc);
        // The roll arrows initialize only when the panel exposes them.
        if (gizmoPanel.rollArrows != null)
            gizmoPanel.rollArrows.Initialize(uiDoc);
        gizmoSettingsPanel.Initialize(uiDoc, gizmoPanel);
        // fabRowAligner and savedViewFabRow initialize without the document.
        if (fabRowAligner != null)
            fabRowAligner.Initialize();
        if (savedViewFabRow != null)
            savedViewFabRow.Initialize();
        if (seamFixPanel != null && decalManager != null)
            seamFixPanel.Initialize(uiDoc, decalManager);
        if (blurSmudgeSharpenSettingsPanel != null)
        {
            blurSmudgeSharpenSettingsPanel.toolsPanel = toolsPanel;
            blurSmudgeSharpenSettingsPanel.thinBrush = thinBrush;
            blurSmudgeSharpenSettingsPanel.Initialize(uiDoc, blurBrush, smudgeBrush, sharpenBrush, streakBrush);
        }
        if (grimeSettingsPanel != null && dirtBaker != null && dirtTool != null)
            grimeSettingsPanel.Initialize(uiDoc, dirtBaker, dirtTool);
        if (brushAnglePanel != null && brushAngleCutoff != null)
            brushAnglePanel.Initialize(uiDoc, brushAngleCutoff);
        if (depthPaintPanel != null && strokeDepthLock != null)
            depthPaintPanel.Initialize(uiDoc, strokeDepthLock);
        if (streakSettingsPanel != null && streakBrush != null)
            streakSettingsPanel.Initialize(uiDoc, streakBrush);
        if (importPbrPanel != null && importedPbrChannelSeeder != null)
            importPbrPanel.Initialize(uiDoc, importedPbrChannelSeeder);
        // The symmetry panel and toggle each need both themselves and symmetry. stampVAlign and
        // the axis lock button receive symmetry even when it is null.
        if (symmetryPanel != null && symmetry != null)
            symmetryPanel.Initialize(uiDoc, symmetry);
        if (symmetryToggle != null && symmetry != null)
            symmetryToggle.Initialize(uiDoc, symmetry);
        if (stampVAlign != null)
            stampVAlign.Initialize(uiDoc, symmetry);
        if (ghostOutlineButton != null)
            ghostOutlineButton.Initialize(uiDoc);
        if (stampAxisLockButton != null)
            stampAxisLockButton.Initialize(uiDoc, symmetry);
        if (steepToggleButton != null)
            steepToggleButton.Initialize(uiDoc);
        // The orient button gets its brush and settings panel before Initialize.
        if (brushOrientToolbarButton != null)
        {
            brushOrientToolbarButton.decalBrush = decalBrush;
            brushOrientToolbarButton.brushPanel = brushSettingsPanel;
            brushOrientToolbarButton.Initialize(uiDoc);
        }

        // ViewportToolRow is created and initialized in one statement.
        GetOrAddUI<ViewportToolRow>().Initialize(uiDoc);

        if (sidebarResize != null)
            sidebarResize.Initialize(uiDoc);

        // The log and timeline marks are reached only after every step above has completed without
        // throwing.
        Debug.Log("[TestSceneSetup] UI Toolkit sidebar, toolbar, and panels initialized.");
        StartupTimeline.Mark("ui init end");
        // The settle watch starts right after the end of UI initialization is marked.
        StartupTimeline.BeginSettleWatch();
    }
}
