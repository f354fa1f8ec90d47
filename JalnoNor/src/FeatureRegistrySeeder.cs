/*
 * Builds the app's searchable feature index in one pass. Seed checks that a registry is set and
 * that seeding has not already happened, then runs the section seeders in a fixed order. Each
 * seeder hands the registry a name, a description, a keyword string, a location text, a click
 * action and an element name to highlight, through Add, AddTool, AddSection or Register directly.
 * Click actions are lambdas that find their controller or scene object only when the entry is
 * picked, and null-check it there. Entries with no action of their own get one from Add that asks
 * the reveal highlighter to show their element. The last step reads the tool dock's options and
 * adds any tool still lacking an entry, so it relies on every earlier step having registered
 * first.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Fills the feature registry with every control and every action in the app.
///
/// This is the heart of the search tool: a keyword the user types has to be
/// written down somewhere, and the description is too. Entries are added here
/// rather than on the components themselves so an id, a name and its keywords
/// are reviewed in one place.
///
/// Ids match element NAMES, not uss classes, because 'Find In Sidebar' wants a
/// single element to highlight.
/// </summary>
public class FeatureRegistrySeeder : MonoBehaviour
{
    /// <summary>
    /// Every entry is registered here. Seed stops with a warning when this is unset, and
    /// HasEntryForTool reads its entries list directly, so it must be assigned before seeding.
    /// </summary>
    public FeatureRegistry        registry;
    /// <summary>
    /// Used only inside the fallback action that Add builds for entries with no action of their
    /// own. It is read at click time, so assigning it after Seed still makes those entries
    /// highlight; while it is null they do nothing.
    /// </summary>
    public FeatureRevealHighlighter revealer;
    /// <summary>
    /// Root of the UI tree that ClickButton and DockButtonEntry search by element name. ClickButton
    /// searches it when an entry is picked, but DockButtonEntry searches it during seeding, so that
    /// tree has to exist before Seed runs for the dock button hookups to take.
    /// </summary>
    public UnityEngine.UIElements.UIDocument uiDocument;

    /// <summary>
    /// Plays two roles. Its Select* methods are the click actions for nearly every tool entry, and
    /// its DockToolOptions list drives SeedUnlistedDockTools, which adds nothing when this is null.
    /// </summary>
    public ToolsPanel            toolsPanel;
    /// <summary>
    /// The controller references from here down are read inside click lambdas through this object,
    /// not copied when an entry is made, and each is null-checked at click time. A reference
    /// assigned after Seed therefore still works for its entries, and a missing one makes its entry
    /// do nothing rather than throw.
    /// </summary>
    public BrushBuilderWindowController brushBuilderWindow;
    /// <summary>
    /// Used by the five mode entries and by Color Breakup, which switches the sidebar after
    /// selecting the Brush tool.
    /// </summary>
    public ModeController        modeController;
    public AppManager            appManager;
    public KeyboardShortcuts     shortcuts;
    public CopyImageController   copyImage;
    public PasteImageController  pasteImage;
    public PasteIntoLayerController pasteIntoLayer;
    public LayerManager          layerManager;
    public MeshPanelController   meshPanel;
    public ProjectsPanelController projectsPanel;
    public SaveDialogController  saveDialog;
    public ExportWindowController exportWindow;
    public RobloxAvatarController   robloxAvatar;
    public RobloxR15AvatarController r15Avatar;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxR15ExportDialogController r15ExportDialog;
    public SkyboxController       skybox;
    public SkyboxExporter         skyboxExporter;
    public IconBuilderController  iconBuilder;
    public ReferenceImageController referenceImages;
    public WelcomeWindowController  welcomeWindow;
    public MeshToolsWindowController meshToolsWindow;
    public OnlineMaterialWindowController onlineMaterialWindow;
    public PaletteLabWindowController paletteLabWindow;
    public WebcamWindowController webcamWindow;
    public BarcodeScanWindowController barcodeScanWindow;

    public PaintPickerWindowController paintPickerWindow;
    public GlassPresetWindowController glassWindow;
    public SampleLabWindowController sampleLabWindow;
    public PaintListWindowController paintListWindow;
    /// <summary>
    /// Unlike most references, this one is also read during seeding. SeedWindows registers Personal
    /// Library only if this is set and reports libraryReady at that moment.
    /// </summary>
    public PersonalLibraryWindowController libraryWindow;
    public BlendPreviewWindow blendPreviewWindow;
    public CanvasResolutionWindow canvasResolutionWindow;
    public HeadJarWindowController  headJarWindow;
    public JalnoNor.SpaceMetal.SpaceMetalWindowController spaceMetalWindow;
    public MeshRebuildWindowController meshRebuildWindow;
    public ModelReloadController modelReloadController;
    public PhotoMaterialWindowController photoMaterialWindow;
    public ConsoleWindowController consoleWindow;
    /// <summary>
    /// Opened through OpenDiagnosisKey, which every diagnosis entry uses twice: once as its click
    /// action and once as its revealPrepare.
    /// </summary>
    public DiagnosisKeyWindow diagnosisKeyWindow;
    /// <summary>
    /// Opened through OpenArtCritic, the click action and revealPrepare of all eleven Art Critic
    /// entries.
    /// </summary>
    public ArtCriticWindow    artCriticWindow;
    public TutorWindowController tutorWindow;
    public AnimationFileLoader    animationLoader;
    public SeedFillController    seedFill;
    public RegionFillController   regionFill;
    public JalnoNor.PatternMaker.PatternMakerController   patternMaker;
    public JalnoNor.TextureFactory.TextureFactoryController textureFactory;
    public JalnoNor.FurFactory.FurFactoryController       furFactory;
    public JalnoNor.ScaleFactory.ScaleFactoryController   scaleFactory;
    /// <summary>
    /// rustFactory and featherFactory share one controller type but are separate references. Each
    /// is opened by its own entry, and each entry is wired to its own dock button through
    /// DockButtonEntry.
    /// </summary>
    public JalnoNor.LabFactory.LabFactoryController       rustFactory;
    public JalnoNor.LabFactory.LabFactoryController       featherFactory;
    public JalnoNor.ModularPbrFactory.ModularPbrFactoryController mpbrFactory;

    /// <summary>
    /// Set before any seeding step runs, so a second Seed call returns at once, including after a
    /// first call that stopped partway. It is public, and clearing it lets Seed run every step
    /// again.
    /// </summary>
    public bool seeded;

    // Filled by SeedUnlistedDockTools: how many dock tools got an entry from
    // their tooltip, and their names.
    public int    autoDockEntryCount = 0;
    /// <summary>
    /// Comma-separated in dock order, for example "A, B" after two additions. Both this and the
    /// count are reset at the start of every SeedUnlistedDockTools call.
    /// </summary>
    public string autoDockEntryNames = "";

    /// <summary>
    /// Entry point for the whole index. The order of the calls below is the order entries reach the
    /// registry, and the dock fallback has to come after all of them.
    /// </summary>
    public void Seed()
    {
        // Checked before the seeded flag is set. A call made with no registry therefore leaves
        // seeded false, and a later call, once the registry is assigned, still seeds everything.
        if (registry == null)
        {
            Debug.LogWarning("[FeatureRegistrySeeder] registry is null.");
            return;
        }
        if (seeded) return;
        seeded = true;

        // Each section seeder below registers its entries straight into the registry. By the time
        // the dock fallback runs, HasEntryForTool can see all of them.
        SeedTools();
        SeedArtCritic();
        SeedFileCommands();
        SeedEditCommands();
        SeedModes();
        SeedWindows();
        SeedPaintSidebar();
        SeedMeshesSidebar();
        SeedLightingSidebar();
        SeedSettingsSidebar();
        SeedGestures();
        // Must run AFTER every explicit Add*/AddTool/AddSection call above: an
        // entry already registered for a tool (Hair Brush, Mesh Diagnostics,
        // Tutor, ...) is left alone, and only tools with no entry get one added.
        SeedUnlistedDockTools();
    }

    /// <summary>
    /// Tools the user actuates directly on the mesh, the same way as the
    /// scroll wheel. Short action names so a search lands on the verb.
    /// </summary>
    void SeedGestures()
    {
        // Seed has already checked this, but the guard keeps the method from reaching the direct
        // Register calls below with no registry if it is ever called on its own.
        if (registry == null) return;

        // Goes through Add with no action, so picking it highlights the scroll-speed-slider
        // element rather than running anything.
        Add("Wheel Speed",
            "How far one scroll notch goes - camera zoom and the Ctrl+scroll model spin.",
            "scroll wheel speed zoom sensitivity notch faster slower mouse",
            "Settings > SCROLL WHEEL > Wheel Speed", null, "scroll-speed-slider");

        // Registered straight on the registry with no action, no element and no tool value. Going
        // around Add means no reveal action is built for it, so the entry carries only its text.
        registry.Register("Spin Model On Screen",
            "Turn the model in the plane of the screen: Ctrl+scroll anywhere in the 3D viewport, or drag the middle button sideways. Right / wheel-up = clockwise. Hold Shift to snap to 5-degree steps, which is how you get back to 0.",
            "rotate spin roll twist ctrl scroll middle drag orientation screen space shift snap detent 5 degrees straighten level zero",
            "3D viewport gesture", null, null, null);

        // The controller is looked up with FindObjectOfType each time the entry is picked, not
        // kept in a field. It works whenever an active instance is in the scene at that moment,
        // and does nothing when none is found.
        registry.Register("Ink Swatch",
            "A floating wet-ink mixing disk. Open it from here: left-click to lay your brush color, right-click any ink or blend to pick it. Drag the inner strip clockwise to brighten, counter-clockwise to darken; drag the outer ring to shift the hue. Space or Esc closes.",
            "ink swatch mix mixing palette blend bleed space bar color test try compare brightness darker lighter hue shift wet paint",
            "Feature search",
            () => {
                var ink = Object.FindObjectOfType<InkSwatchController>();
                if (ink != null) ink.Toggle();
            }, null, null);

        // The two flip entries find the same CanvasFlipController and differ only in which toggle
        // they call. Their location text names a key instead of a UI path because there is no
        // element to highlight.
        registry.Register("Flip Canvas Left / Right",
            "Mirrors the VIEW left to right so you can check a drawing with fresh eyes. Only the view flips; the model is untouched. With WASD navigation off (Settings > NAVIGATION) the D key does it.",
            "flip canvas mirror horizontal view left right check drawing fresh eyes",
            "D (WASD navigation off)",
            () =>
            {
                var c = Object.FindObjectOfType<CanvasFlipController>();
                if (c != null) c.ToggleHorizontal();
            }, null, null);

        registry.Register("Flip Canvas Top / Bottom",
            "Mirrors the VIEW top to bottom. Only the view flips; the model is untouched. With WASD navigation off (Settings > NAVIGATION) the W key does it.",
            "flip canvas mirror vertical view upside down top bottom",
            "W (WASD navigation off)",
            () =>
            {
                var c = Object.FindObjectOfType<CanvasFlipController>();
                if (c != null) c.ToggleVertical();
            }, null, null);

        // Same pattern as the flips and the ink swatch: a fresh scene lookup per pick, a null
        // check, then Toggle. Picking the entry twice opens and then closes the Quiver.
        registry.Register("Quiver",
            "Your last 7 tools, last 10 colors and last 5 brush sizes, fanned round the pen. Press Space in the viewport, click one to use it; Space or Esc closes. It opens over your drawing hand (Settings > QUIVER > Left-Handed flips it) and fans downward when there is no room above.",
            "quiver recent last used tools colors colours sizes brush size history space bar quick swap favorites left handed",
            "Space in the viewport",
            () =>
            {
                var q = Object.FindObjectOfType<QuiverController>();
                if (q != null) q.Toggle();
            }, null, null);
    }

    /// <summary>
    /// General entry helper used by most sections. It returns the registry's entry so callers can
    /// set extra fields such as gateTag or revealPrepare, which they do only after a null check.
    /// </summary>
    public FeatureEntry Add(string name, string desc, string keys, string loc,
                            System.Action invoke, string revealElement)
    {
        // Auto-build an invoke that reveals the control when no better
        // action exists. Gives every entry some way to respond on click.
        System.Action resolved = invoke;
        // A null action is replaced by one that asks the highlighter to reveal revealElement. For
        // example, AddSection("Seam Fix", ..., "section-seamfix") yields an action that reveals
        // section-seamfix.
        if (resolved == null)
        {
            // Copied into a local that the lambda captures, so each generated action is tied to
            // this entry's element.
            string target = revealElement;
            resolved = () =>
            {
                if (revealer != null) revealer.RevealElement(target);
            };
        }
        // revealElement goes both into the generated action and into the entry itself. The last
        // slot is always null here, so entries made through Add can only match a dock tool in
        // HasEntryForTool by display name, never by tool value.
        return registry.Register(name, desc, keys, loc, resolved, revealElement, null);
    }

    /// <summary>
    /// Registers a dock tool. The location is the same fixed dock text for every tool, no element
    /// name is passed, and toolValue goes in the last slot, where Add passes null. invoke is passed
    /// through unchanged, with no reveal fallback.
    /// </summary>
    public FeatureEntry AddTool(string name, string desc, string keys,
                                string toolValue, System.Action invoke)
    {
        return registry.Register(name, desc, keys,
                                 "Tool dock (left edge)", invoke, null, toolValue);
    }


    /// <summary>
    /// Runs AFTER every explicit Add/AddTool entry. For each tool in the dock
    /// that still has no registry entry - no hand-written Add* covers that
    /// toolValue, and no entry shares its display name - it is added from the
    /// tool's own SegmentedControl tooltip ("Short Name (the one-sentence
    /// description)"). Tools that already HAVE a curated entry are left
    /// exactly as-is: the tooltip is only ever a fallback, never an overwrite.
    /// </summary>
    public void SeedUnlistedDockTools()
    {
        // The counters are cleared before the null checks, so a call that returns early still
        // reports zero additions instead of a previous run's totals.
        autoDockEntryCount = 0;
        autoDockEntryNames = "";
        if (toolsPanel == null || registry == null) return;

        // One option per dock button. Its value is the tool id that SelectTool takes; label and
        // tooltip are only used to build the display name and description.
        var options = toolsPanel.DockToolOptions();
        for (int i = 0; i < options.Count; i++)
        {
            var opt = options[i];
            // Options with no value are skipped: there would be no tool id to select or to match
            // against.
            if (opt == null || string.IsNullOrEmpty(opt.value)) continue;

            // The trimmed tooltip is split at the first " (". For "Retopo (Build a new quad
            // cage)", paren is 6, name is "Retopo", and desc is "Build a new quad cage)" until its
            // trailing bracket is cut. Because the tooltip was trimmed, it cannot start with a
            // space, so paren is either positive or -1.
            string tip = (opt.tooltip != null) ? opt.tooltip.Trim() : "";
            string name = tip;
            string desc = "";
            int paren = tip.IndexOf(" (");
            if (paren > 0)
            {
                name = tip.Substring(0, paren).Trim();
                desc = tip.Substring(paren + 2).Trim();
                // Only a final ")" is removed. If text follows the closing bracket, the
                // description keeps both as they are.
                if (desc.EndsWith(")")) desc = desc.Substring(0, desc.Length - 1);
            }
            // With no usable tooltip, the name falls back to the label, then to the value, which
            // was checked non-empty above. From here on, name is never empty.
            if (name.Length == 0) name = !string.IsNullOrEmpty(opt.label) ? opt.label : opt.value;
            // Checked against the registry as it stands now, including entries added earlier in
            // this loop. Two options with the same value or the same name therefore produce only
            // one entry.
            if (HasEntryForTool(opt.value, name)) continue;

            // A fresh local on each pass, so each SelectTool lambda below selects its own tool
            // rather than whichever option the loop ended on.
            string toolValue = opt.value;
            // Lowercase display name plus the toolValue itself keep the
            // auto-generated entry findable the same way a hand-written one is.
            string keys = toolValue + " " + name.ToLowerInvariant() + " " + ExtraDockKeys(toolValue);
            // Keys begin with the tool value and the lower-cased name. Value "decimate" with name
            // "Decimate" gives "decimate decimate " followed by the ExtraDockKeys list; a value
            // missing from that switch leaves a trailing space. The action re-checks toolsPanel
            // when clicked.
            AddTool(name, desc, keys, toolValue, () =>
            {
                if (toolsPanel != null) toolsPanel.SelectTool(toolValue);
            });
            autoDockEntryCount++;
            // The separator is added only once a name is already present. Two additions give "A,
            // B", not ", A, B".
            autoDockEntryNames += (autoDockEntryNames.Length > 0 ? ", " : "") + name;
        }
        // Logged on every run that gets past the null checks, even when the count is zero and the
        // list in brackets is empty.
        Debug.Log("[FeatureRegistrySeeder] dock tools added from tooltips: " +
                  autoDockEntryCount + " (" + autoDockEntryNames + ")");
    }

    /// <summary>
    /// True if a registry entry already exists for this dock tool - either one
    /// registered against the same toolValue, or one that shares the same
    /// display name. Used only to decide whether SeedUnlistedDockTools should
    /// leave a tool alone.
    /// </summary>
    public bool HasEntryForTool(string toolValue, string toolName)
    {
        // Lower-cased once, so every display name comparison below is case-insensitive: "mesh
        // diagnostics" matches "Mesh Diagnostics".
        string lowerName = toolName.ToLowerInvariant();
        // A linear scan of every entry, run once per dock option, so the cost grows with the
        // registry size times the dock size.
        for (int i = 0; i < registry.entries.Count; i++)
        {
            var entry = registry.entries[i];
            // A tool-value match ends the search regardless of name. This covers tools whose dock
            // value already has several explicit entries: "blur" alone has five.
            if (entry.revealTool == toolValue) return true;
            // The name test is skipped when the name is empty, so an empty name never matches an
            // entry's empty display name.
            if (lowerName.Length > 0 && entry.displayName.ToLowerInvariant() == lowerName) return true;
        }
        return false;
    }

    /// <summary>
    /// Extra search keywords for the dock tools whose tooltip is too short to
    /// search on its own.
    /// </summary>
    public string ExtraDockKeys(string toolValue)
    {
        // A plain lookup by dock tool value. Any value not listed here gets an empty string, and
        // the tool is then found only by its value and name.
        switch (toolValue)
        {
            case "decimate":
                return "poly shave polyshave decimate simplify reduce polycount triangles quads cleanup topology geometry mesh";
            case "modeldecimate":
                return "lossless edge loop dissolve reduce simplify polycount geometry mesh";
            case "texturize":
                return "texturize texture displace displacement height map heightmap bump bumpmesh knurl grip surface relief emboss 3d print printing stl obj geometry mesh";
            case "printslice":
                return "print slice cut split halves pieces parts lay flat bed plate arrange layout 3d print printing printer stl slicer supports geometry mesh";
            case "smoothmesh":
                return "relax smooth mesh geometry scan noise lumps sculpt";
            case "scalpel":
                return "cut delete remove lasso spike fin hole fill geometry mesh";
            case "flattener":
                return "flatten flat plane wall square scan geometry mesh";
            case "corners":
                return "corner 90 degree wall edge square scan geometry mesh";
            case "levelmodel":
                return "level tilt floor rotate straighten orient scan";
            case "moveparts":
                return "move parts gizmo translate rotate turn scale size position place add mesh merge part piece";
            case "meshpen":
                return "draw tube strap rein wire rod add geometry mesh";
            case "meshpatch":
                return "hole fill patch gap add geometry mesh scan";
            case "buildup":
                return "inflate fatten thicken grow sculpt geometry mesh";
            case "meshdrag":
                return "move pull grab drag points sculpt geometry mesh";
            case "polyline":
                return "edge connect flip split knife cut line geometry mesh";
            case "atomicweld":
                return "weld merge collapse points vertices geometry mesh";
            case "uvseammark":
                return "uv seam seams mark cut unwrap rebuild uvs";
            case "retopo":
                return "retopology topology new mesh quads cage geometry";
            default:
                return "";
        }
    }

    /// <summary>
    /// Builds the location as sidebarLabel + " &gt; " + name, for example "Paint sidebar &gt; Seam
    /// Fix". It always passes no action, so picking a section entry reveals sectionId through Add's
    /// fallback. It returns nothing, so a section entry cannot be tagged afterwards.
    /// </summary>
    public void AddSection(string name, string desc, string keys,
                           string sidebarLabel, string sectionId)
    {
        Add(name, desc, keys, sidebarLabel + " > " + name, null, sectionId);
    }

    /// <summary>
    /// Returns an action; nothing is looked up when it is created. When the entry is picked, the
    /// action finds the Button by element name in the tree as it is then and sends it a navigation
    /// submit event, as a keyboard submit would.
    /// </summary>
    public System.Action ClickButton(string buttonName)
    {
        return () =>
        {
            var ui = uiDocument;
            // The document or its root may not exist at click time; the action then returns
            // without logging anything.
            if (ui == null || ui.rootVisualElement == null) return;

            // Locate the Button by its element name - never by its label
            // text - and submit it.
            var btn = ui.rootVisualElement.Q<UnityEngine.UIElements.Button>(buttonName);
            if (btn == null)
            {
                Debug.LogWarning("[FeatureRegistrySeeder] Button not found: " + buttonName);
                return;
            }
            // GetPooled takes an event from the UI Toolkit pool, and the using block disposes it,
            // which returns it to the pool once SendEvent has finished with it.
            using (var evt = UnityEngine.UIElements.NavigationSubmitEvent.GetPooled())
            {
                // The target is set to the button itself so the event is dispatched to that
                // element.
                evt.target = btn;
                btn.SendEvent(evt);
            }
        };
    }

    // ------------------------------------------------------------------
    // Tools
    // ------------------------------------------------------------------

    void SeedTools()
    {
        // Each tool entry pairs a dock tool value with a ToolsPanel select call. Several entries
        // share one value: "blur" for five brushes, and "dodgeburn", "seedfill", "region" and
        // "stamp" for two each. One dock button can therefore be found under several names.
        AddTool("Brush", "Paint on the model with the current color, brush and texture.",
                "paint draw color", "brush", () => { if (toolsPanel != null) toolsPanel.SelectBrush(); });
        AddTool("Text Stamp", "Stamp text onto the surface (the + button opens the Text Stamps window).",
                "font letters words type decal text decal", "text", () => { if (toolsPanel != null) toolsPanel.SelectText(); });
        AddTool("Eraser", "Erase paint from the active layer.",
                "remove delete rub", "eraser", () => { if (toolsPanel != null) toolsPanel.SelectEraser(); });
        AddTool("Smart Delete", "Brush over something and it is filled with texture copied from the surface around it.",
                "smart delete remove content aware fill heal healing spot inpaint patch clone logo scratch blemish erase",
                "smartdelete", () => { if (toolsPanel != null) toolsPanel.SelectSmartDelete(); });
        AddTool("Eyedropper", "Pick a color from the model surface.",
                "color picker sample", "eyedropper", () => { if (toolsPanel != null) toolsPanel.SelectEyedropper(); });
        AddTool("Line", "Draw straight lines between clicks.",
                "straight segment ruler", "line", () => { if (toolsPanel != null) toolsPanel.SelectLine(); });
        // Holds the plain Fill tool. Groove Flow below uses the same "seedfill" value and adds a
        // mode switch after selecting it.
        AddTool("Fill (Paint Bucket)", "Flood fill: Color floods the visible surface, Geometry fills the clicked piece, Poly fills whole triangles.",
                "bucket flood color geometry poly", "seedfill", () => { if (toolsPanel != null) toolsPanel.SelectSeedFill(); });
        AddTool("Gem (flat face fill)", "Click one polygon and the whole flat face it belongs to fills with the current color, fading out at the edges of that face instead of stopping hard. Angle sets how flat counts as flat; the walk crosses UV seams and stops where the surface tilts.",
                "gem facet flat face polygon seed fill angle normal soft edge feather panel plane",
                "gem", () => { if (toolsPanel != null) toolsPanel.SelectGem(); });
        // Selects the Fill tool first and only then switches its mode to Groove. Without a
        // seedFill reference the action stops at plain Fill in whatever mode it already had.
        AddTool("Groove Flow (Fill: Groove)", "Click the valley of a panel line and the paint runs the length of that groove and stops at its walls. Follows bends, crosses UV seams, feathers its own edge. It is the Fill tool's Groove mode.",
                "groove panel line seam crevice wash bleed capillary valley crease flow",
                "seedfill", () => { if (toolsPanel != null) toolsPanel.SelectSeedFill();
                    if (seedFill != null) seedFill.SelectMode(SeedFillController.ModeGroove); });
        // The three selection tools that follow each have their own dock value and select method,
        // unlike the brush family that shares "blur".
        AddTool("Rectangle Select", "Drag a rectangle (or an Ellipse, on the top bar) and what is inside becomes a selection: paint lands only inside it, drag inside to move its paint.",
                "select selection rectangle rect marquee box square ellipse oval circle mask move copy paste",
                "selection", () => { if (toolsPanel != null) toolsPanel.SelectSelection(); });
        AddTool("Lasso Select", "Drag a freeform loop around something and it becomes a selection: paint lands only inside it, drag inside to move its paint.",
                "lasso select selection freehand freeform loop mask move copy paste",
                "selectionlasso", () => { if (toolsPanel != null) toolsPanel.SelectLassoSelection(); });
        AddTool("Poly Select", "Click corner by corner for a straight-edged selection; Enter or the first corner closes it.",
                "poly polygon polygonal select selection straight edges corners lasso mask move copy paste",
                "selectionpoly", () => { if (toolsPanel != null) toolsPanel.SelectPolySelection(); });
        // The four shape brushes all call SelectShapeBrush and differ only in the ShapeMode they
        // pass and in their dock values.
        AddTool("Lasso Brush", "Drag a freeform outline and everything inside it is painted when you let go.",
                "lasso brush fill area shape freeform outline",
                "brushlasso", () => { if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Lasso); });
        AddTool("Polygon Brush", "Click corner by corner; everything inside the straight-edged shape is painted.",
                "polygon poly brush fill area shape corners straight",
                "brushpoly", () => { if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Polygon); });
        AddTool("Circle Brush", "Click the center, drag out the radius; everything inside the circle is painted.",
                "circle round ellipse brush fill area shape",
                "brushcircle", () => { if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Circle); });
        AddTool("Rectangle Brush", "Drag corner to corner; everything inside the box is painted.",
                "rectangle rect box square brush fill area shape",
                "brushrect", () => { if (toolsPanel != null) toolsPanel.SelectShapeBrush(RegionFillController.ShapeMode.Rectangle); });
        AddTool("Region Fill", "Lasso a screen area, resize it, then fill it.",
                "lasso area select shape", "region", () => { if (toolsPanel != null) toolsPanel.SelectRegionFill(); });
        // Selects Region Fill, then sets the apply mode to Stroke before the shape mode to
        // Polygon. With no regionFill reference the tool is selected but keeps whatever modes it
        // had.
        AddTool("Poly Stroke", "Draw a line instead of a fill: pick Region Fill, set Apply to Stroke, and the shape's path is stroked with the current brush into the selected channel. Polygon + Stroke cuts panel lines - click corners, Enter or right-click to end.",
                "polystroke stroke outline line panel line polyline scribe edge trace", "region",
                () => { if (toolsPanel != null) toolsPanel.SelectRegionFill();
                        if (regionFill != null) { regionFill.SetApplyMode(RegionFillController.ApplyMode.Stroke);
                                                  regionFill.SetShapeMode(RegionFillController.ShapeMode.Polygon); } });
        AddTool("Clone Stamp", "Copy paint from one part of the surface to another.",
                "duplicate copy clone", "stamp", () => { if (toolsPanel != null) toolsPanel.SelectStamp(); });
        // The action only selects Clone Stamp and changes no setting. It shares the "stamp" dock
        // value, so it never counts as an unlisted tool.
        AddTool("Clone Stamp: Lock Mirror Axis", "Pin the clone mirror axis to the MODEL instead of the viewport center, so you can zoom right in on one side and keep cloning symmetrically. The far side does not have to be on screen.",
                "lock axis center centre mirror symmetry zoom clone stamp pin plane", "stamp", () => { if (toolsPanel != null) toolsPanel.SelectStamp(); });
        AddTool("Mirror Brush", "Paint on both sides of the symmetry plane at once.",
                "symmetry both sides reflect", "mirror", () => { if (toolsPanel != null) toolsPanel.SelectMirror(); });
        AddTool("CameraBrush", "Photograph the surface under a square cursor and paint with it as a tiling texture. One click adds the capture to your Textures, selects it, and picks up the Brush.",
                "quick texture camera capture grab lift sample photo tile tileable seamless scan surface steal copy material",
                "quicktexture", () => { if (toolsPanel != null) toolsPanel.SelectQuickTexture(); });
        AddTool("Multiverse Brush", "Paint the active layer using ANOTHER layer as the source - hover to see through to it, brush to transfer it. The source layer can be hidden.",
                "multiverse clone layer transfer reveal source peek through hidden",
                "multiverse", () => { if (toolsPanel != null) toolsPanel.SelectMultiverse(); });
        // AddTool returns the registry's entry so it can be tagged right after; the null check
        // skips tagging if Register returns none.
        var ai = AddTool("AI Brush",
            "Photograph a square patch of the model, send it to an image service with your prompt, and paint the answer back onto the mesh in the same place.",
            "ai retouch generate enhance upscale sharpen photoreal inpaint patch fix nano banana gemini image service prompt",
            "nanobanana", () => { if (toolsPanel != null) toolsPanel.SelectNanoBanana(); });
        // The same "ai" gate tag is set on AI Key, AI Prompt and the two reference-window entries
        // below, five entries in all.
        if (ai != null) ai.gateTag = "ai";

        // No action, so picking AI Key reveals section-ai-tools. AI Prompt below reveals the same
        // section.
        var aiKey = Add("AI Key",
            "Paste the image-service API key the AI Brush spends.",
            "ai key api token credential google aistudio billing",
            "Settings sidebar > AI TOOLS", null, "section-ai-tools");
        if (aiKey != null) aiKey.gateTag = "ai";

        var aiPrompt = Add("AI Prompt",
            "What the AI Brush should do to the patch it photographs.",
            "ai prompt instruction sentence wording style guard",
            "Settings sidebar > AI TOOLS", null, "section-ai-tools");
        if (aiPrompt != null) aiPrompt.gateTag = "ai";

        // Acts on whichever reference window is selected when the entry is picked. With none
        // selected, or no referenceImages, nothing happens, and with no element name there is
        // nothing to highlight either.
        var aiStyleGuide = Add("Use As AI Style Guide",
            "Pin a reference image as the look every AI Brush patch is asked to match.",
            "ai style guide reference match consistent anchor pin look grain finish",
            "Reference window > menu", () =>
            {
                var win = referenceImages != null ? referenceImages.selectedWindow : null;
                if (win != null) win.UseAsAiStyleGuide();
            }, null);
        if (aiStyleGuide != null) aiStyleGuide.gateTag = "ai";

        // Same lookup as the style guide entry, calling a different method on the selected
        // reference window.
        var aiRepaint = Add("Paint This Patch Back",
            "Put a saved AI patch back on the model, where it came from, with nothing sent and nothing charged.",
            "ai repaint reuse again patch saved archive iteration history free redo",
            "Reference window > menu", () =>
            {
                var win = referenceImages != null ? referenceImages.selectedWindow : null;
                if (win != null) win.PaintPatchBack();
            }, null);
        if (aiRepaint != null) aiRepaint.gateTag = "ai";

        // Location becomes "Settings sidebar > AI Tools", and the highlight goes to the same
        // section-ai-tools element as the key and prompt entries.
        AddSection("AI Tools",
            "Switch the AI Brush on or off, and set the API key and prompt it uses.",
            "ai tools enable switch on off retouch generate key prompt nano banana gemini",
            "Settings sidebar", "section-ai-tools");
        // Blur, Smudge, Sharpen, Thin and Streak all register the "blur" value, each with its own
        // select method for the variant.
        AddTool("Blur Brush", "Soften paint under the brush (Smudge, Sharpen and Streak share this dock slot).",
                "soften smooth", "blur", () => { if (toolsPanel != null) toolsPanel.SelectBlur(); });
        AddTool("Smudge Brush", "Drag paint under the brush (in the Blur slot; switch in the top toolbar).",
                "drag smear finger", "blur", () => { if (toolsPanel != null) toolsPanel.SelectSmudge(); });
        AddTool("Sharpen Brush", "Accentuate paint under the brush (in the Blur slot; switch in the top toolbar).",
                "crisp detail enhance", "blur", () => { if (toolsPanel != null) toolsPanel.SelectSharpen(); });
        AddTool("Thin Brush", "Bright lines get thinner: edges darkened to the gap color, centers kept, so the dark gaps widen (in the Blur slot; switch in the top toolbar).",
                "thin erode shrink narrow skinny lines gap choke",
                "blur", () => { if (toolsPanel != null) toolsPanel.SelectThin(); });
        AddTool("Streak Brush", "Hold and the paint runs DOWNHILL like water, then keeps running for a moment after you let go (in the Blur slot; switch in the top toolbar).",
                "drip run gravity water flow melt weep sag rain",
                "blur", () => { if (toolsPanel != null) toolsPanel.SelectStreak(); });
        // Dodge and Burn both call SelectDodgeBurn, so the two entries lead to the same tool; only
        // their names and keywords differ.
        AddTool("Dodge Brush", "Lighten the paint already under the brush, weighted toward shadows, midtones or highlights (X swaps to Burn).",
                "lighten brighten darkroom exposure highlights value tone", "dodgeburn", () => { if (toolsPanel != null) toolsPanel.SelectDodgeBurn(); });
        AddTool("Burn Brush", "Darken the paint already under the brush, weighted toward shadows, midtones or highlights (X swaps to Dodge).",
                "darken shade darkroom exposure shadows value tone", "dodgeburn", () => { if (toolsPanel != null) toolsPanel.SelectDodgeBurn(); });
        AddTool("Glow Brush", "Fake bloom, painted in: swipe a line you already painted and its middle brightens while its color bleeds into the texture around it. Not an emission map - it bakes into the layer.",
                "bloom glow light emissive emission neon halo hdr brighten radiance", "glow", () => { if (toolsPanel != null) toolsPanel.SelectGlow(); });
        AddTool("Dirt", "Grime that settles into crevices under the brush; Dirt All grimes the whole model.",
                "grime dirty cavity weathering", "dirt", () => { if (toolsPanel != null) toolsPanel.SelectDirt(); });
        AddTool("Snow", "Paint the current color on the tops only, or pack real snow geometry onto the model (exports with it).",
                "snow winter frost ice accumulate tops dusting powder weathering direction packed drift",
                "snow", () => { if (toolsPanel != null) toolsPanel.SelectSnow(); });
        AddTool("Sandstorm", "Blown sand: dust the current color on the tops, spatter it lightly on the sides, or pile real sand that banks up in the corners against walls (exports with the model).",
                "sand sandstorm desert dust drift dune grit spatter corner pile weathering blown wind beach",
                "sandstorm", () => { if (toolsPanel != null) toolsPanel.SelectSandstorm(); });
        AddTool("Terrain", "A heightmap terrain you sculpt with a brush - raise, lower, smooth, flatten, noise - then paint; exports a 16-bit heightmap and a normal map.",
                "terrain landscape heightmap height map sculpt mountain hill valley ground raise lower flatten smooth noise ridges world",
                "terrain", () => { if (toolsPanel != null) toolsPanel.SelectTerrain(); });
        AddTool("PhotoPBR (Photo Material)", "Turn ONE photo into a full material - color, normal, roughness, metallic, AO and height - on the model. Top bar: Choose Photo, Surface or Object, Apply; More... has every setting with a live preview.",
                "photo photograph material pbr texture generate maps normal roughness metallic ao height from photo photopbr",
                "photomaterial", () => { if (toolsPanel != null) toolsPanel.SelectPhotoMaterial(); });
        AddTool("Trim Sheet", "Pick a piece of a trim sheet and paint it onto the model's quads - the UVs are written as you paint. New Room starts an inverted room (walls facing in, no ceiling) cut into 1 m quads.",
                "trim sheet trimsheet atlas uv quad room wall floor piece strip tile stretch hotspot texture mapping level environment",
                "trimsheet", () => { if (toolsPanel != null) toolsPanel.SelectTrimSheet(); });
        AddTool("Spider Web", "Spin silk between dots on the model as real geometry that exports with it: an orb web between 3+ corners, a cobweb round one dot, or a single hanging strand.",
                "spider web cobweb silk strand orb halloween dust attic weathering haunted geometry",
                "spiderweb", () => { if (toolsPanel != null) toolsPanel.SelectSpiderWeb(); });
        AddTool("Cable & Pipe", "Run cables that sag and pipes that bend, tee and cross over the model as real geometry with tiling UVs; each exports as its own part with its pattern maps.",
                "cable cables wire wires hose pipe pipes plumbing conduit tube tubing sag catenary elbow tee junction flange industrial mecha geometry",
                "cablepipe", () => { if (toolsPanel != null) toolsPanel.SelectCablePipe(); });
        AddTool("Droplets", "A volumetric spray brush that fills the air with real-geometry drops - snow in a snow globe, rain, molten rain, dust - that export with the model. Fill Inside fills a closed shape at once.",
                "droplets drops snow snowflake snow globe rain raindrop molten lava sparks embers dust particles particle spray volume air weather precipitation geometry",
                "droplets", () => { if (toolsPanel != null) toolsPanel.SelectDroplets(); });
        AddTool("Spray Can", "Hold to spray a stream of scattered dabs at the surface.",
                "airbrush spray paint splatter", "spray", () => { if (toolsPanel != null) toolsPanel.SelectSpray(); });
        // Uses "airbrush2", its own dock value, separate from the Spray Can's "spray".
        AddTool("Airbrush", "Hold to lay a smooth, even coat that builds the longer you hold - soft edges, no speckle.", "airbrush smooth even coat uniform soft spray gradient fade shade blend", "airbrush2", () => { if (toolsPanel != null) toolsPanel.SelectAirbrush(); });
        AddTool("Wear (Reveal Metal)", "Chip through the paint to bare metal - writes metallic and roughness as well as color.",
                "chip scratch damage metal pbr weathering", "wear", () => { if (toolsPanel != null) toolsPanel.SelectWear(); });
        AddTool("Bump (Height Brush)", "Raise or carve the surface. Draws to the height / bump map ONLY - never to color.",
                "bump height displacement relief sculpt raise carve dent emboss engrave panel line normal map pbr",
                "bump", () => { if (toolsPanel != null) toolsPanel.SelectBump(); });
        AddTool("Edge Normal (Bevel Brush)", "Round off hard edges by brushing over them - paints a normal map so the corners catch light like real chamfers. No geometry is added and no color is laid down.",
                "bevel chamfer edge round corner normal map smooth fillet pbr",
                "edgenormal", () => { if (toolsPanel != null) toolsPanel.SelectEdgeNormal(); });

        // Registered through Add with an action and no element, so picking it opens the window but
        // highlights nothing.
        Add("Brush Builder",
            "Draw a brush in a scratchpad window. Every stroke you finish becomes the live brush immediately; Save to Library keeps it. Height mode builds a signed gray ramp for the Bump tool's TEXTURE slot instead.",
            "brush builder draw make create custom alpha stamp tip scratchpad sketch pad height ramp",
            "Paint sidebar > BRUSHES > Brush Builder...", () =>
        {
            if (brushBuilderWindow != null) brushBuilderWindow.SetOpen(true);
        }, null);

        // ---- Color breakup: hue / saturation / value jitter per dab ----
        Add("Color Breakup (Painterly Brush)",
            "Paints each dab a little off the brush color in hue, saturation and value, so flat areas read as hand-painted brush work - the Arcane-style painted look.",
            "color breakup painterly hand painted arcane hue shift value jitter color jitter saturation variation brush strokes stylized warm cool",
            "Brush tool > More... > COLOR BREAKUP", () =>
        {
            // Two steps: select the Brush tool, then switch the UI to the BrushOptions mode. Each
            // step is skipped on its own if its reference is missing.
            if (toolsPanel != null) toolsPanel.SelectBrush();
            if (modeController != null) modeController.SetMode(ModeController.UIMode.BrushOptions);
        }, null);

        // ---- Straight-line modifier: how-to ----
        Add("Straight Line (Shift+Click)",
            "Shift+click while painting connects a straight run of dabs from the last point you painted to the click, using the current brush, size, spacing and texture.",
            "shift line straight connect polyline segment",
            "Hold Shift and click while painting", () => { if (toolsPanel != null) toolsPanel.SelectBrush(); }, null);

        // ---- Stroke axis lock how-to ----
        Add("Constrain Stroke To An Axis (Shift+Drag)",
            "Hold Shift BEFORE you press and the stroke is locked to one screen axis - horizontal or vertical, whichever you move first.",
            "shift constrain axis horizontal vertical straight lock",
            "Hold Shift, then press and drag", () => { if (toolsPanel != null) toolsPanel.SelectBrush(); }, null);

        // ---- Paint-transparency how-to (Opacity is on the brush popup; Transparent lives on each mesh) ----
        Add("Paint See-Through (Transparency)",
            "Flag a mesh Transparent in the MESHES list, then the color popup's Opacity slider sets how see-through the brush paints - 1.00 is solid, 0 punches a hole. The color still goes down at full strength.",
            "transparent transparency alpha see through hole glass window opacity punch",
            "Mesh row > Transparent, then Paint Color > Opacity", () => { if (toolsPanel != null) toolsPanel.SelectBrush(); }, "channel-mask-row");

        // ---- Channel mask how-to ----
        Add("Choose Which PBR Channels A Stroke Writes",
            "Six buttons in the color popup - Color, Norm, Metal, Rough, AO, Height - decide what a stroke changes. All lit is the default: paint covers the material under it completely. Turn Color off and Rough on to paint gloss alone (fingerprints, a wet patch); Height alone dents without repainting. Each button shows the value it writes; right-click one to change it. Ctrl+click for a single channel.",
            "channel mask pbr channels which channels roughness metal metallic height bump normal ao occlusion glaze tint color only paint over pbr 3d coat buttons gloss fingerprint dent",
            "Paint Color popup > the six channel buttons under Opacity",
            () => { if (toolsPanel != null) toolsPanel.SelectBrush(); }, "channel-mask-row");

        // ---- Toolbar / tool ungrouped buttons ----
        AddTool("Ghosting", "Hide meshes so you can paint behind them.",
                "hide transparent behind xray", "ghost", () => { if (toolsPanel != null) toolsPanel.SelectGhosting(); });
        // Light, Focus and the measuring tools below follow the same AddTool pattern, one dock
        // value and one select method each.
        AddTool("Light", "Position the key light by dragging on the model.",
                "lighting sun lamp direction", "light", () => { if (toolsPanel != null) toolsPanel.SelectLight(); });
        AddTool("Focus", "Camera focus, show one mesh, pick bottom.",
                "camera frame isolate zoom", "focus", () => { if (toolsPanel != null) toolsPanel.SelectFocus(); });

        AddTool("Wire Reveal",
                "Brush over the model to see its wireframe just there.",
                "wireframe wire edges topology polygons quads mesh show",
                "wirereveal",
                () => { if (toolsPanel != null) toolsPanel.SelectWireReveal(); });
        // "diagnostic" is also the tool that OpenDiagnosisKey selects, so every diagnosis entry
        // further down switches to this tool too.
        AddTool("Info (Mesh Readout)",
                "Read the mesh under the cursor: name, UVs, layers, and why it will or will not paint; click to pin.",
                "diagnostic inspect uv why not painting debug",
                "diagnostic",
                () => { if (toolsPanel != null) toolsPanel.SelectDiagnostic(); });

        // Ideal Texels, Calibrate and Measure are three separate dock values, so each gets its own
        // entry even though their keywords overlap.
        AddTool("Ideal Texels",
                "Measure a meter on the model with the on-screen ruler, then paint how its texel density compares to your target.",
                "texel density pixels per meter metre texture resolution scale ruler measure stretched blurry wasteful fbx obj centimeters units size budget",
                "idealtexels",
                () => { if (toolsPanel != null) toolsPanel.SelectIdealTexels(); });
        AddTool("Calibrate",
                "Lay a rule across a known span, save its real length, and set true-scale export.",
                "calibrate known object credit card coin ruler true scale export size millimeters centimeters meters snap mesh",
                "calibrate",
                () => { if (toolsPanel != null) toolsPanel.SelectCalibrate(); });
        // A name search for any of these three matches on its own display name first, since
        // HasEntryForTool compares names case-insensitively.
        AddTool("Measure",
                "Drag a ruler across anything in the scene using the saved calibration, or one model unit equals 1.0 m by default.",
                "measure ruler scale calibrate real size actual size dimensions how big credit card coin known object true scale mm millimeters centimeters distance span length custom one meter 1m snap mesh free drag crime scene forensic photogrammetry scan evidence",
                "measure",
                () => { if (toolsPanel != null) toolsPanel.SelectMeasure(); });
        AddTool("Guides",
                "Lay straight lines across the viewport to align against. +X adds one across, Y+ adds one down, Edit lets you drag them, and Clear All removes the lot. Ctrl+click a guide, or drag it off the side, to remove just that one.",
                "guide guides line lines ruler rulers guideline horizontal vertical align alignment straight edge photoshop composition thirds grid layout centre center",
                "guides",
                () => { if (toolsPanel != null) toolsPanel.SelectGuides(); });

        // ---- Grooming: combed hair / fur flow lines ----
        AddTool("Hair Brush",
                "Draw lines on the model the way the hair grows, root to tip. The Fur Factory's Grow on Model combs the fur along them. Click a line to select it; Size, Lay and Reverse edit it. Flow shows the result as white arrows.",
                "hair brush comb groom fur direction flow lines lie coat pelt animal deer grow parting strands",
                "hairbrush",
                () => { if (toolsPanel != null) toolsPanel.SelectHairBrush(); });
        // Text Path, Biomech, Circle Track, Mecha Line and Pointer each select their own dock
        // tool; none of them sets a mode after selecting.
        AddTool("Text Path",
                "Lay words along a curve on the model. Place dots to make the path, drag them to reshape it, drag the end handles to size the text along it. Painted into its own layer (exports with the textures) and stays editable.",
                "text path curve words letters type label follow wrap around bend arc circle logo lettering typography font spline decal",
                "textpath",
                () => { if (toolsPanel != null) toolsPanel.SelectTextPath(); });

        AddTool("Biomech",
                "Cut a lightened frame into part of the model: select faces, press Generate, and a rim and crossbars of one width with deep and shallow pockets are written into Normal and Height.",
                "biomech skeleton truss lightening holes pocketing pockets frame crossbars web cutout mecha armor armour panel scribing machined generate pattern normal height",
                "skeleton",
                () => { if (toolsPanel != null) toolsPanel.SelectSkeleton(); });
        AddTool("Circle Track",
                "A perfect circle Track in two clicks: click the model for the center, move out (the preview shows where the track's edges will fall) and click again for the radius. Right-click drops the center.",
                "circle circular round ring loop perfect circle track path radius center centre hoop band disc",
                "circletrack",
                () => { if (toolsPanel != null) toolsPanel.SelectCircleTrack(); });
        AddTool("Mecha Line",
                "Turn a Track into mecha linework: one line or a bundle of parallel lines that follow the track, stepping sideways at 45 degrees here and there, with hex splits, pads and vias, cut into Height and Normal.",
                "mecha line lines traces circuit trace panel scribing parallel bundle jog offset track path follow gundam pcb pads vias greeble hard surface groove engraving",
                "mechaline",
                () => { if (toolsPanel != null) toolsPanel.SelectMechaLine(); });
        // Registered explicitly, so the dock fallback leaves the "pointer" tool alone.
        AddTool("Pointer",
                "Select and move the objects placed on the model - decals, tracks, vines, text paths and hair lines - from one tool. Drag to move, the ring to turn, a corner to size. Double-click one to edit it in its own tool.",
                "pointer select selection arrow move rotate turn scale resize transform pick object objects decal track ribbon vine text hair marquee box duplicate copy paste",
                "pointer",
                () => { if (toolsPanel != null) toolsPanel.SelectPointer(); });

        // Highlights tape-btn, the same element as the Masking Tape entry, while its action
        // selects a tool instead of pressing that button.
        Add("Select Connected", "Select the edge-connected piece you click (the Masking Tape click gesture).",
            "connected piece island mask", "Masking Tape window",
            () => { if (toolsPanel != null) toolsPanel.SelectConnectedSelect(); }, "tape-btn");

        // The diagnostic paint checks. Each one opens the key window, so the
        // user lands on a working key plus a highlighted button rather than an
        // empty window.
        DiagnosisEntry(Add("Diagnostic Paint",
            "Run the whole-model checks and read what every color on the model means. Drag it anywhere; it remembers where you put it.",
            "diagnosis diagnostic paint key legend colors checks window map what does this mean",
            "Info tool > options bar", OpenDiagnosisKey, "diagnosis-key-btn"));
        // Each diagnosis entry passes OpenDiagnosisKey as its action and also gets it as
        // revealPrepare. Mesh Diagnostics, Paint Flipped Normals and Paint One-Sided Polygons all
        // highlight the same paint-issues-btn.
        DiagnosisEntry(Add("Mesh Diagnostics",
            "Check every polygon and paint the faults onto a Diagnosis layer - bad geometry red, missing UVs magenta, UV overlap orange, flipped faces cyan, open edges yellow.",
            "diagnose problems broken degenerate non-manifold overlap flipped normals unmapped red",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-issues-btn"));
        DiagnosisEntry(Add("Paint Hidden",
            "Mark black every polygon where some or all of the painted area cannot be seen from outside, so you stop spending texture on it.",
            "interior inside unseen occluded invisible black wasted texture buried partly",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-hidden-btn"));
        DiagnosisEntry(Add("Paint Unlit",
            "Mark every polygon no light in the scene reaches - it turns away from every light or sits in shadow, so detail painted there is never read.",
            "light lighting dark shadow ambient unlit black key",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-unlit-btn"));
        DiagnosisEntry(Add("Paint Unpainted",
            "The did-I-miss-a-spot check: marks in green every polygon no paint layer has ever written a texel of.",
            "missed spot gap coverage untouched original texture green",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-unpainted-btn"));
        DiagnosisEntry(Add("Paint Texel Density",
            "Heat map of how many texture pixels cover one unit of surface - blue is stretched thin and will look blurry, red is dense.",
            "resolution texel density stretched blurry soft heat map uv scale wasted pixels",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-density-btn"));
        // Shares paint-issues-btn with Mesh Diagnostics and One-Sided Polygons, so all three
        // highlights land on that one button.
        DiagnosisEntry(Add("Paint Flipped Normals",
            "Mark in cyan every face whose winding disagrees with its own vertex normals, so it shades as if it faced the other way. Experimental - it can be wrong in both directions, so treat what it marks as a lead.",
            "flipped normals inverted inside out backwards winding reversed mirrored negative scale cyan",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-issues-btn"));
        DiagnosisEntry(Add("Paint One-Sided Polygons",
            "Mark in yellow every polygon on an edge that is not shared by exactly two faces - a hole, a border, or a fin. Normal on a game mesh; it matters for printing, booleans and solid exports.",
            "one sided single sided open edge hole border non-manifold not closed watertight solid print yellow",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-issues-btn"));
        DiagnosisEntry(Add("Paint Normal Map Faults",
            "Decode every texel of the imported normal map and mark the invalid ones - blue where the pixel is not normal data at all, purple where it points into the surface. Per texel, not per polygon.",
            "normal map faults invalid broken inverted inward texel decode bump blue purple",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-normal-faults-btn"));
        DiagnosisEntry(Add("Paint Normal Directions",
            "Color every texel by which way its normal points after the normal map has had its say - green up, yellow level, red down - so a patch of wrong-way normals or a Y-flipped map stands out by eye.",
            "normal direction directions up down gradient ramp flipped green red y-flip directx wrong way",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-normal-directions-btn"));
        DiagnosisEntry(Add("Paint Surface Directions",
            "The direction view from the geometry alone - the normal map ignored even where one exists. Compare with Paint Normal Directions: whatever differs between the two pictures is the map's contribution.",
            "surface direction directions geometry normals only without map ignore compare a/b gravity facing",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-surface-directions-btn"));
        DiagnosisEntry(Add("Paint Normal Noise",
            "Color every texel by how many degrees its normal disagrees with its neighbors - white smooth, amber a few degrees, red ten or more. Finds compression grain that passes Faults and Directions but scatters glossy highlights into pixelated sparkle.",
            "normal noise grain sparkle pixelated blocky specular shimmer compression dxt quantization neighbor disagreement crunchy highlight",
            "Diagnostic Paint window", OpenDiagnosisKey, "paint-normal-noise-btn"));
        // The last of the diagnosis entries; each of them opens the same key window, whichever
        // button it names.
        DiagnosisEntry(Add("Clear Diagnosis",
            "Put the model back after a check: the Diagnosis layer goes solid white and the markings drawn on the mesh are removed. Does not delete the layer.",
            "clear reset white remove diagnosis markings undo check tidy",
            "Diagnostic Paint window", OpenDiagnosisKey, "diagnosis-clear-btn"));
    }

    /// <summary>
    /// Arms a registry entry so the reveal also opens the diagnosis key
    /// window, which is what its button lives inside. Without this the
    /// highlight went somewhere the user could not go next.
    /// </summary>
    void DiagnosisEntry(FeatureEntry entry)
    {
        // revealPrepare is the same OpenDiagnosisKey that the click action uses, so highlighting
        // and picking both open the key window first. A null entry is ignored.
        if (entry != null) entry.revealPrepare = OpenDiagnosisKey;
    }

    // Any Art Critic entry opens the window too - the highlight lands on a
    // button that is actually on screen.
    void ArtCriticEntry(FeatureEntry entry)
    {
        // The Art Critic counterpart of DiagnosisEntry: the window opens before the highlight is
        // placed on one of its buttons. A null entry is ignored.
        if (entry != null) entry.revealPrepare = OpenArtCritic;
    }

    // A dock button its window does not wire runs its entry's action when clicked.
    void DockButtonEntry(FeatureEntry entry)
    {
        // Runs during seeding, so the lookup happens once, now. If the tree is not built yet, or
        // no Button has the entry's revealElement name, nothing is wired.
        Button btn = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.Q<Button>(entry.revealElement) : null;
        // Subscribes the delegate entry.invoke holds at this moment. Replacing entry.invoke later
        // does not change what the button runs.
        if (btn != null) btn.clicked += entry.invoke;
    }

    void OpenArtCritic()
    {
        // Shared by every Art Critic entry as both its click action and its revealPrepare.
        if (artCriticWindow != null) artCriticWindow.Open();
    }

    // ------------------------------------------------------------------
    // Art Critic - its own dock button, plus one entry per control in its
    // window.
    // ------------------------------------------------------------------
    void SeedArtCritic()
    {
        // Eleven entries, each opening the window as its action and again through ArtCriticEntry
        // before its highlight. The first one highlights the dock button itself; the rest
        // highlight controls inside the window.
        ArtCriticEntry(Add("Art Critic",
            "See why an image is or is not reading: value maps, contrast, edges, a squint test, and whether the range on screen is coming from your paint or from your lights. It measures and describes; it never scores and never edits.",
            "art critic value read reading composition analyze analysis critique diagnose flat flatness contrast squint thumbnail edges focal point saliency luminance histogram teacher instructor",
            "Tool dock > Art Critic", OpenArtCritic, "art-critic-btn"));

        ArtCriticEntry(Add("Analyze The View",
            "Take a snapshot of the viewport and measure it, lit and unlit, then report what stood out.",
            "analyze measure snapshot capture critique run art critic",
            "Art Critic window", OpenArtCritic, "art-critic-analyze-btn"));

        ArtCriticEntry(Add("Grayscale View",
            "Drop hue and saturation and keep perceived lightness: does the painting still read without color?",
            "grayscale greyscale black white value desaturate no color mono lightness luminance",
            "Art Critic window", OpenArtCritic, "art-critic-grayscale-btn"));

        ArtCriticEntry(Add("Value Map",
            "Repaint every pixel as the value band it belongs to, so you can see WHERE your values are and not only which ones exist.",
            "false color value map heat thermal bands quantize where values posterize",
            "Art Critic window", OpenArtCritic, "art-critic-falsecolor-btn"));

        ArtCriticEntry(Add("Isolate A Value",
            "Show only the pixels inside a value band and dim the rest, or sweep the band from black to white on its own.",
            "isolate value band range slider sweep animate scrub darkest darks highlights midtone mass",
            "Art Critic window", OpenArtCritic, "art-critic-isolate-btn"));

        ArtCriticEntry(Add("Value Groups",
            "Flatten everything to 2, 3 or 5 values: do the major forms survive simplification?",
            "value groups three value notan simplify quantize posterize shadow mid light planning",
            "Art Critic window", OpenArtCritic, "art-critic-group-btn"));

        ArtCriticEntry(Add("Contrast Map",
            "Heat map of how much value change is packed into each small region - the flat areas, and the spot the eye goes to first.",
            "local contrast map focal point attention saliency flat region variance heat",
            "Art Critic window", OpenArtCritic, "art-critic-contrast-btn"));

        ArtCriticEntry(Add("Squint Test",
            "Throw the detail away by resampling down, then enlarge: does the image still read when the texture detail is gone?",
            "squint thumbnail blur distance mip far away small readability detail",
            "Art Critic window", OpenArtCritic, "art-critic-squint-btn"));

        ArtCriticEntry(Add("Edge Map",
            "Show where the value changes fast and how fast - hard, soft and lost edges, with the silhouette excluded.",
            "edges hard soft lost edge map sobel outline sharpness depth cue",
            "Art Critic window", OpenArtCritic, "art-critic-edges-btn"));

        ArtCriticEntry(Add("Preview A Wider Range",
            "A display-only stretch to the measured percentiles, so you can compare more separation against what you have. Nothing is applied.",
            "expand values preview separation stretch levels contrast hypothesis before after compare",
            "Art Critic window", OpenArtCritic, "art-critic-expand-btn"));

        // Reuses art-critic-analyze-btn, the element of Analyze The View, so both entries
        // highlight the same button.
        ArtCriticEntry(Add("Paint Versus Light",
            "Run every measurement twice - on the lit render and on the base color with the lights removed - to answer whether flatness is coming from the painting or from the lighting.",
            "paint versus light albedo unlit base color attribution lighting flat is it my lighting shading painted into albedo pbr plausibility",
            "Art Critic window", OpenArtCritic, "art-critic-analyze-btn"));
    }

    void OpenDiagnosisKey()
    {
        // Selects the Info tool before opening the key window. Each step is skipped on its own if
        // its reference is missing.
        if (toolsPanel != null) toolsPanel.SelectDiagnostic();
        if (diagnosisKeyWindow != null) diagnosisKeyWindow.Open();
    }

    // ------------------------------------------------------------------
    // File / project
    // ------------------------------------------------------------------

    void SeedFileCommands()
    {
        // Clears through the mesh panel's menu path and highlights section-mesh-actions, the same
        // section Reset Orientation and Mesh Actions point at.
        Add("New / Clear Everything", "Wipe the scene and start over (asks first).",
            "new project clear close wipe reset", "Meshes sidebar > MESH ACTIONS", () =>
        {
            if (meshPanel != null) meshPanel.ClearFromMenu();
        }, "section-mesh-actions");

        // The action runs the import directly; mesh-btn is only what gets highlighted.
        Add("Open Model (Import)", "Import a mesh file - FBX, OBJ, glTF, USD and more (Ctrl+I).",
            "import load fbx obj gltf usd dae collada mesh file", "Top bar > Model...", () =>
        {
            if (appManager != null) appManager.ImportModel();
        }, "mesh-btn");

        // Open Project and Projects Window both highlight projects-btn but call different panel
        // methods: a file dialog or the window.
        Add("Open Project", "Open a .mpaint project folder or a .mpaintz project file. Ctrl/Cmd+O.",
            "load mpaint mpaintz folder file open ctrl+o cmd+o shortcut", "Top bar > Projects...", () =>
        {
            if (projectsPanel != null) projectsPanel.OpenFromDialog();
        }, "projects-btn");

        Add("Projects Window (Recent)", "Recent projects and in-app projects.",
            "recent history mpaint", "Top bar > Projects...", () =>
        {
            if (projectsPanel != null) projectsPanel.Open();
        }, "projects-btn");

        // Save Project and Save Project As share project-save-btn and differ only in which panel
        // method they call.
        Add("Save Project", "Save the open project in place, or ask where to put it the first time. Only the parts that changed are rewritten, so a big model saves quickly. Ctrl/Cmd+S.",
            "save mpaint fast incremental ctrl+s cmd+s shortcut", "Top bar > save button", () =>
        {
            if (projectsPanel != null) projectsPanel.SaveCurrentOrOpen();
        }, "project-save-btn");

        Add("Save Project As", "Save to a new location, choosing a .mpaint folder or a single .mpaintz file in the dialog's type dropdown.",
            "save as copy mpaint mpaintz folder zip format ctrl+shift+s cmd+shift+s shortcut", "Top bar > save button", () =>
        {
            if (projectsPanel != null) projectsPanel.SaveAs();
        }, "project-save-btn");

        // Opens the save dialog; Keep Saving To This File below opens the same dialog and
        // highlights the same section-file.
        Add("Save Images (Export Textures)", "Save the painted texture as PNG or TGA - all or one submesh, merged or separate layer files.",
            "export png tga texture save images composite", "Meshes sidebar > FILE", () =>
        {
            if (saveDialog != null) saveDialog.Show();
        }, "section-file");

        // No action, so picking it reveals section-texture-export through Add's fallback.
        Add("Texture Export Format (PNG / TGA)", "Choose what painted textures are saved as. Typing a name ending in .png or .tga in the Save dialog beats this for that one export.",
            "tga targa png export format file type texture save images", "Settings sidebar > TEXTURE EXPORT", null, "section-texture-export");

        Add("Keep Saving To This File (Export Link)", "Tie the texture export to one file so later exports - and every project Save - overwrite it with no dialog. On by default.",
            "export link overwrite same file re-export update png keep saving", "Export Texture Settings dialog > tick box", () =>
        {
            if (saveDialog != null) saveDialog.Show();
        }, "section-file");

        Add("Export As... (change the export file)", "Reopen Export Texture Settings and point the texture export at a different file or options.",
            "export as change destination file name folder texture settings caret", "Top bar > export button", () =>
        {
            if (exportWindow != null) exportWindow.ExportAs();
        }, "tb-export-btn");

        Add("Open Reference Image", "Load an image into a floating reference window (Ctrl+R).",
            "reference photo picture load import", "Paint sidebar > REFERENCES",
            () => { if (referenceImages != null) referenceImages.AddReferenceImage(); }, "section-refs");

        // Same action and element as Open Reference Image; only the name, description and keywords
        // differ, so a search by image format lands here.
        Add("Open TGA, TIFF, PSD, EXR, HDR or BMP", "Open an image in any of 10 formats - PNG, JPG, TGA, TIF/TIFF, PSD, EXR, HDR, BMP. The same list works in every image dialog: references, brush tips, textures, PBR material sets, the skybox and drag-and-drop. PSD opens FLAT (the merged composite, no layers); EXR and HDR are tone-mapped to 8-bit, so an HDRI is a paintable image and not scene lighting.",
            "tga targa tiff tif psd photoshop exr openexr hdr hdri radiance bmp bitmap image format import open load texture picture file 16-bit float layered composite",
            "Any image dialog - Paint sidebar > REFERENCES, BRUSHES, TEXTURES, PBR, Skybox",
            () => { if (referenceImages != null) referenceImages.AddReferenceImage(); }, "section-refs");

        // The avatar starters and exports, and both skybox entries, all highlight mesh-btn,
        // whichever controller their action calls.
        Add("New Roblox R6 Avatar", "Start a paintable Roblox R6 avatar.",
            "roblox r6 avatar starter", "File menu / starters", () =>
        {
            if (robloxAvatar != null) robloxAvatar.OpenAvatar();
        }, "mesh-btn");
        Add("New Roblox R15 Avatar", "Start a paintable Roblox R15 avatar (15-part rig).",
            "roblox r15 avatar starter rig", "File menu / starters", () =>
        {
            if (r15Avatar != null) r15Avatar.OpenAvatar();
        }, "mesh-btn");
        Add("Export Roblox Clothing", "Export the painted avatar as Roblox clothing templates.",
            "roblox shirt pants template export", "File menu / export", () =>
        {
            if (robloxExportDialog != null) robloxExportDialog.Show();
        }, "mesh-btn");
        Add("Export Roblox R15", "Export the painted R15 avatar parts.",
            "roblox r15 export body kit", "File menu / export", () =>
        {
            if (r15ExportDialog != null) r15ExportDialog.Show();
        }, "mesh-btn");
        Add("New Skybox", "Start a paintable skybox (paint the sky from inside).",
            "sky skybox panorama starter environment", "File menu / starters", () =>
        {
            if (skybox != null) skybox.OpenSkybox();
        }, "mesh-btn");
        Add("Export Skybox", "Export the painted sky - six faces or one panorama.",
            "sky skybox export panorama equirect", "File menu / export", () =>
        {
            if (skyboxExporter != null) skyboxExporter.ExportSkybox();
        }, "mesh-btn");
        // The only starter that highlights its own button, np-icon-btn, instead of mesh-btn.
        Add("New Icon (Icon Builder)", "Start a 2048 transparent square over a black backdrop, paint an icon in white, then shrink it to any icon size (Pixel Soft / Pixel Hard in the top toolbar) and export one transparent PNG.",
            "icon builder favicon app icon launcher pixel soft hard shrink transparent png starter 16 32 48 64 128 256 512", "New Project window > Starter Objects > Icon; size and mode in the top toolbar", () =>
        {
            if (iconBuilder != null) iconBuilder.OpenIcon();
        }, "np-icon-btn");
    }

    // ------------------------------------------------------------------
    // Edit
    // ------------------------------------------------------------------

    void SeedEditCommands()
    {
        // Undo and Redo go through the keyboard shortcut component, so picking them does what the
        // key does.
        Add("Undo", "Undo the last paint action (Ctrl+Z).",
            "back revert ctrl z", "Viewport > undo arrow", () =>
        {
            if (shortcuts != null) shortcuts.Undo();
        }, "undo-btn");
        Add("Redo", "Redo the last undone action (Ctrl+Y / Ctrl+Shift+Z).",
            "forward again ctrl y", "Viewport > redo arrow", () =>
        {
            if (shortcuts != null) shortcuts.Redo();
        }, "redo-btn");
        Add("Copy Merged to Clipboard", "Copy the painted merged texture to the OS clipboard.",
            "clipboard copy image texture", "Edit menu / UV panel", () =>
        {
            if (copyImage != null) copyImage.CopyResultToClipboard();
        }, "uvmap-btn");
        Add("Paste Image as Layer", "Paste a clipboard image onto this mesh as a new paint layer, transparency kept.",
            "clipboard paste image texture layer transparent alpha uv", "UV/Texture panel > Paste", () =>
        {
            if (pasteIntoLayer != null) pasteIntoLayer.PasteAsNewLayer();
        }, "uv-paste-btn");
        Add("Copy Layer to Clipboard", "Copy the active layer's pixels to the OS clipboard.",
            "clipboard copy layer", "Meshes sidebar > LAYERS", () =>
        {
            // Needs both references. The active layer index is read when the entry is picked, so
            // whichever layer is active then is copied.
            if (copyImage != null && layerManager != null)
                copyImage.CopyLayerToClipboard(layerManager.GetActiveLayerIndex());
        }, "section-layers");
        // Highlights paste-btn, its own viewport button, unlike Paste Image as Layer, which points
        // at the UV panel.
        Add("Paste Image", "Paste a clipboard image (Ctrl+V) - becomes a paintable plane in an empty scene, a reference otherwise.",
            "clipboard paste ctrl v image", "Viewport > paste button", () =>
        {
            if (pasteImage != null) pasteImage.TryPasteImage();
        }, "paste-btn");
    }

    // ------------------------------------------------------------------
    // Modes
    // ------------------------------------------------------------------

    void SeedModes()
    {
        // Each mode entry calls SetMode with its own UIMode and highlights that mode's button in
        // the top-bar pill.
        Add("Paint Mode", "The paint sidebar: brush settings, brushes, textures, references.",
            "mode sidebar brush", "Top bar > mode pill", () =>
        {
            if (modeController != null) modeController.SetMode(ModeController.UIMode.Paint);
        }, "paint-mode-btn");
        Add("Meshes Mode", "The meshes sidebar: file, meshes, layers, PBR, orientation, actions.",
            "mode sidebar model", "Top bar > mode pill", () =>
        {
            if (modeController != null) modeController.SetMode(ModeController.UIMode.Meshes);
        }, "meshes-mode-btn");
        Add("Lighting Mode", "The lighting sidebar: lights, shadows, material, bakes.",
            "mode sidebar light", "Top bar > mode pill", () =>
        {
            if (modeController != null) modeController.SetMode(ModeController.UIMode.Lighting);
        }, "lighting-mode-btn");
        Add("Settings Mode", "The settings sidebar: UI, input, folders, license, updates.",
            "mode sidebar preferences options user", "Top bar > mode pill (gear), or the JalnoNor logo", () =>
        {
            if (modeController != null) modeController.SetMode(ModeController.UIMode.Settings);
        }, "settings-mode-btn");
        // Library is the fifth mode; like the others, it does nothing when modeController is
        // unset.
        Add("Library", "One searchable grid of every PBR material, gradient, texture, stamp, sci-fi decal, brush, reference, factory preset and real paint. Open at every start.",
            "library search materials pbr gradients textures stamps decals sci-fi brushes references paints factory presets browse find", "Top bar > mode pill (globe, first tab)", () =>
        {
            if (modeController != null) modeController.SetMode(ModeController.UIMode.Library);
        }, "library-mode-btn");
    }

    // ------------------------------------------------------------------
    // Windows
    // ------------------------------------------------------------------

    void SeedWindows()
    {
        // Pattern, Texture and Fur Factory are registered plainly; only the four factories below
        // are wired to their dock buttons through DockButtonEntry.
        Add("Pattern Factory", "Turn an image into a seamless tiling pattern - offset heal, mirror, patch synth.",
            "pattern seamless tile tiling repeat image photo texture maker synth mirror offset heal", "Left toolbar > Pattern Factory",
            () => { if (patternMaker != null) patternMaker.OpenWindow(); }, "patternfactory-dock-btn");

        Add("Texture Factory", "Generate a tiling texture from scratch - paper, camouflage, palettes, seeds.",
            "texture generate procedural noise camo camouflage marpat paper palette seed tiling generator factory", "Left toolbar > Texture Factory",
            () => { if (textureFactory != null) textureFactory.OpenWindow(); }, "texturefactory-dock-btn");

        Add("Fur Factory", "Generate a tiling short-fur coat hair by hair - deer, axis deer, tan and gray-brown pelts.",
            "fur hair coat pelt hide deer axis chital fawn animal strands spots parting agouti generator factory",
            "Left toolbar > Fur Factory",
            () => { if (furFactory != null) furFactory.OpenWindow(); }, "furfactory-dock-btn");

        // DockButtonEntry subscribes this same OpenWindow action to the scalefactory-dock-btn
        // Button. Rust, Feather and Material Maker below are wired the same way.
        DockButtonEntry(Add("Scale Factory", "Generate tiling reptile skin - lizard, snake, crocodile and dragon scales, overlapping or not - or grow it on the model.",
            "scales scale reptile lizard snake dragon crocodile croc gecko iguana python rattlesnake gila skin hide armor wyvern serpent generator factory",
            "Left toolbar > Scale Factory",
            () => { if (scaleFactory != null) scaleFactory.OpenWindow(); }, "scalefactory-dock-btn"));

        DockButtonEntry(Add("Rust Factory", "Generate tiling rust - flash rust, pitting, flaking scale, blistered and chipped paint, streaks, verdigris - with color, normal, height, rough and metal maps.",
            "rust rusty corrosion corroded oxide patina verdigris tarnish weathering corten pitting flaking scale chipped paint blister streak drip grime metal derelict generator factory",
            "Left toolbar > Rust Factory",
            () => { if (rustFactory != null) rustFactory.OpenWindow(); }, "rustfactory-dock-btn"));

        DockButtonEntry(Add("Feather Factory", "Generate tiling plumage - owls, hawks, peacocks, hummingbirds, budgies, phoenix and griffin - feather by feather, with normal and height maps.",
            "feather feathers plumage bird wing owl hawk peacock hummingbird budgie parakeet pheasant raven phoenix griffin down plume quill generator factory",
            "Left toolbar > Feather Factory",
            () => { if (featherFactory != null) featherFactory.OpenWindow(); }, "featherfactory-dock-btn"));

        DockButtonEntry(Add("Material Maker", "Make your own PBR material: load one image or one map of a set (its other maps in the folder come too), Make Missing Maps builds normal, rough, AO, height and metal from the color, then Save to My Library, Use on Model, or save one .mpbr file. Batch a whole folder of sets.",
            "material maker make my own pbr material texture from image photo generate normal roughness ao height metal missing maps personal library my library save mpbr modularpbr modular pbr pack package one file export convert pbr set texture set maps factory",
            "Left toolbar > Material Maker",
            () => { if (mpbrFactory != null) mpbrFactory.OpenWindow(); }, "mpbrfactory-dock-btn"));

        // Opens the mesh tools window with SetOpen(true), so picking it twice keeps it open rather
        // than closing it.
        Add("Mesh Tools Window", "Diagnosis, UV rebuild and repair tools for the loaded meshes.",
            "repair fix uv rebuild diagnose flask", "Top bar > flask button", () =>
        {
            if (meshToolsWindow != null) meshToolsWindow.SetOpen(true);
        }, "mesh-tools-btn");

        // Highlights the reload button inside the mesh tools window; the action reloads at once
        // without opening that window.
        Add("Reload Model", "Re-read the model file from disk and carry your painting onto the edited mesh.",
            "reload refresh model changed lightwave blender edit update re-import live link watch",
            "Mesh Tools > Reload Model (and the status bar prompt)", () =>
        {
            if (modelReloadController != null) modelReloadController.ReloadNow();
        }, "mesh-tools-reload-btn");

        // Both scene objects are found when the entry is picked, and both must exist. The current
        // source file is resolved through the importer, then handed to the bridge with a null
        // second argument.
        Add("Load With Blender", "Open the .blend through your own Blender with every modifier applied (Subdivision, Mirror, Array, Geometry Nodes). The normal drop reads the file itself and loads the base mesh.",
            "blender blend load open modifiers subdivision subsurf mirror array geometry nodes apply faithful evaluated reload",
            "Mesh Tools > Load With Blender (and the status bar offer after a .blend load)", () =>
        {
            var bridge = Object.FindObjectOfType<BlendBridgeLoader>();
            var importer = Object.FindObjectOfType<ModelImporter>();
            if (bridge != null && importer != null)
                bridge.LoadWithBlender(BlendSourceFile.Current(importer), null);
        }, "mesh-tools-blend-load-btn");

        // Found when picked; with no BlendWriteBack in the scene, nothing happens.
        Add("Write Back to Blender", "Put the painted maps into the .blend the model came from: each material gets its painted Base Color, Metallic, Roughness, Normal and Height. Writes name_jalnonor.blend beside the original; the rest of the file is untouched.",
            "blender blend write back save export textures maps materials round trip send update relink",
            "Mesh Tools > Write Back to Blender", () =>
        {
            var w = Object.FindObjectOfType<BlendWriteBack>();
            if (w != null) w.WriteBack();
        }, "mesh-tools-blend-write-btn");

        // Goes straight to Register with no element, so there is no reveal fallback; the entry
        // only runs its lookup-and-call action.
        registry.Register("Find Blender...", "Tell JalnoNor which Blender program to use for Load With Blender and Write Back to Blender.",
            "blender find locate path program executable install version which", "Feature search", () =>
        {
            var bridge = Object.FindObjectOfType<BlendBridgeLoader>();
            if (bridge != null) bridge.FindBlender();
        }, null, null);

        // ClickButton and the highlight use the same element name, so picking the entry presses
        // the very button it would highlight.
        Add("Photo To Mesh (PhotoMesh)", "Build a 3D relief mesh from a photo.",
            "photo mesh 3d relief depth generate", "Left toolbar > PhotoMesh",
            ClickButton("photomesh-dock-btn"), "photomesh-dock-btn");

        // Opens the tutor as its action, and revealPrepare, set just below, opens it again before
        // its own tutor-window element is highlighted.
        var tutorEntry = Add("Tutor",
            "Ask a question in plain words and get an answer from the manual, with a button for every feature it names that shows you where that control lives.",
            "help ask question how tutor manual assistant stuck lost cannot find what does explain guide teach learn",
            "Help corner (beside the magnifier)", () =>
        {
            if (tutorWindow != null) tutorWindow.Open();
        }, "tutor-window");
        if (tutorEntry != null)
            tutorEntry.revealPrepare = () => { if (tutorWindow != null) tutorWindow.Open(); };

        // Highlights section-console; Multiverse Occlusion Map below and the Console section entry
        // at the end point at the same section.
        Add("Console Window", "The app log: warnings and errors, with copy.",
            "log errors warnings debug output", "Settings sidebar > CONSOLE", () =>
        {
            if (consoleWindow != null) consoleWindow.Open();
        }, "section-console");

        // No action, so picking it reveals the console-occluder-debug element.
        Add("Multiverse Occlusion Map", "Show the depth map the Multiverse brush uses to decide which surfaces are hidden, and whether it lines up with the surface under the cursor. Use it when the brush paints through the model onto what is behind it.",
            "multiverse occlusion depth through behind hidden overlay debug diagnose f8",
            "Settings sidebar > CONSOLE", null, "console-occluder-debug");

        // PBR Materials, Palette Lab and the tool-dock windows below open with SetOpen(true), each
        // highlighting its own dock button.
        Add("PBR Materials", "Browse free CC0 materials from ambientCG and Poly Haven and apply a whole PBR set - color, roughness, metalness, normal, AO and height - to the active part in one click. The credit travels with it.",
            "depot online material texture library download free cc0 ambientcg ambient cg poly haven polyhaven pbr metal wood stone brick concrete fabric rust browse internet web get grab import", "Tool dock > PBR Materials",
            () => { if (onlineMaterialWindow != null) onlineMaterialWindow.SetOpen(true); }, "online-materials-btn");

        Add("Palette Lab", "Generate color palettes from preference research, fractals, chaos, physics and screen-only math. Click a swatch to paint with it; send a whole palette to the favorites strip or save it as a .gpl file.",
            "palette color colors scheme swatch swatches generator harmony skin tone blackbody fractal julia mandelbrot lorenz phyllotaxis foliage iridescent thin film cvd colorblind gpl gimp krita seed", "Tool dock > Palette Lab",
            () => { if (paletteLabWindow != null) paletteLabWindow.SetOpen(true); }, "palette-lab-btn");

        // Checked once, during seeding. Since Seed runs only once per seeded flag, a library that
        // becomes ready later gets no entry unless seeding runs again.
        if (libraryWindow != null && libraryWindow.libraryReady)
            Add("Personal Library", "Everything you keep across projects: real paints, favorite colors, textures, brushes and reference images, in one searchable window. Items are COPIED into your library folder, so nothing breaks when the original file moves or the project is deleted. Add a paint from its jar menu on the shelf, or press Add Files for images. A paint found by the barcode scanner is added automatically.",
                "personal library keep save store collection favourite favorite reuse reusable across projects shelf catalog catalogue my stuff assets bookmark pin folder search tag tags paints colors textures brushes references presets",
                "Left toolbar > Personal Library (beside Real Paints)",
                () => { if (libraryWindow != null) libraryWindow.SetOpen(true); }, "library-dock-btn");

        // Real Paints, Jar Swatch, Paint List and Scan Paint Barcode all highlight
        // paint-picker-btn; Real Paints and Jar Swatch also open the same window.
        Add("Real Paints", "Pick colors from real, purchasable paints - 12655 across 34 brands (Vallejo, Tamiya, Citadel, Mr Color, AK, Army Painter, Rust-Oleum and Krylon spray cans, Sherwin-Williams house paint and more), each with its catalog code or SKU. Match the brush color to the nearest real paints, filter to the brands your shop stocks, copy a paint's code to order it.",
            "real paints paint bottle brand brands vallejo tamiya citadel games workshop mr color mr hobby gunze ak interactive army painter scale75 reaper p3 rustoleum rust-oleum spray can hardware store catalog code sku number order buy shop store stock match nearest closest delta e miniature gunpla model kit hobby",
            "Tool dock > Real Paints",
            () => { if (paintPickerWindow != null) paintPickerWindow.SetOpen(true); }, "paint-picker-btn");

        Add("Glass", "Set the brush to a real glass: clear, window, windshield, dirty, frosted, tinted, acrylic, crystal or water. One click sets the color, roughness, metallic and paint opacity to the published values for that material, so glass stops being a guess.",
            "glass glazing window windshield windscreen pane panel canopy cockpit visor goggles lens bottle jar vial tumbler crystal acrylic plexiglass perspex lucite frosted etched sandblasted obscured tinted smoked privacy dirty grimy greasy fingerprint water liquid transparent translucent see-through clear transmission refraction ior index refractive dielectric fresnel",
            "Tool dock > Glass",
            () => { if (glassWindow != null) glassWindow.SetOpen(true); }, "glass-btn");

        Add("Sample Lab", "Search a shelf of real-world surfaces - metals, plastics, skin tones, fur, bark, food - and get the color, metallic and roughness back. Use puts it on the brush; Fill Layer also fills the selected part.",
            "sample lab specimen swatch real world surface material pbr values leather rust chrome gold rubber skin tone hair fur bark brick tile food ketchup blood chalk paper jeans roughness metallic reference",
            "Tool dock > Sample Lab",
            () => { if (sampleLabWindow != null) sampleLabWindow.SetOpen(true); }, "samplelab-btn");

        Add("Jar Swatch", "Stand a real paint in the 3D view as a little glass jar. Pick a paint in Real Paints, then press Jar. Drag a jar by its silver lid to move it, click the paint inside it to paint with it, Alt+click the paint to put the jar away. Hovering a jar shows the brand, catalog code and hex. Jars are saved with the project.",
            "jar jars bottle bottles glass swatch swatches real paint testors vallejo tamiya bench shelf viewport floating draggable lid cap sample sampler palette mixing",
            "Tool dock > Real Paints > Jar",
            () => { if (paintPickerWindow != null) paintPickerWindow.SetOpen(true); }, "paint-picker-btn");

        // Opens the paint list window but highlights the Real Paints dock button, because the
        // paint list is reached from there.
        Add("Paint List", "The real paints this model was painted with, most-used first and grouped by brand. Copy it as text or CSV, or save it to a file - the caption under the photo and the shopping list for the next kit. Paints picked but never used are shown dimmed, or hidden with Used only. Click a row to paint with it again. Saved with the project.",
            "paint list paints used shopping list bill of materials materials recipe scheme colours colors bottles brands export copy csv save txt spreadsheet caption credits what did i use inventory order buy shop reorder",
            "Tool dock > Real Paints > Paint List",
            () => { if (paintListWindow != null) paintListWindow.SetOpen(true); }, "paint-picker-btn");

        // Opens the preview for whichever layer is active when picked, and highlights the layers
        // section that holds the stack button.
        Add("Blend Preview", "See every layer blend mode at once: a grid of thumbnails of the active layer in all 26 modes. Hover a cell to try it on the model live; click applies. Opened from the stack button on a layer row.",
            "blend blending mode modes multiply screen overlay normal darken lighten preview compare grid layer nrm mul",
            "Layers > stack button on a layer row",
            () => { if (blendPreviewWindow != null) blendPreviewWindow.OpenForActiveLayer(); }, "section-layers");

        // Opens the resolution window and highlights section-layers, while the Resolution section
        // entry in SeedMeshesSidebar points at section-canvas-resolution.
        Add("Canvas Resolution (from Layers)", "The size of the canvas you are painting on, shown on the LAYERS title, with a Change... button that opens the 1K / 2K / 4K window. Same resize as the Settings section.",
            "canvas resolution resize size current px layers header change 1k 2k 4k 1024 2048 4096 bigger larger smaller upscale downscale how big what size texture map detail",
            "Layers > the Change... button on the section title",
            () => { if (canvasResolutionWindow != null) canvasResolutionWindow.SetOpen(true); }, "section-layers");

        // No element, so picking it toggles the window without highlighting anything; picking it
        // twice closes it again.
        Add("Welcome Window", "The intro window: news, links, docs, tutorials.",
            "about intro start news help docs", "Help > About", () =>
        {
            if (welcomeWindow != null) welcomeWindow.Toggle();
        }, null);

        // Screenshot, Masking Tape, UV panel, Animation Transport, Controls Legend and the bug
        // report entry all use ClickButton with the same name they highlight.
        Add("Screenshot", "Capture the viewport - stills, depth maps, Facebook 3D.",
            "capture picture camera export image", "Top bar > camera button",
            ClickButton("screenshot-btn"), "screenshot-btn");

        // Toggle, not SetOpen, so a second pick closes the rebuild window.
        Add("Groups", "Put each mesh in a group so the rebuild treats it as one surface.",
            "group groups combine merge weld rebuild remesh surface material submesh mesh list assign untitled bucket", "Left toolbar > groups button",
            () => { if (meshRebuildWindow != null) meshRebuildWindow.Toggle(); }, "meshrebuild-btn");

        Add("Head In A Jar", "Wrap a head photo onto a jar-sized sheet you print and light from behind.",
            "head jar halloween glow print sheet wrap cylinder spooky face floating ghost mason lamp candle costume decoration paper",
            "Left toolbar > jar button",
            () => { if (headJarWindow != null) headJarWindow.Toggle(); }, "headjar-btn");

        Add("Space Metal",
            "Make metal read in black space: a broad sun sheen, bright edges, a fake studio to reflect, a Space Lighting view - and export the look to Blender, Unreal, Unity and LightWave.",
            "space metal starship spaceship hull chrome sheen reflection fresnel lightwave sun black sky apollo gold foil mli blender unreal unity shader export kit",
            "Tool dock > Space Metal",
            () => { if (spaceMetalWindow != null) spaceMetalWindow.SetOpen(true); }, "spacemetal-btn");

        Add("Scan Paint Barcode", "Hold a paint bottle, pot or can up to the camera and its paint becomes the brush color. Also takes a typed barcode or a USB barcode reader. Unknown barcodes are linked to a paint once and remembered in your Personal Library.",
            "barcode scan scanner upc ean bottle pot can real paint camera webcam usb reader vallejo tamiya citadel army painter link",
            "Tool dock > Real Paints > Scan",
            () => { if (barcodeScanWindow != null) barcodeScanWindow.SetOpen(true); }, "paint-picker-btn");

        Add("Webcam", "Show a live camera in a window. Pick the camera, mirror it, drag the edges to crop, and Save opens the frame as a reference photo behind the window.",
            "webcam camera live video capture photo snapshot selfie reference mirror crop face pose stream",
            "Tool dock > Webcam",
            () => { if (webcamWindow != null) webcamWindow.SetOpen(true); }, "webcam-btn");

        Add("Masking Tape", "Protect areas from paint with tape; click selects connected pieces.",
            "mask tape protect select region", "Top bar > tape button",
            ClickButton("tape-btn"), "tape-btn");

        Add("UV / Texture Panel", "Toggle the docked UV map and texture panel.",
            "uv map texture panel 2d", "Viewport > UV button (top left)",
            ClickButton("uvmap-btn"), "uvmap-btn");

        Add("Animation Transport", "Play the model's animations while painting.",
            "animate play clip pose", "Viewport > animation button",
            ClickButton("anim-btn"), "anim-btn");

        // Highlights the same anim-btn as Animation Transport, but runs the loader's file dialog
        // instead of pressing that button.
        Add("Load Animation...", "Load an animation file onto the rigged model already on screen.",
            "animation import fbx clip take rig bones motion walk", "Viewport > animation button > Load...", () =>
        {
            if (animationLoader != null) animationLoader.OpenFileDialog();
        }, "anim-btn");

        Add("Controls Legend", "The mouse and keyboard controls popover.",
            "help keys mouse camera controls", "Viewport > ? button (bottom left)",
            ClickButton("help-button"), "help-button");

        Add("Report a Bug / Request a Feature", "Send a screenshot and note to the developer, anonymously.",
            "bug feedback feature request problem", "Viewport > ! button (bottom left)",
            ClickButton("bug-report-button"), "bug-report-button");
    }

    // ------------------------------------------------------------------
    // Paint sidebar
    // ------------------------------------------------------------------

    void SeedPaintSidebar()
    {
        // Every location in this section starts with this label, for example "Paint sidebar >
        // Brush Settings".
        string sb = "Paint sidebar";
        AddSection("Brush Settings", "Size, opacity, hardness and the other brush controls.",
            "size opacity hardness flow", sb, "section-brush-settings");
        // No action, so picking it reveals stick-surface-seg, a control inside Brush Settings,
        // rather than the whole section.
        Add("Brush Orientation",
            "Front Projection or Poly Normal Projection - whether the dab is oriented to the SURFACE NORMAL, so a stroke bends around curves the way the hover preview shows, or stays a smooth ribbon inside the cursor. Also a pill in the top toolbar.",
            "front projection poly normal projection projection screen surface normal normals surface normal stick to surface wrap smooth curve curvature preview mismatch does not match ribbon stroke renderer toolbar",
            sb + " > Brush Settings", null, "stick-surface-seg");
        AddSection("Steepness Angle", "Limit painting by surface steepness.",
            "angle slope limit mask", sb, "section-brush-angle");
        AddSection("Depth Paint", "Lock a drag stroke to the depth it started at, so paint cannot jump a ridge onto the surface behind it.",
            "depth lock distance occlude behind ridge fold terrain overlay projection clamp", sb, "section-depth-paint");
        AddSection("Seam Fix", "Hide UV seam artifacts in strokes.",
            "seam uv gap artifact", sb, "section-seamfix");
        AddSection("Streak", "Tune the Streak brush's drips - how long, fast, thick and wobbly the runs are.",
            "streak drip smear run gravity water life speed size rate wander tune", sb, "section-streak");
        AddSection("Brushes", "The brush shape library - pick or import brush tips.",
            "brush shapes tips library stamps", sb, "section-stamps");
        AddSection("Textures", "Patterns the brush paints with - tiling and tile size live here.",
            "pattern tile tiling material", sb, "section-textures");
        AddSection("References", "Floating reference image windows.",
            "reference image photo window", sb, "section-refs");
        AddSection("Live Regions", "Regions that keep projecting a reference onto the model.",
            "region projection reference live", sb, "section-live-regions");
    }

    // ------------------------------------------------------------------
    // Meshes sidebar
    // ------------------------------------------------------------------

    void SeedMeshesSidebar()
    {
        // Same label pattern as the paint sidebar; each AddSection location becomes "Meshes
        // sidebar > " plus the entry name.
        string sb = "Meshes sidebar";
        AddSection("File", "Import, export and project file actions.",
            "import export save load", sb, "section-file");
        AddSection("Resolution", "Change the paint resolution of the model you are painting now, carrying every layer and PBR channel across.",
            "canvas resolution resize size texture map bigger higher larger smaller upscale downscale rescale change 512 1k 2k 4k 1024 2048 4096 more detail sharper pixels dpi texels after import mid project", sb, "section-canvas-resolution");
        AddSection("Meshes", "Every mesh in the scene - visibility, transparency, selection.",
            "list visibility hide transparency submesh show all hide all unlock all lock", sb, "section-meshes");
        AddSection("Layers", "Paint layers - add, delete, reorder, blend, opacity.",
            "layer stack blend opacity merge", sb, "section-layers");
        AddSection("PBR", "PBR channels and the base material values under them.",
            "metallic roughness display channels material base", sb, "section-pbr");
        // Highlights section-pbr, the same element as the PBR section entry, since the channel
        // stacks open from there.
        AddSection("Channel Layers",
                   "Layer stacks on the Normal, Metallic, Roughness, AO and Height channels - add, hide, reorder, "
                 + "set opacity and undo, per part. Select a channel in the PBR section to open its stack.",
                   "channel layer stack normal roughness metallic ao height hide opacity reorder imported map material",
                   sb, "section-pbr");
        // No action, so picking it reveals section-pbr; only the location text points further, to
        // the normal map row.
        Add("Flip Normal Green (OpenGL / DirectX)",
            "Invert the green channel of the Normal map on one mesh or all of them, for a normal map that arrived in the other convention. Press again to flip back; one Ctrl+Z undoes it.",
            "opengl directx dx gl normal map green flip invert y convention bumps dents inverted inside out wrong lighting fbx import",
            sb + " > PBR > NORMAL MAP: OPENGL / DIRECTX", null, "section-pbr");

        // No action, so it reveals section-layers; the location text names the sidebar where that
        // row sits.
        Add("Material Layer Groups",
            "A PBR Materials apply arrives as one linked group: the color layer plus a layer in every channel the material carries. The eye, the opacity slider, Rename, Move and Delete on its Layers row act on all of them together, and one Ctrl+Z removes the whole apply.",
            "material group linked layer apply hide fade delete undo depot roughness normal together",
            "Paint sidebar > LAYERS > the applied material's row", null, "section-layers");

        // No element, so nothing is highlighted; the action selects the PhotoPBR tool, the same
        // call as that tool's dock entry.
        Add("PBR From Photos",
            "Turn a photograph into normal, height, roughness, metallic and AO maps - the PhotoPBR tool's More... sidebar.",
            "photo photograph generate normal map height roughness metallic ambient occlusion apply",
            "Left toolbar > PhotoPBR > More...",
            () => { if (toolsPanel != null) toolsPanel.SelectPhotoMaterial(); }, null);

        AddSection("Moisture", "Wet the model - rough surfaces darken, polished ones stay dry.",
            "wet water rain damp soaked moisture darken dark roughness spray", sb, "section-moisture");
        AddSection("Extract PBR", "Estimate Normal, Metallic, Roughness, AO and Height from the active layer's color.",
            "extract pbr photo normal roughness metallic ao height from color albedo", sb, "section-extract-pbr");
        AddSection("Generate Normal from Height", "Convert the selected part's Height map into an editable Normal layer.",
            "height normal bump convert bake relief", sb, "section-normal-from-height");
        // Reveals section-mesh-actions, the same section as the Mesh Actions entry and New / Clear
        // Everything.
        AddSection("Reset Orientation", "Put the model back the way it loaded - undoes Pick Bottom and rotations in one step.",
            "rotate upright bottom flip reset orientation", sb, "section-mesh-actions");
        AddSection("Normal Smoothing", "Smooth or split the model's shading normals.",
            "smooth flat shading normals", sb, "section-normal-smooth");
        // Same action and element as Export As...; only the text differs, so a search for FBX
        // reaches the export window.
        Add("FBX Export",
            "Write the whole model, every submesh together, to one binary .fbx.",
            "fbx export single file one file binary model whole camera lights rig framing",
            "Top bar > export button > MESH > FBX", () =>
        {
            if (exportWindow != null) exportWindow.ExportAs();
        }, "tb-export-btn");

        AddSection("Mesh Actions", "Clear, combine, unwrap and export operations.",
            "clear combine unwrap rebuild export", sb, "section-mesh-actions");
    }

    // ------------------------------------------------------------------
    // Lighting sidebar
    // ------------------------------------------------------------------

    void SeedLightingSidebar()
    {
        // Each lighting section entry reveals its own section element; none of them runs an
        // action.
        string sb = "Lighting sidebar";
        AddSection("Ambient Light", "The even fill light's color and strength.",
            "fill color strength", sb, "section-ambient");
        AddSection("Key Light", "The main light's color and strength.",
            "main sun color strength", sb, "section-keylight");
        AddSection("Key Light Direction", "Aim the main light.",
            "direction angle aim sun", sb, "section-light-direction");
        AddSection("Key Light Shadows", "Shadows on or off, and how soft.",
            "shadow soft hard", sb, "section-shadows");
        AddSection("Base Material", "The unpainted surface's base look.",
            "material default surface", sb, "section-base-material");

        // Both PBR Check entries have no action and reveal their own buttons; the location text
        // nests them under Base Material.
        Add("PBR Test Chart", "Drop known-answer calibration spheres beside the model to prove the PBR display right or wrong.",
            "pbr test chart verify calibration sphere shader broken wrong looks nothing like preview",
            sb + " > Base Material > PBR Check", null, "pbrverify-chart-btn");
        Add("Trace PBR Channels", "Print what every painted PBR channel of the loaded model actually holds - values, coverage, color space - with findings.",
            "pbr trace channels diagnose metallic roughness normal srgb debug material wrong",
            sb + " > Base Material > PBR Check", null, "pbrverify-trace-btn");

        AddSection("Clay Preview", "View the model as untextured clay.",
            "clay matcap preview sculpt", sb, "section-clay-preview");
        AddSection("Environment", "Background and environment settings.",
            "background sky environment", sb, "section-environment");
        AddSection("Ambient Occlusion Bake", "Bake AO shading into a paint layer.",
            "ao bake occlusion shading", sb, "section-ambient-occlusion");
        AddSection("Edge Wear Bake", "Bake worn edges into a paint layer.",
            "wear edges bake weathering", sb, "section-edge-wear");
        AddSection("Edge Angle Map", "False-color map of every corner's dihedral angle.",
            "angle edge corner sharpness curvature diagnostic debug dihedral convex concave", sb, "section-edge-angle");
        AddSection("Smart Wear Bake", "Curvature-aware wear baking.",
            "wear curvature bake weathering smart", sb, "section-smart-wear");
        AddSection("Bake From High-Poly", "Bake normals from a dense mesh onto a low one.",
            "normal bake high poly lod", sb, "section-hpbake");
        AddSection("Break-Up Noise Bake", "Bake subtle noise to break up flat color.",
            "noise variation bake grain", sb, "section-breakup");
    }

    // ------------------------------------------------------------------
    // Settings sidebar
    // ------------------------------------------------------------------

    void SeedSettingsSidebar()
    {
        // Settings sections follow the same AddSection pattern, with two of them below registered
        // only when this is not a store build.
        string sb = "Settings sidebar";
        AddSection("User Interface", "Make the whole interface bigger or smaller, and pick its accent color.",
            "ui scale interface size zoom dpi accent theme color tint hue wheel", sb, "section-ui-scale");
        AddSection("Undo", "How many undo steps are kept, and whether saving or the layer eye affect undo.",
            "undo redo steps history save keep layer visibility eye hide show memory", sb, "section-undo");
        AddSection("Memory", "Drop every PBR channel except Albedo to free memory.",
            "memory ram pbr channels drop clear normal roughness metallic", sb, "section-memory");
        AddSection("Tool Names", "Show the names beside the left tool dock on hover.",
            "labels names dock tools icons hover", sb, "section-tool-names");
        AddSection("Auto Transparent", "Let paint at Opacity below 1 and Track see-through regions turn meshes Transparent by themselves.",
            "transparent transparency opacity see through glass auto flip track mesh clipping z fighting", sb, "section-auto-transparent");
        AddSection("Scroll Wheel", "What the scroll wheel controls - zoom or brush size.",
            "mouse wheel zoom brush size", sb, "section-scroll");
        AddSection("SubPatch", "Smoothing level for LightWave / MODO models, and whether the Tab key turns SubPatch on and off (off by default).",
            "subpatch subdivision sub-d subd smooth catmull clark tab key hotkey lightwave lwo modo lxo level", sb, "section-subpatch");
        AddSection("Rotation Style", "How dragging rotates the camera.",
            "camera orbit turntable trackball", sb, "section-rotation-style");
        AddSection("Viewport Guide", "Aspect-ratio frame overlay - TikTok, portrait, custom.",
            "frame aspect ratio overlay tiktok guide", sb, "section-viewport-guide");
        AddSection("Brush Sliders", "The floating brush size and opacity sliders.",
            "sliders viewport size opacity", sb, "section-brush-sliders");
        AddSection("Brush Cursor", "How the brush cursor is drawn.",
            "cursor reticle circle pointer", sb, "section-brush-cursor");
        AddSection("Wireframe Color", "Line color of the 3D viewport wireframe.",
            "wireframe color line edges mesh overlay colour", sb, "section-wireframe-color");
        AddSection("Round Trip Test",
            "Write three test shapes as OBJ, FBX and GLB, read all three back, and check the geometry, the UVs and the real-world size came back unchanged.",
            "round trip test import export verify check obj fbx glb gltf broken corrupt wrong size scale mm millimeter calibration uv flipped upside down mirrored missing parts diagnostic self test does export work",
            sb, "section-roundtrip-test");
        AddSection("Model Import", "Keep the metallic, roughness, occlusion and normal maps a model file carries.",
            "import pbr maps metallic roughness normal occlusion glb gltf material", sb, "section-model-import");
        AddSection("PBR Materials Settings", "The free CC0 material browser: the master switch, what an Apply covers, and the download cache.",
            "depot online material cc0 ambientcg poly haven download cache internet enable disable allow requests parts", sb, "section-online-materials");
        // No action, so picking it reveals online-credits-btn; Write Credits On Export below
        // reveals online-write-credits the same way.
        Add("Material Credits", "Every material downloaded into this project, who made it, and where it came from. Saved with the project and written beside your exports.",
            "credit credits attribution author licence license cc0 source where from who made rights public domain", sb + " > PBR MATERIALS > Credits...", null, "online-credits-btn");
        Add("Write Credits On Export", "Puts a _Credits.txt next to exported textures listing every downloaded material the project used. Nothing is written if there are none.",
            "credits export text file attribution readme sidecar licence license", sb + " > PBR MATERIALS > Write Credits On Export", null, "online-write-credits");
        AddSection("Hover Info", "Name the mesh under the cursor and why it will or will not paint.",
            "hover readout why not painting info", sb, "section-hover-info");
        AddSection("Mesh Selection", "Auto-select behavior when clicking meshes.",
            "auto select click pick", sb, "section-auto-select");
        AddSection("Pen / Tablet", "Stylus and pen tablet input settings.",
            "stylus wacom pressure tablet pen", sb, "section-pen-input");
        AddSection("Default Folders", "Where file dialogs open by default.",
            "folder path directory location", sb, "section-default-folders");
        // Reveals section-gizmo; the keywords cover both the orientation cube and the dock's
        // drag-to-scroll that the description names.
        AddSection("Click / Drag Threshold", "How far the mouse may move and still count as a click. Used by the orientation cube and by the left tool dock's drag-to-scroll.",
            "gizmo cube corner axis click drag threshold pixels toolbar dock scroll", sb, "section-gizmo");
        // A store build has no license or update section to offer.
        if (!RegistrationManager.IsStorePurchase)
            AddSection("License", "Registration and license status.",
                "register key activation buy", sb, "section-license");
        // Registered in every build, between the two sections that depend on the store check.
        AddSection("Autosave", "Turn periodic recovery snapshots on or off.",
            "autosave auto save backup recovery snapshot crash freeze lock", sb, "section-autosave");
        // The same check as License. When IsStorePurchase is true, neither section is registered,
        // so search never points at them.
        if (!RegistrationManager.IsStorePurchase)
            AddSection("Software Update", "Check for a newer JalnoNor.",
                "update version new check download", sb, "section-update");
        // The third entry that reveals section-console, after Console Window and Multiverse
        // Occlusion Map.
        AddSection("Console", "Open the log console; warning and error counts.",
            "log errors warnings debug", sb, "section-console");
    }
}
