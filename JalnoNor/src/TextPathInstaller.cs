using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds the TEXT ON PATH tool under a parent transform. This installer is the only place that
/// names the TextPath* component types and does all of their typed construction and wiring.
///
/// Best-effort by design: the scene objects borrowed below (<c>UIThemeController</c>,
/// <c>ChannelWriteMask</c>, <c>ChannelLayerManager</c>, <c>SymmetrySettings</c>) are looked up
/// with <c>FindObjectOfType</c>; a missing one is simply left unassigned.
///
/// The parent holds a dedicated container GameObject named "TextPath" carrying every component.
/// </summary>
public class TextPathInstaller : MonoBehaviour
{
    // The component references are exposed so callers can reach the built tool's parts.
    public TextPathStore store;
    public TextPathStripRenderer strips;
    public TextPathBaker baker;
    public TextPathTool tool;
    public TextPathOverlay overlay;
    public TextPathHandles handles;
    public TextPathOptionBar optionBar;
    public TextPathStamper stamper;
    public TextPathUndo undo;

    /// <summary>
    /// Returns the installer living on the new "TextPath" container, never the parent.
    /// </summary>
    public static TextPathInstaller Install(Transform parent, UIDocument uiDoc,
        PaintEngine paintEngine, LayerManager layerManager, RuntimeFontLibrary fontLibrary,
        ModelImporter modelImporter, OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        SubmeshVisibilityController submeshVisibility, StatusBarController statusBar)
    {
        // The container is created and wired here; a null parent leaves it at the scene root, and
        // false keeps its local transform instead of preserving world placement.
        var go = new GameObject("TextPath");
        if (parent != null) go.transform.SetParent(parent, false);

        // Every part is added to the same GameObject, so destroying the container removes the
        // whole tool at once.
        var installer = go.AddComponent<TextPathInstaller>();
        var store = go.AddComponent<TextPathStore>();
        var strips = go.AddComponent<TextPathStripRenderer>();
        var baker = go.AddComponent<TextPathBaker>();
        var tool = go.AddComponent<TextPathTool>();
        var overlay = go.AddComponent<TextPathOverlay>();
        var handles = go.AddComponent<TextPathHandles>();
        var optionBar = go.AddComponent<TextPathOptionBar>();
        var stamper = go.AddComponent<TextPathStamper>();
        var undoRecorder = go.AddComponent<TextPathUndo>();

        // Theme borrow: handed to the overlay and the option bar below. The option bar also
        // receives the font library.
        var theme = Object.FindObjectOfType<UIThemeController>(true);

        strips.fontLibrary = fontLibrary;
        baker.paintEngine = paintEngine;
        baker.layerManager = layerManager;
        baker.strips = strips;
        baker.store = store;
        stamper.paintEngine = paintEngine;
        stamper.layerManager = layerManager;
        stamper.baker = baker;
        stamper.submeshVisibility = submeshVisibility;
        // These scene lookups may return null; the stamper receives whatever was found, including
        // inactive objects because of the true argument.
        stamper.writeMask = Object.FindObjectOfType<ChannelWriteMask>(true);
        stamper.channelLayers = Object.FindObjectOfType<ChannelLayerManager>(true);

        tool.uiDocument = uiDoc;
        tool.store = store;
        tool.baker = baker;
        tool.strips = strips;
        tool.overlay = overlay;
        tool.optionBar = optionBar;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = modelImporter;
        tool.submeshVisibility = submeshVisibility;
        tool.statusBar = statusBar;
        tool.paintEngine = paintEngine;
        tool.stamper = stamper;
        tool.handles = handles;
        // Tool and handles reference each other, as do tool and undo recorder; both sides must be
        // set or one direction stays null.
        handles.tool = tool;
        tool.undo = undoRecorder;
        undoRecorder.tool = tool;
        undoRecorder.store = store;
        undoRecorder.baker = baker;
        undoRecorder.paintEngine = paintEngine;
        // Symmetry support: best-effort borrow like everything else here; a missing scene
        // SymmetrySettings just leaves it unassigned.
        tool.symmetry = Object.FindObjectOfType<SymmetrySettings>(true);
        // The baker also points back at the tool, which is itself wired only after the tool
        // exists, so these fields are assigned before any component's Start runs.
        baker.tool = tool;

        overlay.uiDocument = uiDoc;
        overlay.tool = tool;
        overlay.theme = theme;
        optionBar.uiDocument = uiDoc;
        optionBar.tool = tool;
        optionBar.theme = theme;
        optionBar.fontLibrary = fontLibrary;

        // The returned installer exposes the same instances assigned above; the undo field holds
        // the recorder added as undoRecorder.
        installer.store = store;
        installer.strips = strips;
        installer.baker = baker;
        installer.tool = tool;
        installer.overlay = overlay;
        installer.handles = handles;
        installer.optionBar = optionBar;
        installer.stamper = stamper;
        installer.undo = undoRecorder;

        return installer;
    }
}
