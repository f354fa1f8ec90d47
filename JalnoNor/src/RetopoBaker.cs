using System.IO;
using UnityEngine;
using TriLibCore.SFB;

// Turns the retopo cage into a real mesh, and hands the user a model they
// can paint.
//
// The path in is: save the cage beside the new model, write the cage as an
// .obj, load it back, make a UV set for it (UVUnwrapController), then
// ModelReloadTransferBaker carries the old model's paint across onto it.
//
// Loading the cage REPLACES the model in memory. So when the user has
// already painted, the paint is read out as a ModelSurfaceSnapshot BEFORE
// the load, and applied AFTER the unwrap, against whatever surface the load
// produced.
public class RetopoBaker : MonoBehaviour
{
    // The builder is resolved from the retopo tool when it is left unwired.
    public RetopoToolController retopoTool;
    public RetopoMeshBuilder builder;
    public AppManager appManager;
    public ModelImporter modelImporter;
    public UVUnwrapController unwrapController;
    public UVUnwrapBaker unwrapBaker;
    public PaintEngine paintEngine;
    public LayerManager layerManager;

    // Carries the user's paint from the model being replaced onto the one
    // loaded back, so the cage comes out paintable and already carrying their
    // work. Optional: with it off, or left unwired, the cage loads
    // paint-empty.
    public ModelSurfaceSnapshot snapshot;
    public ModelReloadTransferBaker transferBaker;

    // Saves the cage beside the baked model, so the user can load their old
    // model and carry on fixing the cage. Required: unwired, the bake is
    // refused.
    public RetopoSceneSaver sceneSaver;

    // Without `toolsPanel` wired the bake deactivates the retopo tool
    // directly instead of reselecting the brush.
    public ToolsPanel toolsPanel;
    public StatusBarController statusBar;

    // The save panel's suggested name.
    public string defaultModelName = "retopo_model";

    // The model that was being retopologised, recorded when the bake runs.
    public string sourceModelPath = "";

    // Kept for the log and for anything else that wants the last bake's path.
    public string lastBakedPath = "";

    // Path the cage was saved to beside the baked model, named in the
    // transfer report.
    public string lastCagePath = "";

    // Whether paint is carried onto the baked model at all. False bakes the
    // cage clean.
    public bool transferPaint = true;

    // Longest the transfer waits for the paint to become applicable - unwrap
    // and painting state - before giving up, because the unwrap failing must
    // not strand the user.
    public float transferTimeoutSeconds = 900f;

    // How the last transfer went.
    public string lastTransferResult = "";

    // Whether the baked cage is sent straight to the UV rebuild. Off loads
    // the cage and stops.
    public bool unwrapAfterLoad = true;

    public bool isBaking;
    bool waitingForLoad;

    public bool HasMesh
    {
        get
        {
            var b = ResolveBuilder();
            return b != null && b.FaceCount > 0;
        }
    }

    public void Bake()
    {
        // A second press while a bake is in flight is ignored, so only one load and one set of
        // handlers is ever pending.
        if (isBaking) return;

        var b = ResolveBuilder();
        if (b == null || b.FaceCount == 0)
        {
            Report("Nothing to bake yet - build at least one retopo face first.", true);
            return;
        }
        if (appManager == null || modelImporter == null)
        {
            Report("Bake is not available - the model loader is not wired.", true);
            return;
        }

        if (sceneSaver == null)
        {
            Report("Bake is not available - the cage saver is not wired, and baking without a way back is not something this button does.", true);
            return;
        }

        ItemWithStream saved = NativeDialogs.SaveFilePanel("Bake Retopo Into Model - name the new model", "", defaultModelName, "obj");
        // A null result or one without data is treated as the user cancelling; nothing has been
        // written yet at this point.
        if (saved == null || !saved.HasData) return;   // cancelled
        string chosen = SaveFileExtension.Ensure(saved.Name, "obj");
        // The cage path is derived from the chosen model name, so the cage always sits beside the
        // model it belongs to.
        string cagePath = RetopoSceneFile.BesideModel(chosen);

        // Save the cage FIRST and refuse the bake if that fails, so the user
        // is never left with a model and nothing to fix it with.
        if (!sceneSaver.SaveTo(cagePath, false))
        {
            Report("Bake stopped: the retopo cage could not be saved to " + System.IO.Path.GetFileName(cagePath) +
                " (" + RetopoSceneFile.LastError + "). Nothing was changed - your cage and your model are as they were.", true);
            return;
        }
        // Recorded only after a successful save, so the transfer report never names a cage that
        // was not written.
        lastCagePath = cagePath;

        // With no tool wired the cage is written with no offset along the normals.
        float normalOffset = retopoTool != null ? retopoTool.normalOffset : 0f;
        if (!RetopoObjWriter.Write(b, normalOffset, chosen))
        {
            Report("Bake failed - " + RetopoObjWriter.LastError, true);
            return;
        }
        lastBakedPath = chosen;
        // Read before the load, because the load replaces the importer's current model and path.
        sourceModelPath = modelImporter.currentFilePath;

        // Grab the paint OFF the model being replaced before it disappears.
        CaptureSourcePaint();

        // Leave the retopo tool so nothing is left active over the model the
        // user is about to come back to.
        if (toolsPanel != null) toolsPanel.SelectBrush();
        else if (retopoTool != null) retopoTool.SetActive(false);

        // Set before subscribing and loading, so a load event raised during LoadModelFromPath is
        // not dropped by the isBaking check in the handlers.
        isBaking = true;

        // The guard stops the handlers being added twice when an earlier bake never unsubscribed.
        if (!waitingForLoad)
        {
            modelImporter.OnModelLoaded += HandleModelLoaded;
            modelImporter.OnModelError += HandleModelError;
            waitingForLoad = true;
        }

        Report(
            "Baking retopo cage: " + b.VertexCount + " points, " + RetopoObjWriter.LastTriangleCount +
            " tris, " + RetopoObjWriter.LastQuadCount + " quads. Cage saved as " +
            System.IO.Path.GetFileName(cagePath) + ". " +
            "Loading it as the model" + (haveSnapshot ? " and keeping your paint..." : "...")
        );

        // Load through ModelImporter directly without the resolution prompt.
        appManager.askResolutionOnNextLoad = false;
        // The handlers above must already be subscribed when this runs, or a load that finishes at
        // once would be missed.
        appManager.LoadModelFromPath(chosen);
    }

    void HandleModelLoaded(GameObject model)
    {
        // Loads not started by a bake fire the same events; they are ignored here.
        if (!isBaking) return;
        // Unsubscribing before anything else makes the handler run once per bake, even if a later
        // step reports an error.
        Unsubscribe();
        isBaking = false;

        if (!unwrapAfterLoad)
        {
            ClearSnapshot();
            Report("Retopo cage loaded. It has no UVs yet - Rebuild UVs when you are ready.");
            return;
        }
        if (unwrapController == null)
        {
            ClearSnapshot();
            Report("Retopo cage loaded, but the UV rebuild is not wired - run Rebuild UVs by hand to make it paintable.", true);
            return;
        }

        if (haveSnapshot)
        {
            // The transfer is left to Update rather than run here, because the unwrap started
            // below has not finished yet.
            transferPending = true;
            // Starts the timeout clock; Update keeps pushing it forward while the unwrap is busy.
            pendingSince = Time.unscaledTime;
        }

        Report("Retopo cage loaded. Unwrapping it so it can be painted...");
        // Started after transferPending is set, so the first busy frame of the unwrap is seen by
        // Update.
        unwrapController.BeginFlow();
    }

    void HandleModelError(string message)
    {
        if (!isBaking) return;
        Unsubscribe();
        isBaking = false;
        // A failed load leaves nothing to apply the paint to, so the captured paint is released.
        ClearSnapshot();
        Report("Bake failed to load the cage: " + message, true);
    }

    // ------------------------------------------------------------------
    // Paint carry-over
    // ------------------------------------------------------------------

    // Reads the paint off the model the bake is about to replace. A
    // no-capture result with a reason is logged, not hidden.
    public void CaptureSourcePaint()
    {
        // Cleared first so every early return below leaves no stale capture or pending transfer
        // from an earlier bake.
        haveSnapshot = false;
        transferPending = false;
        lastTransferResult = "";

        if (!transferPaint) return;
        if (snapshot == null || transferBaker == null) return;

        if (paintEngine == null || layerManager == null) return;
        if (!layerManager.HasLayers()) return;
        // Also relies on modelImporter being non-null, which Bake checks before calling this.
        if (modelImporter.currentModel == null) return;

        string reason;
        haveSnapshot = snapshot.Capture(paintEngine, layerManager, modelImporter.currentModel, sourceModelPath, out reason);
        if (!haveSnapshot && !string.IsNullOrEmpty(reason))
            Debug.Log("[RetopoBaker] No paint carried over: " + reason);
    }

    // The transfer waits for the unwrap to finish (UVUnwrapBaker.isRunning to
    // fall) and for the app to be back in Painting with layers, submeshes and
    // a model present. The timeout runs from the last busy frame.
    bool transferPending;
    bool haveSnapshot;
    float pendingSince;

    void Update()
    {
        if (!transferPending) return;

        bool unwrapBusy = unwrapBaker != null && unwrapBaker.isRunning;
        // While the load is still in flight the model is not yet the baked cage, so the transfer
        // waits.
        bool loadBusy = isBaking;
        if (unwrapBusy || loadBusy)
        {
            pendingSince = Time.unscaledTime;
            return;
        }

        // Measured from the last busy frame: 900 s by default means the app must sit idle but
        // unready for fifteen minutes before giving up.
        if (Time.unscaledTime - pendingSince > transferTimeoutSeconds)
        {
            transferPending = false;
            ClearSnapshot();
            Report("The baked cage did not become paintable, so the paint was not carried over. The original model and its layers were not touched.", true);
            return;
        }

        // Each unmet condition simply waits for a later frame; only the timeout above ends the
        // wait.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (layerManager == null || !layerManager.HasLayers()) return;
        if (paintEngine == null || paintEngine.GetSubmeshCount() <= 0) return;
        if (modelImporter == null || modelImporter.currentModel == null) return;

        RunTransfer();
    }

    void RunTransfer()
    {
        // Cleared first so Update never calls this twice for one bake, whatever the outcome.
        transferPending = false;
        if (transferBaker == null || snapshot == null || !snapshot.hasCapture)
        {
            ClearSnapshot();
            return;
        }

        string reason;
        bool ok = transferBaker.TransferOntoCurrentModel(snapshot, modelImporter.currentModel, out reason);

        if (ok)
        {
            // A match fraction of 0.834 reports as 83%.
            int pct = Mathf.RoundToInt(transferBaker.lastMatchFraction * 100f);
            int layerCount = transferBaker.lastLayerCount;
            lastTransferResult =
                "Baked the retopo cage and carried " + layerCount + " layer" + (layerCount == 1 ? "" : "s") +
                " over - " + pct + "% of the cage matched the old surface. " +
                "Anything unmatched is left clear. The cage is saved as " + System.IO.Path.GetFileName(lastCagePath) +
                " if you need to load your old model and carry on fixing it.";
        }
        else
        {
            lastTransferResult =
                "Baked the retopo cage, but the paint could not be carried over: " + reason +
                " The original model and its layers were not touched, and the cage is saved as " +
                System.IO.Path.GetFileName(lastCagePath) + ".";
        }

        Report(lastTransferResult, !ok);
        ClearSnapshot();
    }

    void ClearSnapshot()
    {
        haveSnapshot = false;
        transferPending = false;
        // Releases the captured paint on every exit path, success or not.
        if (snapshot != null) snapshot.Release();
    }

    void Unsubscribe()
    {
        // Resets the flag even when the importer is gone, so a later bake subscribes afresh.
        if (!waitingForLoad || modelImporter == null) { waitingForLoad = false; return; }
        modelImporter.OnModelLoaded -= HandleModelLoaded;
        modelImporter.OnModelError -= HandleModelError;
        waitingForLoad = false;
    }

    /// <summary>
    /// Disabling mid-bake drops the handlers and the capture, so a later load does not run a
    /// half-finished bake.
    /// </summary>
    void OnDisable()
    {
        Unsubscribe();
        isBaking = false;
        ClearSnapshot();
    }

    RetopoMeshBuilder ResolveBuilder()
    {
        if (builder != null) return builder;
        // Cached on first use, so a builder wired later on the tool is not picked up once one is
        // held.
        if (retopoTool != null) builder = retopoTool.builder;
        return builder;
    }

    void Report(string message, bool isError = false)
    {
        if (isError) Debug.LogWarning("[RetopoBaker] " + message);
        else Debug.Log("[RetopoBaker] " + message);

        if (statusBar != null) statusBar.SetStatus(message);
    }
}
