/*
 * Wires up the app's painting modes. Each Setup method fetches its components through GetOrAddUI
 * and hands them the services it was given (paint engine, layer manager, status bar, UI document).
 * It also hands them fields of this class such as appManager, layeredExporter,
 * resolutionChoiceDialog and orbitCam. Many pairs are linked both ways, so a controller and its
 * tool, bar, guide or exporter can reach each other once setup ends. Most modes also register
 * their main controller on newProjectWindow when it exists, and the UV panel gains export buttons
 * placed just before its save button. Two coroutines can then import a test model from a
 * configured path after an optional delay.
 */
using TriLibCore;

using System.Collections;
using System.Collections.Generic;
using JalnoNor.Fabric;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Auto-builds the full app (scene objects + UI overlays) at runtime.
/// Put this on a temporary GameObject in your empty scene and press Play.
/// </summary>
public partial class TestSceneSetup : MonoBehaviour
{
    /// <summary>
    /// Builds three groups in one pass: the classic Roblox avatar kit, the R15 kit with dynamic
    /// head, and grass cards. The R15 block reuses headBuilder, templateGuide and the dynamicHead
    /// field from the blocks above it, so it has to stay after them. When uvSaveBtn is null or has
    /// no parent, every component is still wired and only the panel buttons are skipped.
    /// </summary>
    private void SetupCutAvatarKitsAndGrass(PaintEngine paintEngine, LayerManager layerManager, TextureExporter textureExporter, StatusBarController statusBar, Button uvSaveBtn)
    {
        // Roblox rig + template guide + animation builder + avatar controller + Roblox PNG exporter.
        RobloxRigBuilder rigBuilder = GetOrAddUI<RobloxRigBuilder>();
        RobloxTemplateGuide templateGuide = GetOrAddUI<RobloxTemplateGuide>();
        RobloxAnimationBuilder animationBuilder = GetOrAddUI<RobloxAnimationBuilder>();
        // Kept in a field; this same instance is handed to newProjectWindow, the Roblox exporter
        // and the export dialog below.
        robloxAvatar = GetOrAddUI<RobloxAvatarController>();
        robloxAvatar.appManager = appManager;
        robloxAvatar.paintEngine = paintEngine;
        robloxAvatar.layerManager = layerManager;
        // submeshVisibilityController is read from this class as it stands at call time, so
        // whatever it holds now is what the avatar keeps.
        robloxAvatar.submeshVisibility = submeshVisibilityController;
        robloxAvatar.statusBar = statusBar;
        robloxAvatar.rigBuilder = rigBuilder;
        robloxAvatar.templateGuide = templateGuide;
        robloxAvatar.animationBuilder = animationBuilder;
        // newProjectWindow is optional; when it is null the avatar is still fully wired, just not
        // registered there.
        if (newProjectWindow != null) newProjectWindow.robloxAvatar = robloxAvatar;

        // Dynamic head builder + controller.
        RobloxDynamicHeadBuilder headBuilder = GetOrAddUI<RobloxDynamicHeadBuilder>();
        dynamicHead = GetOrAddUI<RobloxDynamicHeadController>();
        dynamicHead.appManager = appManager;
        dynamicHead.paintEngine = paintEngine;
        dynamicHead.layerManager = layerManager;
        dynamicHead.statusBar = statusBar;
        dynamicHead.headBuilder = headBuilder;
        if (newProjectWindow != null) newProjectWindow.dynamicHead = dynamicHead;

        // The exporter and the export dialog are both pointed at robloxAvatar, so the dialog and
        // the export work on one avatar instance.
        RobloxClothingExporter rbxExporter = GetOrAddUI<RobloxClothingExporter>();
        rbxExporter.paintEngine = paintEngine;
        rbxExporter.layerManager = layerManager;
        rbxExporter.layeredExporter = layeredExporter;
        rbxExporter.textureExporter = textureExporter;
        rbxExporter.avatar = robloxAvatar;
        rbxExporter.statusBar = statusBar;
        robloxExportDialog = GetOrAddUI<RobloxExportDialogController>();
        robloxExportDialog.exporter = rbxExporter;
        robloxExportDialog.avatar = robloxAvatar;
        robloxExportDialog.statusBar = statusBar;

        // UV panel: add a "Roblox..." button next to Export PNG.
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            // The lambda reads the robloxExportDialog field when clicked, not when the button is
            // created, so the null check sees the field's value at click time.
            Button robloxBtn = new Button(() => { if (robloxExportDialog != null) robloxExportDialog.Show(); });
            robloxBtn.name = "uv-roblox-btn";
            robloxBtn.text = "Roblox...";
            robloxBtn.tooltip = "Export the painted avatar as a Roblox Shirt / Pants / T-Shirt PNG";
            robloxBtn.AddToClassList("uv-nav-btn");
            // Inserting at the save button's own index puts the new button directly before it and
            // shifts the save button one slot right. Example: save at index 3, so robloxBtn takes
            // 3 and save moves to 4.
            int insertIdx = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(insertIdx, robloxBtn);
        }

        // Phase 5: R15 rig + template guide + animation builder + avatar controller + R15 PNG exporter.
        RobloxR15RigBuilder r15RigBuilder = GetOrAddUI<RobloxR15RigBuilder>();
        // The R15 rig reuses the head builder created for the dynamic head above instead of
        // getting a second one.
        r15RigBuilder.headBuilder = headBuilder;
        RobloxR15Guide r15Guide = GetOrAddUI<RobloxR15Guide>();
        // The R15 guide is given the classic templateGuide, so both kits share one guide instance.
        r15Guide.templateGuide = templateGuide;
        RobloxR15AnimationBuilder r15AnimBuilder = GetOrAddUI<RobloxR15AnimationBuilder>();
        r15Avatar = GetOrAddUI<RobloxR15AvatarController>();
        r15Avatar.appManager = appManager;
        r15Avatar.paintEngine = paintEngine;
        r15Avatar.layerManager = layerManager;
        r15Avatar.submeshVisibility = submeshVisibilityController;
        r15Avatar.statusBar = statusBar;
        r15Avatar.rigBuilder = r15RigBuilder;
        r15Avatar.r15Guide = r15Guide;
        r15Avatar.animationBuilder = r15AnimBuilder;
        // Reads the dynamicHead field assigned earlier in this method, so this line must stay
        // after that assignment.
        r15Avatar.dynamicHead = dynamicHead;
        if (newProjectWindow != null) newProjectWindow.r15Avatar = r15Avatar;
        // r15Exporter shares layeredExporter and textureExporter with the classic exporter, and
        // both use the same paint engine and layer manager.
        r15Exporter = GetOrAddUI<RobloxR15Exporter>();
        r15Exporter.paintEngine = paintEngine;
        r15Exporter.layerManager = layerManager;
        r15Exporter.layeredExporter = layeredExporter;
        r15Exporter.textureExporter = textureExporter;
        r15Exporter.avatar = r15Avatar;
        r15Exporter.statusBar = statusBar;
        r15ExportDialog = GetOrAddUI<RobloxR15ExportDialogController>();
        r15ExportDialog.exporter = r15Exporter;
        r15ExportDialog.avatar = r15Avatar;
        r15ExportDialog.statusBar = statusBar;

        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            Button r15Btn = new Button(() => { if (r15ExportDialog != null) r15ExportDialog.Show(); });
            r15Btn.name = "uv-roblox-r15-btn";
            r15Btn.text = "Roblox R15...";
            r15Btn.tooltip = "Export the painted R15 avatar: Shirt / Pants PNG, head face texture, or a 15-part body kit";
            r15Btn.AddToClassList("uv-nav-btn");
            // IndexOf is taken again because the classic button already moved the save button.
            // Continuing the example, save is at 4, r15Btn goes to 4 and save to 5, so the row
            // reads Roblox..., Roblox R15..., then the save button.
            int insertIdxR15 = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            uvSaveBtn.parent.Insert(insertIdxR15, r15Btn);
        }

        // Phase 6: grass card builder + controller + exporter.
        GrassCardBuilder grassBuilder = GetOrAddUI<GrassCardBuilder>();
        GrassCardGuide grassGuide = GetOrAddUI<GrassCardGuide>();
        grassController = GetOrAddUI<GrassController>();
        grassController.appManager = appManager;
        grassController.paintEngine = paintEngine;
        grassController.layerManager = layerManager;
        grassController.statusBar = statusBar;
        grassController.builder = grassBuilder;
        grassController.guide = grassGuide;
        // Grass takes the shared resolutionChoiceDialog; neither the classic nor the R15 avatar
        // controller above is given one.
        grassController.resolutionDialog = resolutionChoiceDialog;
        if (newProjectWindow != null) newProjectWindow.grass = grassController;
        // There are two exporters. grassExporter backs the OBJ and PNG buttons directly, while
        // grassSetExporter is reached only through grassExportDialog.
        grassExporter = GetOrAddUI<GrassExporter>();
        grassExporter.paintEngine = paintEngine;
        grassExporter.layerManager = layerManager;
        grassExporter.layeredExporter = layeredExporter;
        grassExporter.textureExporter = textureExporter;
        grassExporter.grass = grassController;
        grassExporter.builder = grassBuilder;
        grassExporter.statusBar = statusBar;
        grassSetExporter = GetOrAddUI<GrassCardSetExporter>();
        grassSetExporter.paintEngine = paintEngine;
        grassSetExporter.layerManager = layerManager;
        grassSetExporter.layeredExporter = layeredExporter;
        grassSetExporter.textureExporter = textureExporter;
        grassSetExporter.grass = grassController;
        grassSetExporter.builder = grassBuilder;
        grassSetExporter.statusBar = statusBar;
        grassExportDialog = GetOrAddUI<GrassExportDialogController>();
        grassExportDialog.setExporter = grassSetExporter;
        grassExportDialog.grassController = grassController;
        grassExportDialog.builder = grassBuilder;
        grassExportDialog.statusBar = statusBar;

        // Wind motion.
        grassWind = GetOrAddUI<GrassWind>();
        // Wind gets the same builder and controller; the settings panel below then receives this
        // wind instance, so grassWind must be fetched before the panel is wired.
        grassWind.builder = grassBuilder;
        grassWind.grass = grassController;

        // Settings window.
        grassSettingsPanel = GetOrAddUI<GrassSettingsPanel>();
        grassSettingsPanel.grass = grassController;
        grassSettingsPanel.builder = grassBuilder;
        grassSettingsPanel.wind = grassWind;

        // UV panel: Grass OBJ + Grass PNG buttons.
        if (uvSaveBtn != null && uvSaveBtn.parent != null)
        {
            Button meshBtn = new Button(() => { if (grassExporter != null) grassExporter.ExportCardMesh(); });
            meshBtn.name = "uv-grass-mesh-btn";
            meshBtn.text = "Grass OBJ...";
            meshBtn.tooltip = "Export the grass card mesh as OBJ + MTL for the selected engine";
            meshBtn.AddToClassList("uv-nav-btn");

            Button texBtn = new Button(() => { if (grassExporter != null) grassExporter.ExportTexture(); });
            texBtn.name = "uv-grass-texture-btn";
            texBtn.text = "Grass PNG...";
            texBtn.tooltip = "Export the painted grass card as a transparent cutout PNG";
            texBtn.AddToClassList("uv-nav-btn");

            Button setBtn = new Button(() => { if (grassExportDialog != null) grassExportDialog.Show(); });
            setBtn.name = "uv-grass-set-btn";
            setBtn.text = "Grass Set...";
            setBtn.tooltip = "Export the grass card as a full texture set for the selected engine";
            setBtn.AddToClassList("uv-nav-btn");

            // With save at 5 from the earlier example, mesh goes to 5, then texture to 5, then set
            // to 5, and the save button ends at 8.
            int insertIdxG = uvSaveBtn.parent.IndexOf(uvSaveBtn);
            // The buttons go in at the same index, and each later insert pushes the earlier ones
            // right. On screen they read set, texture, mesh. Swap these calls to swap their order.
            uvSaveBtn.parent.Insert(insertIdxG, meshBtn);
            uvSaveBtn.parent.Insert(insertIdxG, texBtn);
            uvSaveBtn.parent.Insert(insertIdxG, setBtn);
        }
    }

    /// <summary>
    /// Wires the spherical panorama mode. A canvas builder, the fit dialog, a flat view and the
    /// orbit camera all go to the painter controller, and seam tools are exposed through a tools
    /// panel.
    /// </summary>
    private void SetupCutSpherical(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar)
    {
        // Spherical panorama builder + controller + flat view + panorama seam tools.
        JalnoNor.SpherePainter.SphereCanvasBuilder sphereBuilder = GetOrAddUI<JalnoNor.SpherePainter.SphereCanvasBuilder>();
        sphereBuilder.runValidateOnStart = false; // shape round-trip sweep stays opt-in for the test scene
        panoramaFitDialog = GetOrAddUI<JalnoNor.SpherePainter.PanoramaFitDialog>();
        sphericalPainter = GetOrAddUI<JalnoNor.SpherePainter.SphericalPainterController>();
        // panoramaFitDialog is both kept in a field and given to the controller, so one dialog
        // instance is shared.
        sphericalPainter.fitDialog = panoramaFitDialog;
        sphericalPainter.appManager = appManager;
        sphericalPainter.paintEngine = paintEngine;
        sphericalPainter.layerManager = layerManager;
        sphericalPainter.statusBar = statusBar;
        sphericalPainter.builder = sphereBuilder;
        // orbitCam is read at call time; if it is still null here, the controller keeps null.
        sphericalPainter.orbitCamera = orbitCam;
        JalnoNor.SpherePainter.PanoramaFlatView flatView = GetOrAddUI<JalnoNor.SpherePainter.PanoramaFlatView>();
        flatView.paintEngine = paintEngine;
        // The flat view gets only the paint engine, and the controller is the side that holds the
        // link between them.
        sphericalPainter.flatView = flatView;
        JalnoNor.SpherePainter.PanoramaSeamTools seamTools = GetOrAddUI<JalnoNor.SpherePainter.PanoramaSeamTools>();
        // The chain runs panel to seam tools to spherical controller; the panel gets no direct
        // link to the controller.
        seamTools.spherical = sphericalPainter;
        seamTools.layerManager = layerManager;
        seamTools.paintEngine = paintEngine;
        seamTools.statusBar = statusBar;
        panoramaToolsPanel = GetOrAddUI<JalnoNor.SpherePainter.PanoramaToolsPanel>();
        panoramaToolsPanel.tools = seamTools;
        if (newProjectWindow != null) newProjectWindow.spherical = sphericalPainter;
    }

    /// <summary>
    /// Wires the fabric mode around one FabricController that collects settings, animator, look,
    /// stage props and exporter. The animator, look and exporter also get a link back to the
    /// controller.
    /// </summary>
    private void SetupFabric(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar, UIDocument uiDoc)
    {
        // Fabric settings + controller.
        FabricSettings fabricSettings = GetOrAddUI<FabricSettings>();
        fabricController = GetOrAddUI<FabricController>();
        fabricController.appManager = appManager;
        fabricController.paintEngine = paintEngine;
        fabricController.layerManager = layerManager;
        fabricController.statusBar = statusBar;
        fabricController.resolutionDialog = resolutionChoiceDialog;
        fabricController.settings = fabricSettings;
        fabricController.layeredExporter = layeredExporter;
        // Null-guarded so that when appManager is absent the controller simply gets no collider
        // baker; this is the only appManager check in this method.
        fabricController.colliderBaker = appManager != null ? appManager.colliderBaker : null;
        fabricController.uiDocument = uiDoc;
        fabricController.orbitCamera = orbitCam;

        // Animator.
        FabricAnimator fabricAnimator = GetOrAddUI<FabricAnimator>();
        fabricAnimator.controller = fabricController;
        // Two-way link: the animator knows the controller and the controller knows the animator.
        // Look and exporter follow the same pattern below, while stage props are linked one way
        // only.
        fabricController.animator = fabricAnimator;

        // Material look.
        FabricLook fabricLook = GetOrAddUI<FabricLook>();
        fabricLook.controller = fabricController;
        fabricController.look = fabricLook;

        // Stage props.
        FabricStageProps fabricProps = GetOrAddUI<FabricStageProps>();
        fabricController.props = fabricProps;

        // Exporter.
        FabricExporter fabricExporter = GetOrAddUI<FabricExporter>();
        // The fabric exporter gets layeredExporter and layerManager but no paint engine or status
        // bar, unlike the grass and Roblox exporters.
        fabricExporter.controller = fabricController;
        fabricExporter.layeredExporter = layeredExporter;
        fabricExporter.layerManager = layerManager;
        fabricController.exporter = fabricExporter;
        if (newProjectWindow != null) newProjectWindow.fabric = fabricController;
    }

    /// <summary>
    /// Wires the planet mode: a controller with settings and atmosphere, an options popup, a paint
    /// tool and an option bar, then hooks the tool into the caller's planetTools panel. planetTools
    /// is dereferenced without a null check, so the caller must pass a real panel.
    /// </summary>
    private void SetupPlanet(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar,
                             UIDocument uiDoc, ToolsPanel planetTools, PaintInputBlocker inputBlocker)
    {
        // Planet settings + controller + atmosphere.
        JalnoNor.Planet.PlanetSettings planetSettings = GetOrAddUI<JalnoNor.Planet.PlanetSettings>();
        JalnoNor.Planet.PlanetController planetController = GetOrAddUI<JalnoNor.Planet.PlanetController>();
        planetController.appManager = appManager;
        planetController.paintEngine = paintEngine;
        planetController.layerManager = layerManager;
        planetController.statusBar = statusBar;
        planetController.resolutionDialog = resolutionChoiceDialog;
        planetController.settings = planetSettings;
        // The atmosphere is fetched inline and kept only on the controller; nothing else in this
        // method refers to it.
        planetController.atmosphere = GetOrAddUI<JalnoNor.Planet.PlanetAtmosphere>();

        // Tool options popup + paint tool + option bar.
        JalnoNor.Planet.PlanetOptionsPanel planetOptions = GetOrAddUI<JalnoNor.Planet.PlanetOptionsPanel>();
        planetOptions.uiDocument = uiDoc;
        planetOptions.controller = planetController;
        planetOptions.settings = planetSettings;
        // The options panel's own tool link is filled in further down, once the tool and bar
        // exist.
        planetController.optionsPanel = planetOptions;
        JalnoNor.Planet.PlanetTool planetTool = GetOrAddUI<JalnoNor.Planet.PlanetTool>();
        planetTool.controller = planetController;
        planetTool.optionsPanel = planetOptions;
        planetTool.paintInputBlocker = inputBlocker;
        planetTool.statusBar = statusBar;
        JalnoNor.Planet.PlanetOptionBar planetBar = GetOrAddUI<JalnoNor.Planet.PlanetOptionBar>();
        planetBar.uiDocument = uiDoc;
        planetBar.tool = planetTool;
        planetBar.controller = planetController;
        planetBar.settings = planetSettings;
        planetBar.optionsPanel = planetOptions;
        // Tool, bar and options panel each need the others, so the loop is closed only after all
        // three are fetched: the tool learns its bar and the options panel learns its tool.
        planetTool.optionBar = planetBar;
        planetOptions.tool = planetTool;
        // The controller and the caller's tools panel point at each other, and the panel's
        // planetTool slot makes the planet tool reachable from that panel.
        planetController.toolsPanel = planetTools;
        planetTools.planetTool = planetTool;
        if (newProjectWindow != null) newProjectWindow.planet = planetController;
    }

    /// <summary>
    /// Roller needs only a controller with its settings, resolution dialog and UI document; no
    /// tool, bar or exporter is wired for it here.
    /// </summary>
    private void SetupRoller(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar, UIDocument uiDoc)
    {
        // Roller settings + controller.
        JalnoNor.Roller.RollerSettings rollerSettings = GetOrAddUI<JalnoNor.Roller.RollerSettings>();
        JalnoNor.Roller.RollerController rollerController = GetOrAddUI<JalnoNor.Roller.RollerController>();
        rollerController.appManager = appManager;
        rollerController.paintEngine = paintEngine;
        rollerController.layerManager = layerManager;
        rollerController.statusBar = statusBar;
        rollerController.resolutionDialog = resolutionChoiceDialog;
        rollerController.settings = rollerSettings;
        rollerController.uiDocument = uiDoc;
        if (newProjectWindow != null) newProjectWindow.roller = rollerController;
    }

    /// <summary>
    /// Follows the planet setup plus a light preview, and ornamentTools is also handed to the bar
    /// and options panel, not just the controller. As with planet, ornamentTools is dereferenced
    /// without a null check.
    /// </summary>
    private void SetupOrnament(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar,
                               UIDocument uiDoc, ToolsPanel ornamentTools, PaintInputBlocker inputBlocker)
    {
        JalnoNor.Ornament.OrnamentSettings ornamentSettings = GetOrAddUI<JalnoNor.Ornament.OrnamentSettings>();
        JalnoNor.Ornament.OrnamentController ornamentController = GetOrAddUI<JalnoNor.Ornament.OrnamentController>();
        ornamentController.appManager = appManager;
        ornamentController.paintEngine = paintEngine;
        ornamentController.layerManager = layerManager;
        ornamentController.statusBar = statusBar;
        ornamentController.resolutionDialog = resolutionChoiceDialog;
        ornamentController.settings = ornamentSettings;
        ornamentController.lightPreview = GetOrAddUI<JalnoNor.Ornament.OrnamentLightPreview>();
        JalnoNor.Ornament.OrnamentOptionsPanel ornamentOptions = GetOrAddUI<JalnoNor.Ornament.OrnamentOptionsPanel>();
        ornamentOptions.uiDocument = uiDoc;
        ornamentOptions.controller = ornamentController;
        ornamentOptions.settings = ornamentSettings;
        ornamentController.optionsPanel = ornamentOptions;
        JalnoNor.Ornament.OrnamentTool ornamentTool = GetOrAddUI<JalnoNor.Ornament.OrnamentTool>();
        ornamentTool.controller = ornamentController;
        ornamentTool.optionsPanel = ornamentOptions;
        ornamentTool.paintInputBlocker = inputBlocker;
        ornamentTool.statusBar = statusBar;
        JalnoNor.Ornament.OrnamentOptionBar ornamentBar = GetOrAddUI<JalnoNor.Ornament.OrnamentOptionBar>();
        ornamentBar.uiDocument = uiDoc;
        ornamentBar.tool = ornamentTool;
        ornamentBar.controller = ornamentController;
        ornamentBar.settings = ornamentSettings;
        ornamentBar.optionsPanel = ornamentOptions;
        // Bar, options panel and controller all get the same ornamentTools, and it points back at
        // the tool, so each side can reach the others.
        ornamentBar.toolsPanel = ornamentTools;
        ornamentTool.optionBar = ornamentBar;
        ornamentOptions.tool = ornamentTool;
        ornamentOptions.toolsPanel = ornamentTools;
        ornamentController.toolsPanel = ornamentTools;
        ornamentTools.ornamentTool = ornamentTool;
        if (newProjectWindow != null) newProjectWindow.ornament = ornamentController;
    }

    /// <summary>
    /// Runs only when both polytoriaAvatar and polyTools exist; otherwise it returns before
    /// fetching anything, so no Polytoria options, tool or bar are created. Unlike the other setups
    /// it takes no paint engine and registers nothing on newProjectWindow.
    /// </summary>
    private void SetupPolytoriaTool(StatusBarController statusBar, UIDocument uiDoc,
                                    ToolsPanel polyTools, PaintInputBlocker inputBlocker)
    {
        if (polytoriaAvatar == null || polyTools == null) return;
        // Prefers the catalog already on the avatar, otherwise searches the scene including
        // inactive objects because of the true argument. If neither yields one, bodies is null and
        // that null goes to the options panel, tool and bar.
        PolytoriaBodyCatalog bodies = polytoriaAvatar.catalog != null ? polytoriaAvatar.catalog : FindObjectOfType<PolytoriaBodyCatalog>(true);
        PolytoriaOptionsPanel polyOptions = GetOrAddUI<PolytoriaOptionsPanel>();
        polyOptions.uiDocument = uiDoc;
        polyOptions.avatar = polytoriaAvatar;
        polyOptions.bodies = bodies;
        PolytoriaTool polyTool = GetOrAddUI<PolytoriaTool>();
        polyTool.avatar = polytoriaAvatar;
        // polytoriaExporter is read from this class's field as it stands at call time.
        polyTool.exporter = polytoriaExporter;
        polyTool.bodies = bodies;
        polyTool.optionsPanel = polyOptions;
        polyTool.paintInputBlocker = inputBlocker;
        polyTool.statusBar = statusBar;
        polyTool.toolsPanel = polyTools;
        PolytoriaOptionBar polyBar = GetOrAddUI<PolytoriaOptionBar>();
        polyBar.uiDocument = uiDoc;
        polyBar.tool = polyTool;
        polyBar.avatar = polytoriaAvatar;
        polyBar.bodies = bodies;
        polyBar.optionsPanel = polyOptions;
        polyTool.optionBar = polyBar;
        polyOptions.tool = polyTool;
        // The avatar gets its tool here, closing the avatar-tool loop alongside the tool-bar and
        // tool-options links.
        polytoriaAvatar.tool = polyTool;
        polyTools.polytoriaTool = polyTool;
    }

    /// <summary>
    /// Wires the leaf mode: a controller with settings, a backdrop, an outline overlay and an
    /// outline tool, each linked back to the controller, with the overlay and tool also pointing at
    /// each other. Unlike planet and ornament, no tools panel is passed in.
    /// </summary>
    private void SetupLeaf(PaintEngine paintEngine, LayerManager layerManager, StatusBarController statusBar,
                           UIDocument uiDoc, PaintInputBlocker inputBlocker)
    {
        JalnoNor.Leaf.LeafSettings leafSettings = GetOrAddUI<JalnoNor.Leaf.LeafSettings>();
        JalnoNor.Leaf.LeafController leafController = GetOrAddUI<JalnoNor.Leaf.LeafController>();
        leafController.appManager = appManager;
        leafController.paintEngine = paintEngine;
        leafController.layerManager = layerManager;
        leafController.statusBar = statusBar;
        leafController.resolutionDialog = resolutionChoiceDialog;
        leafController.settings = leafSettings;
        leafController.uiDocument = uiDoc;
        leafController.orbitCamera = orbitCam;
        JalnoNor.Leaf.LeafBackdrop leafBackdrop = GetOrAddUI<JalnoNor.Leaf.LeafBackdrop>();
        leafBackdrop.controller = leafController;
        leafController.backdrop = leafBackdrop;
        JalnoNor.Leaf.LeafOutlineOverlay leafOverlay = GetOrAddUI<JalnoNor.Leaf.LeafOutlineOverlay>();
        leafOverlay.uiDocument = uiDoc;
        leafOverlay.controller = leafController;
        leafController.overlay = leafOverlay;
        JalnoNor.Leaf.LeafOutlineTool leafTool = GetOrAddUI<JalnoNor.Leaf.LeafOutlineTool>();
        leafTool.controller = leafController;
        leafTool.appManager = appManager;
        // The Camera is looked up on the orbit camera's own GameObject; it is null when orbitCam
        // is null or that object has no Camera component.
        leafTool.viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : null;
        leafTool.paintEngine = paintEngine;
        leafTool.orbitCamera = orbitCam;
        leafTool.paintInputBlocker = inputBlocker;
        leafTool.uiDocument = uiDoc;
        leafTool.statusBar = statusBar;
        leafTool.overlay = leafOverlay;
        leafOverlay.tool = leafTool;
        leafController.tool = leafTool;
        if (newProjectWindow != null) newProjectWindow.leaf = leafController;
    }

    /// <summary>
    /// Wires the icon builder: one surface builder shared by the controller and preview window,
    /// plus an exporter, a size menu, an option bar and the preview. The option bar receives the
    /// size menu, and the controller is given the bar and preview last, after both are wired.
    /// </summary>
    private void SetupIconBuilder(PaintEngine paintEngine, LayerManager layerManager,
                                  TextureExporter textureExporter, StatusBarController statusBar)
    {
        IconSurfaceBuilder iconSurface = GetOrAddUI<IconSurfaceBuilder>();
        iconBuilder = GetOrAddUI<IconBuilderController>();
        iconBuilder.appManager = appManager;
        iconBuilder.paintEngine = paintEngine;
        iconBuilder.layerManager = layerManager;
        iconBuilder.layeredExporter = layeredExporter;
        iconBuilder.statusBar = statusBar;
        iconBuilder.builder = iconSurface;
        if (newProjectWindow != null) newProjectWindow.iconBuilder = iconBuilder;
        iconExporter = GetOrAddUI<IconExporter>();
        // The exporter is given the icon controller rather than the paint engine or layer manager.
        iconExporter.icon = iconBuilder;
        iconExporter.textureExporter = textureExporter;
        iconExporter.statusBar = statusBar;
        iconSizeMenu = GetOrAddUI<IconSizeMenu>();
        iconSizeMenu.controller = iconBuilder;
        iconOptionBar = GetOrAddUI<IconOptionBar>();
        iconOptionBar.controller = iconBuilder;
        iconOptionBar.sizeMenu = iconSizeMenu;
        iconPreviewWindow = GetOrAddUI<IconPreviewWindow>();
        iconPreviewWindow.controller = iconBuilder;
        iconPreviewWindow.builder = iconSurface;
        iconPreviewWindow.orbitCamera = orbitCam;
        iconBuilder.optionBar = iconOptionBar;
        iconBuilder.previewWindow = iconPreviewWindow;
    }

    /// <summary>
    /// Waits, then imports the OBJ at fastObjPath through appManager. The delay is clamped, so a
    /// negative setting counts as zero, and with zero nothing is yielded before the import.
    /// </summary>
    private IEnumerator LoadFastObjAfterDelay(ModelImporter modelImporter)
    {
        // Give Unity a frame or two to finish bootstrapping UI/components.
        float delay = Mathf.Max(0f, fastObjLoadDelaySeconds);
        if (delay > 0f) yield return new WaitForSeconds(delay);

        // The importer is only checked for null here; the load itself goes through appManager.
        if (modelImporter == null) yield break;

        // Strips outer whitespace, then surrounding double quotes, so a pasted value like `
        // "model.obj" ` becomes model.obj. Whitespace that sat inside the quotes stays, so `"
        // a.obj"` becomes ` a.obj`.
        string path = fastObjPath.Trim().Trim('"');
        // An empty or all-whitespace path ends the coroutine without importing anything.
        if (string.IsNullOrEmpty(path)) yield break;

        Debug.Log("[TestSceneSetup] Starting fast OBJ import: " + path);

        // Reduce unrelated startup work for the test path if needed.
        appManager.autoNormalizeHeight = false;
        appManager.groundModelOnImport = false;

        appManager.LoadModelFromPath(path);
    }

    /// <summary>
    /// Same flow as the OBJ loader, using the same fastObjLoadDelaySeconds delay, but it reads
    /// lwoTestPath and leaves autoNormalizeHeight and groundModelOnImport as they are.
    /// </summary>
    private IEnumerator LoadLwoAfterDelay(ModelImporter modelImporter)
    {
        // Give Unity a frame or two to finish bootstrapping UI/components.
        float delay = Mathf.Max(0f, fastObjLoadDelaySeconds);
        if (delay > 0f) yield return new WaitForSeconds(delay);

        if (modelImporter == null) yield break;

        string path = lwoTestPath.Trim().Trim('"');
        if (string.IsNullOrEmpty(path)) yield break;

        Debug.Log("[TestSceneSetup] Starting native LWO import: " + path);

        appManager.LoadModelFromPath(path);
    }
}
