/*
 * Creates or reuses one installer GameObject, adds the decimate brush's helper components to it,
 * and links them to each other and to scene services. Install is the entry point: it looks for an
 * installer already in the scene, returns it at once if its wired flag is set, and otherwise
 * creates one, reparents it and calls Wire. Wire adds each component first and then assigns
 * camera, UI document and service references. Services are looked up with FindObjectOfType,
 * including inactive objects, and any service not present in the scene is left null on the
 * receiving component.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Scene bootstrap that wires the decimate brush's runtime components
/// (brush tool, 3D cursor, UI bridge) to the option bar UIDocument and the
/// shared ModeController dispatcher. Idempotent: <see cref="Install"/> returns the
/// existing instance if already wired.
/// </summary>
public class DecimateBrushInstaller : MonoBehaviour
{
    public DecimateBrushTool    tool;
    public DecimateCursor       cursor;
    public DecimateGridCursor   gridCursor;
    public DecimateOptionBar    optionBar;
    public DecimateOptionsPanel optionsPanel;
    public DecimateTrail        trail;
    public DecimateGuideLines   guideLines;
    public DecimateOriginalStore originalStore;
    public DecimateBakeBack     bakeBack;
    public DecimateRefusalDialog refusalDialog;
    public DecimateUvPatchWriter uvPatchWriter;

    /// <summary>
    /// Set only at the very end of Wire. Both Install and Wire check it, so a second call returns
    /// early instead of adding a second copy of every component to the same GameObject.
    /// </summary>
    public bool wired;

    public static DecimateBrushInstaller Install(Transform parent,
                                                  UIDocument uiDoc,
                                                  AppManager appManager,
                                                  PaintEngine paintEngine,
                                                  OrbitCamera orbitCam,
                                                  PaintInputBlocker inputBlocker,
                                                  StatusBarController statusBar)
    {
        // Passing true also searches inactive objects, so an installer on a disabled GameObject is
        // found and reused rather than duplicated.
        var existing = FindObjectOfType<DecimateBrushInstaller>(true);
        if (existing != null && existing.wired) return existing;

        // An installer that exists but is not yet wired, such as one already placed in the scene,
        // is wired in place and no new GameObject is created.
        var inst = existing;
        if (inst == null)
        {
            var go = new GameObject("DecimateBrush");
            inst = go.AddComponent<DecimateBrushInstaller>();
        }
        // With worldPositionStays false the object keeps its local transform values under the new
        // parent. A null parent leaves the object where it is.
        if (parent != null) inst.transform.SetParent(parent, false);

        inst.Wire(uiDoc, appManager, paintEngine, orbitCam, inputBlocker, statusBar);
        return inst;
    }

    public void Wire(UIDocument uiDoc,
                     AppManager appManager,
                     PaintEngine paintEngine,
                     OrbitCamera orbitCam,
                     PaintInputBlocker inputBlocker,
                     StatusBarController statusBar)
    {
        if (wired) return;

        // Camera.main is used only when orbitCam is null. If orbitCam is given but has no Camera
        // component, the result is null and there is no fallback.
        var camera = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;

        // All components are added before any field is assigned, because the assignments below
        // cross-link them (for example, tool receives optionBar, trail and bakeBack).
        tool           = gameObject.AddComponent<DecimateBrushTool>();
        cursor         = gameObject.AddComponent<DecimateCursor>();
        gridCursor     = gameObject.AddComponent<DecimateGridCursor>();
        optionBar      = gameObject.AddComponent<DecimateOptionBar>();
        optionsPanel   = gameObject.AddComponent<DecimateOptionsPanel>();
        trail          = gameObject.AddComponent<DecimateTrail>();
        originalStore  = gameObject.AddComponent<DecimateOriginalStore>();
        bakeBack       = gameObject.AddComponent<DecimateBakeBack>();
        refusalDialog  = gameObject.AddComponent<DecimateRefusalDialog>();
        guideLines     = gameObject.AddComponent<DecimateGuideLines>();
        uvPatchWriter  = gameObject.AddComponent<DecimateUvPatchWriter>();

        refusalDialog.uiDocument = uiDoc;
        trail.viewCamera = camera;

        tool.appManager       = appManager;
        tool.paintEngine      = paintEngine;
        tool.viewCamera       = camera;
        tool.orbitCamera      = orbitCam;
        tool.paintInputBlocker = inputBlocker;
        tool.uiDocument       = uiDoc;
        tool.statusBar        = statusBar;
        // Each of these lookups returns the first matching object in the scene, or null if there
        // is none.
        tool.brushSettings    = FindObjectOfType<DecalSettings>(true);
        tool.colliderBaker    = FindObjectOfType<ColliderBaker>(true);
        tool.ghoster          = FindObjectOfType<MeshGhoster>(true);
        tool.projectManager   = FindObjectOfType<ProjectManager>(true);
        tool.optionBar        = optionBar;
        tool.wireframe        = FindObjectOfType<WireframeOverlay>(true);
        tool.uvSeams          = FindObjectOfType<UVSeamOverlay>(true);
        tool.trail            = trail;
        tool.originalStore    = originalStore;
        tool.bakeBack         = bakeBack;
        tool.refusalDialog    = refusalDialog;
        tool.guideLines       = guideLines;
        tool.uvPatchWriter    = uvPatchWriter;

        uvPatchWriter.paintEngine    = paintEngine;
        // This lookup and the one for bakeBack.channelLayers run separately, and each takes the
        // first ChannelLayerManager it finds.
        uvPatchWriter.channelLayers  = FindObjectOfType<ChannelLayerManager>(true);

        var importer  = FindObjectOfType<ModelImporter>(true);
        originalStore.modelImporter = importer;
        bakeBack.appManager          = appManager;
        bakeBack.paintEngine         = paintEngine;
        bakeBack.layerManager        = FindObjectOfType<LayerManager>(true);
        bakeBack.channelLayers       = FindObjectOfType<ChannelLayerManager>(true);
        bakeBack.channelComposite    = FindObjectOfType<JalnoNor.PBR.PbrChannelComposite>(true);
        bakeBack.layeredExporter     = FindObjectOfType<LayeredTextureExporter>(true);
        bakeBack.uvController        = FindObjectOfType<UVUnwrapController>(true);
        bakeBack.unwrapBaker         = FindObjectOfType<UVUnwrapBaker>(true);
        bakeBack.rasterizer          = FindObjectOfType<MeshBakeRasterizer>(true);
        bakeBack.projector           = FindObjectOfType<HighPolyProjector>(true);
        bakeBack.normalBaker         = FindObjectOfType<NormalMapBaker>(true);
        bakeBack.meshBakeManager     = FindObjectOfType<MeshBakeManager>(true);
        // bakeBack gets the same ColliderBaker instance that tool already received, so both
        // components refer to one object.
        bakeBack.colliderBaker       = tool.colliderBaker;   // cached ref, not FindObjectOfType
        bakeBack.store               = originalStore;
        bakeBack.statusBar           = statusBar;

        cursor.viewCamera      = camera;
        cursor.tool            = tool;
        cursor.paintInputBlocker = inputBlocker;

        gridCursor.viewCamera = camera;
        gridCursor.tool       = tool;
        gridCursor.paintInputBlocker = inputBlocker;

        optionBar.uiDocument   = uiDoc;
        optionBar.theme        = FindObjectOfType<UIThemeController>(true);
        optionBar.tool         = tool;
        optionBar.optionsPanel = optionsPanel;

        optionsPanel.uiDocument = uiDoc;
        // Reuses the theme found for the option bar, so both UI pieces share one
        // UIThemeController, or both get null.
        optionsPanel.theme      = optionBar.theme;
        optionsPanel.tool       = tool;
        // Only the options panel gets a ModeController reference from this installer.
        optionsPanel.modeController = FindObjectOfType<ModeController>(true);

        // Marked wired only after every assignment has run, so Install returns this instance from
        // now on.
        wired = true;
    }
}
