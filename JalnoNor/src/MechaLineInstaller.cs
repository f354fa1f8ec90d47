using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Builds the MechaLine MVP — settings, MechaLine option bar and tool — and wires them into the
/// existing ribbon UI. WIRING ONLY: this object does not own models or materials. It reuses the
/// shared path stores, the existing <see cref="OutlineRibbonRenderer"/> editing overlay and
/// <see cref="RibbonPathTool"/> so every ribbon's editing behavior stays unchanged.
/// </summary>
public class MechaLineInstaller : MonoBehaviour
{
    // Exposed for the inspector so the setup tool / debugging can reach the built pieces.
    public MechaLineSettings settings;        // persisted truth (live MechaLine settings)
    public MechaLineBrushMaker brushMaker;    // the scratch settings target + brush library
    public MechaLineOptionBar optionBar;
    public MechaLineTool tool;                // glue: Ribbon Path mode + settings + option bar
    public MechaLineGuide guide;              // the line guide (added on MechaLine)
    public MechaLineGuideOverlay guideOverlay;  // renders the guide UI
    public MechaLineShaper shaper;
    public MechaLineReadability readability;
    public ModelImporter modelImporter;

    // Last model the tool was bound to — OnModelLoaded can fire again for the same model.
    public GameObject lastModel;

    // Once an install has fully wired the tool in, later installs just return the
    // existing object instead of building a second one.
    public bool wired;

    /// <summary>
    /// Install or return the MechaLine installed into the scene under `parent`. Returns the
    /// MechaLine already in the scene if it is wired; otherwise reuses an unwired one or builds
    /// a new one, parents it and wires it, so it never returns a half-wired instance.
    /// </summary>
    public static MechaLineInstaller Install(Transform parent, UIDocument uiDoc, RibbonPathInstaller track,
        PaintEngine paintEngine, ModelImporter modelImporter, OrbitCamera orbitCam,
        PaintInputBlocker inputBlocker, StatusBarController statusBar, ToolsPanel toolsPanel)
    {
        // Includes inactive objects, so a disabled installer left in the scene is found and reused
        // instead of a second one being created.
        var inst = FindObjectOfType<MechaLineInstaller>(true);
        if (inst != null && inst.wired)
        {
            return inst;
        }

        // An instance that exists but is not yet wired is kept and wired below rather than
        // replaced.
        if (inst == null)
        {
            inst = new GameObject("MechaLine").AddComponent<MechaLineInstaller>();
        }
        if (parent != null)
        {
            // Passing false keeps the local transform values, so the object is not shifted to
            // preserve its world position under the new parent.
            inst.transform.SetParent(parent, false);
        }
        inst.Wire(uiDoc, track, paintEngine, modelImporter, orbitCam, inputBlocker, statusBar, toolsPanel);
        return inst;
    }

    /// <summary>
    /// Build the MVP and wire it into the installed shared ribbon pieces (null args are tolerated:
    /// the matching references just stay empty).
    /// </summary>
    public void Wire(UIDocument uiDoc, RibbonPathInstaller track, PaintEngine paintEngine,
        ModelImporter importer, OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
        StatusBarController statusBar, ToolsPanel toolsPanel)
    {
        // Repeat calls must not add a second set of components or subscribe the model handler
        // twice.
        if (wired)
        {
            return;
        }
        modelImporter = importer;
        // Seeding with the model that is already loaded means an OnModelLoaded for that same model
        // does not trigger a refresh.
        lastModel = importer != null ? importer.currentModel : null;

        // 1. Settings — load persisted truth (or defaults) before the tool reads it

        settings = gameObject.AddComponent<MechaLineSettings>();
        // Load has to run before the tool is wired, so the tool never reads settings that are
        // still at their component defaults.
        settings.Load();

        // 2. Brush maker — scratch settings target + the shared library

        var scratchHost = new GameObject("MechaLine Scratch");       // holds the scratch settings
        // The scratch settings sit on a child object, so a second MechaLineSettings never shares
        // this object with the live settings.
        scratchHost.transform.SetParent(transform, false);
        brushMaker = gameObject.AddComponent<MechaLineBrushMaker>();
        brushMaker.scratch = scratchHost.AddComponent<MechaLineSettings>();
        brushMaker.library = track != null ? track.library : null;

        // 3. Tool — reuses the shared RibbonPathTool + the shared editing overlay

        tool = gameObject.AddComponent<MechaLineTool>();
        optionBar = gameObject.AddComponent<MechaLineOptionBar>();

        // Line guide — lives on this object with the rest of MechaLine; its UI is drawn by
        // an overlay on the given UIDocument.
        guide = gameObject.AddComponent<MechaLineGuide>();
        // The guide and the tool point at each other, and both links are set here before either is
        // used.
        guide.tool = tool;
        tool.guide = guide;
        guideOverlay = gameObject.AddComponent<MechaLineGuideOverlay>();
        guideOverlay.uiDocument = uiDoc;
        guideOverlay.tool = tool;
        guideOverlay.guide = guide;

        // Shaper

        shaper = gameObject.AddComponent<MechaLineShaper>();
        shaper.tool = tool;
        tool.shaper = shaper;

        // Readability

        readability = gameObject.AddComponent<MechaLineReadability>();
        readability.modelImporter = importer;
        tool.readability = readability;

        tool.uiDocument = uiDoc;
        tool.settings = settings;
        tool.brushMaker = brushMaker;
        tool.optionBar = optionBar;
        // A missing track leaves all four shared ribbon references null together, rather than only
        // some of them.
        tool.ribbonTool = track != null ? track.tool : null;
        tool.store = track != null ? track.store : null;
        tool.library = track != null ? track.library : null;
        tool.overlay = track != null ? track.overlay : null;
        tool.paintEngine = paintEngine;
        tool.paintInputBlocker = inputBlocker;
        tool.orbitCamera = orbitCam;
        tool.modelImporter = importer;
        tool.statusBar = statusBar;
        tool.toolsPanel = toolsPanel;

        // 4. Option bar — reuses the scene's UIThemeController

        optionBar.uiDocument = uiDoc;
        // This searches the whole scene, including inactive objects, and leaves the theme null
        // when no controller exists.
        optionBar.theme = FindObjectOfType<UIThemeController>(true);
        optionBar.tool = tool;

        // 5. Model-bound rebuild

        if (importer != null)
        {
            // The subscription is made only once, because the wired check above stops a second
            // pass, and OnDestroy removes it.
            importer.OnModelLoaded += OnModelLoaded;
        }
        // This is set last, so Install only ever returns an instance that has run the full wiring.
        wired = true;
    }

    private void OnModelLoaded(GameObject model)
    {
        // Skips the refresh when the same model fires again; a null model after a non-null one
        // still counts as a change.
        if (model == lastModel)
        {
            return;
        }
        lastModel = model;
        if (tool != null)
        {
            tool.OnModelChanged();
        }
    }

    private void OnDestroy()
    {
        if (modelImporter != null)
        {
            // Without this the importer would keep calling into a destroyed component.
            modelImporter.OnModelLoaded -= OnModelLoaded;
        }
    }
}
