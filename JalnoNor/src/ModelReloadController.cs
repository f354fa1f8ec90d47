/*
 * Reloads in two phases. ReloadNow captures the paint against the current surface and starts the
 * importer. Update then polls each frame until loading ends and the app is in the Painting state
 * with layers and parts, and only then asks the baker to transfer. The reloading and
 * transferPending flags and pendingSince carry state between frames; Finish clears them and
 * releases the snapshot. A file watcher event only posts a status message and never reloads by
 * itself.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Reload Model: reads the model file again (after it was edited elsewhere) and carries the
/// painting across: the paint is captured with the old surface before the load, and once the
/// reloaded model is ready to paint it is transferred by position (ModelReloadTransferBaker).
/// When the file watcher sees the file change, the status bar says so.
/// </summary>
public class ModelReloadController : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public ModelFileWatcher watcher;
    public ModelSurfaceSnapshot snapshot;
    public ModelReloadTransferBaker baker;
    /// <summary>
    /// Seconds allowed after loading ends for the model to become paintable before the transfer is
    /// given up.
    /// </summary>
    public float transferTimeoutSeconds = 120f;

    public string lastResult = "";
    public bool reloading;

    bool transferPending;
    float pendingSince;

    public void Initialize(UIDocument doc, AppManager app, ModelImporter importer, PaintEngine engine, LayerManager layers,
        StatusBarController status, ModelFileWatcher fileWatcher, ModelSurfaceSnapshot surfaceSnapshot, ModelReloadTransferBaker transferBaker)
    {
        appManager = app;
        modelImporter = importer;
        paintEngine = engine;
        layerManager = layers;
        statusBar = status;
        watcher = fileWatcher;
        snapshot = surfaceSnapshot;
        baker = transferBaker;
        if (watcher != null) watcher.OnFileChanged += HandleFileChanged;
    }

    void OnDestroy()
    {
        if (watcher != null) watcher.OnFileChanged -= HandleFileChanged;
    }

    void HandleFileChanged(string path)
    {
        Say(System.IO.Path.GetFileName(path) + " changed on disk. Mesh Tools > Reload Model reads it again and keeps your painting.");
    }

    /// <summary>Reloads the current file, carrying the paint over; false when nothing is loaded.</summary>
    public bool ReloadNow()
    {
        // A reload already in progress also returns false, with the same message.
        if (reloading || modelImporter == null || modelImporter.currentModel == null || string.IsNullOrEmpty(modelImporter.currentFilePath))
        {
            Say("Reload Model: no model file is loaded.");
            return false;
        }
        string path = modelImporter.currentFilePath;
        string reason = "";
        // Capture runs only when layers exist, so when there is simply no paint, reason stays
        // empty and nothing is logged.
        bool captured = snapshot != null && paintEngine != null && layerManager != null && layerManager.HasLayers()
            && snapshot.Capture(paintEngine, layerManager, modelImporter.currentModel, path, out reason);
        if (!captured && !string.IsNullOrEmpty(reason)) Debug.Log("[ModelReloadController] No paint carried: " + reason);
        reloading = true;
        // With nothing captured, Update only clears reloading once the importer finishes.
        transferPending = captured;
        pendingSince = Time.unscaledTime;
        modelImporter.LoadModel(path);
        Say("Reloading " + System.IO.Path.GetFileName(path) + (captured ? " - your painting will be carried across." : "."));
        return true;
    }

    void Update()
    {
        if (!reloading) return;
        // The timeout clock restarts on every frame the importer is busy, so it counts only from
        // the end of loading; e.g. a 30 s load followed by no Painting state gives up at about 150
        // s.
        if (modelImporter != null && modelImporter.isLoading) { pendingSince = Time.unscaledTime; return; }
        if (!transferPending) { reloading = false; return; }
        if (Time.unscaledTime - pendingSince > transferTimeoutSeconds)
        {
            Finish("The reloaded model did not become paintable, so the painting was not carried over.");
            return;
        }
        // Waits silently for the Painting state, layers and at least one part; the timeout check
        // above still bounds this wait.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (layerManager == null || !layerManager.HasLayers() || paintEngine == null || paintEngine.GetSubmeshCount() == 0) return;
        // Default reason for a missing baker, since the out parameter is then never assigned.
        string reason = "no transfer baker is wired.";
        bool ok = baker != null && baker.TransferOntoCurrentModel(snapshot, modelImporter.currentModel, out reason);
        Finish(ok ? "Reloaded and carried " + baker.lastLayerCount + " layer(s) over - " + Mathf.RoundToInt(baker.lastMatchFraction * 100f) + "% of the new surface matched."
                  : "Reloaded, but the painting could not be carried over: " + reason);
    }

    void Finish(string message)
    {
        transferPending = false;
        reloading = false;
        // The captured layer images are released whether the transfer succeeded, failed or timed
        // out.
        if (snapshot != null) snapshot.Release();
        lastResult = message;
        Say(message);
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
