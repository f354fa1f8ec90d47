/*
 * Creates and links the editor's components for clothing export, skybox mode, the layer bakers and
 * mask generators, the high-poly bake, the ghost tool, the multiverse brush and the groove flow
 * tool. Each component comes from the Add/GetOrAdd helpers. These put it either on the shared app
 * or UI object, or, with spreadComponentsToOwnObjects on, on a new named child of the backend or
 * UI root. Each Setup method then fills the component's public references from its parameters and
 * the partial class's fields, and links components to one another. Some methods read fields set by
 * others: SetupCutHighPolyBake and SetupCutGrooveFlow only get non-null bentNormalBaker and
 * curvatureBaker if SetupCutLayerBakers ran earlier.
 */
using UnityEngine;
using UnityEngine.UIElements;

public partial class TestSceneSetup : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Bucket helpers — with spreadComponentsToOwnObjects on, each
    // component gets its own module object under the backend or UI root.
    // ------------------------------------------------------------------

    private GameObject NewModuleObject(string componentName, Transform parent)
    {
        // The module is named after the component type so it is easy to find in the hierarchy,
        // e.g. AddBackend<LightingBaker>() yields an object named "LightingBaker".
        var module = new GameObject(componentName);
        // Passing false keeps the new object's local position, rotation and scale at identity
        // under the parent rather than keeping its world pose. A null parent leaves the module at
        // the scene root.
        if (parent != null) module.transform.SetParent(parent, false);
        return module;
    }

    /// <summary>
    /// Adds a backend component. With spreadComponentsToOwnObjects on,
    /// puts it on its own module under _Backend so the test bench can
    /// disable it independently via setActive(false). When off, both the
    /// Add and GetOrAdd helpers fall through to the `appObj` branch.
    /// </summary>
    private T AddBackend<T>() where T : Component
    {
        // Spread mode gives each component its own object, so switching one module's object off
        // leaves the rest running.
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, backendRoot).AddComponent<T>();
        // In shared mode every call adds a new component to appObj, even if one of that type is
        // already there. The setup methods use this where a second instance is wanted, such as the
        // two CurvatureMaskGenerators.
        return appObj.AddComponent<T>();
    }

    /// <summary>
    /// Same placement as AddBackend, but in shared mode it reuses an existing component. In spread
    /// mode nothing is looked up, so each call still creates a new module object and component.
    /// </summary>
    private T GetOrAddBackend<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, backendRoot).AddComponent<T>();
        // Unity's overloaded null check treats a destroyed component as null, so a destroyed one
        // is replaced with a new one.
        var existing = appObj.GetComponent<T>();
        return existing != null ? existing : appObj.AddComponent<T>();
    }

    /// <summary>
    /// UI counterpart of AddBackend: spread mode parents the module under uiRoot, shared mode adds
    /// to uiObj, and each call adds a new component either way.
    /// </summary>
    private T AddUI<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, uiRoot).AddComponent<T>();
        return uiObj.AddComponent<T>();
    }

    /// <summary>
    /// Builds the LabOnModelBaker on the given host with its baking
    /// dependencies injected and its own MeshBakeRasterizer.
    /// </summary>
    private JalnoNor.LabFactory.LabOnModelBaker MakeLabBaker(
        GameObject host,
        JalnoNor.LabFactory.LabFactoryManager mgr,
        JalnoNor.LabFactory.LabModelGenerator gen,
        PaintEngine pe, LayerManager lm)
    {
        // The baker goes straight onto the caller's host and ignores spreadComponentsToOwnObjects,
        // so the caller decides where it lives.
        var baker = host.AddComponent<JalnoNor.LabFactory.LabOnModelBaker>();
        baker.paintEngine  = pe;
        baker.layerManager = lm;
        baker.manager      = mgr;
        baker.generator    = gen;
        // A rasterizer is added to the same host on every call, so each baker has its own rather
        // than the shared meshBakeRasterizer passed to other bakers. Two calls on one host add two
        // bakers and two rasterizers.
        baker.rasterizer   = host.AddComponent<MeshBakeRasterizer>();
        return baker;
    }

    /// <summary>
    /// UI counterpart of GetOrAddBackend: shared mode returns the uiObj component if present, while
    /// spread mode always creates a fresh module under uiRoot.
    /// </summary>
    private T GetOrAddUI<T>() where T : Component
    {
        if (spreadComponentsToOwnObjects)
            return NewModuleObject(typeof(T).Name, uiRoot).AddComponent<T>();
        var existing = uiObj.GetComponent<T>();
        return existing != null ? existing : uiObj.AddComponent<T>();
    }

    /// <summary>
    /// Returns the Custom/OriginGrid renderer in the scene, or null if absent.
    /// Uses FindObjectsOfType since the grid is not a tracked singleton.
    /// </summary>
    private Renderer FindGridRenderer()
    {
        // Without includeInactive this only sees renderers on active objects, and it scans every
        // renderer in the scene on each call.
        var renderers = FindObjectsOfType<Renderer>();
        foreach (var r in renderers)
        {
            // sharedMaterial reads the asset without the per-renderer material copy that accessing
            // .material would create.
            var mat = r.sharedMaterial;
            // The shader name must match exactly. The first match in the returned array wins, so
            // with several grid renderers the chosen one depends on the order Unity returns.
            if (mat != null && mat.shader != null && mat.shader.name == "Custom/OriginGrid")
                return r;
        }
        return null;
    }

    private UIDocument FindExistingUIDocument(VisualTreeAsset uxml)
    {
        // Passing true includes inactive objects, so a disabled UI document is still found and
        // reused instead of being duplicated.
        var documents = FindObjectsOfType<UIDocument>(true);
        foreach (var doc in documents)
        {
            // Either test is enough: the same tree asset, or an object named "PaintToolUI"
            // whatever asset it holds. The first match in the returned array is used.
            if (doc.visualTreeAsset == uxml || doc.gameObject.name == "PaintToolUI")
                return doc;
        }
        return null;
    }

    /// <summary>
    /// Wires the Polytoria clothing workflow into the existing UV-mode
    /// bottom bar: adds a sibling "Polytoria…" button next to UV's existing
    /// Save button, so one click opens the Polytoria export. UV's regular
    /// Save/Export path is left untouched.
    /// </summary>
    private void SetupPolytoria(PaintEngine paintEngine, LayerManager layerManager,
        TextureExporter textureExporter, StatusBarController statusBar, Button uvSaveBtn)
    {
        // The avatar controller gets its engine, layers, submesh visibility and status bar before
        // anything else reads it, including the creation wizard just below.
        polytoriaAvatar = GetOrAddUI<PolytoriaAvatarController>();
        polytoriaAvatar.appManager = appManager;
        polytoriaAvatar.paintEngine = paintEngine;
        polytoriaAvatar.layerManager = layerManager;
        polytoriaAvatar.submeshVisibility = submeshVisibilityController;
        polytoriaAvatar.statusBar = statusBar;
        // Hand the creation wizard the avatar controller once its
        // dependencies are wired above.
        if (newProjectWindow != null)
            newProjectWindow.polytoriaAvatar = polytoriaAvatar;

        // The clothing exporter takes the already-wired avatar controller plus both exporters, so
        // it can composite the layers and write the result.
        polytoriaExporter = GetOrAddUI<PolytoriaClothingExporter>();
        polytoriaExporter.paintEngine = paintEngine;
        polytoriaExporter.layerManager = layerManager;
        polytoriaExporter.layeredExporter = layeredExporter;
        polytoriaExporter.textureExporter = textureExporter;
        polytoriaExporter.avatar = polytoriaAvatar;
        polytoriaExporter.statusBar = statusBar;

        // The avatar controller and exporter point at each other (avatar.exporter,
        // exporter.avatar). The catalog is only reached through the avatar controller.
        var catalog = GetOrAddUI<PolytoriaBodyCatalog>();
        polytoriaAvatar.catalog = catalog;
        polytoriaAvatar.exporter = polytoriaExporter;

        // Add a "Polytoria…" button next to UV's existing Save button.
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            // The lambda reads the polytoriaExporter field when the button is clicked, not when it
            // is created. If the field is null at click time, the click does nothing.
            var btn = new Button(() => { if (polytoriaExporter != null) polytoriaExporter.ExportClothing(); });
            btn.name = "uv-polytoria-btn";
            btn.text = "Polytoria...";
            btn.tooltip = "Composite the painted clothing into one Polytoria template PNG (shirt/pants upload)";
            btn.AddToClassList("uv-nav-btn");
            // Inserting at the Save button's own index puts the new button just before it. For
            // example, with Save at child index 2 the new button takes index 2 and Save moves to
            // 3. Without a Save button or its parent, no button is added.
            var idx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(idx, btn);
        }
    }

    /// <summary>
    /// Wires the Skybox mode: the cube builder, the interior view, the
    /// controller, the horizon painter, the controls panel, the platform
    /// dialog, the export and the sky-layer helpers.
    /// </summary>
    private void SetupSkybox(PaintEngine paintEngine, LayerManager layerManager,
        TextureExporter textureExporter, StatusBarController statusBar, UIDocument uiDoc)
    {
        // The cube builder is not given any references here. It is only handed to the skybox
        // controller below.
        var skyboxBuilder = GetOrAddUI<SkyboxCubeBuilder>();
        // Interior view of the cube, sharing the orbit camera, the origin
        // grid and the projection controller.
        var interiorView = GetOrAddUI<SkyboxInteriorView>();
        // The interior view reuses the main viewport's orbit camera, origin grid renderer,
        // projection controller and overlay toggles instead of creating its own.
        interiorView.orbitCamera = orbitCam;
        interiorView.uiDocument = uiDoc;
        interiorView.gridRenderer = originGridRenderer;
        interiorView.projectionController = projectionController;
        var radialGrid = GetOrAddUI<SkyboxRadialGrid>();
        interiorView.radialGrid = radialGrid;
        interiorView.overlayToggles = viewportToggles;

        // The controller is wired to the builder and interior view created above. Its horizon
        // painter, platform dialog and reference cube are attached further down as they are
        // created.
        skyboxController = GetOrAddUI<SkyboxController>();
        skyboxController.appManager = appManager;
        skyboxController.paintEngine = paintEngine;
        skyboxController.layerManager = layerManager;
        skyboxController.statusBar = statusBar;
        skyboxController.builder = skyboxBuilder;
        skyboxController.interiorView = interiorView;
        // Hand the creation wizard its Skybox controller.
        if (newProjectWindow != null)
            newProjectWindow.skybox = skyboxController;

        // The horizon painter only needs layers and a status bar. The controller gets a reference
        // to it right away.
        skyHorizonPainter = GetOrAddUI<SkyHorizonPainter>();
        skyHorizonPainter.layerManager = layerManager;
        skyHorizonPainter.statusBar = statusBar;
        skyboxController.horizonPainter = skyHorizonPainter;

        skyboxControlsPanel = GetOrAddUI<SkyboxControlsPanel>();
        skyboxControlsPanel.skybox = skyboxController;
        skyboxControlsPanel.horizonPainter = skyHorizonPainter;
        skyboxControlsPanel.viewportGuide = skyboxViewportGuide;
        // The camera is the Camera component on the orbit camera's object, or null when there is
        // no orbit camera.
        skyboxControlsPanel.viewCamera = orbitCam != null
            ? orbitCam.GetComponent<Camera>() : null;
        // Copying from the panel after it is set gives the interior view and the controls panel
        // the same camera, null included.
        interiorView.viewCamera = skyboxControlsPanel.viewCamera;

        // The platform dialog is only reachable through the skybox controller.
        skyboxPlatformDialog = GetOrAddUI<SkyboxPlatformDialog>();
        skyboxController.platformDialog = skyboxPlatformDialog;

        // The skybox exporter has the same dependencies as the clothing exporter, with the skybox
        // controller in place of the avatar.
        skyboxExporter = GetOrAddUI<SkyboxExporter>();
        skyboxExporter.paintEngine = paintEngine;
        skyboxExporter.layerManager = layerManager;
        skyboxExporter.layeredExporter = layeredExporter;
        skyboxExporter.textureExporter = textureExporter;
        skyboxExporter.skybox = skyboxController;
        skyboxExporter.statusBar = statusBar;

        // Sky-layer import helper.
        var skyboxLayerImporter = GetOrAddUI<SkyboxLayerImporter>();
        // The importer adds sky layers through the layer manager and reads the skybox controller
        // for its context.
        skyboxLayerImporter.layerManager = layerManager;
        skyboxLayerImporter.skybox = skyboxController;
        skyboxLayerImporter.statusBar = statusBar;

        // Reference cube.
        var skyboxReferenceCube = GetOrAddUI<SkyboxReferenceCube>();
        skyboxReferenceCube.skybox = skyboxController;
        skyboxReferenceCube.statusBar = statusBar;
        skyboxController.referenceCube = skyboxReferenceCube;

        // These panel links come last because the exporter, importer and reference cube do not
        // exist until the lines above.
        skyboxControlsPanel.exporter = skyboxExporter;
        skyboxControlsPanel.layerImporter = skyboxLayerImporter;
        skyboxControlsPanel.referenceCube = skyboxReferenceCube;
    }

    private void SetupCutLayerBakers(PaintEngine paintEngine, LayerManager layerManager,
        TextureExporter textureExporter, StatusBarController statusBar, MeshBakeRasterizer meshBakeRasterizer,
        AOSeamDilator aoSeamDilator, HemisphereTracer hemisphereTracer,
        HemisphereTraceCache hemisphereTraceCache)
    {
            // AddBackend is used here, not GetOrAdd, so in shared mode each call of this method
            // puts another AO baker on appObj. The aoBaker field always holds the newest one.
            aoBaker = AddBackend<AmbientOcclusionBaker>();
            aoBaker.appManager = appManager;
            aoBaker.paintEngine = paintEngine;
            aoBaker.layerManager = layerManager;
            aoBaker.textureExporter = textureExporter;
            aoBaker.rasterizer = meshBakeRasterizer;
            aoBaker.seamDilator = aoSeamDilator;
            aoBaker.tracer = hemisphereTracer;
            aoBaker.traceCache = hemisphereTraceCache;

            // Like the AO baker, the lighting baker uses AddBackend and shares the mesh rasterizer
            // passed in.
            lightingBaker = AddBackend<LightingBaker>();
            lightingBaker.appManager = appManager;
            lightingBaker.paintEngine = paintEngine;
            lightingBaker.layerManager = layerManager;
            lightingBaker.rasterizer = meshBakeRasterizer;

            // Edge Wear needs only paintEngine + layerManager + appManager.
            edgeWearBaker = GetOrAddBackend<EdgeWearBaker>();
            // Edge wear is rasterizer-free: it gets only the engine, layers and app manager, plus
            // the breakup noise further down.
            edgeWearBaker.paintEngine = paintEngine;
            edgeWearBaker.layerManager = layerManager;
            edgeWearBaker.appManager = appManager;

            // Edge Angle shares the same dependency set.
            edgeAngleBaker = GetOrAddBackend<EdgeAngleBaker>();
            // The edge angle baker gets only the engine and layer manager.
            edgeAngleBaker.paintEngine = paintEngine;
            edgeAngleBaker.layerManager = layerManager;

            // Shared ray batcher for the ray-cast bakes (Thickness, Bent Normals).
            bakeRayBatch = GetOrAddBackend<BakeRayBatch>();

            // Extra maps: Position, World-space Normals, ID, Thickness and
            // Bent Normals, all sharing the rasterizer and TextureExporter.
            // Thickness + Bent Normals also get the shared BakeRayBatch.
            positionMapBaker = GetOrAddBackend<PositionMapBaker>();
            // These five bakers are created first so the array below can hold them all as the
            // MeshMapBaker base type.
            worldSpaceNormalBaker = GetOrAddBackend<WorldSpaceNormalBaker>();
            idMapBaker = GetOrAddBackend<IdMapBaker>();
            thicknessBaker = GetOrAddBackend<ThicknessBaker>();
            bentNormalBaker = GetOrAddBackend<BentNormalBaker>();
            // Typing the array as MeshMapBaker lets one loop assign the five fields they all
            // share, instead of repeating the assignments per baker.
            var extraBakers = new MeshMapBaker[]
            {
                positionMapBaker,
                worldSpaceNormalBaker,
                idMapBaker,
                thicknessBaker,
                bentNormalBaker,
            };
            foreach (var b in extraBakers)
            {
                b.appManager = appManager;
                b.paintEngine = paintEngine;
                b.layerManager = layerManager;
                b.rasterizer = meshBakeRasterizer;
                b.textureExporter = textureExporter;
            }
            // Ray batching is set after the loop because only the thickness and bent-normal bakers
            // take a rayBatch. All of them get the one BakeRayBatch created above.
            thicknessBaker.rayBatch = bakeRayBatch;
            bentNormalBaker.rayBatch = bakeRayBatch;

            // Sandpaper Mask.
            sandpaperBaker = GetOrAddBackend<SandpaperBaker>();
            // Sandpaper gets only the engine and layers here. Its breakup noise is attached just
            // below.
            sandpaperBaker.paintEngine = paintEngine;
            sandpaperBaker.layerManager = layerManager;

            // Shared breakup-noise owner. AO/EdgeWear/Sandpaper each get a
            // reference; its Inspector Breakup panel is built ONCE below.
            breakupNoise = GetOrAddBackend<BakeBreakupNoise>();
            // One BakeBreakupNoise instance is shared, so a change to its settings affects the AO,
            // edge wear and sandpaper bakers, and the wear and grime bakers wired later.
            aoBaker.breakup = breakupNoise;
            edgeWearBaker.breakup = breakupNoise;
            sandpaperBaker.breakup = breakupNoise;

            // Curvature/Convexity + Wear Mask: the curvature classification
            // is shared by the wear, grime and normal-debug bakers below.
            curvatureBaker = GetOrAddBackend<CurvatureBaker>();
            // This single curvature baker is read by the convexity map, the wear, grime and
            // normal-debug bakers, the mask input cache and the groove flow tool.
            curvatureBaker.appManager = appManager;
            curvatureBaker.paintEngine = paintEngine;
            curvatureBaker.layerManager = layerManager;
            curvatureBaker.rasterizer = meshBakeRasterizer;

            // Low-poly convexity map, built from the shared curvature baker.
            sandingConvexityMap = GetOrAddBackend<SandingConvexityMap>();
            sandingConvexityMap.paintEngine = paintEngine;
            sandingConvexityMap.layerManager = layerManager;
            // The convexity map gets the shared curvature baker rather than computing curvature
            // itself.
            sandingConvexityMap.curvatureBaker = curvatureBaker;
            // Wire the Sanding tool's convexity-mode source now that the map
            // exists.
            if (sandTool != null)
                sandTool.convexityMap = sandingConvexityMap;

            wearMaskBaker = GetOrAddBackend<WearMaskBaker>();
            // The wear mask combines curvature, seam dilation, breakup noise and the rasterizer.
            // The grime baker below takes the identical set.
            wearMaskBaker.appManager = appManager;
            wearMaskBaker.paintEngine = paintEngine;
            wearMaskBaker.layerManager = layerManager;
            wearMaskBaker.curvatureBaker = curvatureBaker;
            wearMaskBaker.seamDilator = aoSeamDilator;
            wearMaskBaker.breakup = breakupNoise;
            wearMaskBaker.rasterizer = meshBakeRasterizer;

            // Grime/Corrosion Mask: sibling to Smart Wear.
            grimeMaskBaker = GetOrAddBackend<GrimeMaskBaker>();
            // The grime baker gets the same six dependencies as the wear mask baker.
            grimeMaskBaker.appManager = appManager;
            grimeMaskBaker.paintEngine = paintEngine;
            grimeMaskBaker.layerManager = layerManager;
            grimeMaskBaker.curvatureBaker = curvatureBaker;
            grimeMaskBaker.seamDilator = aoSeamDilator;
            grimeMaskBaker.breakup = breakupNoise;
            grimeMaskBaker.rasterizer = meshBakeRasterizer;

            // Normal Debug Mask: depends only on the already-shared
            // curvatureBaker output.
            normalDebugBaker = GetOrAddBackend<NormalDebugBaker>();
            // The normal-debug baker gets curvature and seam dilation but no breakup noise or
            // rasterizer.
            normalDebugBaker.appManager = appManager;
            normalDebugBaker.paintEngine = paintEngine;
            normalDebugBaker.layerManager = layerManager;
            normalDebugBaker.curvatureBaker = curvatureBaker;
            normalDebugBaker.seamDilator = aoSeamDilator;

            // exactly ONE instance of the shared input cache.
            var maskGenCache = GetOrAddBackend<MaskGenInputCache>();
            // The mask input cache bundles the rasterizer, curvature baker and ray batch. The
            // runner and the generator window both read it.
            maskGenCache.appManager = appManager;
            maskGenCache.paintEngine = paintEngine;
            maskGenCache.layerManager = layerManager;
            maskGenCache.rasterizer = meshBakeRasterizer;
            maskGenCache.curvatureBaker = curvatureBaker;
            maskGenCache.rayBatch = bakeRayBatch;

            var maskGenRunner = GetOrAddBackend<MaskGeneratorRunner>();
            // The runner reads its inputs from the cache above and writes through the layer
            // manager.
            maskGenRunner.cache = maskGenCache;
            maskGenRunner.layerManager = layerManager;
            // The shared Input Preview host (one Raw Map View, shared by all
            // producers).
            maskGenRunner.rawMapView = GetOrAddBackend<RawMapView>();
            // TWO CurvatureMaskGenerators: the same component, its direction
            // picked by its mode, so the Curvature and Convexity presets are
            // two instances of one algorithm.
            var curvatureGen = AddBackend<CurvatureMaskGenerator>();  // mode = CURVATURE
            // AddBackend, not GetOrAdd, is what yields two separate components. In shared mode
            // GetOrAdd would return the curvature instance again, and setting mode 1 would turn
            // the curvature preset into convexity.
            curvatureGen.mode = 0;
            var convexityGen = AddBackend<CurvatureMaskGenerator>();   // mode = CONVEXITY
            convexityGen.mode = 1;
            // The array order becomes the runner's list order, so the curvature generator is at
            // index 0 and convexity at index 1.
            var maskGenerators = new MaskGenerator[]
            {
                curvatureGen,
                convexityGen,
                GetOrAddBackend<OcclusionMaskGenerator>(),
                GetOrAddBackend<EdgeWearMaskGenerator>(),
                GetOrAddBackend<DirtMaskGenerator>(),
                GetOrAddBackend<DirectionMaskGenerator>(),
                GetOrAddBackend<PositionMaskGenerator>(),
                GetOrAddBackend<ThicknessMaskGenerator>(),
                GetOrAddBackend<LightMaskGenerator>(),
                GetOrAddBackend<NoiseMaskGenerator>(),
                GetOrAddBackend<GroundDirtMaskGenerator>(),
                GetOrAddBackend<DrippingRustMaskGenerator>(),
                GetOrAddBackend<FiberGlassEdgeWearMaskGenerator>(),
                GetOrAddBackend<Distance3DMaskGenerator>(),
                GetOrAddBackend<UVBorderDistanceMaskGenerator>(),
                GetOrAddBackend<UVRandomMaskGenerator>(),
                GetOrAddBackend<AutoStitcherMaskGenerator>(),
                GetOrAddBackend<MaskEditorGenerator>(),
            };
            // Clearing first means the list ends up holding exactly these 18 generators in this
            // order, whatever it held before.
            maskGenRunner.generators.Clear();
            for (int i = 0; i < maskGenerators.Length; i++)
            {
                // Each generator gets a back-reference to the runner that holds it, so the link
                // goes both ways.
                maskGenerators[i].runner = maskGenRunner;
                maskGenRunner.generators.Add(maskGenerators[i]);
            }
            generatorWindow = GetOrAddUI<GeneratorWindow>();
            // The window gets the same runner and cache instances the generators use, so it works
            // on their shared state.
            generatorWindow.runner = maskGenRunner;
            generatorWindow.cache = maskGenCache;
            generatorWindow.layerManager = layerManager;
            generatorWindow.statusBar = statusBar;
            generatorWindow.bakeProgress = bakeProgressDialog;
            // Restore the Generator Window's saved preferences before the
            // panels below are built.
            generatorWindow.ApplySavedPreferences();

            // AO panel.
            aoPanel = GetOrAddUI<AmbientOcclusionPanel>();
            // Each bake panel gets its baker, the layer manager, the status bar and the shared
            // progress dialog. Its region window is attached further down.
            aoPanel.aoBaker = aoBaker;
            aoPanel.layerManager = layerManager;
            aoPanel.statusBar = statusBar;
            aoPanel.bakeProgress = bakeProgressDialog;

            // EdgeWear panel.
            edgeWearPanel = GetOrAddUI<EdgeWearPanel>();
            edgeWearPanel.edgeWearBaker = edgeWearBaker;
            edgeWearPanel.layerManager = layerManager;
            edgeWearPanel.statusBar = statusBar;
            edgeWearPanel.bakeProgress = bakeProgressDialog;

            // EdgeAngle panel.
            edgeAnglePanel = GetOrAddUI<EdgeAnglePanel>();
            edgeAnglePanel.edgeAngleBaker = edgeAngleBaker;
            edgeAnglePanel.layerManager = layerManager;
            edgeAnglePanel.statusBar = statusBar;
            edgeAnglePanel.bakeProgress = bakeProgressDialog;

            // Smart-wear panel.
            smartWearPanel = GetOrAddUI<SmartWearPanel>();
            // The smart-wear panel also holds the normal-debug baker, and further down both the
            // smart-wear and grime region windows.
            smartWearPanel.wearBaker = wearMaskBaker;
            smartWearPanel.layerManager = layerManager;
            smartWearPanel.statusBar = statusBar;
            smartWearPanel.normalDebugBaker = normalDebugBaker;
            smartWearPanel.bakeProgress = bakeProgressDialog;

            // Breakup noise owns its OWN Inspector panel, built ONCE here.
            breakupPanel = GetOrAddUI<BakeBreakupPanel>();
            // The breakup panel is the only UI that edits the shared noise. The bakers only hold
            // references to it.
            breakupPanel.noise = breakupNoise;

            bakeQualityDialog = GetOrAddUI<BakeQualityDialogController>();
            // The quality dialog is tied only to the lighting baker.
            bakeQualityDialog.lightingBaker = lightingBaker;
            bakeQualityDialog.statusBar = statusBar;

            // Bake Region windows: AO, Edge Wear, Smart Wear and Grime each
            // get their own region window, wired to their panel.
            bakeRegionWindow = GetOrAddUI<BakeRegionWindow>();
            // Each region window gets its baker, the usual panel dependencies, the app manager and
            // the orbit camera.
            bakeRegionWindow.aoBaker = aoBaker;
            bakeRegionWindow.layerManager = layerManager;
            bakeRegionWindow.statusBar = statusBar;
            bakeRegionWindow.bakeProgress = bakeProgressDialog;
            bakeRegionWindow.appManager = appManager;
            bakeRegionWindow.orbitCamera = orbitCam;
            // As in skybox setup, the view camera is null when orbitCam is missing. Each region
            // window repeats the same lookup.
            bakeRegionWindow.viewCamera = orbitCam != null
                ? orbitCam.GetComponent<Camera>() : null;
            // Linking the panel to its window lets the AO panel open its region window.
            aoPanel.bakeRegionWindow = bakeRegionWindow;

            edgeWearRegionWindow = GetOrAddUI<BakeEdgeWearRegionWindow>();
            edgeWearRegionWindow.edgeWearBaker = edgeWearBaker;
            edgeWearRegionWindow.layerManager = layerManager;
            edgeWearRegionWindow.statusBar = statusBar;
            edgeWearRegionWindow.bakeProgress = bakeProgressDialog;
            edgeWearRegionWindow.appManager = appManager;
            edgeWearRegionWindow.orbitCamera = orbitCam;
            edgeWearRegionWindow.viewCamera = orbitCam != null
                ? orbitCam.GetComponent<Camera>() : null;
            // The edge wear panel is linked to its own region window in the same way.
            edgeWearPanel.bakeRegionWindow = edgeWearRegionWindow;

            smartWearRegionWindow = GetOrAddUI<SmartWearRegionWindow>();
            smartWearRegionWindow.wearBaker = wearMaskBaker;
            smartWearRegionWindow.layerManager = layerManager;
            smartWearRegionWindow.statusBar = statusBar;
            smartWearRegionWindow.bakeProgress = bakeProgressDialog;
            smartWearRegionWindow.appManager = appManager;
            smartWearRegionWindow.orbitCamera = orbitCam;
            smartWearRegionWindow.viewCamera = orbitCam != null
                ? orbitCam.GetComponent<Camera>() : null;
            // The smart-wear panel gets its own region window.
            smartWearPanel.bakeRegionWindow = smartWearRegionWindow;

            grimeRegionWindow = GetOrAddUI<GrimeRegionWindow>();
            grimeRegionWindow.grimeBaker = grimeMaskBaker;
            grimeRegionWindow.layerManager = layerManager;
            grimeRegionWindow.statusBar = statusBar;
            grimeRegionWindow.bakeProgress = bakeProgressDialog;
            grimeRegionWindow.appManager = appManager;
            grimeRegionWindow.orbitCamera = orbitCam;
            grimeRegionWindow.viewCamera = orbitCam != null
                ? orbitCam.GetComponent<Camera>() : null;
            // There is no grime panel here: the grime region window hangs off the smart-wear panel
            // as a second window.
            smartWearPanel.grimeRegionWindow = grimeRegionWindow;
    }

    private void SetupCutHighPolyBake(PaintEngine paintEngine, LayerManager layerManager,
        StatusBarController statusBar, ColliderBaker colliderBaker,
        MeshBakeRasterizer meshBakeRasterizer, AOSeamDilator aoSeamDilator,
        ModelImporter modelImporter)
    {
            // Normal Bake panel: normal map + height map via MeshBakeManager.
            normalBakePanel = GetOrAddUI<NormalBakePanel>();
            // The normal bake panel starts with only the status bar and progress dialog. Its bake
            // manager, source and baker are attached after they are built.
            normalBakePanel.statusBar = statusBar;
            normalBakePanel.bakeProgress = bakeProgressDialog;

            // Heavy-bake confirm dialog.
            heavyBakeConfirmDialog = GetOrAddUI<HeavyBakeConfirmDialogController>();
            // The panel holds the heavy-bake confirmation dialog.
            normalBakePanel.heavyConfirm = heavyBakeConfirmDialog;

            highPolyBakeSource = GetOrAddBackend<HighPolyBakeSource>();
            highPolyBakeSource.appManager = appManager;
            // appManager is read here with no null check, so it must be set before this method
            // runs.
            highPolyBakeSource.lodResolver = appManager.lodResolver;

            // The projector is held only by the bake manager, not stored in a field.
            var projector = GetOrAddBackend<HighPolyProjector>();

            normalMapBaker = GetOrAddBackend<NormalMapBaker>();
            // Seam dilation grows the baked data across UV seams.
            normalMapBaker.seamDilator = aoSeamDilator;

            meshBakeManager = GetOrAddBackend<MeshBakeManager>();
            meshBakeManager.appManager = appManager;
            meshBakeManager.paintEngine = paintEngine;
            meshBakeManager.layerManager = layerManager;
            // The manager brings together the high-poly source, projector, shared rasterizer,
            // normal baker and collider baker to run the bake.
            meshBakeManager.bakeSource = highPolyBakeSource;
            meshBakeManager.projector = projector;
            meshBakeManager.rasterizer = meshBakeRasterizer;
            meshBakeManager.normalBaker = normalMapBaker;
            meshBakeManager.colliderBaker = colliderBaker;
            meshBakeManager.statusBar = statusBar;

            heightMapBaker = GetOrAddBackend<HeightMapBaker>();
            heightMapBaker.layerManager = layerManager;
            heightMapBaker.appManager = appManager;
            // The height baker's exporter comes from appManager.textureExporter, not from a
            // parameter.
            heightMapBaker.textureExporter = appManager.textureExporter;
            // Share the same seam pad as the normal map baker.
            heightMapBaker.seamPadPixels = normalMapBaker.seamPadPixels;
            // The bake manager gets the height baker as well as the normal baker.
            meshBakeManager.heightBaker = heightMapBaker;

            // The Bent Normal baker shares NormalMapBaker.
            if (bentNormalBaker != null)
                bentNormalBaker.normalBaker = normalMapBaker;

            // The panel gets the same manager, source and normal baker instances used above.
            normalBakePanel.bakeManager = meshBakeManager;
            normalBakePanel.bakeSource = highPolyBakeSource;
            normalBakePanel.normalBaker = normalMapBaker;

            // Rebuild the bake-source list on every model load and LOD change.
            modelImporter.OnModelLoaded += (_) => highPolyBakeSource.RefreshSources();
            // lodResolver may be null, and then only model loads trigger a refresh. Each call of
            // this method adds one more handler to both events.
            if (appManager.lodResolver != null)
                appManager.lodResolver.OnLODsChanged += highPolyBakeSource.RefreshSources;
    }
    private void SetupCutGhostTool(MeshGhoster meshGhoster, PaintInputBlocker inputBlocker,
        UIDocument uiDoc, ToolsPanel toolsPanel)
    {
        // The overlay is bound to the mesh ghoster right after it is created, before the ghost
        // tool gets a reference to it.
        ghostMarkOverlay = GetOrAddBackend<GhostMarkOverlay>();
        ghostMarkOverlay.Initialize(meshGhoster);

        ghostSaveDialog = GetOrAddUI<GhostSaveController>();

        ghostTool = GetOrAddUI<GhostToolController>();
        ghostTool.appManager = appManager;
        // orbitCam is dereferenced here with no null check, so it must exist before this runs.
        ghostTool.viewCamera = orbitCam.GetComponent<Camera>();
        ghostTool.ghoster = meshGhoster;
        ghostTool.orbitCamera = orbitCam;
        ghostTool.paintInputBlocker = inputBlocker;
        ghostTool.uiDocument = uiDoc;
        ghostTool.toolsPanel = toolsPanel;
        ghostTool.markOverlay = ghostMarkOverlay;
        ghostTool.saveDialog = ghostSaveDialog;
        // The tools panel and ghost tool point at each other, and the panel also gets the ghoster
        // directly.
        toolsPanel.ghostTool = ghostTool;
        toolsPanel.ghoster = meshGhoster;

        // Cursor wireframe.
        ghostCursor = GetOrAddUI<GhostCursor>();
        // The cursor follows the ghost tool and takes its size settings from the decalSettings
        // field, not from a parameter.
        ghostCursor.viewCamera = orbitCam.GetComponent<Camera>();
        ghostCursor.ghostTool = ghostTool;
        ghostCursor.brushSettings = decalSettings;

        // Lasso.
        var lassoSelect = GetOrAddUI<LassoSelectController>();
        // The lasso shares the UI document, input blocker, ghoster and orbit camera with the ghost
        // tool. The tool holds the lasso's only stored reference.
        lassoSelect.uiDocument = uiDoc;
        lassoSelect.paintInputBlocker = inputBlocker;
        lassoSelect.ghoster = meshGhoster;
        lassoSelect.orbitCamera = orbitCam;
        ghostTool.lassoSelect = lassoSelect;
    }
    private void SetupCutMultiverseBrush(PaintEngine paintEngine, LayerManager layerManager,
        PaintInputBlocker inputBlocker, UIDocument uiDoc, ToolsPanel toolsPanel,
        DecalSettings decalSettings, DecalBrushController decalBrush)
    {
        // New multi-direction brush.
        multiverseBrush = GetOrAddUI<MultiverseBrushController>();
        multiverseBrush.appManager = appManager;
        // As in the ghost setup, orbitCam must be non-null here.
        multiverseBrush.viewCamera = orbitCam.GetComponent<Camera>();
        multiverseBrush.paintEngine = paintEngine;
        multiverseBrush.layerManager = layerManager;
        multiverseBrush.orbitCamera = orbitCam;
        multiverseBrush.paintInputBlocker = inputBlocker;
        multiverseBrush.uiDocument = uiDoc;
        multiverseBrush.brushSettings = decalSettings;
        // The seam-fix brush is the decal brush passed in, so the two brushes share one brush
        // controller.
        multiverseBrush.seamFixBrush = decalBrush;
        toolsPanel.multiverseBrush = multiverseBrush;
        // The occluder, correlation cache and view capture come from fields of this class that
        // this method does not set, so they can be null here.
        multiverseBrush.occluder = multiverseOccluder;
        multiverseBrush.corrCache = multiverseCorrCache;
        multiverseBrush.viewCapture = referenceViewCapture;

        // Hover overlay reacting to the Multiverse Brush.
        multiverseHover = AddBackend<MultiverseHoverOverlay>();
        // The hover overlay uses AddBackend, so in shared mode each call adds another one to
        // appObj.
        multiverseHover.paintEngine = paintEngine;
        multiverseHover.layerManager = layerManager;
        multiverseHover.brush = multiverseBrush;
        multiverseHover.viewCamera = orbitCam.GetComponent<Camera>();
        toolsPanel.multiverseHover = multiverseHover;

        // Multi-cluster paint-blob cursor overlay.
        if (multiverseCursorOverlay != null)
        {
            // The cursor overlay is optional. It is only linked to the brush and settings when the
            // field is already set.
            multiverseCursorOverlay.multiverseBrush = multiverseBrush;
            multiverseCursorOverlay.brushSettings = decalSettings;
        }
    }

    private void SetupCutGrooveFlow(PaintEngine paintEngine, LayerManager layerManager,
        PaintInputBlocker inputBlocker, UIDocument uiDoc, DecalSettings decalSettings)
    {
        // Groove Flowmap Paint tool.
        grooveFlowTool = GetOrAddUI<GrooveFlowController>();
        // The groove flow tool gets the same camera, input and UI setup as the other brush tools.
        // orbitCam must be non-null.
        grooveFlowTool.appManager = appManager;
        grooveFlowTool.viewCamera = orbitCam.GetComponent<Camera>();
        grooveFlowTool.paintEngine = paintEngine;
        grooveFlowTool.layerManager = layerManager;
        grooveFlowTool.orbitCamera = orbitCam;
        grooveFlowTool.paintInputBlocker = inputBlocker;
        grooveFlowTool.uiDocument = uiDoc;
        grooveFlowTool.settings = decalSettings;
        // Passing true lets the search find an inactive decal compositor too. If there is none,
        // compositor is null.
        grooveFlowTool.compositor = FindObjectOfType<DecalCompositor>(true);
        // curvatureBaker is null unless SetupCutLayerBakers ran earlier. dirtBaker is taken as the
        // field holds it when this runs.
        grooveFlowTool.curvatureBaker = curvatureBaker;
        grooveFlowTool.dirtBaker = dirtBaker;
        grooveFlowTool.bakeProgress = bakeProgressDialog;

        // Option bar.
        grooveFlowOptionBar = GetOrAddUI<GrooveFlowOptionBar>();
        grooveFlowOptionBar.uiDocument = uiDoc;
        grooveFlowOptionBar.grooveFlow = grooveFlowTool;
        // The tool and its option bar point at each other.
        grooveFlowTool.optionBar = grooveFlowOptionBar;

        // Preview overlay.
        grooveFlowPreview = GetOrAddUI<GrooveFlowPreviewOverlay>();
        grooveFlowPreview.paintEngine = paintEngine;
        grooveFlowPreview.layerManager = layerManager;
        grooveFlowPreview.viewCamera = orbitCam.GetComponent<Camera>();
        grooveFlowPreview.paintInputBlocker = inputBlocker;
        grooveFlowPreview.grooveFlow = grooveFlowTool;
        // The tool and its preview overlay also point at each other.
        grooveFlowTool.preview = grooveFlowPreview;

        // seedFillTool is dereferenced with no null check, so it must exist before this method
        // runs.
        seedFillTool.grooveFlow = grooveFlowTool;
    }
}
