/*
 * Exports the currently loaded model to an FBX file from a UI Toolkit panel, using an
 * FbxSceneExporter. Initialize must run first: it binds the button, status label and rig toggle,
 * and subscribes to model-load and app-state events, which only re-evaluate whether the button is
 * enabled. A click checks the state, asks for a save path, copies the panel's settings onto the
 * exporter, attaches a one-shot completion handler and starts the export. The handler reports the
 * outcome to the log, the status bar and the label. OnDestroy removes every subscription,
 * including a pending completion handler.
 */
using System.IO;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

public class FbxExportPanel : MonoBehaviour
{
    public FbxSceneExporter exporter;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;
    public bool exportAsAscii;

    public bool embedTextures = true;

    public UIThemeController theme;

    // Whether the exported file should carry the model's armature. Off by
    // default.
    public bool exportSceneRig;

    Button exportBtn;
    Toggle rigToggle;
    Label statusLabel;

    /// <summary>
    /// Kept as a field so the exact delegate instance can be removed later, either by the handler
    /// itself or by OnDestroy.
    /// </summary>
    System.Action<bool, string> finishedHandler;

    public void Initialize(UIDocument doc)
    {
        // With no document nothing is bound or subscribed, so the panel stays inert.
        if (doc == null) return;

        if (modelImporter == null && appManager != null)
            modelImporter = appManager.modelImporter;

        var root = doc.rootVisualElement;

        exportBtn = root.Q<Button>("fbx-export-btn");
        statusLabel = root.Q<Label>("fbx-export-status");

        if (exportBtn != null)
            exportBtn.clicked += OnExportClicked;

        // The export checkboxes are themed like the other toggles.
        if (theme == null)
            theme = FindObjectOfType<UIThemeController>(true);

        // Forced off on every Initialize, whatever the inspector held; the toggle is then set
        // without notification so the callback does not fire for this reset.
        exportSceneRig = false;

        rigToggle = root.Q<Toggle>("fbx-export-rig-toggle");
        if (rigToggle != null)
        {
            rigToggle.SetValueWithoutNotify(exportSceneRig);
            rigToggle.RegisterValueChangedCallback(evt => exportSceneRig = evt.newValue);
            CheckboxToggle.Attach(rigToggle, theme);
        }

        // Both handlers only call RefreshEnabled, so the button follows model loads and app state
        // changes.
        if (modelImporter != null)
            modelImporter.OnModelLoaded += OnModelLoaded;

        if (appManager != null)
            appManager.OnStateChanged += OnStateChanged;

        SetStatusLabel("");
        RefreshEnabled();
    }

    void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= OnModelLoaded;

        if (appManager != null)
            appManager.OnStateChanged -= OnStateChanged;

        // If the panel is destroyed mid-export, this stops the exporter from calling back into it.
        if (exporter != null && finishedHandler != null)
        {
            exporter.OnFinished -= finishedHandler;
            finishedHandler = null;
        }
    }

    void OnModelLoaded(GameObject model)
    {
        RefreshEnabled();
    }

    void OnStateChanged(AppManager.AppState state)
    {
        RefreshEnabled();
    }

    public void OnExportClicked()
    {
        if (exporter == null)
        {
            Report("FBX export is not available (no exporter wired).");
            return;
        }

        if (exporter.isRunning)
        {
            Report("An FBX export is already running.");
            return;
        }

        var model = CurrentModel();
        if (model == null)
        {
            Report("Load a model first.");
            return;
        }

        // Ask where to save.
        var startDir = FolderRouter.Start(FolderPurpose.ExportModel);
        // A null result means the user canceled the dialog.
        var defaultPath = FileSaver.Ask("Export Model as FBX", startDir, DefaultName(), "fbx");
        if (defaultPath == null)
        {
            Report("FBX export canceled.");
            return;
        }

        var outputPath = SaveFileExtension.Ensure(defaultPath, "fbx");
        // Only non-temporary paths are remembered as the folder to start from next time.
        if (!FileSaver.IsTemporary(outputPath))
            FolderRouter.RecordUse(FolderPurpose.ExportModel, outputPath);

        exporter.exportAsAscii = exportAsAscii;

        exporter.embedTextures = embedTextures;

        exporter.mergeVertices = true;

        // Bone rigging is a per-export opt-in.
        exporter.exportSceneRig = exportSceneRig;

        // The handler detaches itself once the export finishes.
        finishedHandler = (success, message) =>
        {
            if (exporter != null)
                exporter.OnFinished -= finishedHandler;
            finishedHandler = null;
            OnExportFinished(success, message, outputPath);
        };

        exporter.OnFinished += finishedHandler;

        Report("Exporting FBX...");
        RefreshEnabled();

        // FBX has its own units setting, separate from the terrain exporter's OBJ scale.
        if (TerrainBuilderExportScale.Instance != null)
            TerrainBuilderExportScale.Instance.exportFormat = TerrainBuilderModelScale.FormatFbx;
        // Both preferences default to true when unset.
        ExportTransformChoice.ApplyToFbx(exporter, appManager, model.transform,
            null,
            UserPreferences.GetExportOriginalScale(true),
            UserPreferences.GetExportOriginalOrientation(true));
        exporter.ExportGameObject(model, outputPath);

        // Refreshed again after the call, so the button reflects isRunning whether the exporter
        // finished or is still working.
        RefreshEnabled();
    }

    void OnExportFinished(bool success, string message, string path)
    {
        if (success)
        {
            // Hand the written file to its follow-up action.
            FileSaver.Deliver(path);
            // A missing exporter yields 0, which DescribeSize shows as "unknown size".
            var size = DescribeSize(exporter != null ? exporter.lastFileSize : 0L);
            var line = "Exported FBX: " + Path.GetFileName(path) + " (" + size + ")";
            // Append the exporter's rig result, if any.
            var rigReport = exporter != null ? exporter.lastRigReport : "";
            if (!string.IsNullOrEmpty(rigReport))
                line = line + " " + rigReport;
            Report(line);
            Debug.Log("[FbxExportPanel] Wrote " + path);
        }
        else
            Report("FBX export failed: " + message);
        RefreshEnabled();
    }

    /// <summary>
    /// The model to export: the one the ModelImporter just loaded takes
    /// priority, falling back to the AppManager's model importer.
    /// </summary>
    public GameObject CurrentModel()
    {
        // Falls back only when the panel's own importer has no model; if Initialize copied the
        // importer from appManager, both branches read the same object.
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;
        return null;
    }

    public bool HasModel()
    {
        return CurrentModel() != null;
    }

    void RefreshEnabled()
    {
        // Disabled while an export runs, so a second click cannot start another.
        var canExport = HasModel() && exporter != null && !exporter.isRunning;

        if (exportBtn != null) exportBtn.SetEnabled(canExport);
    }

    public string DefaultName()
    {
        // A loaded file "robot.glb" gives "robot_export"; otherwise the sanitized app model name
        // with "_export"; otherwise "model_export".
        return modelImporter != null && !string.IsNullOrEmpty(modelImporter.currentFilePath)
            ? Path.GetFileNameWithoutExtension(modelImporter.currentFilePath) + "_export"
            : (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
                ? MeshGroupExporter.SanitizeFileName(appManager.currentModelName, "model") + "_export"
                : "model_export");
    }

    static string DescribeSize(long bytes)
    {
        // Examples: 0 gives "unknown size", 500 gives "500 B", 1536 gives "1.5 KB", 1048576 gives
        // "1.0 MB".
        if (bytes <= 0) return "unknown size";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024f).ToString("0.0") + " KB";
        return (bytes / (1024f * 1024f)).ToString("0.0") + " MB";
    }

    /// <summary>
    /// Show or hide the status label (hidden while empty, so it takes no space).
    /// </summary>
    void SetStatusLabel(string message)
    {
        if (statusLabel == null) return;
        statusLabel.text = message ?? "";
        // Null and empty both hide the label.
        statusLabel.style.display = string.IsNullOrEmpty(message) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    void Report(string message)
    {
        // Every message goes to the console, the status bar if wired, and the panel label.
        Debug.Log("[FbxExportPanel] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
        SetStatusLabel(message);
    }
}
