/*
 * Creates and connects the circle-track feature once per scene: a tool and its on-screen overlay
 * are added to one GameObject, and the tool gets the ribbon-path tool, store and overlay along
 * with the camera, input blocker, status bar and tools panel. It then listens for model loads and
 * tells the tool when a different model arrives.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Wires the circular-track feature: tool, overlay, status readout.
public class CircleTrackInstaller : MonoBehaviour
{
    public CircleTrackTool tool;
    public CircleTrackOverlay overlay;
    public ModelImporter modelImporter;
    public GameObject lastModel;
    public bool wired;

    public static CircleTrackInstaller Install(
        Transform parent, UIDocument uiDoc, RibbonPathInstaller track,
        ModelImporter modelImporter, OrbitCamera orbitCam,
        PaintInputBlocker inputBlocker, StatusBarController statusBar,
        ToolsPanel toolsPanel)
    {
        // The true argument also finds inactive instances; an already wired one is returned
        // unchanged.
        var existing = Object.FindObjectOfType<CircleTrackInstaller>(true);
        if (existing != null && existing.wired) return existing;
        var i = existing != null ? existing : new GameObject("CircleTrack").AddComponent<CircleTrackInstaller>();
        if (parent != null) i.transform.SetParent(parent, false);
        i.Wire(uiDoc, track, modelImporter, orbitCam, inputBlocker, statusBar, toolsPanel);
        return i;
    }

    public void Wire(
        UIDocument uiDoc, RibbonPathInstaller track, ModelImporter importer,
        OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        StatusBarController statusBar, ToolsPanel toolsPanel)
    {
        // Guards against adding a second tool and overlay and subscribing to OnModelLoaded twice.
        if (wired) return;
        modelImporter = importer;
        lastModel = importer != null ? importer.currentModel : null;

        tool = gameObject.AddComponent<CircleTrackTool>();
        tool.uiDocument = uiDoc;
        tool.ribbonTool = track != null ? track.tool : null;
        tool.store = track != null ? track.store : null;
        tool.overlay = track != null ? track.overlay : null;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = importer;
        tool.statusBar = statusBar;
        tool.toolsPanel = toolsPanel;

        overlay = gameObject.AddComponent<CircleTrackOverlay>();
        overlay.uiDocument = uiDoc;
        overlay.tool = tool;

        if (modelImporter != null) modelImporter.OnModelLoaded += OnModelLoaded;
        wired = true;
    }

    void OnModelLoaded(GameObject model)
    {
        // A reload of the same model object does not reset the tool.
        if (model == lastModel) return;
        lastModel = model;
        if (tool != null) tool.OnModelChanged();
    }

    void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= OnModelLoaded;
    }
}
