/*
 * Declares the editor's tool panel: references to every tool controller, one string id per tool,
 * and helpers that map those ids to toolbar options and tool families. The static helpers sort an
 * id by exact string equality into brush, shape-brush or selection groups, and convert between ids
 * and the shape modes of the region-fill and selection tools. GetToolOption looks first in the
 * segmented control toolSeg. Only when that finds nothing does it fall back to one of five options
 * that are built on first request and cached in fields. DockToolOptions reads the same control to
 * list every non-null option in index order.
 */
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UIElements;

public partial class ToolsPanel : MonoBehaviour
{
    /// <summary>
    /// References to the controller behind each tool. This class declares them but does not assign
    /// them.
    /// </summary>
    public PaintEngine paintEngine;
    public UIThemeController theme;
    public LineToolController lineTool;
    public PolygonFillController polygonFill;
    public StampToolController stampTool;
    public MirrorBrushController mirrorBrush;
    public MultiverseBrushController multiverseBrush;
    public MultiverseHoverOverlay multiverseHover;
    public QuickTextureController quickTexture;
    public BlurBrushController blurBrush;
    public DodgeBurnBrushController dodgeBurnBrush;
    public GlowBrushController glowBrush;
    public SmudgeBrushController smudgeBrush;
    public SharpenBrushController sharpenBrush;
    public ThinBrushController thinBrush;
    public StreakBrushController streakBrush;
    public DirtToolController dirtTool;
    public SandingToolController sandTool;
    public FaceViewNormalController faceViewTool;
    public SmartDeleteController smartDeleteTool;
    public SnowTool snowTool;
    public SandstormTool sandstormTool;
    public SprayCanController sprayTool;
    public AirbrushController airbrushTool;
    public WearToolController wearTool;
    public BumpToolController bumpTool;
    public EdgeNormalToolController edgeNormalTool;
    public GhostToolController ghostTool;
    public PaintMask paintMask;
    public TransparencyMaskHistory transparencyHistory;
    public SubmeshOpacityHistory opacityHistory;
    public MaskPanel maskPanel;
    public ReferenceImageController referenceImages;
    public MeshOrientationController meshOrientation;
    public PaintBucketController bucketTool;
    public RegionFillController regionFillTool;
    public SelectionTool selectionTool;
    public SeedFillController seedFillTool;
    public GemToolController gemTool;
    public ConnectedSelectController connectedSelectTool;
    public TextDecalToolController textDecalTool;
    public MeshGhoster ghoster;
    public DecalManager decalManager;
    public FocusToolbarController focusToolbar;
    public DiagnosticToolController diagnosticTool;
    private VisualElement ghostIcon;
    public ModeController modeController;
    public IdealTexelRulerOverlay idealTexelRuler;
    public IdealTexelHeightRulerOverlay idealTexelHeightRuler;
    public AuspexModelPickController auspexPick;
    public AuspexImageWindow auspexWindow;
    public MeasureRulerOverlay measureRuler;
    public RetopoToolController retopoTool;
    public AtomicWeldTool atomicWeldTool;
    public DecimateBrushTool decimateTool;
    public MeshSmoothTool meshSmoothTool;
    public ScalpelTool scalpelTool;
    public FlattenerTool flattenerTool;
    public CornersTool cornersTool;
    public ModelDecimateTool modelDecimateTool;
    public TexturizeTool texturizeTool;
    public PrintSliceTool printSliceTool;
    public LevelModelTool levelModelTool;
    public PartTransformController partGizmo;
    public MeshPenTool meshPenTool;
    public MeshPatchTool meshPatchTool;
    public MeshInflateTool meshInflateTool;
    public MeshDragTool meshDragTool;
    public PolyLineTool polyLineTool;
    public WireRevealTool wireRevealTool;
    public UVSeamMarkController uvSeamMarkTool;
    public PaletteMatchTool paletteMatchTool;
    public LightMeshTool lightMeshTool;
    public TerrainBuilderTool terrainTool;
    public PhotoMeshTool photoMeshTool;
    public PhotoMaterialTool photoMaterialTool;
    public CraterTool craterTool;
    public JalnoNor.Planet.PlanetTool planetTool;
    public JalnoNor.Ornament.OrnamentTool ornamentTool;
    public PolytoriaTool polytoriaTool;
    public TrimSheetTool trimSheetTool;
    public StrataTool strataTool;
    public HairBrushTool hairBrushTool;
    public TextPathTool textPathTool;
    public RibbonPathTool ribbonPathTool;
    public VinePathTool vinePathTool;
    public SpiderWebTool spiderWebTool;
    public CableTool cablePipeTool;
    public DropletTool dropletTool;
    public PbrDecalTool pbrDecalTool;
    public SkeletonTool skeletonTool;
    public MechaLineTool mechaLineTool;
    public CircleTrackTool circleTrackTool;
    public SurfacePointerTool surfacePointerTool;
    public MeasureCalibrateWindow measureWindow;
    public NotesController notesTool;
    public GuidesController guidesTool;
    public NanoBananaBrushController nanoBrush;

    /// <summary>
    /// Handlers receive a single string argument, the tool id, with no other data.
    /// </summary>
    public event Action<string> OnToolChanged;

    /// <summary>
    /// Tool ids. These strings are what toolSeg.FindOption is searched with and what the Is…
    /// helpers compare against by exact, case-sensitive equality. Each value must stay unique, or
    /// two tools would match the same option and the same helper test.
    /// </summary>
    public const string ToolBrush = "brush";
    public const string ToolText = "text";
    public const string ToolBucket = "bucket";
    public const string ToolEraser = "eraser";
    public const string ToolEyedropper = "eyedropper";
    public const string ToolLine = "line";
    public const string ToolRegionFill = "region";
    public const string ToolBrushLasso = "brushlasso";
    public const string ToolBrushPoly = "brushpoly";
    public const string ToolBrushCircle = "brushcircle";
    public const string ToolBrushRect = "brushrect";
    public const string ToolSelection = "selection";
    public const string ToolSelectionLasso = "selectionlasso";
    public const string ToolSelectionPoly = "selectionpoly";
    public const string ToolStamp = "stamp";
    public const string ToolSeedFill = "seedfill";
    public const string ToolGem = "gem";
    public const string ToolConnectedSelect = "connectedselect";
    public const string ToolMirror = "mirror";
    public const string ToolMultiverse = "multiverse";
    public const string ToolQuickTexture = "quicktexture";
    public const string ToolBlur = "blur";
    public const string ToolGlow = "glow";
    public const string ToolDodgeBurn = "dodgeburn";
    public const string ToolSmudge = "smudge";
    public const string ToolSharpen = "sharpen";
    public const string ToolThin = "thin";
    public const string ToolStreak = "streak";
    public const string ToolDirt = "dirt";
    public const string ToolSnow = "snow";
    public const string ToolSandstorm = "sandstorm";
    public const string ToolSand = "sand";
    public const string ToolFaceView = "faceview";
    public const string ToolSmartDelete = "smartdelete";
    public const string ToolSpray = "spray";
    /// <summary>
    /// The stored id is "airbrush2", not the constant's name, so any code that matches on the
    /// string must use this exact value.
    /// </summary>
    public const string ToolAirbrush = "airbrush2";
    public const string ToolWear = "wear";
    public const string ToolBump = "bump";
    public const string ToolEdgeNormal = "edgenormal";
    public const string ToolNanoBanana = "nanobanana";
    public const string ToolGhost = "ghost";
    public const string ToolLight = "light";
    public const string ToolWireReveal = "wirereveal";
    public const string ToolFocus = "focus";
    public const string ToolDiagnostic = "diagnostic";
    public const string ToolIdealTexels = "idealtexels";
    public const string ToolAuspex = "auspex";
    public const string ToolCalibrate = "calibrate";
    public const string ToolMeasure = "measure";
    public const string ToolNotes = "notes";
    public const string ToolGuides = "guides";
    public const string ToolRetopo = "retopo";
    public const string ToolPaletteMatch = "palettematch";
    public const string ToolLightMesh = "lightmesh";
    public const string ToolTerrain = "terrain";
    public const string ToolPhotoMesh = "photomesh";
    public const string ToolPhotoMaterial = "photomaterial";
    public const string ToolCrater = "crater";
    public const string ToolPlanet = "planet";
    public const string ToolOrnament = "ornament";
    public const string ToolPolytoria = "polytoria";
    public const string ToolStrata = "strata";
    public const string ToolTrimSheet = "trimsheet";
    public const string ToolHairBrush = "hairbrush";
    public const string ToolTextPath = "textpath";
    public const string ToolRibbonPath = "ribbonpath";
    public const string ToolVinePath = "vinepath";
    public const string ToolSpiderWeb = "spiderweb";
    public const string ToolCablePipe = "cablepipe";
    public const string ToolDroplets = "droplets";
    public const string ToolPbrDecal = "pbrdecal";
    public const string ToolSkeleton = "skeleton";
    public const string ToolMechaLine = "mechaline";
    public const string ToolCircleTrack = "circletrack";
    public const string ToolPointer = "pointer";
    public const string ToolAtomicWeld = "atomicweld";
    public const string ToolDecimate = "decimate";
    public const string ToolSmoothMesh = "smoothmesh";
    public const string ToolScalpel = "scalpel";
    public const string ToolFlattener = "flattener";
    public const string ToolCorners = "corners";
    public const string ToolModelDecimate = "modeldecimate";
    public const string ToolTexturize = "texturize";
    public const string ToolPrintSlice = "printslice";
    public const string ToolLevelModel = "levelmodel";
    public const string ToolMoveParts = "moveparts";
    public const string ToolMeshPen = "meshpen";
    public const string ToolMeshPatch = "meshpatch";
    public const string ToolBuildUp = "buildup";
    public const string ToolMeshDrag = "meshdrag";
    public const string ToolPolyLine = "polyline";
    public const string ToolUVSeamMark = "uvseammark";

    public VisualElement aiSeparator;
    public VisualElement aiBrushCell;
    public bool aiToolsVisible;

    /// <summary>
    /// Returns true only for the four shape variants (lasso, polygon, circle, rectangle). Plain
    /// "brush" and null both return false.
    /// </summary>
    public static bool IsShapeBrush(string value)
    {
        return value == ToolBrushLasso || value == ToolBrushPoly || value == ToolBrushCircle || value == ToolBrushRect;
    }
    /// <summary>
    /// Adds plain "brush" to the shape variants. For example "brushcircle" gives true and "eraser"
    /// gives false.
    /// </summary>
    public static bool IsBrushFamily(string value)
    {
        return value == ToolBrush || IsShapeBrush(value);
    }
    /// <summary>
    /// Maps a region-fill shape to its brush id. Polygon, Circle and Rectangle have their own ids;
    /// every other value falls through to the lasso id, including any mode added to the enum later.
    /// </summary>
    public static string ShapeBrushFor(RegionFillController.ShapeMode m)
    {
        switch (m)
        {
            case RegionFillController.ShapeMode.Polygon: return ToolBrushPoly;
            case RegionFillController.ShapeMode.Circle: return ToolBrushCircle;
            case RegionFillController.ShapeMode.Rectangle: return ToolBrushRect;
            default: return ToolBrushLasso;
        }
    }
    /// <summary>
    /// Exact matches against the three selection ids only, so the shape-brush ids such as
    /// "brushlasso" are not selection tools here.
    /// </summary>
    public static bool IsSelectionTool(string value)
    {
        return value == ToolSelection || value == ToolSelectionLasso || value == ToolSelectionPoly;
    }
    /// <summary>
    /// The lasso and polygon ids map straight to their shapes. Any other value, including plain
    /// "selection" or an id that is not a selection id at all, keeps Ellipse if the current shape
    /// is Ellipse and otherwise becomes Rectangle2D. For example, "selection" with current Lasso
    /// gives Rectangle2D, and with current Ellipse gives Ellipse.
    /// </summary>
    public static SelectionTool.ShapeMode SelectionShapeFor(string value, SelectionTool.ShapeMode current)
    {
        if (value == ToolSelectionLasso) return SelectionTool.ShapeMode.Lasso;
        if (value == ToolSelectionPoly) return SelectionTool.ShapeMode.Polygon;
        return current != SelectionTool.ShapeMode.Ellipse ? SelectionTool.ShapeMode.Rectangle2D : SelectionTool.ShapeMode.Ellipse;
    }

    /// <summary>
    /// The toolbar control that GetToolOption and DockToolOptions read. When it is null,
    /// GetToolOption can still return the five cached options and DockToolOptions returns an empty
    /// list.
    /// </summary>
    private SegmentedControl toolSeg;
    private Button undoBtn;
    private Button redoBtn;
    /// <summary>
    /// Backing flag for EyedropperActive.
    /// </summary>
    private bool eyedropperActive;
    /// <summary>
    /// Cached options for five tools, each created the first time its builder is called. After that
    /// every lookup returns the same object.
    /// </summary>
    private SegmentedControl.Option planetOption;
    private SegmentedControl.Option ornamentOption;
    private SegmentedControl.Option polytoriaOption;
    private SegmentedControl.Option craterOption;
    private SegmentedControl.Option photoMeshOption;

    private int switchDepth;

    /// <summary>
    /// Static, so one fallback texture of each kind is shared by every ToolsPanel instance.
    /// </summary>
    private static Texture2D gemIconFallback;
    private static Texture2D glowIconFallback;
    private static Texture2D dodgeBurnIconFallback;
    private static Texture2D dirtIconFallback;
    private static Texture2D sandIconFallback;
    private static Texture2D faceViewIconFallback;
    private static Texture2D wearIconFallback;
    private static Texture2D edgeNormalIconFallback;
    private static Texture2D bumpIconFallback;
    private static Texture2D airbrush2IconFallback;
    private static Texture2D smudgeIconFallback;
    private VisualElement dockRoot;

    /// <summary>
    /// Finds the option for a tool id. A match in toolSeg always wins. If there is none, only the
    /// photomesh, crater, planet, ornament and polytoria ids get a fallback, and any other
    /// unmatched id returns null. For example, "planet" with toolSeg null builds PlanetOption on
    /// the first call and returns that same object on later calls.
    /// </summary>
    public SegmentedControl.Option GetToolOption(string value)
    {
        // A null toolSeg leaves opt null rather than failing, so the fallback chain below still
        // runs.
        SegmentedControl.Option opt = toolSeg != null ? toolSeg.FindOption(value) : null;
        // Each fallback line runs its builder only when opt is still null and the value matches,
        // so at most one builder runs per call.
        if (opt == null && value == ToolPhotoMesh) opt = PhotoMeshOption();
        if (opt == null && value == ToolCrater) opt = CraterOption();
        if (opt == null && value == ToolPlanet) opt = PlanetOption();
        if (opt == null && value == ToolOrnament) opt = OrnamentOption();
        if (opt == null && value == ToolPolytoria) opt = PolytoriaOption();
        return opt;
    }

    /// <summary>
    /// Returns a new list on every call. It is empty, never null, when toolSeg is missing.
    /// </summary>
    public List<SegmentedControl.Option> DockToolOptions()
    {
        List<SegmentedControl.Option> options = new List<SegmentedControl.Option>();
        if (toolSeg == null) return options;
        // Walks the options by index so their toolbar order is kept, and leaves out null entries.
        // The five lazily built options appear only if toolSeg itself holds them.
        for (int i = 0; i < toolSeg.OptionCount(); i++)
        {
            SegmentedControl.Option o = toolSeg.OptionAt(i);
            if (o != null) options.Add(o);
        }
        return options;
    }

    /// <summary>
    /// Read-only outside the class. Callers can check whether the eyedropper is on but cannot
    /// change it.
    /// </summary>
    public bool EyedropperActive
    {
        get { return eyedropperActive; }
    }

    // Created on first request, since the Polytoria option is not part of the toolbar.
    private SegmentedControl.Option PolytoriaOption()
    {
        // The null check makes the icon fetch and the object creation happen once. Every later
        // call returns the cached instance.
        if (polytoriaOption == null)
            polytoriaOption = new SegmentedControl.Option
            {
                value = ToolPolytoria,
                icon = PolytoriaDockIcon.Get(),
                tooltip = "Polytoria (the Polytoria starting point's settings. Top bar: Body, Guide, Head, Clothing PNG. More... has the rest and the Face PNG)"
            };
        return polytoriaOption;
    }

    /// <summary>
    /// Built on first call and cached in ornamentOption, using the same lazy pattern as
    /// PolytoriaOption. The ornament icon is fetched only at creation.
    /// </summary>
    private SegmentedControl.Option OrnamentOption()
    {
        if (ornamentOption == null)
            ornamentOption = new SegmentedControl.Option
            {
                value = ToolOrnament,
                icon = JalnoNor.Ornament.OrnamentOptionBar.OrnamentIcon(),
                tooltip = "Ornament (the Ornament starting point's settings. Top bar: Style, Size, Rebuild, Light Shell, Light Preview, Print Slice. More... has every setting)"
            };
        return ornamentOption;
    }

    /// <summary>
    /// Built once and cached in planetOption. The tooltip text describes which controls appear on
    /// the planet top bar and which are under More....
    /// </summary>
    private SegmentedControl.Option PlanetOption()
    {
        if (planetOption == null)
            planetOption = new SegmentedControl.Option
            {
                value = ToolPlanet,
                icon = JalnoNor.Planet.PlanetOptionBar.PlanetIcon(),
                tooltip = "Planet (the Planet starting point's settings. Top bar: Look, Craters, Depth, Rebuild. More... has every setting and the atmosphere)"
            };
        return planetOption;
    }

    /// <summary>
    /// Built once and cached in craterOption. The icon comes from CraterOptionBar and is not
    /// fetched again on later calls.
    /// </summary>
    private SegmentedControl.Option CraterOption()
    {
        if (craterOption == null)
            craterOption = new SegmentedControl.Option
            {
                value = ToolCrater,
                icon = CraterOptionBar.CraterIcon(),
                tooltip = "Crater (click the ground to press a crater: bowl, rim, ejecta, rays. Top bar: Look, Size, Depth. More... has every knob, Live Edit, Scatter Many, the ground and the starting places)"
            };
        return craterOption;
    }

    /// <summary>
    /// Built once and cached in photoMeshOption. The same instance is returned whether
    /// GetToolOption reaches it with toolSeg null or with no matching entry in toolSeg.
    /// </summary>
    private SegmentedControl.Option PhotoMeshOption()
    {
        if (photoMeshOption == null)
            photoMeshOption = new SegmentedControl.Option
            {
                value = ToolPhotoMesh,
                icon = PhotoMeshDockIcon.Get(),
                tooltip = "PhotoMesh (a photo turned into a real displaced mesh. Top bar: Choose Photo, Height, Generate, PhotoPBR, Save Face. More... has Paste, Rotate, Resolution, Invert, the depth model download, Cut Stretched, Save Solid and Auto PhotoPBR)"
            };
        return photoMeshOption;
    }
}
