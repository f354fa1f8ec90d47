using System;
using UnityEngine;

// Shows the Freeze Watertight pipeline in the shared task progress
// window (TaskProgressWindow). The freezer reports its own stages
// (solid, load, carry); the UV unwrap controller's flow stages drive
// the rest. The window closes once nothing in the pipeline is running
// any more.
public class FreezeWatertightProgress : MonoBehaviour
{
    public const string Job = "freeze-watertight";

    // The window's segments, in pipeline order.
    public static readonly string[] StageIds = {
        "solid", "load", "carry", "unwrap", "save", "reload", "transfer" };

    public static readonly string[] StageLabels = {
        "Closing the sheet into a solid",
        "Loading the solid model",
        "Carrying the paint layers across",
        "Rebuilding the UVs",
        "Writing the new model file",
        "Reloading the saved model",
        "Moving the paint onto the new UVs" };

    // Opening estimates in seconds per unit, index-aligned with StageIds.
    public static readonly float[] DefaultSecondsPerUnit = {
        0.3f, 2.5f, 1f, 12f, 2.5f, 3f, 3f };

    public TaskProgressWindow window;     // null = find on demand
    public LightMeshFreezer freezer;
    public UVUnwrapController uvController;
    public UVUnwrapBaker baker;           // null = no live unwrap progress

    [NonSerialized] public bool active;
    [NonSerialized] public string lastStage = "";
    [NonSerialized] public bool reachedDone;
    [NonSerialized] public int frontTriangles; // what it was estimated from

    public int framesActive;

    // Opens the window. The triangle count sizes the opening estimates.
    public void Begin(int triangles)
    {
        // Without a window the pipeline runs with no progress shown and active stays false.
        if (window == null)
            window = TaskProgressWindow.Find();
        if (window == null)
            return;
        // A run still active is closed as not completed before the new one starts.
        if (active)
            Finish(false);

        frontTriangles = triangles;

        // Every stage starts from the same scale factor, taken from the
        // triangle count and floored at 0.05.
        float factor = Mathf.Max(0.05f, triangles / 100000f);
        float[] seeds = new float[StageIds.Length];
        for (int i = 0; i < seeds.Length; i++)

            seeds[i] = factor;

        window.Begin(
            Job,
            "Freezing Watertight",
            "Closing the LightMesh into a solid (" +
                triangles.ToString("N0") + " triangles) and rebuilding its UVs.",
            StageIds, StageLabels, DefaultSecondsPerUnit, seeds);
        active = true;
        reachedDone = false;
        lastStage = "";
        framesActive = 0;

        if (uvController != null)
        {
            // The handler is removed before adding it, so repeated Begin calls never subscribe it
            // twice.
            uvController.onFlowStage -= OnFlowStage;
            uvController.onFlowStage += OnFlowStage;
        }
    }

    // Called by the freezer at each of its own stages.
    public void FreezerStage(string id)
    {
        if (!active || window == null)
            return;
        lastStage = id;
        window.Stage(id);
    }

    // Stops watching and closes the window as not completed.
    public void Abort()
    {
        if (active)
            Finish(false);
    }

    // UVUnwrapController.onFlowStage: options pauses the window, unwrap
    // shows the baker's live progress and offers its cancel,
    // save/reload/transfer advance the stage line, done marks success.
    private void OnFlowStage(string id)
    {
        if (!active || window == null)
            return;
        lastStage = id;

        switch (id)
        {
            case "options":
                // Waiting on the user is not counted as progress.
                window.Pause("Waiting for your UV choices");
                break;

            case "unwrap":
                window.Resume();
                window.Stage("unwrap");
                // This window reports the unwrap, so the controller's own
                // overlay stays hidden.
                if (uvController != null)
                    uvController.suppressOwnProgressOverlay = true;
                if (baker != null)
                {
                    UVUnwrapBaker b = baker;
                    // The baker is captured so the window's callbacks keep pointing at it; a baker
                    // that is no longer running reports full progress.
                    window.liveSource = () => b.isRunning ? b.progress01 : 1f;
                    window.detailSource = () => b.progressLabel;
                    window.SetCancel(() => b.Cancel());
                }
                break;

            case "save":
            case "reload":
            case "transfer":
                // Later stages have no live progress or cancel, so the baker's hooks are cleared
                // before the stage moves on.
                window.liveSource = null;
                window.detailSource = null;
                window.SetCancel(null);
                window.Live(-1f);
                window.Detail("");
                window.Stage(id);
                break;

            case "done":
                // Only a run that reaches done is closed as a success by Update.
                reachedDone = true;
                break;
        }
    }

    // Closes the window once the freezer, the UV dialogs and the baker
    // are all idle, giving the stages a few frames to start first.
    private void Update()
    {
        if (!active)
            return;

        framesActive++;
        // The first frames are skipped so the pipeline can set its running flags before idleness
        // would close the window at once.
        if (framesActive < 3)
            return;

        bool holding =
            (freezer != null && freezer.running)
            || (uvController != null
                && (uvController.IsConfirmOpen()
                    || uvController.IsTransferPending()))
            || (baker != null && baker.isRunning);
        if (holding)
            return;

        Finish(reachedDone);
    }

    private void Finish(bool ok)
    {
        active = false;

        if (uvController != null)
        {
            uvController.onFlowStage -= OnFlowStage;
            uvController.suppressOwnProgressOverlay = false;
        }
        // The window is shared, so it is closed only while it still shows this job.
        if (window != null && window.IsActive() && window.job == Job)
            window.End(ok);
    }

    private void OnDestroy()
    {
        if (uvController != null)
            uvController.onFlowStage -= OnFlowStage;
    }
}
