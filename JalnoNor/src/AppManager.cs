using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PaintIn3D;
using System.Linq;
using System.IO;

public class AppManager : MonoBehaviour
{
    // ── State ───────────────────────────────────────────────

    public enum AppState
    {
        Empty,
        Loading,
        Viewing,
        Painting
    }

    // ── References ──────────────────────────────────────────

    [Header("Components")]
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public TextureExporter textureExporter;
    public OrbitCamera orbitCamera;

    [Header("Dialogs")]
    public ImportErrorDialogController importErrorDialog;
    public ResolutionChoiceDialogController resolutionDialog;

    // Armed by a picker import; the load pipeline consumes it and shows
    // the paint-resolution dialog for that load.
    public bool askResolutionOnNextLoad;

    // Projects panel - its current project is cleared whenever a new
    // model is loaded or the scene is cleared.
    public ProjectManager projectManager;

    // Per-model data - cleared with the scene.
    public NotesStore notesStore;
    public GuidesStore guidesStore;
    public HairBrushLinesStore hairLinesStore;
    public TextPathStore textPathStore;
    public RetopoToolController retopoTool;

    // Drops the editing session's memory footprint (decode caches, dead
    // assets, collected garbage) at the import-dialog moments the user
    // expects a pause anyway. Wired in the scene.
    public SessionMemoryWiper memoryWiper;

    // Set before an image-plane load; handed to the memory wiper when
    // the Loading state begins, then reset.
    public bool rebuiltLoadInProgress;

    // Notes windows are re-synced after the notes are cleared.
    public NotesController notesController;

    // ── Collider Bake + Loading Modal ───────────────────────

    [Header("Collider Bake")]
    public ColliderBaker colliderBaker;
    public ColliderBakeDialogController colliderBakeDialog;

    // ── LOD (Spec 1.5) ──────────────────────────────────────

    [Header("LOD (Spec 1.5)")]
    public LODResolver lodResolver;

    // ── Material Smoothness Reset (Spec 1.6.2) ──────────────

    [Header("Material Smoothness Reset (Spec 1.6.2)")]
    public MaterialSmoothnessReset materialSmoothnessReset;

    // ── Imported PBR Map Capture (Spec Part 74) ─────────────

    [Header("Imported PBR Map Capture (Spec Part 74)")]
    public ImportedPbrMapCapture importedPbrMapCapture;

    // ── Model sidecar maps (Spec Part 82) ───────────────────

    [Header("Model Sidecar Maps (Spec Part 82)")]
    public ModelSidecarMaps modelSidecarMaps;

    // ── 1x1 placeholder texture cleanup (post-import) ──────

    [Header("Placeholder Texture Cleanup")]
    public PlaceholderTextureStripper placeholderTextureStripper;

    // ── Special-material cleanup (post-import, texture-backed) ──

    [Header("Special Material Cleanup")]
    public SpecialMaterialCleanup specialMaterialCleanup;

    // ── Mesh base-color reset matchlist (post-import) ───────

    [Header("Mesh Base Color Reset")]
    public MeshBaseColorReset meshBaseColorReset;

    // ── Imported alpha-template reset matchlist (post-import) ──

    [Header("Imported Alpha-Template Reset")]
    public ImportedAlphaTemplateReset importedAlphaTemplateReset;

    // ── Mesh normal fixer (post-import, after LOD) ──────────

    [Header("Mesh Normal Fix")]
    public MeshNormalFixer meshNormalFixer;

    // ── Degenerate-triangle stripper (post-import) ──────────

    [Header("Degenerate Triangle Strip")]
    public DegenerateTriangleStripper degenerateTriangleStripper;

    // ── UDIM / tiled UV detector (post-import) ──────────────

    [Header("UDIM Detector")]
    public UdimDetector udimDetector;

    // Real-world height readout above a freshly imported model.
    public ImportHeightRulerController importHeightRuler;

    // Scale-reference silhouette that replaces the ruler when the user
    // turns "Import silhouette" on.
    public SizeSilhouetteController sizeSilhouette;

    // Silhouette instead of ruler - persisted via UserPreferences.
    public bool useSilhouette;

    // Adopt a model's spatial frame without the camera re-facing or the
    // import ruler. Consumed by the next load pipeline run.
    public bool quietModelSwap;

    // Model height measured at import, metres.
    public float importedModelHeight;

    // ── Animation pose ──────────────────────────────────────

    [Header("Animation Pose (Revision 102 Part 53)")]
    public ModelAnimationController modelAnimation;

    // Freezes a rigged model's bone pose until unlocked.
    public AnimationPoseLocker poseLocker;

    // Holds the rigged model's skinned meshes - bound on load, released
    // on clear.
    public SkinnedMeshSnapshot skinnedSnapshot;

    // ── UV channel selection ────────────────────────────────

    [Header("UV Channel Selection (Revision 101 Part 58)")]
    public UVChannelSwapper uvChannelSwapper;

    // ── Orientation at load ─────────────────────────────────

    [Header("Orientation (Revision 102 Part 54)")]
    public MeshOrientationController meshOrientation;

    // Import baseline: the model's local transform as the importer
    // delivered it, captured on load before normalization and
    // grounding. SelectLOD restores the scale from it.
    public Vector3 importBaselineScale = Vector3.one;
    public Quaternion importBaselineRotation = Quaternion.identity;
    public Vector3 importBaselinePosition = Vector3.zero;

    // ── Settings ────────────────────────────────────────────

    [Header("Paint Settings")]
    public bool autoPaintMode = true;

    // ── Import Height Normalization ─────────────────────────
    // Scale an imported model so its fit dimension matches
    // targetModelHeight (metres).
    [Header("Import Height Normalization")]
    public bool autoNormalizeHeight = true;
    public ModelFitMode modelFitMode = ModelFitMode.LargestDimension;
    public float targetModelHeight = 2f;

    // Put the model's base on y = 0 and centre it on X/Z, and stop its
    // animations, when it is loaded.
    [Header("Import Placement")]
    public bool groundModelOnImport = true;
    public bool disableAnimationOnImport = true;

    // ── Loaded Model State ──────────────────────────────────

    [Header("State")]
    public AppState currentState = AppState.Empty;
    public string currentModelName = "";

    // Geometry statistics for the info panel. Counted once per load
    // pipeline run (import, LOD switch), never per frame.
    public int currentModelPolyCount = 0;
    public int currentModelVertexCount = 0;

    // ── Initialization ──────────────────────────────────────

    private bool initialized = false;

    // ── Bake timing (perf testing) ──────
    private System.Diagnostics.Stopwatch _bakeTimer;

    // ── Events ──────────────────────────────────────────────

    public event System.Action<AppState> OnStateChanged;

    private void Awake()
    {
        // Find components if not assigned
        if (modelImporter == null)
            modelImporter = GetComponent<ModelImporter>();
        if (paintEngine == null)
            paintEngine = GetComponent<PaintEngine>();
        if (textureExporter == null)
            textureExporter = GetComponent<TextureExporter>();
        if (orbitCamera == null)
            orbitCamera = FindObjectOfType<OrbitCamera>();

        // Apply the settings remembered from the last launch over the
        // scene defaults.
        useSilhouette = UserPreferences.GetImportSilhouette(useSilhouette);
        autoNormalizeHeight =
            UserPreferences.GetAutoScaleOnImport(autoNormalizeHeight);
    }

    private void Start()
    {
        LateInit();
    }

    public void LateInit()
    {
        if (initialized)
            return;
        // Initialization waits until all three core components exist. Start retries once, and the
        // method stays public so it can be called again after the wiring is done.
        if (modelImporter == null || paintEngine == null || textureExporter == null)
            return;
        initialized = true;

        // Subscribe to model import events
        modelImporter.OnModelLoaded += HandleModelLoaded;
        modelImporter.OnModelError += HandleModelError;
        modelImporter.OnModelProgress += HandleModelProgress;

        // Subscribe to paint events
        paintEngine.OnPaintReady += HandlePaintReady;

        // Subscribe to export events
        textureExporter.OnExportComplete += HandleExportComplete;
        textureExporter.OnExportError += HandleExportError;

        SetState(AppState.Empty);
    }

    private void OnDestroy()
    {
        if (modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
            modelImporter.OnModelError -= HandleModelError;
            modelImporter.OnModelProgress -= HandleModelProgress;
        }
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
        }
        if (textureExporter != null)
        {
            textureExporter.OnExportComplete -= HandleExportComplete;
            textureExporter.OnExportError -= HandleExportError;
        }
    }

    // ── State Management ────────────────────────────────────

    private void SetState(AppState newState)
    {
        // Re-entering the same state does nothing: no event is raised and the memory wiper does
        // not run again.
        if (currentState == newState)
            return;

        // Entering a fresh load is when the editing session's leftovers
        // are safe to shed - the outgoing model is already released and
        // nothing new is attached yet.
        if (newState == AppState.Loading && memoryWiper != null)
            memoryWiper.WipeForNewModel("new model", rebuiltLoadInProgress);
        // The flag is reset on every real state change, so it applies only to the Loading
        // transition that immediately follows it.
        rebuiltLoadInProgress = false;

        currentState = newState;
        OnStateChanged?.Invoke(newState);
    }

    // ── Button Handlers (wire these to your UI buttons) ─────

    /// <summary>Open file browser and load a new model</summary>
    public void ImportModel()
    {
        Debug.Log($"[AppManager] ImportModel called.");
        bool wasPainting = (currentState == AppState.Painting);

        // The resolution prompt follows the picker: arm it now, and
        // disarm it below when nothing is loading.
        askResolutionOnNextLoad = true;
        modelImporter.OpenFileDialog();

        // isLoading is read right after the picker call. When it is false the user cancelled the
        // picker or no load started, so nothing changes state.
        if (modelImporter.isLoading)
        {
            // Clear paint for new model
            if (autoPaintMode && wasPainting)
            {
                paintEngine.ClearPaint();
            }
            SetState(AppState.Loading);
            ShowLoadingModal();
        }
        else if (askResolutionOnNextLoad)
        {
            // Picker cancelled or unavailable - nothing to ask about.
            askResolutionOnNextLoad = false;
        }
    }

    private void ShowLoadingModal()
    {
        if (colliderBakeDialog == null) return;
        colliderBakeDialog.Show();
        colliderBakeDialog.BeginImport();
    }

    /// <summary>Load a model from a file path (file browser / drag-drop)</summary>
    public void LoadModelFromPath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return;

        Debug.Log($"[AppManager] LoadModelFromPath: {filePath}");
        RecentMeshFiles.Add(filePath);

        // Importing an external model opens a plain new editing session:
        // drop any loaded project's state.
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        bool wasPainting = (currentState == AppState.Painting);
        modelImporter.LoadModel(filePath);

        if (modelImporter.isLoading)
        {
            if (autoPaintMode && wasPainting)
            {
                paintEngine.ClearPaint();
            }
            SetState(AppState.Loading);
            ShowLoadingModal();
        }
    }

    /// <summary>Load the built-in square plane</summary>
    public void LoadSquare()
    {
        Debug.Log($"[AppManager] LoadSquare called.");
        PromptStarterResolutionThen(2048, LoadSquareCore);
    }

    private void LoadSquareCore()
    {
        // Starter models are never a project.
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
        {
            paintEngine.ClearPaint();
        }
        SetState(AppState.Loading);
        modelImporter.LoadQuad();
    }

    /// <summary>Load a box / cube</summary>
    public void LoadBox()
    {
        Debug.Log($"[AppManager] LoadBox called.");
        PromptStarterResolutionThen(2048, LoadBoxCore);
    }

    private void LoadBoxCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
        {
            paintEngine.ClearPaint();
        }
        SetState(AppState.Loading);
        modelImporter.LoadBox();
    }

    /// <summary>Load a sphere</summary>
    public void LoadSphere()
    {
        Debug.Log($"[AppManager] LoadSphere called.");
        PromptStarterResolutionThen(2048, LoadSphereCore);
    }

    /// <summary>
    /// Load the starter sphere quietly, with the paint-resolution prompt
    /// bypassed by defaulting to 2048 when no resolution is chosen yet.
    /// </summary>
    public void LoadDefaultStarterModel()
    {
        // A resolution that is already set is left alone; the 2048 default applies only when none
        // has been chosen.
        if (paintEngine != null && paintEngine.paintResolutionOverride == 0)
            paintEngine.paintResolutionOverride = 2048;
        LoadSphereCore();
    }

    private void LoadSphereCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
        {
            paintEngine.ClearPaint();
        }
        SetState(AppState.Loading);
        modelImporter.LoadSphere();
    }

    /// <summary>Load a dodecahedron</summary>
    public void LoadDodecahedron()
    {
        Debug.Log($"[AppManager] LoadDodecahedron called.");
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
        {
            paintEngine.ClearPaint();
        }
        SetState(AppState.Loading);
        modelImporter.LoadDodecahedron();
    }

    /// <summary>Load the built-in nine-square plane</summary>
    public void LoadNineSquare()
    {
        Debug.Log($"[AppManager] LoadNineSquare called.");
        PromptStarterResolutionThen(2048, LoadNineSquareCore);
    }

    private void LoadNineSquareCore()
    {
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
        {
            paintEngine.ClearPaint();
        }
        SetState(AppState.Loading);
        modelImporter.LoadNineSquare();
    }

    /// <summary>
    /// Bring a single image in as a paintable plane, sized to the
    /// image's aspect, with the image laid on as the paint base. The
    /// resolution dialog does not open for image planes (the image
    /// dictates the size). Image planes are capped at 4K.
    /// </summary>
    public void LoadImagePlane(UnityEngine.Texture2D image,
                               string objectName, string sourcePath)
    {
        LoadImagePlane(image, objectName, sourcePath, 4096, false);
    }

    public void LoadImagePlane(UnityEngine.Texture2D image,
                               string objectName, string sourcePath,
                               int maxSide, bool unlit)
    {
        if (image == null)
        {
            Debug.LogWarning("[AppManager] LoadImagePlane called with no image.");
            return;
        }

        GameObject plane = ImagePlaneFactory.Build(image, objectName,
                                                   maxSide, unlit);
        if (plane == null) return;

        Debug.Log($"[AppManager] LoadImagePlane: {plane.name}" +
                  (string.IsNullOrEmpty(sourcePath)
                       ? " (from the clipboard)" : $" from {sourcePath}"));

        if (projectManager != null)
            projectManager.ClearCurrentProject();
        // An image plane's size comes from the image, so any earlier resolution override is
        // dropped.
        if (paintEngine != null)
            paintEngine.paintResolutionOverride = 0;
        // No resolution prompt for an image plane.
        askResolutionOnNextLoad = false;
        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();

        // Handed to the memory wiper when Loading begins.
        rebuiltLoadInProgress = true;
        SetState(AppState.Loading);
        modelImporter.SetExternallyLoadedModel(plane, sourcePath);
    }

    private void PromptStarterResolutionThen(int defaultPx,
                                             System.Action proceed)
    {
        if (proceed == null) return;
        // The dialog is shown only when no resolution has been chosen yet. Once the user picks
        // one, it is stored before the load proceeds, so the paint layers are built at that size.
        if (resolutionDialog != null && paintEngine != null
            && paintEngine.paintResolutionOverride == 0)
        {
            resolutionDialog.ShowForFreshCanvas(defaultPx,
                px => { if (paintEngine != null)
                            paintEngine.paintResolutionOverride = px;
                        proceed(); });
        }
        else
        {
            // Already chosen -> proceed untouched.
            proceed();
        }
    }

    /// <summary>Swap the live model for a rebuilt model returned by
    /// External Rebuild. Clears any loaded project, rebinds the source
    /// scene settings to the saved path and runs the standard
    /// model-load setup.</summary>
    public void LoadRebuiltModel(GameObject model, string savedPath)
    {
        if (model == null)
            return;
        Debug.Log($"[AppManager] LoadRebuiltModel: {(savedPath == null ? "(no path)" : savedPath)}");

        if (projectManager != null)
            projectManager.ClearCurrentProject();

        if (autoPaintMode && currentState == AppState.Painting)
            paintEngine.ClearPaint();
        SetState(AppState.Loading);

        // The source scene settings are rebound from the old file path to the saved path. This
        // must happen before the model is swapped in, while currentFilePath still names the
        // outgoing file.
        FbxSourceSceneSettings.Rebind(modelImporter.currentFilePath,
                                      savedPath);

        modelImporter.SetExternallyLoadedModel(model,
            savedPath == null ? "" : savedPath);
    }

    /// <summary>Start painting on the loaded model</summary>
    public void StartPainting()
    {
        if (currentState != AppState.Viewing)
            return;

        if (modelImporter.currentModel == null)
            return;

        paintEngine.AttachToModel(modelImporter.currentModel);

        // Import height ruler counts down once painting is armed.
        if (importHeightRuler != null)
            importHeightRuler.BeginCountdown();

        // Silhouette variant: same trigger point.
        if (sizeSilhouette != null)
            sizeSilhouette.BeginCountdown();
    }

    /// <summary>Stop painting and return to viewing mode</summary>
    public void StopPainting()
    {
        paintEngine.ClearPaint();
        SetState(AppState.Viewing);
    }

    /// <summary>Export painted textures</summary>
    public void ExportTextures()
    {
        if (!paintEngine.isPainting)
            return;

        List<Texture2D> textures = paintEngine.GetPaintedTextures();
        textureExporter.ExportTextures(textures, currentModelName);
    }

    /// <summary>Clear everything and return to empty state</summary>
    public void ClearScene()
    {
        // Drop any unanswered resolution request and any still-showing
        // resolution dialog so they don't fire across the model boundary,
        // and clear the paint undo stack BEFORE the paint clear so the
        // intermediate "cleared" state isn't pushed.
        askResolutionOnNextLoad = false;
        if (resolutionDialog != null) resolutionDialog.CancelIfShowing();
        paintEngine.ClearUndoHistory();

        paintEngine.ClearPaint();
        modelImporter.ClearCurrentModel();
        // The file path is cleared so a later load without a file does not take the old name and
        // does not show the height ruler.
        modelImporter.currentFilePath = "";
        currentModelName = "";
        currentModelPolyCount = 0;
        currentModelVertexCount = 0;
        if (lodResolver != null)
            lodResolver.Reset();
        // Clearing the scene ends any loaded project.
        if (projectManager != null)
            projectManager.ClearCurrentProject();

        // Notes, guides, hair lines and text paths belong to the model -
        // clearing the scene takes them too.
        if (notesStore != null) notesStore.Clear();
        if (notesController != null) notesController.SyncWindows();
        if (guidesStore != null) guidesStore.Clear();
        if (hairLinesStore != null) hairLinesStore.Clear();
        if (textPathStore != null) textPathStore.Clear();
        // Clearing the scene discards retopo edits along with the model.
        if (retopoTool != null) retopoTool.ResetForClearedScene();

        // The animation binding and pose lock belong to the outgoing model.
        if (poseLocker != null) poseLocker.Unlock();
        if (modelAnimation != null) modelAnimation.ClearBinding();
        // The scene (and with it every skinned mesh) is going away.
        if (skinnedSnapshot != null) skinnedSnapshot.ReleaseAll();

        // Session is over: drop caches and collect the stranded garbage
        // now, at a point where a pause is expected.
        if (memoryWiper != null)
            memoryWiper.WipeForNewModel("clear", false);

        SetState(AppState.Empty);
    }

    /// <summary>Reset camera to default view</summary>
    public void ResetCamera()
    {
        if (orbitCamera != null)
        {
            orbitCamera.ResetView();
        }
    }

    // ── Event Handlers ──────────────────────────────────────

    private void HandleModelLoaded(GameObject model)
    {
        // GemRegion's cache belongs to the previous model and is cleared before the new model is
        // processed.
        GemRegion.ClearCache();
        // Settle the garbage the outgoing session produced now, during
        // the import pause.
        if (memoryWiper != null)
            memoryWiper.ReclaimMemory();

        // Get model name from file path or game object
        if (!string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            currentModelName = Path.GetFileNameWithoutExtension(modelImporter.currentFilePath);
        }
        else
        {
            currentModelName = model.name;
        }

        // Disable any animation clips on the imported model so it stays
        // visually still while we paint on it. Toggleable in the Inspector
        // via `disableAnimationOnImport`.
        DisableModelAnimation(model);

        // LOD discovery + clip. Must run BEFORE NormalizeModelHeight so
        // the auto-scale is calibrated off the kept LOD's bounds.
        if (lodResolver != null)
            lodResolver.ProcessModel(model);

        // Strip degenerate triangles before any other per-renderer
        // processing runs.
        if (degenerateTriangleStripper != null)
            degenerateTriangleStripper.ProcessModel(model);

        // The normal fix walks the renderer set AFTER LOD resolution.
        if (meshNormalFixer != null)
            meshNormalFixer.ProcessModel(model);

        // UV channel detection for the loaded model.
        if (uvChannelSwapper != null)
            uvChannelSwapper.HandleModelLoaded(model,
                modelImporter != null ? modelImporter.currentFilePath : "");

        // UDIM / tiled UV detection.
        if (udimDetector != null)
            udimDetector.ProcessModel(model);

        // 1x1 placeholder-only textures get stripped before every other
        // texture-touching cleanup.
        if (placeholderTextureStripper != null)
            placeholderTextureStripper.ProcessModel(model);

        // Capture imported maps per renderer, after LOD discovery.
        if (importedPbrMapCapture != null)
            importedPbrMapCapture.ProcessModel(model);

        // Smoothness reset for matched materials.
        if (materialSmoothnessReset != null)
            materialSmoothnessReset.ProcessModel(model);

        // Mesh-name base-color reset matchlist.
        if (meshBaseColorReset != null)
            meshBaseColorReset.ProcessModel(model);

        // Imported alpha-template reset matchlist.
        if (importedAlphaTemplateReset != null)
            importedAlphaTemplateReset.ProcessModel(model);

        // Special-material cleanup.
        if (specialMaterialCleanup != null)
            specialMaterialCleanup.ProcessModel(model);

        // Import baseline = the transform as delivered, before the load
        // pipeline normalizes and grounds it.
        importBaselineScale = model.transform.localScale;
        importBaselineRotation = model.transform.localRotation;
        importBaselinePosition = model.transform.localPosition;

        if (skinnedSnapshot != null)
            skinnedSnapshot.Bind(model);

        // Animation and pose lock bind after the pipeline, so they attach to the model in its
        // grounded, scaled pose.
        RunModelLoadPipeline(model);

        if (modelAnimation != null)
            modelAnimation.Bind(model);
        if (poseLocker != null)
            poseLocker.Bind(model);
    }

    private void RunModelLoadPipeline(GameObject model)
    {
        // Height normalization (scale by the fit dimension) and
        // grounding + X/Z centering.
        NormalizeModelHeight(model);
        GroundAndCenterModel(model);

        // Capture the orientation after the import transform and
        // grounding have settled.
        if (meshOrientation != null)
            meshOrientation.CaptureBaseline(model);

        // Position camera to show model
        Transform modelTransform = model.transform;
        orbitCamera.Initialize(modelTransform);

        // Frame the whole model - combined world bounds across ALL
        // renderers.
        Renderer[] rendererList = model.GetComponentsInChildren<Renderer>();
        // A model with no renderers leaves the camera at its Initialize framing.
        if (rendererList.Length > 0)
        {
            Bounds b = rendererList[0].bounds;
            for (int i = 1; i < rendererList.Length; i++)
                b.Encapsulate(rendererList[i].bounds);
            orbitCamera.FocusOn(b);
        }

        // Face the model's front unless this is a quiet swap.
        if (!quietModelSwap)
            orbitCamera.SetFrontView();

        // Import height readout (or silhouette) from the settled model,
        // in metres - only when a file was loaded and the swap is not
        // quiet.
        if (!quietModelSwap && !string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            if (useSilhouette && sizeSilhouette != null)
                sizeSilhouette.Show(model, importedModelHeight);
            else if (importHeightRuler != null)
                importHeightRuler.Show(model, importedModelHeight);
        }

        // Geometry stats for the info panel (one-off measurement).
        CountModelGeometry(model, out currentModelPolyCount, out currentModelVertexCount);

        // Load profiling record: model stats and import time.
        if (LoadProfiler.Instance != null && LoadProfiler.Instance.IsActive)
        {
            LoadProfiler.Instance.modelName = currentModelName;
            LoadProfiler.Instance.polyCount = currentModelPolyCount;
            // importMs is set only once. Pipeline re-runs such as a LOD switch must not overwrite
            // the first import time.
            if (LoadProfiler.Instance.importMs == 0)
                LoadProfiler.Instance.importMs =
                    LoadProfiler.Instance.ElapsedMs();
        }

        // The state becomes Viewing before painting starts, because StartPainting returns early in
        // any other state and HandlePaintReady only moves from Viewing to Painting.
        SetState(AppState.Viewing);

        // Paint-resolution choice for THIS import: show the dialog next
        // frame, and arm the sidecar maps for the loaded file.
        if (askResolutionOnNextLoad)
        {
            // The flag is cleared on first use, so a later LOD switch or re-run on the same model
            // does not prompt again.
            askResolutionOnNextLoad = false;
            if (resolutionDialog != null)
                StartCoroutine(ShowResolutionAskNextFrame(model));
            if (modelSidecarMaps != null && modelImporter != null)
                modelSidecarMaps.ArmForLoadedModel(
                    modelImporter.currentFilePath);
        }

        // Bake colliders first, then start painting once the resolution
        // choice is made (FinishPaintSetup).
        if (colliderBaker != null)
        {
            BakeCollidersThenStart(model);
        }
        else if (autoPaintMode)
        {
            // No baker wired (defensive).
            StartCoroutine(WaitResolutionThenStartPainting());
        }

        // Consumed for this load.
        quietModelSwap = false;
    }

    /// <summary>
    /// Fires the paint-resolution prompt a frame after the import
    /// settles.
    /// </summary>
    private System.Collections.IEnumerator ShowResolutionAskNextFrame(GameObject model)
    {
        yield return null;   // one frame for the fresh import to settle
        if (model != null && resolutionDialog != null)
            resolutionDialog.ShowForModel(model);
    }

    /// <summary>
    /// Waits for an outstanding resolution prompt - the paint resolution
    /// must be decided BEFORE any paint layer is built.
    /// </summary>
    private System.Collections.IEnumerator WaitResolutionThenStartPainting()
    {
        yield return null;   // let the fresh import settle a frame first
        // Polled once per frame until the dialog has an answer.
        while (resolutionDialog != null && resolutionDialog.IsAwaiting)
            yield return null;
        StartPainting();
        // The creation frame must not enter undo history.
        paintEngine.ClearUndoHistory();
    }

    // ── LOD control (Spec 1.5) ──────────────────────────────

    /// <summary>Show the LOD at the given index, hide all others,
    /// clear paint and undo stack so the new mesh starts fresh.</summary>
    public void SelectLOD(int index)
    {
        if (lodResolver == null || !lodResolver.hasLods)
            return;
        if (index == lodResolver.activeIndex)
            return;
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null)
            return;

        Debug.Log($"[AppManager] Switching to LOD index {index}.");

        // Clear paint + undo BEFORE swapping the visible mesh.
        paintEngine.ClearUndoHistory();
        paintEngine.ClearPaint();

        // Reset transform - the LOD pipeline below re-derives the
        // scale via NormalizeModelHeight.
        mdl.transform.localScale = importBaselineScale;

        // The active LOD must change before the pipeline runs, so bounds, geometry counts and the
        // paint surface are taken from the newly visible mesh.
        lodResolver.SetActiveLOD(index);

        // Re-run the load pipeline: rescale, re-ground, refit the camera,
        // recount geometry for the now-visible LOD and rebuild the
        // paint surface.
        RunModelLoadPipeline(mdl);
    }

    /// <summary>Re-run the load pipeline on the currently loaded model
    /// without re-importing. Picks up mesh edits made in place: refit
    /// the camera, recount geometry and rebuild the paint surface so
    /// painting projects onto the edited shape. Scale and placement
    /// stay as they are.</summary>
    public void RerunPaintSetupOnCurrentModel()
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null)
            return;

        Debug.Log("[AppManager] Re-running paint setup on the current model (mesh edited in place).");
        paintEngine.ClearUndoHistory();
        paintEngine.ClearPaint();

        if (skinnedSnapshot != null)
            skinnedSnapshot.Bind(mdl);

        // Edits in place keep their current scale and placement, so normalization, grounding,
        // camera re-facing and the ruler are switched off for this one run. quietModelSwap is
        // cleared by the pipeline itself; the other two flags are put back afterwards.
        bool keepNormalize = autoNormalizeHeight;
        bool keepGround = groundModelOnImport;
        float keepHeight = importedModelHeight;
        autoNormalizeHeight = false;
        groundModelOnImport = false;
        quietModelSwap = true;
        RunModelLoadPipeline(mdl);
        autoNormalizeHeight = keepNormalize;
        groundModelOnImport = keepGround;
        // NormalizeModelHeight zeroes importedModelHeight before it measures, so the value from
        // the original import is restored here.
        importedModelHeight = keepHeight;
    }

    // ── Collider bake ───────────────────────────────────────

    private void BakeCollidersThenStart(GameObject model)
    {
        if (colliderBakeDialog != null)
        {
            if (!colliderBakeDialog.IsShowing)
                colliderBakeDialog.Show();
            colliderBakeDialog.BeginColliderPhase();
            colliderBakeDialog.SetStep("Step 1: Caching mesh vertex data for collisions...");
        }

        _bakeTimer = System.Diagnostics.Stopwatch.StartNew();
        colliderBaker.BakeModel(model,
            p => { if (colliderBakeDialog != null) colliderBakeDialog.OnProgress(p); },
            ok => { StartCoroutine(FinishPaintSetup(ok)); });
    }

    private System.Collections.IEnumerator FinishPaintSetup(bool bakeOk)
    {
        if (_bakeTimer != null)
        {
            _bakeTimer.Stop();
            if (LoadProfiler.Instance != null)
                LoadProfiler.Instance.colliderBakeMs = _bakeTimer.ElapsedMilliseconds;
        }
        // One frame passes so the bake callback returns before the coroutine continues.
        yield return null;

        // The paint resolution must be decided before the paint layers
        // are built.
        if (resolutionDialog != null && resolutionDialog.IsAwaiting)
        {
            if (colliderBakeDialog != null)
                colliderBakeDialog.SetStep("Waiting for the paint resolution choice...");
            // The null check is repeated each frame because the dialog reference can be cleared
            // while waiting.
            while (resolutionDialog != null && resolutionDialog.IsAwaiting)
                yield return null;
        }

        if (colliderBakeDialog != null)
        {
            colliderBakeDialog.SetPhase("Preparing the paint surface for a detailed model. This can take up to a minute and the window may pause - that is normal, please wait.");
            colliderBakeDialog.SetStep("Step 2: Building the paint surface (creating paint layers)...");
        }

        // Let the window repaint before the layer build.
        yield return null;
        yield return new WaitForEndOfFrame();

        if (autoPaintMode)
        {
            System.Diagnostics.Stopwatch paintTimer = System.Diagnostics.Stopwatch.StartNew();
            StartPainting();
            paintTimer.Stop();
            if (LoadProfiler.Instance != null)
                LoadProfiler.Instance.paintSetupMs = paintTimer.ElapsedMilliseconds;
            paintEngine.ClearUndoHistory();
        }

        if (LoadProfiler.Instance != null)
            LoadProfiler.Instance.MarkPipelineDone();
        if (FrameStallLogger.Instance != null)
            FrameStallLogger.Instance.BeginWatch();

        // When no bake dialog is shown, the profiler is finished here directly, since there is no
        // dialog to close it.
        if (colliderBakeDialog != null)
            colliderBakeDialog.OnDone(bakeOk);
        else if (LoadProfiler.Instance != null)
            LoadProfiler.Instance.Finish();
    }

    // ── Geometry ────────────────────────────────────────────

    /// <summary>Recount the current model's geometry; true when the
    /// counts changed.</summary>
    public bool RecountModel()
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null || string.IsNullOrEmpty(currentModelName))
            return false;

        CountModelGeometry(mdl, out int polys, out int verts);
        if (polys == currentModelPolyCount && verts == currentModelVertexCount)
            return false;
        currentModelPolyCount = polys;
        currentModelVertexCount = verts;
        return true;
    }

    private void CountModelGeometry(GameObject model, out int triangles, out int vertices)
    {
        triangles = 0;
        vertices = 0;
        if (model == null)
            return;

        long indexTotal = 0;
        long vertexTotal = 0;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
        {
            // Inactive renderers (such as hidden LODs) are skipped, so the counts describe only
            // what is visible.
            if (r == null || !r.gameObject.activeInHierarchy)
                continue;

            Mesh mesh = null;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter != null)
                    mesh = filter.sharedMesh;
            }
            if (mesh == null)
                continue;

            long meshIndices = 0;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                if (mesh.GetTopology(s) == MeshTopology.Triangles)
                    meshIndices += mesh.GetIndexCount(s);
            }
            // A mesh with no triangle submeshes (lines or points only) adds to neither count, so
            // its vertices are never counted without triangles.
            if (meshIndices != 0)
            {
                indexTotal += meshIndices;
                vertexTotal += mesh.vertexCount;
            }
        }
        // Only triangle-topology submeshes add indices, so three indices make one triangle. For
        // example, 36 indices give 12 triangles. Totals are summed as long and narrowed to int
        // only at the end.
        triangles = (int)(indexTotal / 3);
        vertices = (int)vertexTotal;
    }

    // ── Placement ───────────────────────────────────────────

    private void NormalizeModelHeight(GameObject model)
    {
        importedModelHeight = 0f;
        if (model == null)
            return;

        float measured = ModelPlacement.MeasuredHeight(model);
        // A zero or negative height means the model has nothing to measure; it is left unscaled
        // and the recorded height stays 0.
        if (measured <= 0f)
            return;
        importedModelHeight = measured;

        if (!autoNormalizeHeight || targetModelHeight <= 0f)
            return;

        float fitBefore = ModelPlacement.NormalizeToFit(model, targetModelHeight, modelFitMode);
        // A zero fit dimension returned by the scaler means no scaling happened. This also keeps
        // the log from dividing by zero. For example, fitBefore 4 with a target of 2 logs a scale
        // of x0.500.
        if (fitBefore <= 0f)
            return;

        Debug.Log($"[AppManager] Auto-scaled on import ({modelFitMode}): {fitBefore:F3} -> {targetModelHeight:F3} (x{targetModelHeight / fitBefore:F3}); authored height {measured:F3}.");
    }

    private void GroundAndCenterModel(GameObject model)
    {
        if (!groundModelOnImport || model == null)
            return;

        // With no renderer bounds there is nothing to ground against, so the model stays where it
        // is.
        if (!ModelPlacement.TryRendererBounds(model, out Bounds before))
            return;

        ModelPlacement.GroundAndCenter(model);
        Debug.Log($"[AppManager] Grounded + centered model: base to y = 0, centered on X/Z (was min.y {before.min.y:F3}, center.xz {before.center.x:F3},{before.center.z:F3}).");
    }

    /// <summary>Move the current model down or up so its lowest
    /// triangle-bearing geometry rests on y = 0.</summary>
    public bool RestCurrentModelOnGround()
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null)
            return false;

        Bounds bounds = default(Bounds);
        bool found = false;
        foreach (Renderer r in mdl.GetComponentsInChildren<Renderer>())
        {
            Mesh mesh = null;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter != null)
                mesh = filter.sharedMesh;
            if (mesh == null)
            {
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                    mesh = skinned.sharedMesh;
            }
            // Renderers with no triangles are skipped, so they cannot pull the ground line or the
            // centre away from the paintable surface.
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh))
                continue;
            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        if (!found)
            return false;

        Vector3 pos = mdl.transform.position;
        // Subtracting min.y moves the lowest triangle-bearing bound to y = 0. For example, a model
        // at y 1 with min.y 0.25 moves to y 0.75.
        pos.y -= bounds.min.y;
        mdl.transform.position = pos;
        Debug.Log($"[AppManager] Rest on ground: base to y = 0 (was min.y {bounds.min.y:F3}).");
        return true;
    }

    /// <summary>Rotate the current model so the picked polygon (given by
    /// its world normal) lies flat on the ground, then re-ground and
    /// reframe.</summary>
    public bool SnapPolygonToGround(Vector3 worldNormal)
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        // A near-zero normal has no direction to rotate from, so the snap is refused.
        if (mdl == null || worldNormal.sqrMagnitude < 1e-08f)
            return false;

        // The orientation is recorded before the rotation so this change can be reverted to the
        // earlier pose.
        if (meshOrientation != null)
            meshOrientation.RecordBeforeChange();

        // Turning the picked normal to point straight down lays that polygon flat against the
        // ground. The turn is applied in world space before the current rotation.
        Quaternion turn = Quaternion.FromToRotation(worldNormal.normalized, Vector3.down);
        mdl.transform.rotation = turn * mdl.transform.rotation;
        GroundAndCenterCurrentModel();
        ReframeCurrentModel();
        Debug.Log("[AppManager] Pick Bottom: snapped picked polygon flat to the ground.");
        return true;
    }

    /// <summary>Put the current model's base on y = 0 and centre it on
    /// X/Z, measured over triangle-bearing geometry.</summary>
    public bool GroundAndCenterCurrentModel()
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null)
            return false;

        Bounds bounds = default(Bounds);
        bool found = false;
        foreach (Renderer r in mdl.GetComponentsInChildren<Renderer>())
        {
            Mesh mesh = null;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter != null)
                mesh = filter.sharedMesh;
            if (mesh == null)
            {
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                    mesh = skinned.sharedMesh;
            }
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh))
                continue;
            if (!found)
            {
                bounds = r.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        if (!found)
            return false;

        Vector3 pos = mdl.transform.position;
        // X and Z are centred on the bounds centre, while Y puts the base on the ground rather
        // than the centre.
        pos.x -= bounds.center.x;
        pos.y -= bounds.min.y;
        pos.z -= bounds.center.z;
        mdl.transform.position = pos;
        return true;
    }

    /// <summary>Point the camera at the current model's combined
    /// bounds.</summary>
    public void ReframeCurrentModel()
    {
        GameObject mdl = modelImporter != null ? modelImporter.currentModel : null;
        if (mdl == null || orbitCamera == null)
            return;

        Renderer[] rendererList = mdl.GetComponentsInChildren<Renderer>();
        if (rendererList.Length == 0)
            return;
        Bounds b = rendererList[0].bounds;
        for (int i = 1; i < rendererList.Length; i++)
            b.Encapsulate(rendererList[i].bounds);
        orbitCamera.FocusOn(b);
    }

    private void DisableModelAnimation(GameObject model)
    {
        if (!disableAnimationOnImport || model == null)
            return;

        int disabled = 0;
        // Inactive children are included, so animations that are disabled now cannot start later
        // when their objects are shown.
        foreach (Animation anim in model.GetComponentsInChildren<Animation>(true))
        {
            if (anim == null) continue;
            anim.Stop();
            anim.playAutomatically = false;
            anim.enabled = false;
            disabled++;
        }
        foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
        {
            if (animator == null) continue;
            animator.enabled = false;
            disabled++;
        }
        if (disabled > 0)
            Debug.Log($"[AppManager] Disabled {disabled} animation component(s) so the model stays grounded.");
    }

    private void HandleModelError(string error)
    {
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        Debug.LogError($"[AppManager] Import failed ({path}): {error}");

        // A failed import disarms the resolution prompt and closes any open dialog, so neither
        // carries over to the next load.
        askResolutionOnNextLoad = false;
        if (resolutionDialog != null)
            resolutionDialog.CancelIfShowing();
        if (colliderBakeDialog != null)
            colliderBakeDialog.Hide();
        if (importErrorDialog != null)
            importErrorDialog.ShowImportError(path, error);

        SetState(AppState.Empty);
    }

    private void HandleModelProgress(float progress)
    {
        if (colliderBakeDialog != null)
            colliderBakeDialog.OnImportProgress(progress);
    }

    private void HandlePaintReady()
    {
        // Paint becoming ready while still Loading or Empty does not move the app into Painting.
        if (currentState == AppState.Viewing)
            SetState(AppState.Painting);
    }

    private void HandleExportComplete(string result)
    {
        Debug.Log($"[AppManager] Export complete: {result}");
    }

    private void HandleExportError(string error)
    {
        Debug.LogError($"[AppManager] Export failed: {error}");
    }
}
