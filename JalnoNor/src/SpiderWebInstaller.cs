using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Puts the whole tool together: the store, the tool and its overlay, the option
/// bar and its panel, the project sync, the look and the coat brush.
///
/// Everything is built and wired before it is handed over.
/// </summary>
public class SpiderWebInstaller : MonoBehaviour
{
    public SpiderWebStore store;
    public SpiderWebTool tool;
    public SpiderWebOverlay overlay;
    public SpiderWebOptionBar optionBar;
    public SpiderWebOptionsPanel optionsPanel;
    public SpiderWebProjectSync projectSync;

    /// <summary>
    /// Returns the tool's one installer: returns the existing one if the tool was
    /// already wired, or builds a new GameObject, parents it, and calls Wire.
    /// </summary>
    public static SpiderWebInstaller Install(
        Transform parent,
        UIDocument uiDoc,
        ModelImporter modelImporter,
        OrbitCamera orbitCam,
        PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility,
        StatusBarController statusBar,
        ModeController modeController
        )
    {
        // The tool's pieces live on one GameObject. If it is already wired,
        // that one is returned as it is.
        SpiderWebInstaller existing = FindObjectOfType<SpiderWebInstaller>(true);
        // An existing installer that is not yet wired is reused and wired, not replaced, so only
        // one holder exists.
        if (existing != null && existing.wired)
        {
            return existing;
        }

        SpiderWebInstaller installer = existing;
        if (installer == null)
        {
            GameObject holder = new GameObject("SpiderWeb");
            installer = holder.AddComponent<SpiderWebInstaller>();
        }

        if (parent != null)
        {
            // Reparenting keeps the local transform because worldPositionStays is false.
            installer.transform.SetParent(parent, false);
        }

        installer.Wire(uiDoc, modelImporter, orbitCam, inputBlocker, submeshVisibility, statusBar, modeController);
        return installer;
    }
    public WebLook look;
    public WebCoatBrush coatBrush;
    public bool wired;

    public void Wire(
        UIDocument uiDoc,
        ModelImporter modelImporter,
        OrbitCamera orbitCam,
        PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility,
        StatusBarController statusBar,
        ModeController modeController
        )
    {
        // Calling Wire twice would add a second set of every component.
        if (wired)
        {
            return;
        }

        // Everything is added to this one GameObject, so removing it takes the whole tool with it.
        GameObject home = gameObject;
        store = home.AddComponent<SpiderWebStore>();
        tool = home.AddComponent<SpiderWebTool>();
        overlay = home.AddComponent<SpiderWebOverlay>();
        optionBar = home.AddComponent<SpiderWebOptionBar>();
        optionsPanel = home.AddComponent<SpiderWebOptionsPanel>();
        projectSync = home.AddComponent<SpiderWebProjectSync>();
        look = home.AddComponent<WebLook>();
        coatBrush = home.AddComponent<WebCoatBrush>();
        coatBrush.tool = tool;
        // The brush needs the paint engine that already exists in the scene.
        coatBrush.paintEngine = FindObjectOfType<PaintEngine>(true);

        // One theme lookup is shared by the overlay, option bar and panel.
        UIThemeController theme = FindObjectOfType<UIThemeController>(true);

        tool.uiDocument = uiDoc;
        tool.store = store;
        tool.overlay = overlay;
        tool.optionBar = optionBar;
        tool.optionsPanel = optionsPanel;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = modelImporter;
        tool.submeshVisibility = submeshVisibility;
        tool.statusBar = statusBar;
        tool.toolsPanel = FindObjectOfType<ToolsPanel>(true);
        tool.look = look;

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
        // An explicit mode controller wins; otherwise one is searched for in the scene.
        optionsPanel.modeController =
            modeController != null ? modeController : FindObjectOfType<ModeController>(true);

        projectSync.projectManager = FindObjectOfType<ProjectManager>(true);
        projectSync.modelImporter = modelImporter;
        projectSync.store = store;
        projectSync.tool = tool;

        // Set last, so a wiring that throws partway is not taken as done by Install.
        wired = true;
    }
}
