/*
 * Finds or creates one installer object, adds the eight Droplets components to it and cross-links
 * them. The tool gets the caller's scene references plus a ToolsPanel and PaintEngine found in the
 * scene. The overlay, option bar and options panel share the UI document, the tool and one theme.
 * Undo and project sync share the store and tool. Settings load before the store copies its glow
 * value, and a wired flag stops the wiring from running twice.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires the Droplets slice into the scene: adds its components to one
/// "Droplets" object and hands them the references they share.
///
/// Everything this slice needs but the caller does not hand over is found at
/// install time: ToolsPanel, PaintEngine, ProjectManager, UIThemeController.
/// </summary>
public class DropletInstaller : MonoBehaviour
{
    public DropletStore store;
    public DropletSettings settings;
    public DropletTool tool;
    public DropletOverlay overlay;
    public DropletOptionBar optionBar;
    public DropletOptionsPanel optionsPanel;
    public DropletProjectSync projectSync;
    public DropletUndo undo;
    /// <summary>
    /// Becomes true only as Wire's last step; Install and Wire both return early once it is true.
    /// </summary>
    public bool wired;

    /// <summary>Find-or-create a singleton child, wire it, return it.</summary>
    public static DropletInstaller Install(Transform parent, UIDocument uiDoc,
        ModelImporter modelImporter, OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility, StatusBarController statusBar,
        ModeController modeController)
    {
        // Passing true also searches inactive objects, so an inactive installer is reused rather
        // than duplicated.
        DropletInstaller installer = FindObjectOfType<DropletInstaller>(true);
        // An installer that is already wired comes back untouched and is not re-parented.
        if (installer != null && installer.wired) return installer;
        if (installer == null)
        {
            GameObject go = new GameObject("Droplets");
            installer = go.AddComponent<DropletInstaller>();
        }
        // Passing false keeps the object's local position, rotation and scale under the new
        // parent.
        if (parent != null) installer.transform.SetParent(parent, false);
        installer.Wire(uiDoc, modelImporter, orbitCam, inputBlocker, submeshVisibility, statusBar, modeController);
        return installer;
    }

    public void Wire(UIDocument uiDoc, ModelImporter modelImporter, OrbitCamera orbitCam,
        PaintInputBlocker inputBlocker, SubmeshVisibilityController submeshVisibility,
        StatusBarController statusBar, ModeController modeController)
    {
        // Without this guard a second call would add a second copy of every component.
        if (wired) return;

        GameObject go = gameObject;
        store = go.AddComponent<DropletStore>();
        settings = go.AddComponent<DropletSettings>();
        tool = go.AddComponent<DropletTool>();
        overlay = go.AddComponent<DropletOverlay>();
        optionBar = go.AddComponent<DropletOptionBar>();
        optionsPanel = go.AddComponent<DropletOptionsPanel>();
        projectSync = go.AddComponent<DropletProjectSync>();
        undo = go.AddComponent<DropletUndo>();

        // Theme may be null when the scene has none; it is handed on as is.
        UIThemeController theme = FindObjectOfType<UIThemeController>(true);

        // Must run before the store copies settings.glow below, or the store would take an
        // unloaded value.
        if (!settings.loaded) settings.Load();

        tool.uiDocument = uiDoc;
        tool.store = store;
        tool.settings = settings;
        tool.overlay = overlay;
        tool.optionBar = optionBar;
        tool.optionsPanel = optionsPanel;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = modelImporter;
        tool.submeshVisibility = submeshVisibility;
        tool.statusBar = statusBar;
        tool.toolsPanel = FindObjectOfType<ToolsPanel>(true);
        tool.paintEngine = FindObjectOfType<PaintEngine>(true);
        store.glow = settings.glow;

        overlay.uiDocument = uiDoc;
        overlay.tool = tool;
        overlay.theme = theme;
        optionBar.uiDocument = uiDoc;
        optionBar.tool = tool;
        optionBar.theme = theme;
        optionBar.optionsPanel = optionsPanel;
        optionsPanel.uiDocument = uiDoc;
        optionsPanel.tool = tool;
        optionsPanel.theme = theme;
        // A ModeController from the caller wins; only a null one triggers the scene search.
        optionsPanel.modeController = modeController != null ? modeController
            : FindObjectOfType<ModeController>(true);

        undo.store = store;
        undo.tool = tool;
        // Reuses the references already found for the tool instead of searching the scene again.
        undo.paintEngine = tool.paintEngine;
        undo.toolsPanel = tool.toolsPanel;

        projectSync.projectManager = FindObjectOfType<ProjectManager>(true);
        projectSync.modelImporter = modelImporter;
        projectSync.store = store;
        projectSync.tool = tool;
        projectSync.undo = undo;

        wired = true;
    }
}
