/*
 * Install finds an installer anywhere in the scene or creates one, parents it, and runs Wire once.
 * Wire looks up the camera, brush settings and theme a single time. It then adds each tool's
 * components and sets their reference fields: the first seven tool groups sit on the installer's
 * own GameObject, and the last five each get a named child. The order matters: several scene
 * lookups are stored on an early tool (the shave on scalpelTool, the project manager on
 * smoothTool, submesh visibility on levelPick) and later tools read them from there. The wired
 * flag is set only at the very end.
 */
using UnityEngine;
using UnityEngine.UIElements;

// Builds and wires the 3D sculpt tools: adds each tool with its option bar,
// cursor and overlays, and hands them the shared camera, input blocker,
// status bar, brush settings and theme.
public class MeshSculptInstaller : MonoBehaviour {
    public MeshSmoothTool smoothTool;
    public MeshSmoothOptionBar smoothBar;
    /// <summary>
    /// There are four GeometryBrushCursor components in all: smooth and scalpel on this object,
    /// Build Up and Mesh Drag on their own children. Each tool holds a direct reference to its
    /// cursor, and each cursor is told apart by its objectName.
    /// </summary>
    public GeometryBrushCursor smoothCursor;

    public ScalpelTool scalpelTool;
    public ScalpelSelectionCut scalpelSelectionCut;
    public ScalpelOptionBar scalpelBar;
    public GeometryBrushCursor scalpelCursor;
    public ScalpelHighlight scalpelHighlight;
    public ScalpelLassoOverlay scalpelLasso;
    public ScalpelSkinnedCutter scalpelSkinned;
    public ScalpelSplitController scalpelSplit;

    public FlattenerTool flattenerTool;
    public FlattenerOptionBar flattenerBar;
    public FlattenerRect flattenerRect;

    public CornersTool cornersTool;
    public CornersOptionBar cornersBar;
    public GeometryBrushCursor cornersCursor;
    public CornersOverlay cornersOverlay;

    public ModelDecimateTool modelDecimateTool;
    public ModelDecimateOptionBar modelDecimateBar;

    public TexturizeTool texturizeTool;
    /// <summary>
    /// Created in Wire and loaded there once, before the tool, option bar and options panel get
    /// their reference to it.
    /// </summary>
    public TexturizeSettings texturizeSettings;
    public TexturizeOptionBar texturizeBar;
    public TexturizeOptionsPanel texturizeOptions;
    public TexturizeCoverageReader texturizeCoverage;

    public PrintSliceTool printSliceTool;
    public PrintSliceSettings printSliceSettings;
    public PrintSliceOptionBar printSliceBar;
    public PrintSliceOptionsPanel printSliceOptions;
    public PrintSlicePlanePreview printSlicePlanes;

    public LevelModelTool levelModelTool;
    public LevelModelOptionBar levelModelBar;
    /// <summary>
    /// Besides Level Model, its submeshVisibility is what BuildPick and the Poly Line tool pick up,
    /// so it has to be set before either of them runs.
    /// </summary>
    public ThreePointPick levelPick;
    public PickPointsOverlay levelOverlay;

    public MeshPenTool meshPenTool;
    public MeshPenOptionBar meshPenBar;

    public MeshPatchTool meshPatchTool;
    public MeshPatchOptionBar meshPatchBar;

    public MeshInflateTool meshInflateTool;
    public MeshInflateOptionBar meshInflateBar;
    public GeometryBrushCursor meshInflateCursor;

    public MeshDragTool meshDragTool;
    public MeshDragOptionBar meshDragBar;
    public GeometryBrushCursor meshDragCursor;

    public PolyLineTool polyLineTool;
    public PolyLineOptionBar polyLineBar;

    // Set once Wire has run to the end.
    public bool wired;

    // One wiring pass however many times it's asked for: reuses the scene's
    // installer if there is one, otherwise creates a "MeshSculpt" object.
    public static MeshSculptInstaller Install(Transform parent, UIDocument uiDoc,
                                              AppManager appManager, PaintEngine paintEngine,
                                              OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
                                              StatusBarController statusBar, DecimateBrushTool polyShave) {
        // Passing true makes the search include inactive objects, so an installer on a disabled
        // GameObject is still found and reused.
        MeshSculptInstaller installer = FindObjectOfType<MeshSculptInstaller>(true);
        // An installer that exists but is not yet wired is kept, reparented and wired below rather
        // than replaced with a second one.
        if (installer != null && installer.wired) return installer;
        if (installer == null) installer = new GameObject("MeshSculpt").AddComponent<MeshSculptInstaller>();
        // worldPositionStays is false, so the installer takes the parent's space as its own. With
        // a null parent, whatever parent the installer already has stays.
        if (parent != null) installer.transform.SetParent(parent, false);
        installer.Wire(uiDoc, appManager, paintEngine, orbitCam, inputBlocker, statusBar, polyShave);
        return installer;
    }

    public void Wire(UIDocument uiDoc, AppManager appManager, PaintEngine paintEngine,
                     OrbitCamera orbitCam, PaintInputBlocker inputBlocker,
                     StatusBarController statusBar, DecimateBrushTool polyShave) {
        // Without this guard a second call would stack a second copy of every AddComponent below
        // onto the same GameObjects.
        if (wired) return;
        // With no orbit camera the main camera is used. If the orbit camera's object has no Camera
        // component, this yields null, and null is handed to every tool.
        Camera viewCamera = orbitCam != null ? orbitCam.GetComponent<Camera>() : Camera.main;
        // Both lookups run once and may come back null. Whatever they return is passed unchanged
        // to each tool and bar below.
        DecalSettings brushSettings = FindObjectOfType<DecalSettings>(true);
        UIThemeController theme = FindObjectOfType<UIThemeController>(true);

        // These sit on the installer's own GameObject next to one another. Two GeometryBrushCursor
        // components share this object, so the references kept in the fields are the only way to
        // tell them apart.
        smoothTool = gameObject.AddComponent<MeshSmoothTool>();
        smoothBar = gameObject.AddComponent<MeshSmoothOptionBar>();
        smoothCursor = gameObject.AddComponent<GeometryBrushCursor>();
        scalpelTool = gameObject.AddComponent<ScalpelTool>();
        scalpelBar = gameObject.AddComponent<ScalpelOptionBar>();
        scalpelCursor = gameObject.AddComponent<GeometryBrushCursor>();
        scalpelHighlight = gameObject.AddComponent<ScalpelHighlight>();
        scalpelLasso = gameObject.AddComponent<ScalpelLassoOverlay>();
        // The lasso overlay needs nothing else here. The scalpel tool reaches it through
        // lassoOverlay further down.
        scalpelLasso.uiDocument = uiDoc;

        smoothCursor.viewCamera = viewCamera;
        smoothCursor.paintInputBlocker = inputBlocker;
        smoothCursor.objectName = "SmoothCursorRing";

        // Kept in a local rather than a field, so after Wire the marker can only be reached
        // through smoothTool.depthPinMarker.
        TrimDepthPinMarker depthPinMarker = gameObject.AddComponent<TrimDepthPinMarker>();
        depthPinMarker.viewCamera = viewCamera;
        depthPinMarker.paintInputBlocker = inputBlocker;

        scalpelCursor.viewCamera = viewCamera;
        scalpelCursor.paintInputBlocker = inputBlocker;
        scalpelCursor.objectName = "ScalpelCursorRing";

        smoothTool.appManager = appManager;
        smoothTool.paintEngine = paintEngine;
        smoothTool.viewCamera = viewCamera;
        smoothTool.orbitCamera = orbitCam;
        smoothTool.paintInputBlocker = inputBlocker;
        smoothTool.uiDocument = uiDoc;
        smoothTool.statusBar = statusBar;
        smoothTool.brushSettings = brushSettings;
        // Each of these is a scene search that may return null. The projectManager found here is
        // later copied from smoothTool to the Flattener and Corners tools instead of being looked
        // up again.
        smoothTool.colliderBaker = FindObjectOfType<ColliderBaker>(true);
        smoothTool.ghoster = FindObjectOfType<MeshGhoster>(true);
        smoothTool.projectManager = FindObjectOfType<ProjectManager>(true);
        smoothTool.wireframe = FindObjectOfType<WireframeOverlay>(true);
        smoothTool.uvSeams = FindObjectOfType<UVSeamOverlay>(true);
        smoothTool.wireReveal = FindObjectOfType<WireRevealTool>(true);
        smoothTool.optionBar = smoothBar;
        smoothTool.cursor = smoothCursor;
        smoothTool.depthPinMarker = depthPinMarker;

        smoothBar.uiDocument = uiDoc;
        smoothBar.theme = theme;
        smoothBar.tool = smoothTool;

        scalpelTool.appManager = appManager;
        scalpelTool.viewCamera = viewCamera;
        scalpelTool.orbitCamera = orbitCam;
        scalpelTool.paintInputBlocker = inputBlocker;
        scalpelTool.uiDocument = uiDoc;
        scalpelTool.statusBar = statusBar;
        scalpelTool.brushSettings = brushSettings;
        // The shave is resolved once here: the argument is used when given, otherwise a scene
        // search. The skinned cutter, Decimate, Texturize, Print Slice, Mesh Pen, Mesh Patch and
        // Poly Line all read scalpelTool.polyShave afterwards, so this line must run before them.
        scalpelTool.polyShave = polyShave != null ? polyShave : FindObjectOfType<DecimateBrushTool>(true);
        scalpelTool.optionBar = scalpelBar;
        scalpelTool.cursor = scalpelCursor;
        scalpelTool.highlight = scalpelHighlight;
        scalpelTool.lassoOverlay = scalpelLasso;

        // The skinned cutter, splitter and selection cut are created only after the tool's other
        // references are set, and each is linked both ways only through the tool's fields.
        scalpelSkinned = gameObject.AddComponent<ScalpelSkinnedCutter>();
        scalpelSkinned.polyShave = scalpelTool.polyShave;
        scalpelTool.skinnedCutter = scalpelSkinned;

        scalpelSplit = gameObject.AddComponent<ScalpelSplitController>();
        scalpelSplit.statusBar = statusBar;
        scalpelTool.splitter = scalpelSplit;

        scalpelSelectionCut = gameObject.AddComponent<ScalpelSelectionCut>();
        scalpelTool.selectionCut = scalpelSelectionCut;

        scalpelBar.uiDocument = uiDoc;
        scalpelBar.theme = theme;
        scalpelBar.tool = scalpelTool;

        // The Flattener reuses the smooth tool's project manager and gets the smooth tool itself,
        // so this block must stay after the smooth tool is wired.
        flattenerTool = gameObject.AddComponent<FlattenerTool>();
        flattenerBar = gameObject.AddComponent<FlattenerOptionBar>();
        flattenerRect = gameObject.AddComponent<FlattenerRect>();

        flattenerTool.appManager = appManager;
        flattenerTool.paintEngine = paintEngine;
        flattenerTool.viewCamera = viewCamera;
        flattenerTool.orbitCamera = orbitCam;
        flattenerTool.paintInputBlocker = inputBlocker;
        flattenerTool.uiDocument = uiDoc;
        flattenerTool.statusBar = statusBar;
        flattenerTool.brushSettings = brushSettings;
        flattenerTool.projectManager = smoothTool.projectManager;
        flattenerTool.smoothTool = smoothTool;
        flattenerTool.optionBar = flattenerBar;
        flattenerTool.rect = flattenerRect;

        // The rect only needs the UI document; the tool reaches it through flattenerTool.rect.
        flattenerRect.uiDocument = uiDoc;

        flattenerBar.uiDocument = uiDoc;
        flattenerBar.theme = theme;
        flattenerBar.tool = flattenerTool;

        // Corners follows the same pattern as the Flattener: it depends on smoothTool and its
        // project manager, and it adds its own cursor named CornersCursorRing plus a UI overlay.
        cornersTool = gameObject.AddComponent<CornersTool>();
        cornersBar = gameObject.AddComponent<CornersOptionBar>();
        cornersCursor = gameObject.AddComponent<GeometryBrushCursor>();
        cornersOverlay = gameObject.AddComponent<CornersOverlay>();

        cornersCursor.viewCamera = viewCamera;
        cornersCursor.paintInputBlocker = inputBlocker;
        cornersCursor.objectName = "CornersCursorRing";
        cornersOverlay.uiDocument = uiDoc;

        cornersTool.appManager = appManager;
        cornersTool.paintEngine = paintEngine;
        cornersTool.viewCamera = viewCamera;
        cornersTool.orbitCamera = orbitCam;
        cornersTool.paintInputBlocker = inputBlocker;
        cornersTool.uiDocument = uiDoc;
        cornersTool.statusBar = statusBar;
        cornersTool.brushSettings = brushSettings;
        cornersTool.projectManager = smoothTool.projectManager;
        cornersTool.smoothTool = smoothTool;
        cornersTool.optionBar = cornersBar;
        cornersTool.cursor = cornersCursor;
        cornersTool.overlay = cornersOverlay;

        cornersBar.uiDocument = uiDoc;
        cornersBar.theme = theme;
        cornersBar.tool = cornersTool;

        // Decimate gets no brush settings or cursor. Its shave is the shared one resolved on
        // scalpelTool.
        modelDecimateTool = gameObject.AddComponent<ModelDecimateTool>();
        modelDecimateBar = gameObject.AddComponent<ModelDecimateOptionBar>();

        modelDecimateTool.appManager = appManager;
        modelDecimateTool.viewCamera = viewCamera;
        modelDecimateTool.orbitCamera = orbitCam;
        modelDecimateTool.paintInputBlocker = inputBlocker;
        modelDecimateTool.uiDocument = uiDoc;
        modelDecimateTool.statusBar = statusBar;
        modelDecimateTool.polyShave = scalpelTool.polyShave;
        modelDecimateTool.optionBar = modelDecimateBar;

        modelDecimateBar.uiDocument = uiDoc;
        modelDecimateBar.theme = theme;
        modelDecimateBar.tool = modelDecimateTool;

        // Settings are added before the tool that uses them and loaded at once. The coverage
        // reader is given the paint engine, but the tool itself is not.
        texturizeSettings = gameObject.AddComponent<TexturizeSettings>();
        texturizeTool = gameObject.AddComponent<TexturizeTool>();
        texturizeBar = gameObject.AddComponent<TexturizeOptionBar>();
        texturizeOptions = gameObject.AddComponent<TexturizeOptionsPanel>();
        texturizeCoverage = gameObject.AddComponent<TexturizeCoverageReader>();
        texturizeCoverage.paintEngine = paintEngine;
        texturizeSettings.Load();

        texturizeTool.appManager = appManager;
        texturizeTool.viewCamera = viewCamera;
        texturizeTool.orbitCamera = orbitCam;
        texturizeTool.paintInputBlocker = inputBlocker;
        texturizeTool.uiDocument = uiDoc;
        texturizeTool.statusBar = statusBar;
        texturizeTool.polyShave = scalpelTool.polyShave;
        texturizeTool.settings = texturizeSettings;
        texturizeTool.optionBar = texturizeBar;
        texturizeTool.optionsPanel = texturizeOptions;
        texturizeTool.coverageReader = texturizeCoverage;

        texturizeBar.uiDocument = uiDoc;
        texturizeBar.theme = theme;
        texturizeBar.tool = texturizeTool;
        texturizeBar.settings = texturizeSettings;
        texturizeBar.optionsPanel = texturizeOptions;

        // Tool, bar and options panel all hold the same settings instance, and the bar also holds
        // the panel.
        texturizeOptions.uiDocument = uiDoc;
        texturizeOptions.theme = theme;
        texturizeOptions.tool = texturizeTool;
        texturizeOptions.settings = texturizeSettings;

        // Print Slice shares the Cut tool's shave and the Texturize tool.
        printSliceSettings = gameObject.AddComponent<PrintSliceSettings>();
        // Print Slice gets the Texturize tool, so Texturize has to be created first. It is given
        // no viewCamera, uiDocument or brushSettings here.
        printSliceTool = gameObject.AddComponent<PrintSliceTool>();
        printSliceBar = gameObject.AddComponent<PrintSliceOptionBar>();
        printSliceOptions = gameObject.AddComponent<PrintSliceOptionsPanel>();
        printSlicePlanes = gameObject.AddComponent<PrintSlicePlanePreview>();

        printSliceTool.appManager = appManager;
        printSliceTool.orbitCamera = orbitCam;
        printSliceTool.paintInputBlocker = inputBlocker;
        printSliceTool.statusBar = statusBar;
        printSliceTool.polyShave = scalpelTool.polyShave;
        printSliceTool.texturize = texturizeTool;
        printSliceTool.settings = printSliceSettings;
        printSliceTool.optionBar = printSliceBar;
        printSliceTool.optionsPanel = printSliceOptions;
        printSliceTool.planePreview = printSlicePlanes;

        // Bar and options panel share one settings instance with the tool, the same layout as
        // Texturize.
        printSliceBar.uiDocument = uiDoc;
        printSliceBar.theme = theme;
        printSliceBar.tool = printSliceTool;
        printSliceBar.settings = printSliceSettings;
        printSliceBar.optionsPanel = printSliceOptions;

        printSliceOptions.uiDocument = uiDoc;
        printSliceOptions.theme = theme;
        printSliceOptions.tool = printSliceTool;
        printSliceOptions.settings = printSliceSettings;

        // Level Model owns the ThreePointPick whose submesh visibility later picks reuse.
        levelModelTool = gameObject.AddComponent<LevelModelTool>();
        levelModelBar = gameObject.AddComponent<LevelModelOptionBar>();
        levelPick = gameObject.AddComponent<ThreePointPick>();
        levelOverlay = gameObject.AddComponent<PickPointsOverlay>();

        levelOverlay.uiDocument = uiDoc;
        // Each PickPointsOverlay and MeshDrawOverlay gets a distinct layerName: level-model,
        // poly-line, and for Mesh Pen, Mesh Patch and Mesh Drag both a pick layer and a draw
        // layer.
        levelOverlay.layerName = "level-model-overlay";

        levelPick.viewCamera = viewCamera;
        levelPick.orbitCamera = orbitCam;
        levelPick.uiDocument = uiDoc;
        // Looked up once here. BuildPick and Poly Line copy this reference instead of searching
        // again whenever levelPick exists.
        levelPick.submeshVisibility = FindObjectOfType<SubmeshVisibilityController>(true);
        levelPick.overlay = levelOverlay;

        levelModelTool.appManager = appManager;
        levelModelTool.viewCamera = viewCamera;
        levelModelTool.orbitCamera = orbitCam;
        levelModelTool.paintInputBlocker = inputBlocker;
        levelModelTool.uiDocument = uiDoc;
        levelModelTool.statusBar = statusBar;
        // Taken from the app manager when one is given, otherwise found in the scene.
        levelModelTool.meshOrientation = appManager != null ? appManager.meshOrientation : FindObjectOfType<MeshOrientationController>(true);
        levelModelTool.optionBar = levelModelBar;
        levelModelTool.pick = levelPick;

        levelModelBar.uiDocument = uiDoc;
        levelModelBar.theme = theme;
        levelModelBar.tool = levelModelTool;

        // Mesh Pen, Mesh Patch, Build Up, Mesh Drag and Poly Line each get a
        // child GameObject of their own.
        GameObject tailGO = new GameObject("MeshPen");
        // Each of these tools repeats component types that others also add (MeshDrawPlane,
        // MeshDrawOverlay, ThreePointPick, PickPointsOverlay). Keeping each tool on its own child
        // object keeps those copies apart, and the false flag gives the child the installer's
        // local space.
        tailGO.transform.SetParent(transform, false);
        meshPenTool = tailGO.AddComponent<MeshPenTool>();
        meshPenBar = tailGO.AddComponent<MeshPenOptionBar>();
        meshPenTool.plane = tailGO.AddComponent<MeshDrawPlane>();
        meshPenTool.preview = tailGO.AddComponent<MeshDrawPreview>();
        meshPenTool.overlay = tailGO.AddComponent<MeshDrawOverlay>();
        // BuildPick runs after levelPick exists, so this pick shares Level Model's submesh
        // visibility controller.
        meshPenTool.pick = BuildPick(tailGO, "mesh-pen-pick-overlay", uiDoc, viewCamera, orbitCam);
        // The overlay is reached through the tool's field, so its settings can only be applied
        // after that field is assigned above.
        meshPenTool.overlay.uiDocument = uiDoc;
        meshPenTool.overlay.layerName = "mesh-pen-overlay";
        meshPenTool.preview.viewCamera = viewCamera;
        meshPenTool.appManager = appManager;
        meshPenTool.viewCamera = viewCamera;
        meshPenTool.orbitCamera = orbitCam;
        meshPenTool.paintInputBlocker = inputBlocker;
        meshPenTool.uiDocument = uiDoc;
        meshPenTool.statusBar = statusBar;
        meshPenTool.brushSettings = brushSettings;
        meshPenTool.polyShave = scalpelTool.polyShave;
        meshPenTool.focusPlane = FindObjectOfType<FocusPlaneToolController>(true);
        meshPenTool.faceTool = FindObjectOfType<FaceToolController>(true);
        meshPenTool.optionBar = meshPenBar;
        meshPenBar.uiDocument = uiDoc;
        meshPenBar.theme = theme;
        meshPenBar.tool = meshPenTool;

        GameObject patchTailGO = new GameObject("MeshPatch");
        patchTailGO.transform.SetParent(transform, false);
        meshPatchTool = patchTailGO.AddComponent<MeshPatchTool>();
        meshPatchBar = patchTailGO.AddComponent<MeshPatchOptionBar>();
        meshPatchTool.plane = patchTailGO.AddComponent<MeshDrawPlane>();
        meshPatchTool.field = patchTailGO.AddComponent<MeshPatchField>();
        meshPatchTool.samples = patchTailGO.AddComponent<MeshPatchSurfaceSamples>();
        meshPatchTool.preview = patchTailGO.AddComponent<MeshDrawPreview>();
        // A second MeshDrawPreview on the same child, kept apart from preview only by which field
        // holds it. Both get the view camera.
        meshPatchTool.capPreview = patchTailGO.AddComponent<MeshDrawPreview>();
        meshPatchTool.rims = patchTailGO.AddComponent<MeshPatchRims>();
        meshPatchTool.overlay = patchTailGO.AddComponent<MeshDrawOverlay>();
        // Mesh Patch gets its own pick and overlay layers, separate from Mesh Pen's, even though
        // both use the same component types.
        meshPatchTool.pick = BuildPick(patchTailGO, "mesh-patch-pick-overlay", uiDoc, viewCamera, orbitCam);
        meshPatchTool.overlay.uiDocument = uiDoc;
        meshPatchTool.overlay.layerName = "mesh-patch-overlay";
        meshPatchTool.preview.viewCamera = viewCamera;
        meshPatchTool.capPreview.viewCamera = viewCamera;
        meshPatchTool.appManager = appManager;
        meshPatchTool.viewCamera = viewCamera;
        meshPatchTool.orbitCamera = orbitCam;
        meshPatchTool.paintInputBlocker = inputBlocker;
        meshPatchTool.uiDocument = uiDoc;
        meshPatchTool.statusBar = statusBar;
        meshPatchTool.brushSettings = brushSettings;
        meshPatchTool.polyShave = scalpelTool.polyShave;
        meshPatchTool.focusPlane = FindObjectOfType<FocusPlaneToolController>(true);
        meshPatchTool.faceTool = FindObjectOfType<FaceToolController>(true);
        meshPatchTool.optionBar = meshPatchBar;
        meshPatchBar.uiDocument = uiDoc;
        meshPatchBar.theme = theme;
        meshPatchBar.tool = meshPatchTool;

        GameObject inflateGO = new GameObject("BuildUp");
        inflateGO.transform.SetParent(transform, false);
        meshInflateTool = inflateGO.AddComponent<MeshInflateTool>();
        meshInflateBar = inflateGO.AddComponent<MeshInflateOptionBar>();
        // Build Up has a cursor but no pick or draw plane. It depends on smoothTool like the
        // Flattener and Corners.
        meshInflateCursor = inflateGO.AddComponent<GeometryBrushCursor>();
        meshInflateCursor.viewCamera = viewCamera;
        meshInflateCursor.paintInputBlocker = inputBlocker;
        meshInflateCursor.objectName = "BuildUpCursorRing";
        meshInflateTool.appManager = appManager;
        meshInflateTool.viewCamera = viewCamera;
        meshInflateTool.orbitCamera = orbitCam;
        meshInflateTool.paintInputBlocker = inputBlocker;
        meshInflateTool.uiDocument = uiDoc;
        meshInflateTool.statusBar = statusBar;
        meshInflateTool.brushSettings = brushSettings;
        meshInflateTool.smoothTool = smoothTool;
        meshInflateTool.optionBar = meshInflateBar;
        meshInflateTool.cursor = meshInflateCursor;
        meshInflateBar.uiDocument = uiDoc;
        meshInflateBar.theme = theme;
        meshInflateBar.tool = meshInflateTool;

        GameObject dragGO = new GameObject("MeshDrag");
        dragGO.transform.SetParent(transform, false);
        meshDragTool = dragGO.AddComponent<MeshDragTool>();
        meshDragBar = dragGO.AddComponent<MeshDragOptionBar>();
        meshDragCursor = dragGO.AddComponent<GeometryBrushCursor>();
        meshDragCursor.viewCamera = viewCamera;
        meshDragCursor.paintInputBlocker = inputBlocker;
        meshDragCursor.objectName = "MeshDragCursorRing";
        meshDragTool.plane = dragGO.AddComponent<MeshDrawPlane>();
        meshDragTool.overlay = dragGO.AddComponent<MeshDrawOverlay>();
        // Mesh Drag combines a brush cursor with a draw plane, overlay and pick, and like Build Up
        // it is handed the smooth tool.
        meshDragTool.pick = BuildPick(dragGO, "mesh-drag-pick-overlay", uiDoc, viewCamera, orbitCam);
        meshDragTool.overlay.uiDocument = uiDoc;
        meshDragTool.overlay.layerName = "mesh-drag-overlay";
        meshDragTool.appManager = appManager;
        meshDragTool.viewCamera = viewCamera;
        meshDragTool.orbitCamera = orbitCam;
        meshDragTool.paintInputBlocker = inputBlocker;
        meshDragTool.uiDocument = uiDoc;
        meshDragTool.statusBar = statusBar;
        meshDragTool.brushSettings = brushSettings;
        meshDragTool.smoothTool = smoothTool;
        meshDragTool.focusPlane = FindObjectOfType<FocusPlaneToolController>(true);
        meshDragTool.faceTool = FindObjectOfType<FaceToolController>(true);
        meshDragTool.optionBar = meshDragBar;
        meshDragTool.cursor = meshDragCursor;
        meshDragBar.uiDocument = uiDoc;
        meshDragBar.theme = theme;
        meshDragBar.tool = meshDragTool;

        GameObject straightGO = new GameObject("PolyLine");
        straightGO.transform.SetParent(transform, false);
        polyLineTool = straightGO.AddComponent<PolyLineTool>();
        polyLineBar = straightGO.AddComponent<PolyLineOptionBar>();
        // Poly Line uses a bare PickPointsOverlay and builds no ThreePointPick of its own.
        PickPointsOverlay polyOverlay = straightGO.AddComponent<PickPointsOverlay>();
        polyOverlay.uiDocument = uiDoc;
        polyOverlay.layerName = "poly-line-overlay";
        polyLineTool.overlay = polyOverlay;
        polyLineTool.appManager = appManager;
        polyLineTool.viewCamera = viewCamera;
        polyLineTool.orbitCamera = orbitCam;
        polyLineTool.paintInputBlocker = inputBlocker;
        polyLineTool.uiDocument = uiDoc;
        polyLineTool.statusBar = statusBar;
        polyLineTool.polyShave = scalpelTool.polyShave;
        // Shares Level Model's submesh visibility when the level pick exists. That reference may
        // itself be null if the scene had no such controller.
        polyLineTool.submeshVisibility = levelPick != null ? levelPick.submeshVisibility : FindObjectOfType<SubmeshVisibilityController>(true);
        polyLineTool.optionBar = polyLineBar;
        polyLineBar.uiDocument = uiDoc;
        polyLineBar.theme = theme;
        polyLineBar.tool = polyLineTool;

        // Install returns early only once this flag is set, and it is set only after every tool
        // above is wired.
        wired = true;
    }

    // A ThreePointPick with its own overlay on the given GameObject. It reuses
    // Level Model's SubmeshVisibilityController when that pick exists.
    public ThreePointPick BuildPick(GameObject go, string layer, UIDocument uiDoc,
                                    Camera cam, OrbitCamera orbitCam) {
        // Both components go onto the caller's GameObject, so each call adds a new pair to that
        // object.
        ThreePointPick pick = go.AddComponent<ThreePointPick>();
        PickPointsOverlay overlay = go.AddComponent<PickPointsOverlay>();
        overlay.uiDocument = uiDoc;
        overlay.layerName = layer;
        pick.viewCamera = cam;
        pick.orbitCamera = orbitCam;
        pick.uiDocument = uiDoc;
        // When called before Level Model's pick exists, this falls back to its own scene search,
        // which may find nothing and leave the field null.
        pick.submeshVisibility = levelPick != null
            ? levelPick.submeshVisibility
            : FindObjectOfType<SubmeshVisibilityController>(true);
        // The overlay is returned only through pick.overlay. The caller keeps no other reference
        // to it.
        pick.overlay = overlay;
        return pick;
    }
}
