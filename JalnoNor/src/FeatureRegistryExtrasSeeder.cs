/*
 * Builds a second batch of searchable feature entries and hands each one to a FeatureRegistry.
 * Each entry pairs a name, description, search keywords, a location hint and an element to
 * highlight with an action to run. Seed is the single entry point: it guards against a missing
 * registry and repeat calls, fills unassigned component fields from the scene, then runs the
 * grouped Seed methods that call Add. Each action is a lambda that reads the component fields when
 * it is invoked, not when it is built, so a field filled after seeding is still honored. Entries
 * given no action fall back to highlighting their element through the revealer.
 */
using JalnoNor.PatternMaker;
using JalnoNor.SpherePainter;
using UnityEngine;
using UnityEngine.UIElements;

// The second half of the feature set. The delegates are methods on components
// this seeder already holds or finds in the scene.
public class FeatureRegistryExtrasSeeder : MonoBehaviour
{
    /// <summary>
    /// Must be set before Seed runs, because Add calls Register on it with no null check of its
    /// own.
    /// </summary>
    public FeatureRegistry registry;
    /// <summary>
    /// Used by every reveal path; when it is null, reveals are skipped quietly rather than failing.
    /// </summary>
    public FeatureRevealHighlighter revealer;
    public UIDocument uiDocument;
    public AbrImporter abrImporter;
    public HueSatAdjustWindow hueSatAdjustWindow;
    public LayerManager layerManager;
    public MeshToolsWindowController meshToolsWindow;
    public PressureCalibrationWindowController pressureCalibWindow;
    public GrassController grassController;
    public ExportWindowController exportWindow;
    public SphericalPainterController sphericalPainter;
    public RobloxDynamicHeadController dynamicHead;
    public PolytoriaAvatarController polytoriaAvatar;
    public PolytoriaClothingExporter polytoriaExporter;
    public ColorSwatchController colorSwatch;
    public PatternMakerController patternMaker;
    public MemoryHudController memoryHud;

    /// <summary>
    /// Set once Seed gets past the registry check, so one instance registers its entries at most
    /// once even if Seed is called again.
    /// </summary>
    public bool seeded;

    public void Seed()
    {
        // Returning here leaves seeded false, so a later Seed call made after the registry is
        // assigned can still register everything.
        if (registry == null)
        {
            Debug.LogWarning("[FeatureRegistryExtrasSeeder] registry is null.");
            return;
        }
        if (seeded)
            return;
        // The flag is set before any entry is added. If a step below throws, a retry will not
        // register the earlier entries twice, but it also will not finish the rest.
        seeded = true;

        // Runs first so fields left empty in the inspector are filled before any entry is built;
        // the lambdas would still see later assignments, since they read the fields at call time.
        ResolveMissing();

        // The groups run in this order, which sets the order in which entries reach Register.
        SeedStarters();
        SeedExports();
        SeedBrushAndColor();
        SeedLayerMenu();
        SeedMeshToolsWindow();
        SeedMisc();
    }

    // Anything already assigned wins; this only fills the gaps.
    public void ResolveMissing()
    {
        // Each field is searched only when it is null, so an inspector reference is kept even if
        // other instances exist in the scene. The registry, revealer and memoryHud fields are not
        // searched for here.
        if (abrImporter == null) abrImporter = Find<AbrImporter>();
        if (hueSatAdjustWindow == null) hueSatAdjustWindow = Find<HueSatAdjustWindow>();
        if (layerManager == null) layerManager = Find<LayerManager>();
        if (meshToolsWindow == null) meshToolsWindow = Find<MeshToolsWindowController>();
        if (pressureCalibWindow == null) pressureCalibWindow = Find<PressureCalibrationWindowController>();
        if (grassController == null) grassController = Find<GrassController>();
        if (exportWindow == null) exportWindow = Find<ExportWindowController>();
        if (sphericalPainter == null) sphericalPainter = Find<SphericalPainterController>();
        if (dynamicHead == null) dynamicHead = Find<RobloxDynamicHeadController>();
        if (polytoriaAvatar == null) polytoriaAvatar = Find<PolytoriaAvatarController>();
        if (polytoriaExporter == null) polytoriaExporter = Find<PolytoriaClothingExporter>();
        if (colorSwatch == null) colorSwatch = Find<ColorSwatchController>();
        if (patternMaker == null) patternMaker = Find<PatternMakerController>();
    }

    public T Find<T>() where T : Component
    {
        // Including inactive objects lets a window that starts disabled still be found. The result
        // is null when no object of type T exists, and every action below checks for that before
        // calling it.
        return FindFirstObjectByType<T>(FindObjectsInactive.Include);
    }

    /// <summary>
    /// revealElement may be null when invoke is supplied, as the Memory Readout entry does. When
    /// invoke is null, revealing this element is the only thing the entry does.
    /// </summary>
    public void Add(string name, string desc, string keys, string loc, System.Action invoke,
        string revealElement)
    {
        // Entries without an action of their own fall back to revealing
        // their element.
        System.Action fallback = invoke ?? (System.Action)(() =>
        {
            // The revealer is checked when the entry runs, not when it is added, so assigning it
            // after seeding still works.
            string el = revealElement;
            if (revealer != null)
                revealer.RevealElement(el);
        });

        // The element name goes to the registry alongside the action, and the last argument is
        // null for every entry this seeder registers.
        registry.Register(name, desc, keys, loc, fallback, revealElement, null);
    }

    // Opens the Mesh Tools window, then reveals one of its buttons.
    public System.Action OpenMeshTools(string revealElement)
    {
        // The returned lambda captures this copy, while meshToolsWindow and revealer are read from
        // the fields each time it runs.
        string target = revealElement;
        return () =>
        {
            // The window opens before the reveal so the highlighted button sits in a window that
            // is already open. Each step is skipped on its own if its component is missing.
            if (meshToolsWindow != null)
                meshToolsWindow.SetOpen(true);
            if (revealer != null)
                revealer.RevealElement(target);
        };
    }

    // Opens the color circle and reveals one element inside it. Same shape as
    // OpenMeshTools above.
    public System.Action OpenColorPopover(string revealElement)
    {
        // Like OpenMeshTools, each call makes a fresh lambda bound to its own target. Several
        // entries can therefore share this helper with different elements, for example
        // "color-favorites" and "gradient-section".
        string target = revealElement;
        return () =>
        {
            if (colorSwatch != null)
                colorSwatch.Open();
            if (revealer != null)
                revealer.RevealElement(target);
        };
    }

    /// <summary>
    /// Project starters: each action opens a project type, and the element names point at the
    /// matching New Project window buttons.
    /// </summary>
    void SeedStarters()
    {
        // Because an action is supplied, a missing component makes the entry do nothing. The
        // reveal fallback in Add applies only when the action itself is null, not when the action
        // finds its component absent.
        Add("New Grass Card", "Start a paintable grass card - a flat blade cluster you paint and export as a sprite.", "grass card foliage plant blade sprite starter vegetation billboard", "New Project window > Grass",
            () => { if (grassController != null) grassController.OpenGrass(); }, "np-grass-btn");
        Add("New Spherical Panorama", "Start from an equirectangular panorama and paint it from inside - equirect in, equirect out, no resample.", "panorama equirect spherical 360 sphere inside starter environment sky", "New Project window > Spherical",
            () => { if (sphericalPainter != null) sphericalPainter.OpenSphericalPainter(); }, "np-spherical-btn");
        Add("New Roblox Dynamic Head", "Start a paintable Roblox Dynamic Head with the face guide.", "roblox dynamic head face avatar starter expression", "New Project window > Dynamic Head",
            () => { if (dynamicHead != null) dynamicHead.OpenDynamicHead(); }, "np-dynamichead-btn");
        Add("New Polytoria Avatar", "Start a paintable Polytoria avatar.", "polytoria avatar starter rig character", "New Project window > Polytoria",
            () => { if (polytoriaAvatar != null) polytoriaAvatar.OpenAvatar(); }, "np-polytoria-btn");
    }

    /// <summary>
    /// Most entries here end in the same exportWindow.Show call and differ only in their text and
    /// in the element they hand to the registry.
    /// </summary>
    void SeedExports()
    {
        // The clothing and face entries share the "uv-polytoria-btn" element but call different
        // export methods on the same exporter.
        Add("Export Polytoria Clothing", "Export the painted avatar onto the official Polytoria clothing template.", "polytoria clothing shirt template export avatar", "UV / Texture panel > Polytoria...",
            () => { if (polytoriaExporter != null) polytoriaExporter.ExportClothing(); }, "uv-polytoria-btn");
        Add("Export Polytoria Face", "Export the painted face texture for a Polytoria avatar.", "polytoria face head export template", "UV / Texture panel > Polytoria...",
            () => { if (polytoriaExporter != null) polytoriaExporter.ExportFace(); }, "uv-polytoria-btn");
        // This entry passes "section-file", while the two below pass "tb-export-btn", though all
        // three open the same window.
        Add("Export Grass Card", "Export the grass card - the painted texture as a PNG, or the card mesh as an OBJ.", "grass card export png obj sprite mesh foliage", "More Export Options > Grass Texture / Grass Mesh",
            () => { if (exportWindow != null) exportWindow.Show(); }, "section-file");

        // A setup, not a format button.
        Add("Export Settings", "Choose what Export writes - Composite Texture or PBR set, PNG/TGA, naming convention, mesh format - in the Export window.", "export settings format target pbr roblox surfaceappearance png composite polytoria unity godot unreal meshpart prop glb gltf print naming", "Top bar > export button",
            () => { if (exportWindow != null) exportWindow.Show(); }, "tb-export-btn");

        // GLB is the 3D-print handoff: one file, textures inside, shape and
        // color only.
        Add("3D Print (GLB) export", "Write the whole model and its painted color as ONE .glb file with the textures embedded, for a color 3D printer or a print service. Shape and color only - no normal, metallic, roughness or height map is carried.", "3d print printer printing glb gltf single file one file embedded texture color color mesh geometry export target shapeways slicer bambu prusa", "Top bar > export button > MESH > GLB",
            () => { if (exportWindow != null) exportWindow.Show(); }, "tb-export-btn");
    }

    /// <summary>
    /// Brush, pattern and color entries. The last three open the color circle before highlighting
    /// an element inside it.
    /// </summary>
    void SeedBrushAndColor()
    {
        Add("Import Photoshop Brushes (.abr)", "Load a Photoshop .abr brush file - sampled tips become brush tips, computed brushes become presets.", "abr photoshop brush import tips load file library sampled", "Paint sidebar > BRUSHES > .abr",
            () => { if (abrImporter != null) abrImporter.ImportFromDialog(); }, "section-stamps");
        Add("Pattern Maker (Pattern Factory)", "Build a seamless tiling pattern - offset heal, mirror tile, patch synthesis or procedural noise, cells, stripes, dots and checker.", "pattern factory seamless tile tiling generator texture procedural noise repeat maker", "Left toolbar > Pattern Factory",
            () => { if (patternMaker != null) patternMaker.OpenWindow(); }, "patternfactory-dock-btn");
        // No action is passed, so invoking this entry only highlights "section-textures" through
        // the fallback in Add.
        Add("UV Test Checker", "The generated checker pattern for reading UV distortion - built at canvas resolution so it is never resampled.", "checker checkerboard uv test grid distortion stretch pattern texel", "Paint sidebar > TEXTURES",
            null, "section-textures");
        // Opens the color circle without a reveal, unlike the entries below, which go through
        // OpenColorPopover and also highlight a part of it.
        Add("Color Picker (Wheel + Swatches)", "The color circle: wheel, hex field, eyedropper and saved swatches.", "color picker wheel swatch hex hue saturation palette circle", "Viewport > color circle",
            () => { if (colorSwatch != null) colorSwatch.Open(); }, "color-fab");
        // The same element name is given to the helper, which reveals it, and to Add, which passes
        // it to the registry.
        Add("Color Favorites", "Save the current color to the favorites strip and click one to bring it back.", "favorite swatch saved color palette strip recent pin", "Viewport > color circle > favorites strip",
            OpenColorPopover("color-favorites"), "color-favorites");
        Add("AutoSwatch (Palette From The Model)", "Fill the favorites strip with the colors your model actually wears - up to 8, all distinct from each other, accents included and not just the background. Your hand-saved swatches are never touched.", "autoswatch auto swatch palette extract generate common colors sample dominant accent harvest histogram", "Viewport > color circle > AutoSwatch",
            OpenColorPopover("color-autoswatch-btn"), "color-autoswatch-btn");
        Add("Gradient (Linear / Radial)", "Paint a two-color gradient - shared by the paint bucket, the Line tool and the round brush.", "gradient linear radial ramp blend two color fade fill", "Viewport > color circle > gradient",
            OpenColorPopover("gradient-section"), "gradient-section");
    }

    /// <summary>
    /// Layer context-menu entries. All of them share one location string and the "section-layers"
    /// element.
    /// </summary>
    void SeedLayerMenu()
    {
        const string loc = "Meshes sidebar > LAYERS > right-click a layer";

        // Needs both components, and the active layer index is read when the entry runs. If layer
        // 2 is active at that moment, the window opens with Open(2), whichever layer was active at
        // seeding.
        Add("Adjust Color (Hue / Saturation / Brightness)", "Recolor a whole layer - hue, saturation, lightness, brightness, contrast and invert, with live preview. Bakes into the layer on apply; it is not an adjustment layer.", "hue saturation lightness brightness contrast invert recolor adjust hsl levels", loc,
            () => { if (hueSatAdjustWindow != null && layerManager != null) hueSatAdjustWindow.Open(layerManager.GetActiveLayerIndex()); }, "section-layers");
        // Passes the active layer index, read at call time, back into the same layer manager. A
        // null layerManager makes the entry do nothing.
        Add("Clear Layer", "Empty the layer without deleting it - every submesh's paint plus any PBR channels it wrote, in one undo step.", "clear layer empty wipe erase blank reset pbr channels keep layer", loc,
            () => { if (layerManager != null) layerManager.ClearLayerAllSubmeshes(layerManager.GetActiveLayerIndex()); }, "section-layers");
        // From here to the end of the group, no entry passes an action, so each one only
        // highlights the layers section.
        Add("Merge Down", "Merge the layer into the one below it - color AND its normal, metal, roughness, AO and height - across every submesh, as one undo step.", "merge down flatten combine collapse layers", loc,
            null, "section-layers");
        Add("Bake Down Into Layer Below", "On a Biomech, Decal, Track, Vine or Text layer (row menu): paint everything it holds into the layer below as plain pixels, every PBR channel, and let go of the objects.", "bake down biomech skeleton decal detail track vine text flatten merge into layer below", loc,
            null, "section-layers");
        Add("Duplicate Layer", "Copy the layer, on every submesh, as one undo step.", "duplicate copy clone layer", loc,
            null, "section-layers");
        Add("Import Image Into Layer", "Load an image file straight into the layer, model-wide, in one undoable step.", "import image into layer png load picture texture place", loc,
            null, "section-layers");
        Add("Fill With Color", "Flood the whole layer with the current color.", "fill flood layer solid color whole", loc,
            null, "section-layers");
        Add("Fill With Texture", "Fill the layer with the current texture in one of four projections - Directional, Triplanar, Cylindrical or UV 1:1.", "fill texture pattern projection triplanar cylindrical directional uv layer tile", loc,
            null, "section-layers");
        Add("Fix Seams (Dilate Layer)", "Bleed the layer's paint outward past every UV island edge so seams stop showing as thin gaps.", "seam dilate bleed gap edge island fix padding gutter", loc,
            null, "section-layers");
        Add("Symmetrize Layer", "Mirror the whole layer across the symmetry plane in texture space, either direction.", "symmetrize mirror flip layer symmetry reflect texture space", loc,
            null, "section-layers");
        Add("Bake Wireframe Into Layer", "Draw the mesh's own wireframe onto the layer.", "wireframe bake edges topology mesh lines layer", loc,
            null, "section-layers");
        Add("Bake Sandpaper Into Layer", "Bake a scuffed, abraded sandpaper pass into the layer.", "sandpaper bake scuff abrade rough weathering grain layer", loc,
            null, "section-layers");
    }

    /// <summary>
    /// Mesh Tools entries. Each passes the same element name to OpenMeshTools and to Add, so
    /// invoking it opens the window and highlights the button that entry names.
    /// </summary>
    void SeedMeshToolsWindow()
    {
        const string loc = "Mesh Tools window (top bar > flask)";

        Add("UV Transfer", "Move painted artwork from an old UV layout onto a new one, so a re-unwrap does not cost you the paint.", "uv transfer move layout remap rebake old new artwork carry", loc,
            OpenMeshTools("mesh-tools-uvxfer-btn"), "mesh-tools-uvxfer-btn");
        Add("Rebuild UVs", "Generate a fresh xAtlas unwrap, save it as a new OBJ, and carry your existing paint across onto the new layout.", "rebuild uv unwrap xatlas atlas regenerate remap overlapping messy repack", loc,
            OpenMeshTools("mesh-tools-uvrebuild-btn"), "mesh-tools-uvrebuild-btn");
        Add("Rebuild UVs (No Transfer)", "The same fresh xAtlas unwrap, but the paint is NOT carried over - the new model comes back on a blank texture.", "rebuild uv unwrap no transfer discard blank fresh start clean scratch skip paint", loc,
            OpenMeshTools("mesh-tools-uvrebuildnox-btn"), "mesh-tools-uvrebuildnox-btn");
        Add("Combine + Unwrap", "Merge meshes into one shared UV atlas - built to survive 200+ submeshes, with a Find filter and a per-group Rebuild UVs toggle.", "combine merge unwrap atlas xatlas join group submesh consolidate", loc,
            OpenMeshTools("mesh-tools-combine-btn"), "mesh-tools-combine-btn");
        Add("Combine Objects", "Join groups of meshes into single parts right on the model, merging their textures.", "combine export group objects obj merge textures coverage", loc,
            OpenMeshTools("mesh-tools-groupexport-btn"), "mesh-tools-groupexport-btn");
        Add("Bake Bevel Normals", "Bake soft bevelled edges into the normal map so hard edges catch light like real chamfers.", "bevel normal bake chamfer edge round soften highlight map", loc,
            OpenMeshTools("mesh-tools-bevel-btn"), "mesh-tools-bevel-btn");
    }

    /// <summary>
    /// The remaining entries range from settings and viewport controls to a diagnostic readout and
    /// a dock tool.
    /// </summary>
    void SeedMisc()
    {
        // Opens the calibration window directly and does not reveal anything; "pen-calibrate-btn"
        // reaches only the registry as the entry's element.
        Add("Pressure Calibration", "Tune the pen's pressure response on a live test pad, with Full Press At and independent curves for size and opacity.", "pressure calibration stylus pen tablet curve wacom sensitivity test pad full press", "Settings sidebar > PEN / TABLET > Calibrate",
            () => { if (pressureCalibWindow != null) pressureCalibWindow.SetOpen(true); }, "pen-calibrate-btn");
        // No action is passed, so this entry and Symmetry below only highlight their controls
        // through the fallback.
        Add("LOD Level Picker", "Pick which level of detail you paint on, for a model that ships with an LODGroup. WARNING: switching level reloads the model and clears paint and undo, so choose before you start.", "lod level detail group high low resolution switch pick", "Meshes sidebar > MESHES > LOD",
            null, "mesh-lod-dropdown");
        Add("Symmetry", "Mirror every stroke across X, Y or Z at a settable plane. It mirrors the camera RAY and re-raycasts, so it works on asymmetric meshes too.", "symmetry mirror axis x y z plane both sides reflect centerline", "Viewport top right > Mirror button",
            null, "toolbar-mirror");

        // A readout, not a feature - but it belongs in the registry.
        Add("Memory Readout", "Show how much memory JalnoNor is using, its peak this session, and how close it is to the limit. On a tablet it also counts memory warnings, which arrive shortly before the system shuts an app down.", "memory readout ram usage footprint peak limit jetsam warning crash out of memory diagnostic performance", "Lower-left of the 3D viewport, beside the search button",
            () => { if (memoryHud != null) memoryHud.Toggle(); }, null);

        // ToolsPanel is looked up on every invocation rather than held in a field. A panel that
        // exists only after seeding, even an inactive one, is still found, and nothing happens
        // when there is none.
        Add("Auspex Trium (True-Scale Export)", "Measure a known object in a photo - a coin, a card - mark the thing you are printing, pick the same two points on the model, then export a true-scale STL (mm) or GLB (m) for 3D printing. A PhotoMesh needs only the photo picks.", "auspex trium scanner of three gradus adeptus scale measure coin nickel dime quarter real world size millimeter mm stl 3d print resize from image known object calibrate", "Left dock > Auspex Trium (under Ideal Texels)",
            () => { ToolsPanel tp = Find<ToolsPanel>(); if (tp != null) tp.SelectAuspex(); }, "auspex-options");
    }
}
