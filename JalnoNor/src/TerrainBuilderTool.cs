using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Terrain Builder tool: sculpts a heightfield on the terrain mesh from screen drags, places roads
/// in Road mode, and imports heightmaps and hachure maps as the ground.
/// </summary>
public class TerrainBuilderTool : MonoBehaviour
{
    public const int ModeRaise = 0, ModeLower = 1, ModeSmooth = 2, ModeFlatten = 3, ModeNoise = 4, ModeRoad = 5, ModeTrim = 6,
                     ModeCount = 7;

    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UnityEngine.UIElements.UIDocument uiDocument;
    public DecalSettings brushSettings;                 // size + opacity read live (Opacity = Strength)
    public StatusBarController statusBar;

    public JalnoNor.PBR.PhotoMeshBuilder meshBuilder;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public TerrainBuilderLook look;
    public TerrainBuilderExport exporter;
    public TerrainBuilderOptionBar optionBar;
    public ToolsPanel toolsPanel;
    public TerrainRoadNetwork roadNetwork;
    public TerrainRoadTool roadTool;
    public TerrainBuilderHeightImport heightImport;
    public TerrainBuilderHachureImport hachureImport;
    public TerrainBuilderColor color;
    public TerrainBuilderSize size;

    // ---------------- state ----------------

    public float[] pendingHeights;
    public int pendingHeightsW;
    public int pendingHeightsH;
    public int mode;
    public bool noiseRidges;
    public bool terrainActive;
    public int strokes;
    public int terrainsBuilt;
    public bool pendingAttach;
    public bool pendingImportHachure;
    public string pendingImportPath = "";

    // ---------------- options ----------------

    public float strength = 0.5f;            // 0..1: pressing harder / stronger
    public float hardness = 0.25f;           // 0 = soft edge, 1 = hard edge: falloff exponent
    public float heightScale = 1f;           // paint and road depth: 0.05 .. 4
    public float heightScaleMin = 0.05f;
    public float heightScaleMax = 4f;
    public int resolution = 512;             // heightfield cells on the long side
    public float noiseFrequency = 12f;       // cycles across the map, for the NOISE mode
    public int noiseSeed = 7;

    // ---------------- strokes I own ----------------

    private bool strokePainting;
    private bool cameraLocked;
    private float lastRadiusPx = 32f;
    private bool smoothStroke;                     // Shift held at stroke start = smooth
    private bool strokeChanged;
    private bool needFlattenTarget;
    private float flattenTarget;
    private float[] strokeBefore;
    private Vector2 lastPaintScreen;

    private float pendingAttachSince;
    private bool builtHooked;

    // ---------------- tuning ----------------

    public float raisePerDab = 0.035f;       // of the brush radius, per full dab
    public float noisePerDab = 0.06f;
    public float spacingFraction = 0.25f;
    public float confirmWindow = 5f;
    public string lastStatus = "";
    private float confirmUntil = -1f;
    private float importConfirmUntil = -1f;
    private float reshapeConfirmUntil = -1f;

    /// <summary>How far the image's shape (w/h) may differ from the terrain's own (w/h) and still
    /// count as a match; ordinary float rounding is nowhere near this.</summary>
    public float aspectTolerance = 0.015f;

    private const string KeyMode = "smp.terrain.mode";
    private const string KeyStrength = "smp.terrain.strength";
    private const string KeyHardness = "smp.terrain.hardness";
    private const string KeyHeight = "smp.terrain.height";
    private const string KeyRes = "smp.terrain.res";
    private const string KeyNoiseFreq = "smp.terrain.noisefreq";
    private const string KeyNoiseSeed = "smp.terrain.noiseseed";
    private const string KeyNoiseRidges = "smp.terrain.noiseridges";

    private void Awake()
    {
        LoadOptions();
    }

    public void LoadOptions()
    {
        // Stored values are clamped on load, so a bad PlayerPrefs entry can't put the tool out of
        // range; hardness stops at 0.95 here even though the comment allows up to 1.
        mode = Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, mode), ModeRaise, ModeCount - 1);
        strength = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStrength, strength));
        hardness = Mathf.Clamp(PlayerPrefs.GetFloat(KeyHardness, hardness), 0f, 0.95f);
        heightScale = Mathf.Clamp(PlayerPrefs.GetFloat(KeyHeight, heightScale), heightScaleMin, heightScaleMax);
        resolution = ClampResolution(PlayerPrefs.GetInt(KeyRes, resolution));
        noiseFrequency = Mathf.Clamp(PlayerPrefs.GetFloat(KeyNoiseFreq, noiseFrequency), 1f, 64f);
        noiseSeed = PlayerPrefs.GetInt(KeyNoiseSeed, noiseSeed);
        noiseRidges = PlayerPrefs.GetInt(KeyNoiseRidges, noiseRidges ? 1 : 0) != 0;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetInt(KeyMode, mode);
        PlayerPrefs.SetFloat(KeyStrength, strength);
        PlayerPrefs.SetFloat(KeyHardness, hardness);
        PlayerPrefs.SetFloat(KeyHeight, heightScale);
        PlayerPrefs.SetInt(KeyRes, resolution);
        PlayerPrefs.SetFloat(KeyNoiseFreq, noiseFrequency);
        PlayerPrefs.SetInt(KeyNoiseSeed, noiseSeed);
        PlayerPrefs.SetInt(KeyNoiseRidges, noiseRidges ? 1 : 0);
    }

    public static int ClampResolution(int r)
    {
        // Snaps any stored or given value to 256, 512 or 1024: 320 and below gives 256, 321..767
        // gives 512, anything higher gives 1024.
        if (r <= 320) return 256;
        if (r < 768) return 512;
        return 1024;
    }

    // ---------------- public API (UI + File menu) ----------------

    public bool HasTerrain()
    {
        return terrainMesh != null && terrainMesh.IsAttached();
    }

    public void SetMode(int m)
    {
        // Setting the same mode again changes nothing, so a stroke in progress is not ended.
        int clamped = Mathf.Clamp(m, ModeRaise, ModeCount - 1);
        if (clamped == mode) return;
        // A stroke is recorded under the mode it was painted in before the mode changes.
        if (strokePainting) EndStroke();
        mode = clamped;
        SaveOptions();
        if (roadTool != null) roadTool.SetShown(terrainActive && mode == ModeRoad);
        LockCamera(false);
        if (optionBar != null) optionBar.SyncFromTool();
    }

    public void SetActive(bool on)
    {
        if (terrainActive == on) return;
        terrainActive = on;
        if (paintInputBlocker != null) paintInputBlocker.terrainToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on && optionBar != null && optionBar.optionsPanel != null) optionBar.optionsPanel.Open();
        if (roadTool != null) roadTool.SetShown(on && mode == ModeRoad);
        // Only in Road mode with an attached terrain is the hint left to the road tool; every
        // other case shows a status hint.
        bool hasTerrain = on && mode == ModeRoad && !pendingAttach && HasTerrain();
        if (on && !hasTerrain)
        {
            if (pendingAttach) Status("Terrain: building the terrain...");
            else if (HasTerrain()) Status("Terrain: drag to sculpt. Shift+drag smooths. Paint it with the regular brushes.");
            else Status("Terrain: press New Terrain on the top bar to start one (File > New Terrain works too).");
        }
        if (!on)
        {
            if (strokePainting) EndStroke();
            LockCamera(false);
        }
    }

    /// <summary>Build a fresh, flat terrain that replaces the current model; unless confirmed, a
    /// loaded model first asks for a second click.</summary>
    public bool NewTerrain(bool confirmed)
    {
        if (meshBuilder == null || appManager == null)
        {
            Status("Terrain: not wired (no mesh builder).");
            return false;
        }
        bool hasModel = appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
        // Two-click confirm: the first click opens a window of confirmWindow seconds (5 by
        // default); a second click inside it goes ahead. Passing confirmed = true skips the
        // question.
        if (!confirmed && hasModel && Time.unscaledTime > confirmUntil)
        {
            confirmUntil = Time.unscaledTime + confirmWindow;
            Status("Terrain: New Terrain REPLACES the current model and its paint. Click New Terrain again to go ahead.");
            return false;
        }
        // The window is closed after any build attempt, so a later click asks again.
        confirmUntil = -1f;
        if (strokePainting) EndStroke();

        int res = ClampResolution(resolution);
        int nx = res;
        int ny = res;
        if (size != null) size.GridForCurrent(res, out nx, out ny);
        Texture2D ground = look != null ? look.MakeGroundTexture(nx, ny) : MakeFallbackGround();
        var flatHeights = new JalnoNor.PBR.Photo.PhotoImageGray(nx, ny);   // a new terrain starts flat

        Texture2D previousPhoto = meshBuilder.sourcePhoto;
        int previousTess = meshBuilder.tessellation;
        bool previousFlat = meshBuilder.overrideFlattenBorder;
        bool previousLay = meshBuilder.overrideLayFlat;
        // The builder's settings are borrowed only for this build; the finally block puts the
        // photo, tessellation and border/lay-flat overrides back, and always drops the height
        // override and terrain flag, even when Build throws. Displacement is set here and is not
        // restored.
        try
        {
            meshBuilder.sourcePhoto = ground;
            meshBuilder.tessellation = res;
            meshBuilder.displacement = Mathf.Clamp(heightScale, heightScaleMin, heightScaleMax);
            meshBuilder.overrideFlattenBorder = false;     // the edges are free: sculpting is allowed anywhere
            meshBuilder.overrideLayFlat = true;
            meshBuilder.heightSourceOverride = flatHeights;
            meshBuilder.terrainNextBuild = true;
            EnsureBuiltHook();
            if (roadNetwork != null) roadNetwork.Clear();
            // The old terrain must be detached before Build, or the new mesh and the old collider
            // would both exist for a moment.
            if (terrainMesh != null) terrainMesh.Detach();        // free the old terrain's mesh + collider
            meshBuilder.Build();
        }
        finally
        {
            meshBuilder.heightSourceOverride = null;
            meshBuilder.terrainNextBuild = false;
            meshBuilder.sourcePhoto = previousPhoto;
            meshBuilder.tessellation = previousTess;
            meshBuilder.overrideFlattenBorder = previousFlat;
            meshBuilder.overrideLayFlat = previousLay;
        }
        // The ground texture is destroyed right after the build, so the build has to take what it
        // needs from it during Build.
        if (ground != null) Destroy(ground);

        // OnBuilt may already have run inside Build; the flags are checked after it so a failed
        // build never leaves pendingAttach set.
        if (!meshBuilder.lastBuildWasTerrain || !meshBuilder.HasMesh())
        {
            Status("Terrain: the terrain was not built - see the console.");
            return false;
        }

        if (field != null) field.Allocate(meshBuilder.lastGridWidth, meshBuilder.lastGridHeight);
        // Attaching finishes later, in HandleMeshBuilt or the Update watchdog; every import that
        // waits for the new terrain reads pendingHeights or pendingImportPath at that point.
        pendingAttach = true;
        pendingAttachSince = Time.unscaledTime;
        terrainsBuilt++;
        Status("Terrain: building a " + meshBuilder.lastGridWidth.ToString() + " x "
                             + meshBuilder.lastGridHeight.ToString() + " terrain...");
        return true;
    }

    // ---------------- attaching to the built model ----------------

    /// <summary>Rebuild the terrain and restore these grid heights (gw x gh) once the new mesh is
    /// attached, if its grid still has that size. False if the heights do not fit gw x gh or the
    /// build fails.</summary>
    public bool RebuildWithHeights(float[] heights, int gw, int gh)
    {
        // At least 2 x 2 points, and the length must be exactly gw*gh.
        if (heights == null || gw < 2 || gh < 2 || heights.Length != gw * gh) return false;
        pendingHeights = heights;
        pendingHeightsW = gw;
        pendingHeightsH = gh;
        // On failure the pending heights are dropped so a later build does not pick them up.
        if (!NewTerrain(confirmed: true)) { pendingHeights = null; return false; }
        return true;
    }

    /// <summary>The grid's plan size and point count, for the size section of the panel and the menu.</summary>
    public string SizeLine()
    {
        if (field == null || !field.HasField()) return "";
        string points = field.w.ToString() + " x " + field.h.ToString() + " points";
        if (size == null) return points;
        return size.SizeText() + ", " + points + " (one every " + UnitDisplay.FormatSpanMeters(size.PointSpacingMeters()) + ")";
    }

    /// <summary>File > New Terrain: build it and select the Terrain tool in one go.</summary>
    public void NewTerrainAndSelect()
    {
        if (NewTerrain(confirmed: true) && toolsPanel != null) toolsPanel.SelectTerrain();
    }

    private void EnsureBuiltHook()
    {
        if (meshBuilder == null) return;
        // Removing before adding keeps exactly one subscription however many terrains are built;
        // C# event removal of a handler that is not subscribed is harmless.
        meshBuilder.OnBuilt -= HandleMeshBuilt;
        meshBuilder.OnBuilt += HandleMeshBuilt;
        builtHooked = true;
    }

    private void OnDestroy()
    {
        if (builtHooked && meshBuilder != null) meshBuilder.OnBuilt -= HandleMeshBuilt;
    }

    /// <summary>
    /// Runs after every build of the shared mesh builder, including plain photo rebuilds that are
    /// not terrains.
    /// </summary>
    private void HandleMeshBuilt()
    {
        if (meshBuilder == null) return;
        if (!meshBuilder.lastBuildWasTerrain)
        {
            // A plain photo-to-3D rebuild while the terrain is open: its mesh is gone, the field is no
            // longer meaningful.
            if (terrainMesh != null && terrainMesh.root != null) ForgetTerrain();
            return;
        }
        if (pendingAttach) FinishAttach();
    }

    /// <summary>
    /// Cleared first, so neither OnBuilt nor the watchdog can attach twice.
    /// </summary>
    private void FinishAttach()
    {
        pendingAttach = false;

        // Renaming the builder's Photo layer to Ground happens with undo recording off, and the
        // history is cleared, so undo can never step back to before the terrain existed.
        if (layerManager != null && paintEngine != null)
        {
            paintEngine.SetUndoRecordingEnabled(false);
            try
            {
                int photoIndex = layerManager.FindLayerByName("Photo");
                if (photoIndex >= 0) layerManager.RenameLayer(photoIndex, "Ground");
            }
            finally
            {
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
            }
        }

        // When attaching fails, pending heights and import paths stay set; the next successful
        // attach uses them.
        if (terrainMesh == null || !terrainMesh.Attach())
        {
            Status("Terrain: built, but the sculpt brushes could not attach ("
                                 + (terrainMesh != null ? terrainMesh.lastProblem : "not wired") + ").");
            return;
        }
        terrainMesh.root.name = "Terrain";
        terrainMesh.mesh.name = "Terrain";
        // Apply the current height scale.
        if (meshBuilder != null) meshBuilder.SetDepth(heightScale);
        if (optionBar != null) optionBar.SyncFromTool();
        if (size != null) size.AdoptTerrainShape();       // the options show the plan size the terrain has

        if (pendingHeights != null)
        {
            // A rebuild left heights to restore; lay them onto the new grid, then refresh the collider.
            float[] restore = pendingHeights;
            pendingHeights = null;
            // Heights are restored only if the new grid matches the saved width and height
            // exactly, since Restore takes a flat array of w*h values; otherwise they are dropped
            // and the ground stays flat.
            if (field.w == pendingHeightsW && field.h == pendingHeightsH && field.Restore(restore))
            {
                terrainMesh.PushDirty();
                terrainMesh.RefreshCollider();
            }
            if (paintEngine != null) paintEngine.ClearUndoHistory();
            Status("Terrain: rebuilt at " + SizeLine() + ". Drag to sculpt; paint it with the regular brushes.");
        }
        else if (!string.IsNullOrEmpty(pendingImportPath))
        {
            // Path and flag are cleared before the import runs, so a failing import cannot retry
            // on every later attach.
            string path = pendingImportPath;
            bool hachure = pendingImportHachure;
            pendingImportPath = "";
            pendingImportHachure = false;
            // Imported without an undo step; the history is cleared just after anyway.
            if (hachure) ApplyHachureImage(path, recordUndo: false);     // Hachure Map on a missing terrain
            else ApplyHeightImage(path, recordUndo: false);              // the new terrain takes the file's heights
            if (paintEngine != null) paintEngine.ClearUndoHistory();     // no undo back to the flat ground
        }
        else Status("Terrain: " + SizeLine() + " ready. Drag to raise ground; Shift+drag smooths. Size: More... > TERRAIN SIZE.");
    }

    /// <summary>The terrain's mesh is gone (a new model replaced it); drop the dead references.</summary>
    private void ForgetTerrain()
    {
        if (strokePainting) EndStroke();   // record whatever was sculpted before the mesh vanished
        if (roadNetwork != null) roadNetwork.Clear();
        if (terrainMesh != null) terrainMesh.Detach();
        if (field != null) field.Forget();
        pendingAttach = false;
        pendingImportPath = "";
        pendingImportHachure = false;
        pendingHeights = null;
    }

    private Texture2D MakeFallbackGround()
    {
        var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        var px = new Color32[16];
        for (int i = 0; i < 16; i++) px[i] = new Color32(92, 92, 92, 255);
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    // ---------------- depth, import, clear, noise ----------------

    public void SetHeightScale(float v)
    {
        heightScale = Mathf.Clamp(v, heightScaleMin, heightScaleMax);
        if (HasTerrain() && meshBuilder != null) meshBuilder.SetDepth(heightScale);
        // Roads are rebuilt at the new depth.
        if (HasTerrain() && roadNetwork != null && roadNetwork.HasRoads()) roadNetwork.RequestRebuild(true);
        SaveOptions();
    }

    public void FlattenAll()
    {
        if (!HasTerrain())
        {
            Status("Terrain: no terrain loaded - press New Terrain.");
            return;
        }
        if (strokePainting) EndStroke();
        float[] before = field.Copy();
        // The roads' base ground is copied so undo brings back the roads' old ground as well as
        // the field.
        float[] netBefore = roadNetwork != null ? roadNetwork.CopyBase() : null;   // the roads' base ground is flattened too
        field.Fill(0f);
        if (netBefore != null) roadNetwork.FillBase(0f);
        terrainMesh.PushDirty();
        terrainMesh.RefreshCollider();
        RecordUndo(before, "Terrain flatten all", netBefore);
        Status("Terrain: flattened.");
    }

    // ---------------- heightmap import ----------------

    /// <summary>Import a heightmap image as the ground: its brightness becomes the terrain's height
    /// on this grid. With no terrain yet, a new one is built first (after a confirmation click when
    /// a model is loaded) and the heights arrive once it is attached. Pass clipboard = true to take
    /// the image from the clipboard instead of a file dialog.</summary>
    public void ImportHeightmap() { ImportHeightmapFrom(clipboard: false); }
    public void ImportHeightmapFromClipboard() { ImportHeightmapFrom(clipboard: true); }
    public void ImportHeightmapFrom(bool clipboard)
    {
        string door = clipboard ? "Heightmap From Clipboard" : "Import Heightmap";
        if (heightImport == null)
        {
            Status("Terrain: Import Heightmap is not wired.");
            return;
        }
        if (pendingAttach)
        {
            Status("Terrain: still building the terrain...");
            return;
        }

        bool terrainExists = HasTerrain();
        bool hasModel = appManager != null && appManager.modelImporter != null
                        && appManager.modelImporter.currentModel != null;
        if (!terrainExists && hasModel && Time.unscaledTime > importConfirmUntil)
        {
            importConfirmUntil = Time.unscaledTime + confirmWindow;
            Status("Terrain: " + door + " builds a NEW terrain, which REPLACES the current model and its paint. Click "
                             + door + " again to go ahead.");
            return;
        }
        importConfirmUntil = -1f;

        if (clipboard)
        {
            string clip = heightImport.PasteFile();
            if (string.IsNullOrEmpty(clip))
            {
                Status("Terrain: " + heightImport.lastProblem + ".");
                return;
            }
            ImportHeightmapPath(clip, door);
            return;
        }

        heightImport.PickFile(delegate(string picked) { ImportHeightmapPath(picked, door); });
    }

    /// <summary>Open a heightmap file as the ground. On an existing terrain whose shape the image
    /// does not fit (while "Use File Aspect Ratio" is on) the terrain is rebuilt after a
    /// confirmation; with no terrain yet, one is built to the file's shape first.</summary>
    public void ImportHeightmapPath(string path, string door)
    {
        if (string.IsNullOrEmpty(path) || heightImport == null) return;
        if (pendingAttach)
        {
            Status("Terrain: still building the terrain...");
            return;
        }
        bool terrainExists = HasTerrain();
        int iw = 0, ih = 0;
        bool useFileShape = heightImport.useFileAspect && size != null && heightImport.ReadImageSize(path, out iw, out ih);
        if (terrainExists)
        {
            // A terrain the image's shape no longer fits must grow a matching grid, or the heights
            // sit stretched.
            if (useFileShape && !ImageShapeMatchesTerrain(iw, ih))
            {
                ReshapeTerrainForImage(path, iw, ih, door);
                return;
            }
            reshapeConfirmUntil = -1f;
            ApplyHeightImage(path, recordUndo: true);            // replacing existing heightmap: one undo step
            return;
        }

        // No terrain yet: build the file's shape first - the heightmap replaces the grid's starting heights.
        if (useFileShape) MatchImageProportions(iw, ih);
        // The path is kept for FinishAttach; it is cleared if the build fails so a later terrain
        // does not import it.
        pendingImportPath = path;
        pendingImportHachure = false;
        if (!NewTerrain(confirmed: true))
        {
            pendingImportPath = "";
            return;
        }
        if (toolsPanel != null && !terrainActive) toolsPanel.SelectTerrain();
        Status("Terrain: building a terrain for " + Path.GetFileName(path) + "...");
    }

    /// <summary>File > New Terrain From: pick a heightmap and build a new terrain from it.</summary>
    public void NewTerrainFromHeightmapAndSelect()
    {
        if (heightImport == null)
        {
            Status("Terrain: Import Heightmap is not wired.");
            return;
        }
        heightImport.PickFile(delegate(string path) { NewTerrainFromHeightmapPath(path); });
    }

    /// <summary>Build a new terrain for this heightmap: the grid takes the file's shape (while "Use
    /// File Aspect Ratio" is on); the heights arrive once the new mesh is attached.</summary>
    public void NewTerrainFromHeightmapPath(string path)
    {
        if (string.IsNullOrEmpty(path) || heightImport == null) return;
        int iw, ih;
        if (heightImport.useFileAspect && size != null && heightImport.ReadImageSize(path, out iw, out ih))
            MatchImageProportions(iw, ih);
        pendingImportPath = path;
        pendingImportHachure = false;
        if (!NewTerrain(confirmed: true))
        {
            pendingImportPath = "";
            return;
        }
        if (toolsPanel != null) toolsPanel.SelectTerrain();
    }

    /// <summary>True when the image is of the terrain's shape. No terrain or a degenerate size is
    /// never a mismatch - nothing to reshape.</summary>
    public bool ImageShapeMatchesTerrain(int iw, int ih)
    {
        // With no field or a zero-sized image this counts as a match, so callers never start a
        // reshape.
        if (field == null || !field.HasField() || iw < 1 || ih < 1) return true;
        float imageAspect = (float)iw / ih;
        float terrainAspect = field.sizeX / Mathf.Max(1e-9f, field.sizeY);
        // Compares the ratio of the two aspects, so the 0.015 tolerance is relative: a 2:1 terrain
        // accepts images from about 1.97 to 2.03.
        return Mathf.Abs(imageAspect / terrainAspect - 1f) <= aspectTolerance;
    }

    /// <summary>A terrain already exists but the file has a different shape: the first click asks,
    /// a second click within the confirm window rebuilds the terrain at the image's shape, the
    /// heights arriving once the new mesh is attached.</summary>
    public void ReshapeTerrainForImage(string path, int iw, int ih, string door)
    {
        // Called only after ImageShapeMatchesTerrain found a mismatch, which needs a field and a
        // non-zero image size, so neither division is by zero.
        string imageShape = ((float)iw / ih).ToString("0.00") + ":1";
        string terrainShape = (field.sizeX / Mathf.Max(1e-9f, field.sizeY)).ToString("0.00") + ":1";
        // Uses its own confirm timer, separate from the ones for New Terrain and import.
        if (Time.unscaledTime > reshapeConfirmUntil)
        {
            reshapeConfirmUntil = Time.unscaledTime + confirmWindow;
            Status("Terrain: the image is " + imageShape + " (" + iw.ToString() + " x " + ih.ToString() + ") but the terrain is "
                                 + terrainShape + ". Use File Aspect Ratio REBUILDS the terrain at the image's shape -"
                                 + " paint, roads and undo history are cleared. Click " + door + " again to go ahead, or"
                                 + " untick Use File Aspect Ratio (More... > IMPORT HEIGHTMAP) to stretch it.");
            return;
        }
        reshapeConfirmUntil = -1f;
        // The size is set before NewTerrain, which reads it through GridForCurrent when it builds
        // the grid.
        MatchImageProportions(iw, ih);                     // the grid becomes the file's shape (long side kept)
        pendingImportPath = path;
        pendingImportHachure = false;
        if (!NewTerrain(confirmed: true))
        {
            pendingImportPath = "";
            return;
        }
        Status("Terrain: rebuilding at " + imageShape + " for " + Path.GetFileName(path) + "...");
    }

    /// <summary>Set the size for the next new terrain to an image's own width/height (landscape keeps
    /// the long side along x, portrait along y).</summary>
    public void MatchImageProportions(int iw, int ih)
    {
        if (size == null || iw < 1 || ih < 1) return;
        float longMeters = size.LongMeters();
        // The long side keeps its meters and the other side scales: 1000 x 500 px with a 100 m
        // long side gives 100 x 50 m; 500 x 1000 gives 50 x 100 m.
        float x = iw >= ih ? longMeters : longMeters * iw / ih;
        float y = iw >= ih ? longMeters * ih / iw : longMeters;
        size.SetSizeForNewTerrain(x, y);
    }

    /// <summary>Sample the image onto the existing heightfield. When recordUndo is true the change is
    /// one undo step. Returns whether the heights were imported.</summary>
    public bool ApplyHeightImage(string path, bool recordUndo)
    {
        if (!HasTerrain() || heightImport == null) return false;
        if (strokePainting) EndStroke();

        float[] imported = heightImport.BuildHeights(path, field.w, field.h);
        if (imported == null)
        {
            Status("Terrain: could not import " + Path.GetFileName(path) + " (" + heightImport.lastProblem + ").");
            return false;
        }

        // Same order as EndStroke: copy the roads' base before AbsorbSculpt folds the old ground
        // into it, so undo can restore both.
        float[] before = field.Copy();
        float[] netBefore = roadNetwork != null ? roadNetwork.CopyBase() : null;
        field.Restore(imported);
        // AbsorbSculpt receives the ground as it was before the import, not the imported heights.
        if (netBefore != null) roadNetwork.AbsorbSculpt(before);
        terrainMesh.PushDirty();
        terrainMesh.RefreshCollider();
        if (recordUndo) RecordUndo(before, "Terrain import heightmap", netBefore);
        if (color != null) color.RequestRepaint();    // the coloring follows the NEW heights

        string flat = heightImport.lastLumMax - heightImport.lastLumMin < 0.004f
                      ? " The image is one flat brightness, so the ground came out flat." : "";
        if (!ImageShapeMatchesTerrain(heightImport.lastImageWidth, heightImport.lastImageHeight))
            flat += " The image's shape is not the terrain's, so it is stretched (Use File Aspect Ratio fixes that).";
        Status("Terrain: " + Path.GetFileName(path) + " (" + heightImport.lastImageWidth.ToString() + " x "
                             + heightImport.lastImageHeight.ToString() + ") is the ground now, on the " + field.w.ToString()
                             + " x " + field.h.ToString() + " grid; " + (heightImport.darkIsHigh ? "black" : "white")
                             + " = " + Mathf.RoundToInt(heightImport.importHeight * 100f) + "% of the width tall."
                             + (recordUndo ? " One undo step." : "") + flat + " Color it from More... > COLOR.");
        return true;
    }

    /// <summary>Write generated heights into the terrain's heightfield as one undo step. False when
    /// there is no terrain or the heights do not fit the grid.</summary>
    public bool ApplyStrataHeights(float[] heights, string label)
    {
        if (!HasTerrain() || heights == null || field == null || heights.Length != field.w * field.h) return false;
        if (strokePainting) EndStroke();
        float[] before = field.Copy();
        float[] netBefore = roadNetwork != null ? roadNetwork.CopyBase() : null;
        field.Restore(heights);
        if (netBefore != null) roadNetwork.AbsorbSculpt(before);
        terrainMesh.PushDirty();
        terrainMesh.RefreshCollider();
        RecordUndo(before, string.IsNullOrEmpty(label) ? "Strata generate" : label, netBefore);
        if (color != null) color.RequestRepaint();
        return true;
    }

    /// <summary>Hachure Map: the terrain's ground from a drawing of hachured hills. With no terrain
    /// yet, a new one is built first (after a confirmation click when a model is loaded). Pass
    /// clipboard = true to take the image from the clipboard instead of a file dialog.</summary>
    public void ImportHachureMap() { ImportHachureFrom(clipboard: false); }
    public void ImportHachureMapFromClipboard() { ImportHachureFrom(clipboard: true); }
    public void ImportHachureFrom(bool clipboard)
    {
        string door = clipboard ? "Hachure Map From Clipboard" : "Hachure Map";
        if (hachureImport == null) { Status("Terrain: Hachure Map is not wired."); return; }
        if (pendingAttach) { Status("Terrain: still building the terrain..."); return; }

        bool terrainExists = HasTerrain();
        bool hasModel = appManager != null && appManager.modelImporter != null
                        && appManager.modelImporter.currentModel != null;
        if (!terrainExists && hasModel && Time.unscaledTime > importConfirmUntil)
        {
            importConfirmUntil = Time.unscaledTime + confirmWindow;
            Status("Terrain: " + door + " builds a NEW terrain, which REPLACES the current model and its paint. Click "
                             + door + " again to go ahead.");
            return;
        }
        importConfirmUntil = -1f;

        if (clipboard)
        {
            string clip = hachureImport.PasteFile();
            if (string.IsNullOrEmpty(clip)) { Status("Terrain: " + hachureImport.lastProblem + "."); return; }
            ImportHachurePath(clip);
            return;
        }

        hachureImport.PickFile(delegate(string picked) { ImportHachurePath(picked); });
    }

    /// <summary>Import a hachure map image as the ground, given its path. With no terrain yet, one is
    /// built first (to the map's shape when "Match Map Size" is on) and the map is read once it is
    /// attached.</summary>
    public void ImportHachurePath(string path)
    {
        if (string.IsNullOrEmpty(path) || hachureImport == null) return;
        if (pendingAttach) { Status("Terrain: still building the terrain..."); return; }
        if (HasTerrain())
        {
            ApplyHachureImage(path, recordUndo: true);
            return;
        }
        if (hachureImport.matchProportions) MatchMapProportions(path);
        pendingImportPath = path;
        pendingImportHachure = true;
        if (!NewTerrain(confirmed: true))
        {
            pendingImportPath = "";
            pendingImportHachure = false;
            return;
        }
        if (toolsPanel != null && !terrainActive) toolsPanel.SelectTerrain();
        Status("Terrain: reading the hachures in " + Path.GetFileName(path) + "...");
    }

    /// <summary>Change the grid's plan to the map's shape before a new terrain is built (landscape:
    /// keep the long side along x; portrait: along y). Does nothing while a terrain exists.</summary>
    public void MatchMapProportions(string path)
    {
        if (size == null || hachureImport == null || HasTerrain()) return;
        int iw, ih;
        if (!hachureImport.ReadImageSize(path, out iw, out ih)) return;
        float longMeters = size.LongMeters();
        float x = iw >= ih ? longMeters : longMeters * iw / ih;
        float y = iw >= ih ? longMeters * ih / iw : longMeters;
        // Applied only when the size component reports a change is needed.
        if (size.PlanAction(x, y) != 0) size.Apply(x, y, confirmed: true);
    }

    /// <summary>Read a hachure map onto the existing terrain (one undo step when recordUndo) and report
    /// how much of the map was read as slopes, the tallest hills, and any shape mismatch.</summary>
    public bool ApplyHachureImage(string path, bool recordUndo)
    {
        if (!HasTerrain() || hachureImport == null) return false;
        if (strokePainting) EndStroke();

        float[] imported = hachureImport.BuildHeights(path, field.w, field.h);
        if (imported == null)
        {
            Status("Terrain: could not read hachures from " + Path.GetFileName(path) + " (" + hachureImport.lastProblem + ").");
            return false;
        }

        float[] before = field.Copy();
        float[] netBefore = roadNetwork != null ? roadNetwork.CopyBase() : null;
        field.Restore(imported);
        if (netBefore != null) roadNetwork.AbsorbSculpt(before);
        terrainMesh.PushDirty();
        terrainMesh.RefreshCollider();
        if (recordUndo) RecordUndo(before, "Terrain hachure map", netBefore);
        if (color != null) color.RequestRepaint();

        string decalNote = hachureImport.DrapeMap(path);
        Debug.Log("[Hachure] " + hachureImport.Summary()
                  + (string.IsNullOrEmpty(hachureImport.lastAnalysisFolder) ? "" : "; analysis in " + hachureImport.lastAnalysisFolder));
        string shape = "";
        // Compares grid points rather than the plan in meters, and uses a wider 3% tolerance than
        // aspectTolerance.
        float mapAspect = hachureImport.lastImageWidth / Mathf.Max(1f, (float)hachureImport.lastImageHeight);
        float terrainAspect = field.w / Mathf.Max(1f, (float)field.h);
        if (Mathf.Abs(mapAspect / terrainAspect - 1f) > 0.03f)
            shape = " The map is " + mapAspect.ToString("0.00") + ":1 but the terrain is " + terrainAspect.ToString("0.00")
                                 + ":1, so it is stretched; TERRAIN SIZE fixes the shape.";
        string ink = hachureImport.lastBandShare < 0.01f ? " Almost no hachure bands were found - lower Hachure Ink." : "";
        string analysis = string.IsNullOrEmpty(hachureImport.lastAnalysisFolder)
            ? "" : " Analysis images: " + hachureImport.lastAnalysisFolder + ".";
        Status("Terrain: hills read from " + Path.GetFileName(path) + " - slopes cover "
               + Mathf.RoundToInt(hachureImport.lastBandShare * 100f) + "% of the map, the tallest hills "
               + Mathf.RoundToInt(hachureImport.hillHeight * 100f) + "% of the width ("
               + hachureImport.lastMs.ToString() + " ms)."
               + (recordUndo ? " One undo step." : "") + decalNote + shape + ink + analysis
               + " Fix any hill read the wrong way with Raise / Lower.");
        return true;
    }

    // ---------------- noise ----------------

    public void NewNoiseSeed()
    {
        noiseSeed = UnityEngine.Random.Range(1, 1000000);
        SaveOptions();
        Status("Terrain: new noise pattern for the Noise brush.");
    }

    // ---------------- export handoffs ----------------

    public void ExportHeightmap()
    {
        if (exporter == null) return;
        string msg = exporter.ExportHeightmap();
        if (!string.IsNullOrEmpty(msg)) Status(msg);
    }

    public void ExportTerrainMap()
    {
        if (exporter == null) return;
        string msg = exporter.ExportTerrainMap();
        if (!string.IsNullOrEmpty(msg)) Status(msg);
    }

    public void ExportNormalMap()
    {
        if (exporter == null) return;
        string msg = exporter.ExportNormalMap();
        if (!string.IsNullOrEmpty(msg)) Status(msg);
    }

    // ---------------- per-frame ----------------

    private void Update()
    {
        // The root still exists while the mesh is no longer attached, which means another model
        // replaced it; the references are dropped before any brush can touch them.
        if (terrainMesh != null && terrainMesh.root != null && !terrainMesh.IsAttached())
        {
            ForgetTerrain();
            Status("Terrain: the terrain was replaced - its sculpt brushes are off until New Terrain.");
        }

        // Attach watchdog: the attach normally completes inside the build's OnBuilt.
        if (pendingAttach && Time.unscaledTime - pendingAttachSince > 3f
            && meshBuilder != null && meshBuilder.lastBuildWasTerrain && meshBuilder.HasMesh())
        {
            FinishAttach();
        }

        if (!terrainActive) return;

        // Any frame the tool can't act in ends the stroke, which records it as undo, and gives the
        // camera back, so a stroke never hangs across a dialog or state change.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) EndStroke();
            if (roadTool != null) roadTool.Idle();
            LockCamera(false);
            return;
        }
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            if (strokePainting) EndStroke();
            if (roadTool != null) roadTool.Idle();
            LockCamera(false);
            return;
        }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pointer = PointerInput.Position();
        bool navigating = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(pointer);

        // ---------------- road placement mode ----------------
        if (mode == ModeRoad)
        {
            if (strokePainting) EndStroke();
            if (roadTool != null)
            {
                if (!roadTool.shown) roadTool.SetShown(true);   // reopen the road overlay if it was hidden
                roadTool.Tick(pointer, navigating, inMagicArea, IsPointerOverUI(pointer));
                LockCamera(roadTool.pressOwned);
            }
            return;
        }

        if (PointerInput.WasPressedThisFrame() && !navigating && !inMagicArea && !IsPointerOverUI(pointer))
        {
            if (!HasTerrain())
            {
                Status(pendingAttach ? "Terrain: still building..."
                                     : "Terrain: no terrain loaded - press New Terrain on the top bar.");
                return;
            }
            // Shift is read only when the stroke starts; pressing or releasing it mid-drag does
            // not change the stroke's mode.
            smoothStroke = PointerInput.ShiftHeld();
            // The before snapshot is taken before the first dab; if that dab misses the terrain,
            // the snapshot is dropped and no stroke begins.
            BeginStroke();
            if (PaintAt(pointer, 1f))
            {
                strokePainting = true;
                lastPaintScreen = pointer;
                LockCamera(true);
                AfterFrame();
            }
            else strokeBefore = null;   // cursor off the terrain: nothing to record
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Once the camera begins navigating, the stroke ends there instead of sculpting along
            // the camera's motion.
            if (navigating)
            {
                EndStroke();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, pointer);
                lastPaintScreen = pointer;
                AfterFrame();
            }
        }
        if (PointerInput.WasReleasedThisFrame() && !PointerInput.IsPressed() && strokePainting)
        {
            // The release frame still dabs up to the final pointer before the stroke is recorded.
            PaintSegment(lastPaintScreen, pointer);
            lastPaintScreen = pointer;
            AfterFrame();
            EndStroke();
            LockCamera(false);
        }
    }

    private void OnDisable()
    {
        if (strokePainting) EndStroke();
        LockCamera(false);
    }

    private void BeginStroke()
    {
        strokeBefore = field != null ? field.Copy() : null;
        strokeChanged = false;
        needFlattenTarget = true;
    }

    /// <summary>
    /// The road network's base ground is copied before AbsorbSculpt merges the stroke into it, so
    /// that copy is the undo step's "before" for the roads and the stroke's field snapshot is the
    /// "before" for the ground. A stroke that changed nothing records no undo step but still counts
    /// in strokes.
    /// </summary>
    private void EndStroke()
    {
        if (strokeChanged && terrainMesh != null && HasTerrain())
        {
            float[] netBefore = roadNetwork != null ? roadNetwork.CopyBase() : null;
            if (netBefore != null) roadNetwork.AbsorbSculpt(strokeBefore);
            terrainMesh.PushDirty();
            terrainMesh.RefreshCollider();
            // Shift-strokes are labelled as smooth whatever the selected mode is, matching what
            // PaintAt actually did.
            RecordUndo(strokeBefore, smoothStroke ? "Terrain smooth"
                                                  : "Terrain " + ModeName(mode).ToLowerInvariant(),
                       netBefore);
        }
        // Always cleared, so the next stroke cannot reuse an old snapshot.
        strokeBefore = null;
        strokeChanged = false;
        strokePainting = false;
        strokes++;
    }

    private void AfterFrame()
    {
        if (terrainMesh != null) terrainMesh.PushDirty();
    }

    /// <summary>Dab along the segment from the last painted position to the cursor, so a fast drag
    /// leaves no gaps. A held cursor (near-zero segment) is dabbed lightly at b.</summary>
    private void PaintSegment(Vector2 a, Vector2 b)
    {
        // Example: a 100 px drag with a 32 px brush radius gives spacing max(3, 8) = 8 px and 13
        // dabs; spacing never drops under 3 px and there are at most 512 dabs per frame. Dabs
        // start at i = 1 because the point a was dabbed the frame before.
        float dist = Vector2.Distance(a, b);
        if (dist < 0.5f)
        {
            // With the pointer still, the weight scales with frame time (at 60 fps about 0.33), so
            // holding builds up at much the same rate at any frame rate; clamped to 1 on frames of
            // 50 ms or more.
            PaintAt(b, Mathf.Clamp01(Time.deltaTime * 20f));   // a held cursor builds a little, per frame rate
            return;
        }
        float spacing = Mathf.Max(3f, lastRadiusPx * spacingFraction);
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / spacing), 1, 512);
        for (int i = 1; i <= steps; i++)
            PaintAt(Vector2.Lerp(a, b, i / (float)steps), 1f);
    }

    /// <summary>Raycast the terrain under the cursor and change the height field there. False if the
    /// cursor is off the terrain this frame (the stroke's spot is simply skipped).</summary>
    private bool PaintAt(Vector2 screenPos, float dabWeight)
    {
        if (!HasTerrain()) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        Vector3 hit;
        float u, v;
        if (!terrainMesh.Raycast(ray, out hit, out u, out v)) return false;

        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        lastRadiusPx = ScreenRadiusPx(hit, worldR);
        // Brush radius in heightfield cells.
        float cells = Mathf.Max(0.75f, worldR / terrainMesh.WorldPerLocalXY() / field.CellMin());
        float zPerUnit = terrainMesh.WorldPerLocalZ();

        float dab = Mathf.Clamp01(dabWeight * PointerInput.DabPressure());
        // Zero pressure still counts as on the terrain, so the stroke stays alive while the
        // pointer hovers.
        if (dab <= 0f) return true;   // hovering
        float pressure = BrushStrength();

        // Shift overrides the mode: smooth.
        int workMode = smoothStroke ? ModeSmooth : mode;
        bool changed = false;
        switch (workMode)
        {
            case ModeRaise:
            case ModeLower:
            {
                // Raise height is proportional to brush radius: radius 0.25, strength 0.5, full
                // dab gives 0.5*0.25*0.035 = 0.0044 world units, which is then divided into the
                // field's local Z units.
                float meters = pressure * worldR * raisePerDab * dab;
                float height = meters / zPerUnit;                      // world to data-local Z units
                changed = field.Raise(u, v, cells, workMode == ModeRaise ? height : -height, hardness);
                break;
            }
            case ModeSmooth:
            {
                // Larger brushes take more smoothing passes: 25 cells gives 3 passes, clamped to
                // between 1 and 12.
                int passes = Mathf.Clamp(Mathf.RoundToInt(cells * 0.12f), 1, 12);
                changed = field.Smooth(u, v, cells, Mathf.Lerp(0.08f, 0.6f, pressure) * dab, hardness, passes);
                break;
            }
            case ModeFlatten:
            {
                // The target height is sampled once, at the first dab of the stroke that hits the
                // terrain; BeginStroke re-arms it.
                if (needFlattenTarget)
                {
                    flattenTarget = field.Sample(u, v);
                    needFlattenTarget = false;
                }
                changed = field.Flatten(u, v, cells, flattenTarget, Mathf.Lerp(0.05f, 0.5f, pressure) * dab, hardness);
                break;
            }
            case ModeTrim:
            {
                // Like Flatten, measured against the height where the stroke began.
                if (needFlattenTarget)
                {
                    flattenTarget = field.Sample(u, v);
                    needFlattenTarget = false;
                }
                changed = field.Trim(u, v, cells, flattenTarget, Mathf.Lerp(0.05f, 0.5f, pressure) * dab, hardness);
                break;
            }
            case ModeNoise:
            {
                float meters = pressure * worldR * noisePerDab * dab;
                float height = meters / zPerUnit;
                changed = field.AddNoise(u, v, cells, height, hardness, noiseFrequency, noiseSeed, noiseRidges);
                break;
            }
        }
        if (changed) strokeChanged = true;
        return true;
    }

    /// <summary>Opacity = Strength: the brush settings' Opacity scales the dab (the strength option when no DecalSettings).</summary>
    public float BrushStrength()
    {
        // DecalSettings opacity takes precedence; the strength option applies only when no
        // DecalSettings is assigned.
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : Mathf.Clamp01(strength);
    }

    /// <summary>The terrain surface point under the cursor (for the brush cursor), if any.</summary>
    public bool TryCursorHit(Vector2 screenPos, out Vector3 worldPoint)
    {
        worldPoint = Vector3.zero;
        if (!HasTerrain()) return false;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return false;
        float u, v;
        return terrainMesh.Raycast(viewCamera.ScreenPointToRay(screenPos), out worldPoint, out u, out v);
    }

    /// <summary>
    /// Snapshots the ground after the change and pairs it with the caller's before copy; with no
    /// before copy, field or undo journal, nothing is recorded. Field, mesh and road network are
    /// captured now, so the undo step restores into these objects even if the fields are reassigned
    /// later.
    /// </summary>
    private void RecordUndo(float[] before, string label, float[] baseBefore)
    {
        if (before == null || field == null || paintEngine == null || paintEngine.undoJournal == null) return;
        float[] after = field.Copy();
        if (after == null) return;
        TerrainBuilderField f = field;
        TerrainBuilderMesh tm = terrainMesh;
        // Roads are tied into the step only when the caller passed their base ground; the after
        // copy is taken here, once the caller has already changed the base.
        TerrainRoadNetwork net = baseBefore != null ? roadNetwork : null;   // roads are restored with the ground
        float[] baseAfter = net != null ? net.CopyBase() : null;
        paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
            delegate
            {
                // A step recorded for a terrain that has since been detached, or whose grid
                // changed size so Restore refuses it, does nothing rather than writing into a
                // different mesh.
                if (tm == null || !tm.IsAttached() || !f.Restore(before)) return;
                if (net != null) { net.RestoreBase(baseBefore); net.Rebuild(true); }
                tm.PushDirty();
                tm.RefreshCollider();
            },
            delegate
            {
                if (tm == null || !tm.IsAttached() || !f.Restore(after)) return;
                if (net != null) { net.RestoreBase(baseAfter); net.Rebuild(true); }
                tm.PushDirty();
                tm.RefreshCollider();
            }));
    }

    /// <summary>The mode's display name.</summary>
    public static string ModeName(int m)
    {
        switch (m)
        {
            case ModeLower: return "Lower";
            case ModeSmooth: return "Smooth";
            case ModeFlatten: return "Flatten";
            case ModeTrim: return "Trim";
            case ModeNoise: return "Noise";
            case ModeRoad: return "Road";
            // Unknown values show as Raise, the first mode.
            default: return "Raise";
        }
    }

    // ---------------- plumbing ----------------

    public void Say(string msg) { Status(msg); }

    private void Status(string msg)
    {
        lastStatus = msg;
        if (statusBar != null) statusBar.SetStatus(msg);
    }

    /// <summary>Screen-pixel radius of a world-space brush ring at the hit point, so the size slider
    /// scales with zoom.</summary>
    private float ScreenRadiusPx(Vector3 hitPoint, float worldR)
    {
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        // Measured along the camera's right vector so the result is the on-screen radius at the
        // hit's depth; never less than 4 px.
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    private void LockCamera(bool on)
    {
        // Writes blockInput only when the state changes, so the many per-frame calls leave the
        // camera's flag alone.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 panelPoint = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any UI element under the pointer blocks sculpting.
        return panel.Pick(panelPoint) != null;
    }
}
