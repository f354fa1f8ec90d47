/*
 * Writes a web folder that shows either a turntable of the painted model or a panorama.
 * ExportWebPage picks a folder and ExportWebPageTo takes one directly; the latter creates the
 * folder, sets isRunning and starts a coroutine. The coroutine snapshots notes and lights, takes
 * an optional preview JPEG from the viewport, then branches. A loaded panorama or skybox goes to
 * ExportPanorama. Otherwise ExportTurntable hands a GLB plan to the shared export runner and
 * continues in its callback. Both branches end in FinishFolder, which copies the viewer template,
 * writes the scene, notes and page files, and reports; isRunning blocks a second export until a
 * branch clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using JalnoNor.Skybox;
using JalnoNor.SpherePainter;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Exports a folder you can put online that shows what JalnoNor just showed:
///
///   index.html
///   model.glb                  present in model mode
///   panorama.jpg               present in panorama mode
///   preview.jpg                the link picture, when one could be taken
///
/// There are two kinds of page:
///
///   MODEL      a turntable of the painted model.
///   PANORAMA   the painted panorama, or the skybox, as an equirectangular JPEG.
///
/// Which page is written follows what is loaded.
/// </summary>

// ============================================================================
// EXPORT
// ============================================================================

public class WebExporter : MonoBehaviour
{
    /// <summary>
    /// Fixed file names inside the export folder. The scene and page files refer to them, and a
    /// later export into the same folder overwrites them.
    /// </summary>
    public const string ModelFile = "model.glb";
    public const string PanoramaFile = "panorama.jpg";
    public const string PreviewFile = "preview.jpg";
    /// <summary>
    /// The preview size is used twice: for the viewport render and in the page file, so both always
    /// agree.
    /// </summary>
    public const int PreviewWidth = 1200;
    public const int PreviewHeight = 630;

    [Header("Wiring")]
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public ExportPlanRunner planRunner;
    public SkyboxController skyboxController;
    public SkyboxExporter skyboxExporter;
    public SphericalPainterController sphericalPainter;
    /// <summary>
    /// Any wiring may be null. With no status bar, Report only logs.
    /// </summary>
    public StatusBarController statusBar;
    public ScreenshotCapture screenshotCapture;
    public NotesStore notesStore;
    public NotesController notesController;
    public LightingPanel lightingPanel;
    /// <summary>The scene's actual lights.</summary>
    public StudioLightRig studioRig;

    [Header("Options")]
    public bool worksByDoubleClick = true;
    /// <summary>
    /// Chooses between the hosted and the full template copy. It is loaded from user preferences in
    /// Awake and saved by SetHostedViewer.
    /// </summary>
    public bool useHostedViewer = true;
    public bool openAfterExport = true;
    /// <summary>
    /// When false, the scene gets the motion "none" whatever motion holds.
    /// </summary>
    public bool spin = true;

    public string motion = "pingpong";

    /// <summary>How far the ping pong swings, either way.</summary>
    public float pingPongDegrees = 35f;

    /// <summary>Seconds for one tick-tock: out and back.</summary>
    public float pingPongSeconds = 10f;
    public bool includeLights = true;
    /// <summary>
    /// Passed to the scene as its seconds value: this one for turntables, the next for panoramas.
    /// </summary>
    public float turntableSeconds = 24f;
    public float panoramaSeconds = 90f;
    public string background = "#000000";
    public bool showCredit = true;
    /// <summary>
    /// Both JPEG quality values are clamped to 1..100 at encode time.
    /// </summary>
    public int panoramaJpgQuality = 90;
    public bool makePreview = true;
    public int previewJpgQuality = 88;
    public string siteUrl = "";
    public string description = "";
    /// <summary>
    /// Upper bound on the width of the equirectangular image built from the skybox. A value under
    /// 1024 still allows 1024.
    /// </summary>
    public int skyboxPanoramaWidth = 4096;
    public bool includeNotes = true;
    public bool includeGlow = true;

    [Header("State")]
    public bool isRunning;
    /// <summary>
    /// lastFolder and lastHadPreview are reset before the coroutine starts, so they describe the
    /// export in progress.
    /// </summary>
    public string lastFolder = "";
    public string lastMode = "";
    public string lastReport = "";
    public string lastPageUrl = "";
    public bool lastHadPreview;
    public int lastNoteCount;

    /// <summary>
    /// Snapshots taken at the start of the export and written later by FinishFolder. pendingLights
    /// falls back to the text "null", not an empty string.
    /// </summary>
    string pendingNotes = "";
    string pendingLights = "null";

    void Awake()
    {
        // Stored preferences replace the inspector values of these two fields at startup.
        siteUrl = UserPreferences.GetWebExportSiteUrl();
        useHostedViewer = UserPreferences.GetWebExportHostedViewer();
    }

    public void SetHostedViewer(bool on)
    {
        useHostedViewer = on;
        UserPreferences.SaveWebExportHostedViewer(on);
    }

    public void SetSiteUrl(string url)
    {
        // Null becomes empty and surrounding whitespace is trimmed before the value is saved.
        siteUrl = url == null ? "" : url.Trim();
        UserPreferences.SaveWebExportSiteUrl(siteUrl);
    }

    /// <summary>Adds https:// when the writer typed only "yourdomain.com", and
    /// a closing "/" so appending a file name gives an address rather than a file.</summary>
    public static string NormalizeSiteUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return "";
        string site = url.Trim();
        if (site.Length == 0)
            return "";
        if (!site.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !site.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            site = "https://" + site;
        if (!site.EndsWith("/"))
            site += "/";
        return site;
    }

    /// <summary>The address of the page once the folder is online. "" when no site
    /// is set.</summary>
    public string PageUrlFor(string folder)
    {
        // The result depends only on siteUrl.
        return NormalizeSiteUrl(siteUrl);
    }

    public void ExportWebPage()
    {
        if (isRunning)
        {
            Report("A web export is already running.", true);
            return;
        }
        if (!CanExport())
        {
            Report("Web export: load a model or a panorama first.", true);
            return;
        }

        // The picker opens in the folder last used for model exports, and the choice is recorded
        // under that same purpose.
        string startFolder = FolderRouter.Start(FolderPurpose.ExportModel);
        string picked = ModernFolderPicker.PickFolder(
            "Export Web Page - pick where the web folder goes", startFolder);
        // A cancelled picker gives an empty string, and nothing is recorded.
        if (string.IsNullOrEmpty(picked))
            return;

        FolderRouter.RecordUse(FolderPurpose.ExportModel, picked);

        // The subfolder is named from the model, so a site can hold more than one.
        ExportWebPageTo(Path.Combine(picked, FolderNameFor(Title())));
    }

    /// <summary>
    /// Public entry point without a picker. It repeats the running and CanExport checks so direct
    /// callers get the same guards.
    /// </summary>
    public void ExportWebPageTo(string folder)
    {
        if (isRunning)
        {
            Report("A web export is already running.", true);
            return;
        }
        if (!CanExport())
        {
            Report("Web export: load a model or a panorama first.", true);
            return;
        }

        try
        {
            // An existing folder is reused, and its files of the same names are overwritten.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
        catch (Exception e)
        {
            Report("Web export failed - cannot create " + folder + ": " + e.Message, true);
            return;
        }

        // isRunning is set only after the folder exists, so a failed create leaves no export
        // marked running.
        lastFolder = folder;
        lastHadPreview = false;
        isRunning = true;
        StartCoroutine(ExportRoutine(folder));
    }

    IEnumerator ExportRoutine(string folder)
    {
        // Notes and lights are read before any frame is yielded, so they reflect the state at the
        // moment of the call.
        SnapshotNotes();
        SnapshotLights();

        // The preview is taken from the viewport with its overlays hidden.
        if (makePreview && screenshotCapture != null && screenshotCapture.HasViewport())
        {
            // busy is saved and forced true for the capture, then put back to its old value rather
            // than to false.
            bool wasBusy = screenshotCapture.busy;
            screenshotCapture.busy = true;
            screenshotCapture.SetOverlaysHidden(true);
            // One frame lets the hidden overlays take effect, and the end-of-frame wait lets
            // rendering finish before the viewport is read.
            yield return null;
            yield return new WaitForEndOfFrame();

            Texture2D previewTexture = null;
            try
            {
                previewTexture = screenshotCapture.RenderViewportCentered(
                    PreviewWidth, PreviewHeight);
            }
            finally
            {
                // Runs even if the render throws, so overlays and busy are always restored.
                screenshotCapture.SetOverlaysHidden(false);
                screenshotCapture.busy = wasBusy;
            }

            if (previewTexture != null)
            {
                try
                {
                    // A JPEG has no alpha, so the capture is made opaque first.
                    SkyboxExporter.ForceOpaque(previewTexture);
                    if (textureExporter != null && textureExporter.trialWatermark != null)
                        textureExporter.trialWatermark.ApplyIfTrial(previewTexture);
                    File.WriteAllBytes(Path.Combine(folder, PreviewFile),
                        previewTexture.EncodeToJPG(Mathf.Clamp(previewJpgQuality, 1, 100)));
                    lastHadPreview = true;
                }
                catch (Exception e)
                {
                    // A failed preview only warns. The export goes on, and lastHadPreview stays
                    // false.
                    Debug.LogWarning("[WebExport] preview.jpg could not be written: " + e.Message);
                }
                // The texture is destroyed whether the write succeeded or not.
                Destroy(previewTexture);
            }
        }

        // Without a new preview, a preview.jpg left by an earlier export into this folder is
        // removed, to match the empty preview name the page files receive.
        if (!lastHadPreview)
            DeleteStalePreview(folder);

        // The panorama and skybox are checked before the model, so with either loaded the page is
        // a panorama.
        if (PanoramaLoaded() || SkyboxLoaded())
            ExportPanorama(folder);
        else
            ExportTurntable(folder);
    }

    /// <summary>
    /// Notes are read here, before anything else of the export runs.
    /// </summary>
    void SnapshotNotes()
    {
        // Reset first, so a skipped or failed read never carries notes over from a previous
        // export.
        pendingNotes = "";
        lastNoteCount = 0;

        if (!includeNotes || notesStore == null)
            return;

        try
        {
            // The last Build argument is true only when the export will be a model turntable.
            bool onPanorama = PanoramaLoaded() || SkyboxLoaded();
            pendingNotes = WebExportNotesFile.Build(notesStore, notesController, appManager,
                planRunner != null ? planRunner.measureState : null,
                !onPanorama, out lastNoteCount);
        }
        catch (Exception e)
        {
            pendingNotes = "";
            lastNoteCount = 0;
            Debug.LogWarning("[WebExport] notes could not be written: " + e.Message);
        }
    }

    /// <summary>
    /// The page's stage takes the viewport camera's colour when that camera
    /// clears to a solid colour; otherwise the configured background is used.
    /// </summary>
    public string ViewportBackground()
    {
        // Example: an orbit camera clearing to solid pure red gives "#FF0000". A skybox clear, or
        // no orbit camera, gives background.
        OrbitCamera orbit = FindObjectOfType<OrbitCamera>();
        Camera camera = orbit != null ? orbit.GetComponent<Camera>() : null;
        if (camera == null || camera.clearFlags != CameraClearFlags.SolidColor)
            return background;
        return "#" + ColorUtility.ToHtmlStringRGB(camera.backgroundColor);
    }

    /// <summary>
    /// What the page's light rig is told about JalnoNor's lighting now,
    /// recorded relative to the model root.
    /// </summary>
    void SnapshotLights()
    {
        // Reset first, so a skipped or failed read leaves "null" rather than an earlier rig.
        pendingLights = "null";
        if (!includeLights || lightingPanel == null)
            return;

        try
        {
            Transform modelRoot = notesController != null ? notesController.ModelRoot() : null;
            // Without a notes controller or model root, the prefix is the identity matrix.
            Matrix4x4 rootLocalPrefix = modelRoot != null
                ? ExportTransformChoice.RootLocalPrefix(appManager, modelRoot,
                    planRunner != null ? planRunner.measureState : null, false, false)
                : Matrix4x4.identity;

            pendingLights = WebExportLightsFile.Build(lightingPanel, studioRig,
                modelRoot, rootLocalPrefix);
        }
        catch (Exception e)
        {
            pendingLights = "null";
            Debug.LogWarning("[WebExport] lights could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// Any error is swallowed, so a leftover preview can only remain on disk; it never stops the
    /// export.
    /// </summary>
    void DeleteStalePreview(string folder)
    {
        try
        {
            string path = Path.Combine(folder, PreviewFile);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception) { }
    }

    public string Title()
    {
        // An empty model name falls back to the product name, which also names the page and the
        // folder.
        if (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
            return appManager.currentModelName;
        return "JalnoNor";
    }

    public static string FolderNameFor(string title)
    {
        // The sanitized title gets "_web" appended, so the web folder sits beside the picked
        // folder's other contents.
        string safe = TextureExporter.SanitizeFilename(title);
        // A title that sanitizes to nothing still gives a folder name: "JalnoNor_web".
        if (string.IsNullOrEmpty(safe))
            safe = "JalnoNor";
        return safe + "_web";
    }

    // ---- turntable: GLB through the Export Mesh pipeline ------------------

    void ExportTurntable(string folder)
    {
        // Each early return clears isRunning, because the coroutine set it and nothing else will.
        if (planRunner == null)
        {
            isRunning = false;
            Report("Web export is not wired (no export runner).", true);
            return;
        }
        // The runner also serves the Export Mesh box. A busy runner is refused, not queued.
        if (planRunner.isRunning)
        {
            isRunning = false;
            Report("Another export is running - try again when it finishes.", true);
            return;
        }

        ExportPlan plan = new ExportPlan();
        plan.meshFormat = MeshExportFormat.Glb;
        plan.pbrSet = true;
        // Textures go inside the GLB, not into separate files, so model.glb is the only data file.
        plan.exportTextures = false;
        plan.embedTextures = true; // one single file
        plan.useOriginalScale = false;       // JalnoNor scale, not native units
        plan.useOriginalOrientation = false; // JalnoNor up, not the native axis
        plan.folder = folder;
        // The stem is "model", so the runner writes model.glb under the ModelFile name.
        plan.stem = Path.GetFileNameWithoutExtension(ModelFile);
        plan.keepLink = false;
        lastMode = "turntable";

        // The runner's links and result dialog are parked for this export.
        ParkRunner();

        // The runner reports later through this callback. The runner is restored first on both
        // outcomes, before any report.
        bool started = planRunner.Run(plan, delegate (bool ok, string summary)
        {
            RestoreRunner();

            if (!ok)
            {
                isRunning = false;
                Report("Web export failed - the model could not be written: " + summary, true);
                return;
            }

            // Turntables never loop.
            FinishFolder(folder, "turntable", ModelFile, "model/gltf-binary", false, turntableSeconds);
        });

        // A refused start restores the runner and clears isRunning here, with no report from this
        // class.
        if (!started)
        {
            RestoreRunner();
            isRunning = false;
        }
    }

    /// <summary>
    /// Runner settings held while the web export borrows the runner. runnerParked stops a second
    /// park from overwriting the saved values.
    /// </summary>
    bool runnerParked;
    TextureExportLink parkedExportLink;
    ExportPlanLink parkedPlanLink;
    ExportDirtyTracker parkedDirty;
    bool parkedShowResult;

    void ParkRunner()
    {
        // Parking twice, or with no runner, does nothing, so the first saved values survive until
        // RestoreRunner.
        if (runnerParked || planRunner == null)
            return;
        parkedExportLink = planRunner.exportLink;
        parkedPlanLink = planRunner.planLink;
        parkedDirty = planRunner.exportDirty;
        parkedShowResult = planRunner.showResultDialog;

        // null, so the remembered folder and format behind the Export Mesh box
        // survive.
        planRunner.exportLink = null;
        planRunner.planLink = null;
        planRunner.exportDirty = null;
        planRunner.showResultDialog = false;
        runnerParked = true;
    }

    void RestoreRunner()
    {
        // Restoring without a park does nothing, so this is safe to call from both the callback
        // and the refused start.
        if (!runnerParked || planRunner == null)
            return;
        planRunner.exportLink = parkedExportLink;
        planRunner.planLink = parkedPlanLink;
        planRunner.exportDirty = parkedDirty;
        planRunner.showResultDialog = parkedShowResult;
        parkedExportLink = null;
        parkedPlanLink = null;
        parkedDirty = null;
        runnerParked = false;
    }

    // ---- panorama: an equirectangular JPEG from the sphere's layers -------

    void ExportPanorama(string folder)
    {
        lastMode = "panorama";

        // A panorama layer can be opened as a loop; a skybox never claims one.
        bool loop = false;
        Texture2D panorama = null;
        if (PanoramaLoaded())
        {
            // Only submesh 0's composite is used. With no layered exporter, panorama stays null
            // and the export fails below.
            if (layeredExporter != null)
                panorama = layeredExporter.GetSubmeshComposite(0, false);
            // The loop flag is passed on to the scene and shown in the report.
            loop = sphericalPainter.openedAsLoop;
        }
        else
        {
            Texture2D[] faces = skyboxExporter.GatherFaces();
            if (faces != null)
            {
                // Four faces wide.
                int width = Mathf.Clamp(
                    (faces[0] != null ? faces[0].width : 1024) * 4, 1024,
                    Mathf.Max(1024, skyboxPanoramaWidth));
                panorama = skyboxExporter.BuildEquirect(faces, width);
                // The gathered faces are destroyed as soon as the equirect image is built.
                SkyboxImageSet.DestroyAll(faces);
            }
        }

        if (panorama == null)
        {
            isRunning = false;
            Report("Web export failed - the panorama could not be composited.", true);
            return;
        }

        string dest = Path.Combine(folder, PanoramaFile);
        try
        {
            SkyboxExporter.ForceOpaque(panorama);
            if (textureExporter != null && textureExporter.trialWatermark != null)
                textureExporter.trialWatermark.ApplyIfTrial(panorama);
            File.WriteAllBytes(dest, panorama.EncodeToJPG(Mathf.Clamp(panoramaJpgQuality, 1, 100)));
        }
        catch (Exception e)
        {
            // The panorama is destroyed on the failure path as well as after a successful write.
            Destroy(panorama);
            isRunning = false;
            Report("Web export failed - panorama.jpg could not be written: " + e.Message, true);
            return;
        }
        Destroy(panorama);

        FinishFolder(folder, "panorama", PanoramaFile, "image/jpeg", loop, panoramaSeconds);
    }

    // ---- finish -----------------------------------------------------------

    void FinishFolder(string folder, string mode, string file, string mime, bool loop, float seconds)
    {
        // Cleared before any work, so every failure return below leaves no export marked running.
        isRunning = false;

        string dataPath = Path.Combine(folder, file);
        long dataBytes = 0;
        string pageUrl = PageUrlFor(folder);
        lastPageUrl = pageUrl;
        try
        {
            string templateError;
            // A failed template copy stops the export before any scene or page file is written.
            bool copied = useHostedViewer
                ? WebExportTemplate.CopyHostedTo(folder, out templateError)
                : WebExportTemplate.CopyTo(folder, out templateError);
            if (!copied)
            {
                Report("Web export failed - " + templateError + ".", true);
                return;
            }

            if (worksByDoubleClick)
                WebExportSceneFile.WriteEmbedded(folder, dataPath);
            else
                WebExportSceneFile.DeleteEmbedded(folder);

            // Glow is on only when includeGlow is set and the stored glow preference is not zero.
            // Its amount defaults to 3 and is clamped to 0..8.
            WebExportSceneFile.WriteScene(folder, mode, Title(),
                file, mime,
                worksByDoubleClick ? "scene_data.js" : "",
                lastHadPreview ? PreviewFile : "",
                loop, spin, seconds, ViewportBackground(), showCredit,
                includeGlow && PlayerPrefs.GetInt("smp.pbr.glow", 1) != 0,
                Mathf.Clamp(PlayerPrefs.GetFloat("smp.pbr.glowamount", 3f), 0f, 8f),
                spin ? motion : "none",
                pingPongDegrees, pingPongSeconds,
                pendingLights);

            WebExportNotesFile.Write(folder, pendingNotes);
            WebExportPageFile.Write(folder, Title(), DescriptionFor(mode),
                pageUrl, lastHadPreview ? PreviewFile : "", PreviewWidth, PreviewHeight);
            // The data file's size is read for the report. A missing file throws here and is
            // reported as a failure.
            dataBytes = new FileInfo(dataPath).Length;
        }
        catch (Exception e)
        {
            Report("Web export failed - " + e.Message, true);
            return;
        }

        string indexPath = Path.Combine(folder, "index.html");
        // Example: a file of 5,242,880 bytes shows as "5.0 MB".
        lastReport = "Web page exported (" +
            (mode == "panorama" ? (loop ? "loop panorama" : "panorama") : "turntable") +
            ", " + file + " " + (dataBytes / 1048576f).ToString("0.0") + " MB) to " + folder +
            ". Double click index.html, or upload the whole folder." +
            (lastNoteCount > 0
                ? " " + lastNoteCount + (lastNoteCount == 1 ? " note" : " notes") + " on the page."
                : "") +
            (useHostedViewer ? " The 3D viewer loads from webviewer.example, so the folder holds no js/." : "") +
            SharingNote(pageUrl);
        Report(lastReport, false);
        Debug.Log("[WebExport] " + indexPath);

        if (openAfterExport)
            Application.OpenURL(new Uri(indexPath).AbsoluteUri);
    }

    public string DescriptionFor(string mode)
    {
        // A set description is used for both modes. Otherwise each mode gets its own stock text.
        if (!string.IsNullOrEmpty(description))
            return description;
        return mode == "panorama"
            ? "A 360 panorama you can look around in. Made with JalnoNor."
            : "A 3D model you can turn and zoom. Made with JalnoNor.";
    }

    string SharingNote(string pageUrl)
    {
        // Appended to the report, so each string starts with a space.
        if (!lastHadPreview)
            return " No preview picture was taken.";
        if (string.IsNullOrEmpty(pageUrl))
            return " Preview picture: " + PreviewFile + ". For it to show on Facebook / X, "
                + "type your site's address in Web address (under Export Web Page) and export again.";
        return " Link picture set for " + pageUrl;
    }

    void Report(string message, bool isError)
    {
        // Errors log as warnings. Either kind also goes to the status bar when one is wired.
        if (isError)
            Debug.LogWarning("[WebExport] " + message);
        else
            Debug.Log("[WebExport] " + message);

        if (statusBar != null)
            statusBar.SetStatus(message);
    }

    // ---- what can be exported right now -----------------------------------
    //
    // The export checks the panorama and the skybox first: when either is
    // loaded the page shows the panorama. Otherwise the painted model is
    // written as a turntable.

    /// <summary>True when a model is being painted.</summary>
    public bool CanExport()
    {
        // True only while a painting session is active. A loaded panorama or skybox is not checked
        // here.
        return paintEngine != null && paintEngine.isPainting;
    }

    public bool PanoramaLoaded()
    {
        return sphericalPainter != null && sphericalPainter.IsSphericalLoaded();
    }

    public bool SkyboxLoaded()
    {
        // A skybox counts only when its exporter is also wired, because ExportPanorama needs it to
        // gather faces.
        return skyboxController != null && skyboxExporter != null
            && skyboxController.IsSkyboxLoaded();
    }
}
