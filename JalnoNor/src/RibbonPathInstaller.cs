// The project's installer of the shared ribbon-path (track) pieces that the circle-track and mecha-line tools build on.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds the track tool with its store, brush library, baker (with fill renderer, fill
/// owners, kit builder, piece lock and steep reach), undo, stay-on-surface helper, overlay, option bar (with its Kit
/// and Tick Marks sections), see-through alpha and project sync on one object and wires them to each
/// other and to the app's components. <see cref="Install"/> reuses a wired installer already
/// in the scene, so repeated installs never add a second set.
/// </summary>
public class RibbonPathInstaller : MonoBehaviour
{
    public RibbonPathTool tool;
    public RibbonPathStore store;
    public RibbonBrushLibrary library;
    public RibbonPathBaker baker;
    public RibbonPathFillRenderer fill;
    public RibbonPathFillOwners fillOwners;
    public RibbonPathUndo undo;
    public RibbonPathStayOnSurface stayOnSurface;
    public RibbonPathOverlay overlay;
    public RibbonPathProjectSync projectSync;
    public RibbonPathOptionBar optionBar;
    public bool wired;

    public static RibbonPathInstaller Install(Transform parent, UIDocument uiDoc, PaintEngine paintEngine, LayerManager layerManager,
        ModelImporter modelImporter, OrbitCamera orbitCam, PaintInputBlocker inputBlocker, StatusBarController statusBar,
        ToolsPanel toolsPanel, SubmeshVisibilityController submeshVisibility)
    {
        RibbonPathInstaller existing = Object.FindObjectOfType<RibbonPathInstaller>(true);
        if (existing != null && existing.wired) return existing;
        RibbonPathInstaller i = existing != null ? existing : new GameObject("RibbonPath").AddComponent<RibbonPathInstaller>();
        if (parent != null) i.transform.SetParent(parent, false);
        i.Wire(uiDoc, paintEngine, layerManager, modelImporter, orbitCam, inputBlocker, statusBar, toolsPanel, submeshVisibility);
        return i;
    }

    public void Wire(UIDocument uiDoc, PaintEngine paintEngine, LayerManager layerManager, ModelImporter modelImporter,
        OrbitCamera orbitCam, PaintInputBlocker inputBlocker, StatusBarController statusBar, ToolsPanel toolsPanel,
        SubmeshVisibilityController submeshVisibility)
    {
        if (wired) return;
        store = Add<RibbonPathStore>();
        library = Add<RibbonBrushLibrary>();
        fill = Add<RibbonPathFillRenderer>();
        fillOwners = Add<RibbonPathFillOwners>();
        stayOnSurface = Add<RibbonPathStayOnSurface>();
        stayOnSurface.submeshVisibility = submeshVisibility;

        baker = Add<RibbonPathBaker>();
        baker.paintEngine = paintEngine;
        baker.layerManager = layerManager;
        baker.store = store;
        baker.library = library;
        baker.fill = fill;
        baker.fillOwners = fillOwners;
        baker.kit = Add<RibbonKitBuilder>();
        baker.kit.library = library;
        baker.pieceLock = Add<PathPieceLock>();
        baker.pieceLock.paintEngine = paintEngine;
        baker.pieceLock.submeshVisibility = submeshVisibility;
        baker.steepReach = Add<RibbonSteepReach>();
        baker.steepReach.pieceLock = baker.pieceLock;

        tool = Add<RibbonPathTool>();
        tool.uiDocument = uiDoc;
        tool.store = store;
        tool.baker = baker;
        tool.library = library;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = modelImporter;
        tool.submeshVisibility = submeshVisibility;
        tool.stayOnSurface = stayOnSurface;
        tool.statusBar = statusBar;
        tool.paintEngine = paintEngine;
        tool.toolsPanel = toolsPanel;

        undo = Add<RibbonPathUndo>();
        undo.tool = tool;
        undo.store = store;
        undo.baker = baker;
        undo.paintEngine = paintEngine;
        tool.undo = undo;

        overlay = Add<RibbonPathOverlay>();
        overlay.uiDocument = uiDoc;
        overlay.tool = tool;
        tool.overlay = overlay;

        projectSync = Add<RibbonPathProjectSync>();
        projectSync.projectManager = Object.FindObjectOfType<ProjectManager>(true);
        projectSync.modelImporter = modelImporter;
        projectSync.store = store;
        projectSync.baker = baker;
        projectSync.undo = undo;
        projectSync.library = library;
        optionBar = Add<RibbonPathOptionBar>();
        optionBar.uiDocument = uiDoc;
        optionBar.theme = FindObjectOfType<UIThemeController>(true);
        optionBar.tool = tool;
        tool.optionBar = optionBar;
        // The Kit and Tick Marks sections join the sidebar page, which is built on the first Track pick.
        optionBar.kitPanel = Add<RibbonKitPanel>();
        optionBar.kitPanel.tool = tool;
        optionBar.kitPanel.library = library;
        optionBar.kitPanel.theme = optionBar.theme;
        TickMarksBrushMaker tickMaker = Add<TickMarksBrushMaker>();
        tickMaker.library = library;
        tickMaker.store = store;
        tickMaker.tool = tool;
        optionBar.tickPanel = Add<TickMarksPanel>();
        optionBar.tickPanel.tool = tool;
        optionBar.tickPanel.maker = tickMaker;
        optionBar.tickPanel.theme = optionBar.theme;

        RibbonPathTrackAlpha trackAlpha = Add<RibbonPathTrackAlpha>();
        trackAlpha.tool = tool;
        trackAlpha.store = store;
        trackAlpha.library = library;
        trackAlpha.baker = baker;
        trackAlpha.fill = fill;
        trackAlpha.fillOwners = fillOwners;
        trackAlpha.paintEngine = paintEngine;
        wired = true;
    }

    T Add<T>() where T : Component
    {
        T c = GetComponent<T>();
        return c != null ? c : gameObject.AddComponent<T>();
    }
}
