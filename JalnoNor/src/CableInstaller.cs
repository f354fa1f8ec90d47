/*
 * Creates or reuses a single CableInstaller and wires up the cable feature on its GameObject. It
 * adds the ten cable components to that object, then sets their fields to point at each other and
 * at controllers that are either passed in or found in the scene. Install looks for an existing
 * installer, including inactive ones. If that installer is already wired it is returned untouched;
 * otherwise a "CablePipe" object is created when needed, reparented, and passed to Wire.
 */
using UnityEngine;

// Adds every cable component to one GameObject and wires them to each other and to
// the scene's existing controllers.
public class CableInstaller : MonoBehaviour
{
    public CableStore store;
    public CableTool tool;
    public CableOverlay overlay;
    public CableOptionBar optionBar;
    public CableOptionsPanel optionsPanel;
    public CableProjectSync projectSync;
    public CableLook look;
    public CableUndo undo;
    public CableAngleSnap angleSnap;
    public CableMapLoader mapLoader;

    // Set once Wire has run; later Install/Wire calls leave the setup as it is.
    public bool wired;

    public static CableInstaller Install(Transform parent, UnityEngine.UIElements.UIDocument uiDoc,
        ModelImporter modelImporter, OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility, StatusBarController statusBar,
        ModeController modeController)
    {
        // Passing true makes the search include inactive objects, so a disabled installer is
        // reused rather than duplicated.
        var found = Object.FindObjectOfType<CableInstaller>(true);
        if (found != null && found.wired) return found;

        var inst = found;
        if (inst == null)
        {
            var go = new GameObject("CablePipe");
            inst = go.AddComponent<CableInstaller>();
        }
        // worldPositionStays is false, so the object keeps its local position, rotation and scale
        // under the new parent.
        if (parent) inst.transform.SetParent(parent, false);
        inst.Wire(uiDoc, modelImporter, orbitCam, inputBlocker,
            submeshVisibility, statusBar, modeController);
        return inst;
    }

    public void Wire(UnityEngine.UIElements.UIDocument uiDoc, ModelImporter modelImporter,
        OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility, StatusBarController statusBar,
        ModeController modeController)
    {
        // Without this guard, a second call would add a duplicate of each component to the same
        // host.
        if (wired) return;

        // Every component lives on the installer's own GameObject, so they share its active state
        // and parent.
        var host = gameObject;
        store = host.AddComponent<CableStore>();
        tool = host.AddComponent<CableTool>();
        overlay = host.AddComponent<CableOverlay>();
        optionBar = host.AddComponent<CableOptionBar>();
        optionsPanel = host.AddComponent<CableOptionsPanel>();
        projectSync = host.AddComponent<CableProjectSync>();
        look = host.AddComponent<CableLook>();
        undo = host.AddComponent<CableUndo>();
        angleSnap = host.AddComponent<CableAngleSnap>();
        mapLoader = host.AddComponent<CableMapLoader>();
        mapLoader.tool = tool;
        mapLoader.look = look;

        // FindObjectOfType returns null when no theme exists; that null is handed unchanged to
        // overlay, optionBar and optionsPanel.
        var theme = FindObjectOfType<UIThemeController>(true);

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
        // The undo assignments below copy toolsPanel and paintEngine from tool, so these two
        // lookups must run first.
        tool.toolsPanel = FindObjectOfType<ToolsPanel>(true);
        tool.paintEngine = FindObjectOfType<PaintEngine>(true);
        tool.look = look;
        tool.projectSync = projectSync;
        tool.angleSnap = angleSnap;

        undo.store = store;
        undo.tool = tool;
        undo.paintEngine = tool.paintEngine;
        undo.toolsPanel = tool.toolsPanel;

        overlay.uiDocument = uiDoc;
        overlay.tool = tool;
        overlay.theme = theme;

        optionBar.uiDocument = uiDoc;
        optionBar.tool = tool;
        optionBar.theme = theme;
        optionBar.optionsPanel = optionsPanel;

        optionsPanel.uiDocument = uiDoc;
        optionsPanel.tool = tool;
        optionsPanel.mapLoader = mapLoader;
        optionsPanel.theme = theme;
        // A controller passed in takes precedence; the scene search is only a fallback.
        optionsPanel.modeController = modeController != null
            ? modeController : FindObjectOfType<ModeController>(true);

        projectSync.projectManager = FindObjectOfType<ProjectManager>(true);
        projectSync.modelImporter = modelImporter;
        projectSync.store = store;
        projectSync.tool = tool;

        // This is set only after every field is assigned, so later Install calls return this
        // instance as it is.
        wired = true;
    }
}
