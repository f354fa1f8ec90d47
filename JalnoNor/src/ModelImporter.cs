using System;
using System.Collections.Generic;
using UnityEngine;
using TriLibCore;
using TriLibCore.SFB;
using TriLibCore.General;
using TriLibCore.Mappers;

/// <summary>
/// Opens a file dialog for picking a model file, then loads it with one of the native readers
/// (OBJ, LWO, USD/USDZ, .blend, .lxo, .3dm, .dxf, .dwg) or with TriLib 2 for everything else.
/// </summary>
public class ModelImporter : MonoBehaviour
{

    [Header("Current Model")]
    public GameObject currentModel;
    public bool isLoading;
    public string currentFilePath = "";
    public BlendBridgeLoader blendBridgeLoader;
    public BlendDocument lastBlendDocument;

    /// <summary>Errors collected from import captures and OnModelLoaded subscribers during the last load.</summary>
    public List<string> importHandlerErrors = new List<string>();

    public event Action<GameObject> OnModelLoaded;
    public event Action<string> OnModelError;
    public event Action<float> OnModelProgress;

    [Header("Importer")]
    /// <summary>
    /// Use JalnoNor's tangent-space fast OBJ importer instead of TriLib for .obj files.
    /// When unchecked, .obj files also fall back to TriLib.
    /// </summary>
    public bool useFastObjImporter = true;

    /// <summary>Import Pixar USD models (.usd/.usda/.usdc/.usdz) through the native USD bridge.</summary>
    public bool useUsdImporter = true;

    /// <summary>Use JalnoNor's native LWO1/LWO2 loader for .lwo files instead of TriLib.</summary>
    public bool useLwoImporter = true;

    /// <summary>Import texture filenames stored in the native LWO surface tags.</summary>
    public bool importLwoTextures = true;

    /// <summary>Use JalnoNor's native Blender block reader for .blend files instead of TriLib.</summary>
    public bool useBlendImporter = true;

    /// <summary>Import material textures referenced by a native .blend file.</summary>
    public bool importBlendTextures = true;

    /// <summary>Read Modo .lxo scenes with the native reader.</summary>
    public bool useLxoImporter = true;

    /// <summary>Import material textures referenced by Modo .lxo files.</summary>
    public bool importLxoTextures = true;

    /// <summary>Read Rhino .3dm models with the native reader.</summary>
    public bool useRhinoImporter = true;

    /// <summary>Read AutoCAD .dxf drawings with the native reader.</summary>
    public bool useDxfImporter = true;

    /// <summary>Read AutoCAD .dwg drawings with the native reader.</summary>
    public bool useDwgImporter = true;

    [Header("Fast OBJ")]
    public FastObjImporter.AxisConversion fastObjAxisConversion = FastObjImporter.AxisConversion.FlipX;
    public Material fastObjMaterial;

    /// <summary>
    /// Import textures referenced by OBJ materials.
    /// </summary>
    public bool importFastObjTextures = true;
    public bool generateCollidersOnImport = false;
    public bool createFastObjCollider = false;

    [Header("Animations")]
    /// <summary>
    /// Import authored animation clips from models that contain them (TriLib maps them through
    /// its Animation component). Applies on the next model load.
    /// </summary>
    public bool importAnimations = true;

    [Header("Material Names")]
    /// <summary>
    /// Capture the source material names of imported models.
    /// </summary>
    public bool captureImportedMaterialNames = true;
    /// <summary>
    /// Renaming applies to TriLib loads only; externally adopted models always pass false.
    /// </summary>
    public bool renameMaterialsToSourceNames = true;
    public bool logImportedMaterialNames = true;
    [HideInInspector]
    public ImportedMaterialSlotNames lastMaterialSlotNames;

    [Header("FBX Material Diagnostics")]
    /// <summary>
    /// Optional capture of FBX texture nodes after a TriLib import.
    /// </summary>
    public FbxTextureNodeCapture fbxTextureNodeCapture;

    [Header("Blender Roughness")]
    /// <summary>
    /// Captures authored roughness maps referenced by imported materials.
    /// </summary>
    public ImportedRoughnessMapCapture importedRoughnessMapCapture;

    /// <summary>
    /// TriLib 2 options object.
    /// </summary>
    AssetLoaderOptions loaderOptions;

    [Header("Diagnostics")]
    /// <summary>
    /// When ON, the texture mapper logs the resolution of every texture it maps.
    /// </summary>
    public bool logTextureResolution = true;

    /// <summary>
    /// The texture mapper handed to TriLib.
    /// </summary>
    public ModelTextureMapper textureMapper;

    void Awake()
    {
        // importAnimations and generateCollidersOnImport are read again on every TriLib load, so
        // these values only cover a load before any re-read.
        loaderOptions = AssetLoader.CreateDefaultLoaderOptions(true, true);
        loaderOptions.ImportMeshes = true;
        loaderOptions.ImportTextures = true;
        loaderOptions.LoadDisplacementTextures = true;
        loaderOptions.ImportMaterials = true;
        loaderOptions.AlphaMaterialMode = AlphaMaterialMode.Cutout;

        textureMapper = ModelTextureMapper.Create();
        textureMapper.logResolution = logTextureResolution;
        loaderOptions.TextureMappers = new TextureMapper[] { textureMapper };
        loaderOptions.SearchTexturesRecursively = false;

        loaderOptions.GenerateColliders = generateCollidersOnImport;
        loaderOptions.ConvexColliders   = false;
        loaderOptions.ReadEnabled = true;
        // The Import Animations checkbox ('importAnimations') maps here: keep TriLib's Animation
        // component+clips when on, strip animation data entirely when off.
        loaderOptions.AnimationType = importAnimations ? AnimationType.Legacy : AnimationType.None;
    }

    public void OpenFileDialog()
    {
        if (isLoading) return;

        var extensions = new[] {
            new ExtensionFilter("3D Models", ModelFileExtensions.All),
            new ExtensionFilter("All Files", new string[] { "*" }),
        };

        // FolderRouter may hand back a recorded file rather than a folder; the picker needs the
        // folder.
        string initialDir = FolderRouter.Start(FolderPurpose.ImportModel);
        // The importer takes the FOLDER — strip a recorded file path back to its directory.
        if (!string.IsNullOrEmpty(initialDir) && System.IO.File.Exists(initialDir))
            initialDir = System.IO.Path.GetDirectoryName(initialDir);
        FilePicker.Open("Import 3D Model", initialDir, extensions, false, paths =>
        {
            // A cancelled dialog yields an empty list; only the first path is used because
            // multi-select is off.
            if (paths.Count == 0) return;
            FolderRouter.RecordUse(FolderPurpose.ImportModel, paths[0]);
            LoadModel(paths[0]);
        });
    }

    public void LoadModel(string filePath)
    {
        // This guard drops a new request while a load is running; the request is not queued.
        if (isLoading) return;

        // Reallusion native files are refused before any reader starts.
        if (ReallusionFormatGuard.IsReallusionFile(filePath))
        {
            // The path is recorded even though nothing is loaded, so it names the refused file.
            currentFilePath = filePath;
            Debug.LogWarning("[ModelImporter] Reallusion native file, not readable: " + filePath);
            if (OnModelError != null) OnModelError(ReallusionFormatGuard.MessageFor(filePath));
            return;
        }

        bool useFastObj =
            useFastObjImporter &&
            string.Equals(System.IO.Path.GetExtension(filePath), ".obj", StringComparison.OrdinalIgnoreCase);
        bool useFastLwo =
            useLwoImporter &&
            string.Equals(System.IO.Path.GetExtension(filePath), ".lwo", StringComparison.OrdinalIgnoreCase);

        string fileExt = System.IO.Path.GetExtension(filePath);
        bool useNativeBlend = useBlendImporter &&
            string.Equals(fileExt, ".blend", StringComparison.OrdinalIgnoreCase);
        // Cleared before the Blender bridge branch below, so a Blender-routed or non-.blend load
        // never leaves the previous file's document here.
        lastBlendDocument = null;
        bool useNativeLxo = useLxoImporter &&
            string.Equals(fileExt, ".lxo", StringComparison.OrdinalIgnoreCase);
        bool useNativeRhino = useRhinoImporter &&
            string.Equals(fileExt, ".3dm", StringComparison.OrdinalIgnoreCase);
        bool useNativeDxf = useDxfImporter &&
            string.Equals(fileExt, ".dxf", StringComparison.OrdinalIgnoreCase);
        bool useNativeDwg = useDwgImporter &&
            string.Equals(fileExt, ".dwg", StringComparison.OrdinalIgnoreCase);

        // When the preference asks for it and Blender is available, .blend files are loaded
        // through Blender; otherwise they stay on the native .blend reader.
        if (useNativeBlend &&
            BlendPrefs.LoadWithBlender && blendBridgeLoader != null &&
            BlenderHeadlessRunner.IsSupported && blendBridgeLoader.Locate() != null)
        {
            blendBridgeLoader.LoadWithBlender(filePath, null);
            return;
        }
        // The check for a USDZ package goes through UsdzUnpacker.IsUsdz with the full path, unlike
        // the other formats, which compare the extension only.
        bool useNativeUsdz = useUsdImporter && UsdzUnpacker.IsUsdz(filePath);
        bool useNativeUsd = useUsdImporter &&
            (string.Equals(fileExt, ".usd", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(fileExt, ".usda", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(fileExt, ".usdc", StringComparison.OrdinalIgnoreCase));

        if (LoadProfiler.Instance != null)
        {
            string extU = System.IO.Path.GetExtension(filePath);
            extU = string.IsNullOrEmpty(extU) ? "?" : extU.TrimStart('.').ToUpperInvariant();
            // The label records which route will run. For example, "model.fbx" gives "FBX
            // (TriLib)", "a.obj" with the fast importer on gives "OBJ (fast)", and a file with no
            // extension gives "? (TriLib)".
            LoadProfiler.Instance.BeginLoad(useNativeUsd || useNativeUsdz || useNativeBlend || useNativeLxo ||
                useNativeRhino || useNativeDxf || useNativeDwg
                ? extU + " (native)"
                : (useFastObj || useFastLwo ? extU + " (fast)" : extU + " (TriLib)"));
        }

        // Each extension enables at most one flag, so the order of these checks decides nothing.
        // Anything not claimed falls through to TriLib.
        if (useFastObj)
        {
            LoadObjFast(filePath);
            return;
        }

        if (useFastLwo)
        {
            LoadLwoNative(filePath);
            return;
        }

        if (useNativeUsdz)
        {
            LoadUsdzPackage(filePath);
            return;
        }

        if (useNativeUsd)
        {
            LoadUsdNative(filePath);
            return;
        }

        if (useNativeBlend)
        {
            LoadBlendNative(filePath);
            return;
        }

        if (useNativeLxo)
        {
            LoadNativeDocument(filePath, "Modo", ".lxo", LoadLxoDocument);
            return;
        }

        if (useNativeRhino)
        {
            LoadNativeDocument(filePath, "Rhino", ".3dm", LoadRhinoDocument);
            return;
        }

        if (useNativeDxf)
        {
            LoadNativeDocument(filePath, "DXF", ".dxf", LoadDxfDocument);
            return;
        }

        if (useNativeDwg)
        {
            LoadNativeDocument(filePath, "DWG", ".dwg", LoadDwgDocument);
            return;
        }

        // isLoading and currentFilePath are set here only for TriLib. Each native method sets its
        // own after its existence check.
        isLoading = true;
        currentFilePath = filePath;

        // The per-load copies of importAnimations and generateCollidersOnImport make inspector
        // changes take effect without Awake running again.
        if (loaderOptions)
        {
            // Inspector's importAnimations checkbox applies on the next load.
            loaderOptions.AnimationType = importAnimations ? AnimationType.Legacy : AnimationType.None;
            loaderOptions.GenerateColliders = generateCollidersOnImport;
        }
        if (textureMapper != null) textureMapper.logResolution = logTextureResolution;

        // FBX loads keep the source points when merging.
        if (loaderOptions != null)
        {
            // This is reassigned on every TriLib load, so an .fbx load does not leave the flag on
            // for a later .gltf or .dae load.
            loaderOptions.MergeKeepsSourcePoints = filePath.EndsWith(
                ".fbx", StringComparison.OrdinalIgnoreCase);
        }

        Debug.Log($"[ModelImporter] Loading: {filePath}");
        // LoadModelFromFile automatically detects the format
        AssetLoader.LoadModelFromFile(filePath, OnLoad, OnMaterialsLoad, OnProgress, OnError, null, loaderOptions);
    }

    /// <summary>
    /// Unpacks a USDZ package and imports its stage, recording the package path as the model's path.
    /// </summary>
    public void LoadUsdzPackage(string packagePath)
    {
        if (isLoading) return;

        // Failure reports either a missing unpacker or the unpacker's own error text.
        var unpacker = UsdzUnpacker.Get(gameObject);
        string stage = null;
        string error = null;
        if (unpacker == null || !unpacker.Unpack(packagePath, out stage, out error))
        {
            string message = unpacker == null ? "USDZ unpacker missing." : error;
            Debug.LogError("[ModelImporter] USDZ import failed: " + message);
            OpenUsdConsole(true);
            if (OnModelError != null) OnModelError(message);
            return;
        }

        // Record the package path rather than the unpacked stage.
        LoadUsdNative(stage, packagePath);
    }

    /// <summary>USD/USDZ has no TriLib fallback.</summary>
    public void LoadUsdNative(string filePath)
    {
        LoadUsdNative(filePath, null);
    }

    /// <summary>
    /// Core USD importer. <paramref name="recordedPath"/> is the exact package/.usda path the
    /// user selected; when supplied it overrides <paramref name="filePath"/> for recording.
    /// </summary>
    public void LoadUsdNative(string filePath, string recordedPath)
    {
        if (isLoading) return;
        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            string missing = "USD file does not exist: " + filePath;
            Debug.LogError("[ModelImporter] " + missing);
            if (OnModelError != null) OnModelError(missing);
            return;
        }

        isLoading = true;
        try
        {
            GameObject usd;
            string error;
            if (!CWUSDBridge.TryLoad(filePath, fastObjMaterial, out usd, out error) || usd == null)
            {
                isLoading = false;
                Debug.LogError("[ModelImporter] USD import failed: " + error);
                OpenUsdConsole(true);
                if (OnModelError != null) OnModelError(error);
                return;
            }
            // A mesh counts as missing UVs when UV0 is absent or its length differs from the
            // vertex count. Empty meshes are skipped. For example, three meshes with 0, 24 and 24
            // vertices, the last without UVs, give missingUv = 1.
            int missingUv = 0;
            foreach (MeshFilter filter in usd.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) continue;
                if (mesh.uv == null || mesh.uv.Length != mesh.vertexCount) missingUv++;
            }
            if (missingUv > 0)
            {
                Debug.LogWarning("[ModelImporter] USD import completed, but " + missingUv +
                                 " mesh(es) have no usable UV0 coordinates. Open the Console for details or use Rebuild UVs before painting.");
                OpenUsdConsole(false);
            }
            // The old model is destroyed only after the USD stage loaded, so a failed USD import
            // keeps the previous model.
            ClearCurrentModel();
            currentModel = usd;
            currentModel.name = "ImportedModel";
            // For USDZ this stores the package path, not the unpacked stage file.
            currentFilePath = string.IsNullOrEmpty(recordedPath) ? filePath : recordedPath;
            isLoading = false;
            Debug.Log("[ModelImporter] USD model loaded" +
                (string.IsNullOrEmpty(recordedPath) ? "." : " from package " + recordedPath));
            if (OnModelLoaded != null) OnModelLoaded(currentModel);
        }
        catch (Exception ex)
        {
            isLoading = false;
            Debug.LogError("[ModelImporter] USD error: " + ex);
            if (OnModelError != null) OnModelError(ex.Message);
        }
    }

    /// <summary>
    /// Opens the Console window, either showing errors only or filtered to warnings.
    /// </summary>
    private void OpenUsdConsole(bool errorsOnly)
    {
        // The search includes inactive objects. Without a console it returns silently.
        var controller = FindObjectOfType<ConsoleWindowController>(true);
        if (controller == null)
            return;

        if (errorsOnly)
        {
            controller.OpenShowingErrors();
            return;
        }

        controller.SetFilter(ConsoleWindowController.FilterMode.Warnings);
        controller.Open();
    }

    /// <summary>
    /// Imports an OBJ file with JalnoNor's fast OBJ importer.
    /// </summary>
    public void LoadObjFast(string filePath)
    {
        if (isLoading) return;
        // The label is only begun when no profile is active, so a call through LoadModel keeps the
        // label set there and a direct call still gets profiled.
        if (LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive)
            LoadProfiler.Instance.BeginLoad("OBJ (fast)");

        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            string missing = "OBJ file does not exist: " + filePath;
            Debug.LogError("[ModelImporter] " + missing);
            if (OnModelError != null) OnModelError(missing);
            return;
        }

        isLoading = true;
        currentFilePath = filePath;
        try
        {
            // The old model is destroyed before reading, so a throwing or refusing reader leaves
            // no current model. The same holds in the LWO, .blend and native document paths.
            ClearCurrentModel();
            currentModel = FastObjImporter.Load(
                filePath,
                fastObjMaterial,
                createFastObjCollider,
                fastObjAxisConversion,
                importFastObjTextures);
            currentModel.name = "ImportedModel";
            isLoading = false;
            Debug.Log("[ModelImporter] Fast OBJ loaded.");
            if (OnModelLoaded != null) OnModelLoaded(currentModel);
        }
        catch (Exception ex)
        {
            isLoading = false;
            string message = ex.Message;
            Debug.LogError("[ModelImporter] Fast OBJ error: " + ex);
            if (OnModelError != null) OnModelError(message);
        }
    }

    /// <summary>
    /// Flips the V texture coordinate for LWO imports.
    /// </summary>
    public bool lwoFlipV;

    /// <summary>
    /// Reverses triangle winding for LWO imports.
    /// </summary>
    public bool lwoFlipWinding;

    /// <summary>
    /// Imports a LightWave LWO1/LWO2 model with the native loader.
    /// </summary>
    public void LoadLwoNative(string filePath)
    {
        if (isLoading) return;
        if (LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive)
            LoadProfiler.Instance.BeginLoad("LWO (fast)");

        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            string missing = "LWO file does not exist: " + filePath;
            Debug.LogError("[ModelImporter] " + missing);
            if (OnModelError != null) OnModelError(missing);
            return;
        }

        isLoading = true;
        currentFilePath = filePath;
        try
        {
            ClearCurrentModel();
            string error;
            currentModel = LwoImporter.Load(
                filePath,
                importLwoTextures,
                lwoFlipV,
                lwoFlipWinding,
                importedRoughnessMapCapture,
                out error);
            if (currentModel == null)
            {
                isLoading = false;
                Debug.LogError("[ModelImporter] LWO error: " + error);
                if (OnModelError != null) OnModelError(error);
                return;
            }

            currentModel.name = "ImportedModel";
            isLoading = false;
            Debug.Log("[ModelImporter] Native LWO loaded.");
            if (OnModelLoaded != null) OnModelLoaded(currentModel);
        }
        catch (Exception ex)
        {
            isLoading = false;
            string message = ex.Message;
            Debug.LogError("[ModelImporter] LWO error: " + ex);
            if (OnModelError != null) OnModelError(message);
        }
    }

    /// <summary>
    /// Imports a Blender .blend model with the native block reader. A file the reader refuses
    /// is handed to Blender when Blender is available.
    /// </summary>
    public void LoadBlendNative(string filePath)
    {
        if (isLoading) return;
        if (LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive)
            LoadProfiler.Instance.BeginLoad("BLEND (native)");

        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            string missing = "Blender file does not exist: " + filePath;
            Debug.LogError("[ModelImporter] " + missing);
            if (OnModelError != null) OnModelError(missing);
            return;
        }

        isLoading = true;
        currentFilePath = filePath;
        try
        {
            ClearCurrentModel();
            string error;
            BlendDocument document;
            currentModel = BlendImporter.Load(
                filePath, importBlendTextures, importedRoughnessMapCapture, out document, out error);
            lastBlendDocument = document;
            // A refused read clears isLoading first. The Blender bridge is then given the native
            // reader's error text along with the file.
            if (currentModel == null)
            {
                isLoading = false;
                Debug.LogWarning("[ModelImporter] Native .blend read refused: " + error);
                if (blendBridgeLoader != null && BlenderHeadlessRunner.IsSupported &&
                    blendBridgeLoader.Locate() != null)
                {
                    Debug.Log("[ModelImporter] Handing " + System.IO.Path.GetFileName(filePath) + " to Blender.");
                    blendBridgeLoader.LoadWithBlender(filePath, error);
                    return;
                }
                // OnModelError fires only when Blender cannot take over the file.
                if (OnModelError != null) OnModelError(error);
                return;
            }

            currentModel.name = "ImportedModel";
            isLoading = false;
            Debug.Log("[ModelImporter] Native .blend loaded.");
            if (OnModelLoaded != null) OnModelLoaded(currentModel);
        }
        catch (Exception ex)
        {
            isLoading = false;
            Debug.LogError("[ModelImporter] .blend error: " + ex);
            if (OnModelError != null) OnModelError(ex.Message);
        }
    }

    /// <summary>
    /// Reports an import error raised outside the importer's own load paths.
    /// </summary>
    public void ReportError(string message)
    {
        // isLoading is cleared here so a loader outside this class can release the guard after
        // failing.
        isLoading = false;
        Debug.LogError("[ModelImporter] " + message);
        if (OnModelError != null) OnModelError(message);
    }

    /// <summary>
    /// Reads a native document into a model, or returns null with an error.
    /// </summary>
    public delegate GameObject NativeDocumentReader(string filePath, out string error);

    /// <summary>
    /// Shared load path for the native document readers (Modo, Rhino, DXF, DWG).
    /// </summary>
    public void LoadNativeDocument(string filePath, string formatName, string extension, NativeDocumentReader reader)
    {
        if (isLoading) return;
        if (LoadProfiler.Instance != null && !LoadProfiler.Instance.IsActive)
            LoadProfiler.Instance.BeginLoad(extension.TrimStart('.').ToUpperInvariant() + " (native)");

        if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
        {
            string missing = formatName + " file does not exist: " + filePath;
            Debug.LogError("[ModelImporter] " + missing);
            if (OnModelError != null) OnModelError(missing);
            return;
        }

        isLoading = true;
        currentFilePath = filePath;
        try
        {
            ClearCurrentModel();
            string error;
            // The reader returns null and sets error to signal refusal; a throw is caught below
            // instead.
            currentModel = reader(filePath, out error);
            if (currentModel == null)
            {
                isLoading = false;
                Debug.LogError("[ModelImporter] " + formatName + " error: " + error);
                if (OnModelError != null) OnModelError(error);
                return;
            }

            currentModel.name = "ImportedModel";
            isLoading = false;
            Debug.Log("[ModelImporter] Native " + formatName + " loaded.");
            if (OnModelLoaded != null) OnModelLoaded(currentModel);
        }
        catch (Exception ex)
        {
            isLoading = false;
            Debug.LogError("[ModelImporter] " + formatName + " error: " + ex);
            if (OnModelError != null) OnModelError(ex.Message);
        }
    }

    /// <summary>
    /// These adapters match NativeDocumentReader so LoadNativeDocument can share the checks, flags
    /// and events. Only the LXO reader takes the texture flag and roughness capture.
    /// </summary>
    GameObject LoadLxoDocument(string filePath, out string error)
    {
        return LxoImporter.Load(filePath, importLxoTextures, importedRoughnessMapCapture, out error);
    }

    GameObject LoadRhinoDocument(string filePath, out string error)
    {
        return RhinoImporter.Load(filePath, out error);
    }

    GameObject LoadDxfDocument(string filePath, out string error)
    {
        return DxfImporter.Load(filePath, out error);
    }

    GameObject LoadDwgDocument(string filePath, out string error)
    {
        return DwgImporter.Load(filePath, out error);
    }

    /// <summary>
    /// The test shapes set currentFilePath to "" to mark that no source file exists. They raise
    /// OnModelLoaded directly, so a throwing subscriber here is not collected in
    /// importHandlerErrors.
    /// </summary>
    public void LoadQuad()
    {
        if (isLoading) return;
        ClearCurrentModel();
        currentFilePath = "";
        currentModel = QuadMeshFactory.Build();
        Debug.Log("[ModelImporter] Built Square quad from SpecialQuad.obj (or procedural fallback).");
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    public void LoadBox()
    {
        if (isLoading) return;
        ClearCurrentModel();
        currentFilePath = "";
        currentModel = BoxMeshFactory.Build();
        Debug.Log("[ModelImporter] Built hard-edged test Box.");
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    public void LoadSphere()
    {
        if (isLoading) return;
        ClearCurrentModel();
        currentFilePath = "";
        currentModel = SphereMeshFactory.Build();
        Debug.Log("[ModelImporter] Built smooth test Sphere.");
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    public void LoadDodecahedron()
    {
        if (isLoading) return;
        ClearCurrentModel();
        currentFilePath = "";
        currentModel = DodecahedronMeshFactory.Build();
        Debug.Log("[ModelImporter] Built hard-edged test Dodecahedron.");
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    public void LoadNineSquare()
    {
        if (isLoading) return;
        ClearCurrentModel();
        currentFilePath = "";
        currentModel = NineSquareMeshFactory.Build();
        Debug.Log("[ModelImporter] Built shared-canvas 9-Square (3x3, one UV island).");
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    /// <summary>
    /// Adopts a model built by another loader as the current model, replacing the previous one.
    /// </summary>
    public void SetExternallyLoadedModel(GameObject model, string filePath)
    {
        // A null model is ignored and the current model stays as it was.
        if (model == null) return;
        ClearCurrentModel();
        currentModel = model;
        currentFilePath = string.IsNullOrEmpty(filePath) ? "" : filePath;
        isLoading = false;
        Debug.Log("[ModelImporter] Adopted externally-built model: " + model.name);
        // This is reset first so a disabled capture never leaves the previous model's slot names
        // behind. It is called with no TriLib context, and materials are never renamed on this
        // path.
        lastMaterialSlotNames = null;
        if (captureImportedMaterialNames)
            lastMaterialSlotNames = ImportedMaterialNameCapture.Capture(
                null, currentModel, currentFilePath, false, logImportedMaterialNames);
        SkinnedRendererDefaults.Apply(currentModel);
        if (OnModelLoaded != null) OnModelLoaded(currentModel);
    }

    public void ClearCurrentModel()
    {
        if (currentModel != null)
        {
            // Destroy takes effect at the end of the frame, so the old object still exists briefly
            // after currentModel is nulled.
            UnityEngine.Object.Destroy(currentModel);
            currentModel = null;
        }
    }

    void OnLoad(AssetLoaderContext context)
    {
        Debug.Log("[ModelImporter] Model geometry loaded.");
    }

    void OnMaterialsLoad(AssetLoaderContext context)
    {
        // isLoading is cleared before anything else here, so a throw further down can never leave
        // the importer locked against new loads. OnLoad only logs; this callback is where the
        // TriLib model is adopted.
        isLoading = false;
        // Cleared at the top of the load and appended in the order handlers run.
        importHandlerErrors.Clear();
        // The previous model is destroyed only once TriLib has finished. A failed TriLib load goes
        // to OnError instead, which leaves the old model in the scene.
        ClearCurrentModel();
        currentModel = context.RootGameObject;
        currentModel.name = "ImportedModel";
        Debug.Log("[ModelImporter] Model fully loaded with materials.");

        // Import captures must not take the load down: a throw is logged and the model is kept.
        try
        {
            lastMaterialSlotNames = null;
            if (captureImportedMaterialNames)
            {
                lastMaterialSlotNames = ImportedMaterialNameCapture.Capture(
                    context,
                    currentModel,
                    currentFilePath,
                    renameMaterialsToSourceNames,
                    logImportedMaterialNames);
            }
            SkinnedRendererDefaults.Apply(currentModel);

            if (importedRoughnessMapCapture != null)
                importedRoughnessMapCapture.Capture(context);
            if (fbxTextureNodeCapture != null)
                fbxTextureNodeCapture.Capture(context, currentFilePath);
            FbxSourceSceneSettings.Capture(context, currentFilePath);
            FbxSourcePolygonAttacher.Attach(currentModel);
            UdimTriLibTextureCapture.Capture(context);
        }
        catch (Exception importCaptureError)
        {
            Debug.LogError("[ModelImporter] IMPORT CAPTURE FAILED (model kept): " + importCaptureError);
            importHandlerErrors.Add("captures: " + importCaptureError.GetType().Name + ": " + importCaptureError.Message);
        }

        // Subscribers still run when a capture above has thrown. Their errors are added to the
        // same list, after any capture error.
        RaiseModelLoadedGuarded(currentModel);
    }

    /// <summary>
    /// Invokes OnModelLoaded one subscriber at a time, in invocation-list order, catching per
    /// subscriber so a broken handler cannot take the model down. Failures are collected in
    /// <see cref="importHandlerErrors"/> and reported at the end of the import.
    /// </summary>
    public void RaiseModelLoadedGuarded(GameObject model)
    {
        if (OnModelLoaded == null) return;
        // Each subscriber is invoked separately so one throwing handler does not stop the rest. A
        // plain multicast invoke would abort at the first exception.
        foreach (Delegate d in OnModelLoaded.GetInvocationList())
        {
            // The event is typed Action<GameObject>, so the cast fails only for an unexpected
            // entry, which is skipped.
            var handler = d as Action<GameObject>;
            if (handler == null) continue;
            // The label is "TypeName.MethodName" for instance handlers and "static.MethodName" for
            // static ones. It is used in the log and in importHandlerErrors.
            string name =
                (handler.Target != null ? handler.Target.GetType().Name : "static") + "." +
                handler.Method.Name;
            try { handler(model); }
            catch (Exception ex)
            {
                Debug.LogError("[ModelImporter] OnModelLoaded subscriber " + name +
                               " THREW (model kept): " + ex);
                importHandlerErrors.Add(name + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        // The count includes errors from OnMaterialsLoad's captures, which fill the same list
        // before this method is called. Callers other than OnMaterialsLoad do not clear the list,
        // so earlier entries are reported again.
        if (importHandlerErrors.Count > 0)
        {
            // End-of-import, non-blocking: the model is already visible.
            Debug.LogError("[ModelImporter] IMPORT SETUP ERRORS (" + importHandlerErrors.Count +
                           ") for " + currentFilePath + " | " + string.Join(" | ", importHandlerErrors.ToArray()));
            // The console is opened for any format, not only USD.
            OpenUsdConsole(true);
        }
    }

    void OnProgress(AssetLoaderContext context, float progress)
    {
        // Progress is reported only by TriLib loads. The native readers never raise
        // OnModelProgress.
        if (OnModelProgress != null) OnModelProgress(progress);
    }

    void OnError(IContextualizedError error)
    {
        isLoading = false;
        // The path falls back to "(no file path)" for the log when no path was recorded.
        string filePath = string.IsNullOrEmpty(currentFilePath) ? "(no file path)" : currentFilePath;

        // Dig to the real root cause.
        var inner = error?.GetInnerException();
        // Only the inner exception's message goes to subscribers; the full stack goes to the log.
        string realMsg = inner != null ? inner.Message : "Unknown import error (no exception detail)";
        string fullDetail = inner?.ToString() ?? realMsg;

        Debug.LogError($"[ModelImporter] Error importing {filePath}: {fullDetail}");

        if (OnModelError != null) OnModelError(realMsg);
    }
}
