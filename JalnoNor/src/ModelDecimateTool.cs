using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

// Model > Decimate: one click on a part removes every edge loop that can be removed without changing the shape
// (and, if Keep texture alignment is on, without moving the painted texture), over and over until no loop can
// go anymore. The loop removal itself is done by LosslessLoopDissolver, with a tolerance that can be widened
// a little from 0.
//
// The click is read-only until the first removal, and every refusal says why: ghosted faces, a part that
// cannot be edited, a skinned mesh, and no mesh filter are left exactly as they were. One Decimate is one
// undo step - Ctrl+Z puts the whole thing back.
//
// A large body can take a while: because of that the decimation runs on a worker thread
// (LosslessLoopDissolver.Run), a small window with a stage bar, a live message under it, and a cancel button
// pop up after a short delay, and the Unity side applies the finished result.
public class ModelDecimateTool : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;

    // Removal, edit/block and undo ride on PolyShave's ExternalEdit/ExternalCommit/ExternalCancel surface.
    public DecimateBrushTool polyShave;

    // The floating option bar (ModelDecimateOptionBar). Visible only while this mode is active.
    public ModelDecimateOptionBar optionBar;

    // Angle tolerance in degrees, and its allowed range.
    public float angleTolDeg = 0.5f;
    public float minAngleTol = 0.05f;
    public float maxAngleTol = 30f;
    public bool keepUv = true;            // keep the painted texture in place
    public float uvTol = 0.0005f;
    public float maxMaxErrorPct = 10f;
    public float maxBendDeg = 45f;        // the most a corner may bend
    public float uvRelTolCurved = 0.03f;  // relative keep-UV tolerance where the surface really is curved
    public int maxPasses = 64;
    public bool partialLoops = true;      // also remove loops that stop at a pole

    // Whole-body tolerance, as a % of each part's size. 0 (the default) allows no movement.
    public float maxErrorPct = 0f;
    public const string PrefAngle = "smp.modeldecimate.angle", PrefKeepUv = "smp.modeldecimate.keepuv", PrefMaxError = "smp.modeldecimate.maxerr", PrefPartial = "smp.modeldecimate.partial";

    public bool active;
    public int runs, lastLoops, lastQuadsIn, lastQuadsOut, lastTrisBefore, lastTrisAfter;
    public float lastMs, lastMaxErrorLocal;
    public string lastPartName = "";
    public string lastReport = "";

    // --- threaded run + progress window --------------------------------------------------------------------------
    // threaded = the dissolver runs on a worker thread and the main thread keeps drawing (and can Cancel).
    // If the worker does not finish within windowDelaySeconds, a small window pops up with a bar, a live
    // message and a Cancel button.
    public TaskProgressWindow progress;
    public bool threaded = true;
    public float windowDelaySeconds = 0.3f;
    public const string ProgressJob = "modeldecimate";
    public bool running;
    /// <summary>
    /// This is static, so other code can see that some decimation is in flight without a reference
    /// to this instance; OnDestroy clears it.
    /// </summary>
    public static bool anyRunning;          // any tool's decimation in flight
    public float runElapsed;                // seconds since the click
    public string runDetail = "";
    public bool windowOpen;                 // the progress window is up for the current run
    private float runStartTime;
    private float runSize;                  // diagonal of the mesh bounds for the current run
    private MeshFilter runFilter;
    private Thread worker;
    /// <summary>
    /// The main thread reads this flag every frame while the worker writes it, so it must not be
    /// cached.
    /// </summary>
    private volatile bool workerDone;
    private int workerLoops;
    private string workerWhy = "";
    private Exception workerError;
    private static readonly string[] PhaseNames = { "flat loops", "flat loops that stop at a pole", "curved loops", "curved loops that stop at a pole" };

    private void Awake()
    {
        // Stored preferences are clamped again, so a value saved under other limits cannot go out
        // of range.
        angleTolDeg = Mathf.Clamp(PlayerPrefs.GetFloat(PrefAngle, angleTolDeg), minAngleTol, maxAngleTol);
        keepUv = PlayerPrefs.GetInt(PrefKeepUv, 1) == 1;
        maxErrorPct = Mathf.Clamp(PlayerPrefs.GetFloat(PrefMaxError, maxErrorPct), 0f, maxMaxErrorPct);
        partialLoops = PlayerPrefs.GetInt(PrefPartial, 1) == 1;
    }

    // A scene change or mode switch must not leave the worker editing a mesh nobody reads anymore.
    private void OnDestroy()
    {
        // Raising the flag stops the worker at its next pass instead of letting it keep editing.
        if (running) LosslessLoopDissolver.cancelRequested = true;
        anyRunning = false;
    }

    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.modelDecimateActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (on)
            Say("Decimate: click a part - every edge loop that can go without changing the shape is removed, as many times as it takes. Ctrl+Z undoes it.");
    }

    public void SetAngleTol(float deg)
    {
        // Rounding to two decimals keeps the saved and shown value steady, e.g. 0.456 becomes
        // 0.46, and it is then clamped to the allowed range.
        angleTolDeg = Mathf.Clamp(Mathf.Round(deg * 100f) / 100f, minAngleTol, maxAngleTol); // stable display value
        PlayerPrefs.SetFloat(PrefAngle, angleTolDeg);
    }

    public void SetMaxErrorPct(float pct)
    {
        // This uses the same rounding as the angle, with 0 as the floor meaning no movement.
        maxErrorPct = Mathf.Clamp(Mathf.Round(pct * 100f) / 100f, 0f, maxMaxErrorPct); // stable display value
        PlayerPrefs.SetFloat(PrefMaxError, maxErrorPct);
    }

    // Mesh triangles: index counts over all sub-meshes / 3 (read-only, no readability needed).
    public static int MeshTris(Mesh m)
    {
        if (m == null) return 0;
        // The index counts are summed in a long so that many large sub-meshes cannot overflow
        // before the division by 3.
        long n = 0;
        for (int i = 0; i < m.subMeshCount; i++) n += m.GetIndexCount(i);
        return (int)(n / 3);
    }

    // Value-change setter for the option bar's Partial switch; the preference is saved right away.
    public void SetPartialLoops(bool on)
    {
        partialLoops = on;
        PlayerPrefs.SetInt(PrefPartial, on ? 1 : 0);
    }

    public void SetKeepUv(bool on)
    {
        keepUv = on;
        PlayerPrefs.SetInt(PrefKeepUv, on ? 1 : 0);
    }

    public bool CanEditNow()
    {
        return polyShave != null && polyShave.CanShaveNow();
    }

    private void Update()
    {
        // Polling comes before the active check, so a run that started in this mode still finishes
        // and commits or cancels after the mode is switched off.
        if (running) { PollRun(); return; }

        if (!active) return;
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return;
        if (!PointerInput.HasDevice() || !PointerInput.WasPressedThisFrame()) return;

        if (!CanEditNow()) { Say("Decimate: load a model first."); return; }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        Vector2 mousePos = PointerInput.Position();

        // Clicks that belong to camera navigation or the orbit control area must not start a
        // decimation.
        if (orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav)) return;
        if (orbitCamera != null && orbitCamera.IsInMagicArea(mousePos)) return;
        if (IsPointerOverUI(mousePos)) return;

        Ray ray = viewCamera.ScreenPointToRay(new Vector3(mousePos.x, mousePos.y, 0f));
        // Only layers that painting can hit are considered, so helper objects are never picked.
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
            return;
        if (hit.collider == null) return;

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        // Without a MeshFilter there is nothing to edit. Only the skinned case gets a message;
        // other colliders are ignored silently.
        if (mf == null)
        {
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null)
                Say("Decimate works on static meshes - this part is skinned (animated), so it is left alone.");
            return;
        }

        // Refuse up front if the click touches ghosted faces - before anything is changed - and say why.
        if (MeshGhoster.ToolBlockedAt(hit.point, MeshGhoster.ClickReach(hit.collider.bounds)))
        {
            Say("Decimate: that spot touches ghosted faces - nothing changed. Click away from the ghost, or show it first.");
            return;
        }

        if (threaded)
        {
            RunOnThreaded(mf);
            return;
        }
        RunOn(mf);
    }

    // Synchronous path (no window, no cancel) - the threaded runs reuse ONLY its Prepare/Finish parts.
    // NOTE: Finish() commits an ExternalEdit frame - call it ONLY for a real click from Update(), never mid-stroke.
    public int RunOn(MeshFilter mf)
    {
        DecimateMeshEdit edit;
        if (!Prepare(mf, out edit)) return -1;

        string why;
        int loops = LosslessLoopDissolver.Run(edit, out why);
        return Finish(mf, loops, why);
    }

    // Starts the threaded decimation for one mesh. One at a time: a click while one runs is rejected.
    // Progress comes from LosslessLoopDissolver.prog* (written by the worker, read by PollRun), results from
    // the static lastX fields after it ends.
    // Returns false if the run could not start at all (nothing was written yet, same as Prepare failing).
    // NOTE: Finish() commits an ExternalEdit frame - only the Update() click path calls this.
    public bool RunOnThreaded(MeshFilter mf)
    {
        // Only one run at a time; the mesh being decimated is still open as an edit.
        if (running) { Say("Decimate: already working on " + lastPartName + " - wait for it, or press Cancel."); return false; }

        DecimateMeshEdit edit;
        if (!Prepare(mf, out edit)) return false;

        runFilter = mf;
        running = true;
        anyRunning = true;
        windowOpen = false; // the window pops up only after windowDelaySeconds (quick runs finish without it)
        runElapsed = 0f;
        runDetail = "";
        workerDone = false;
        workerLoops = 0;
        workerWhy = "";
        workerError = null;
        // Clear any cancel left from an earlier run before the worker starts, or the new run would
        // stop at its first pass.
        LosslessLoopDissolver.cancelRequested = false;

        // The lambda reads this local copy, so the worker always gets the edit that Prepare
        // returned for this click.
        DecimateMeshEdit captured = edit;
        worker = new Thread(() =>
        {
            try
            {
                string why;
                workerLoops = LosslessLoopDissolver.Run(captured, out why);
                workerWhy = why;
            }
            catch (Exception e)
            {
                workerError = e;
            }
            finally
            {
                // This is set in finally, so a worker that throws still ends the run; otherwise
                // PollRun would wait forever and running would stay true.
                workerDone = true;
            }
        });
        // As a background thread, the worker does not keep the process alive if the app quits
        // mid-run.
        worker.IsBackground = true;
        worker.Name = "ModelDecimate";
        worker.Start();
        return true;
    }

    // --- progress window ------------------------------------------------------------------------------------------
    // Runs on the main thread every frame while a run is in flight: tick the window clock, pop the window up
    // after the delay, and when the worker finishes, apply its result (or report the failure if the worker threw).
    private void PollRun()
    {
        runElapsed = Time.realtimeSinceStartup - runStartTime;
        runDetail = ProgressDetail();

        if (!workerDone)
        {
            // The window opens only once per run, after the delay, so quick runs never flash it.
            if (!windowOpen && runElapsed >= windowDelaySeconds)
                OpenWindow();
            return;
        }

        // The run state is cleared before Finish and the failure paths, so a Say or Report that
        // triggers another click sees no run in flight.
        worker = null;
        running = false;
        anyRunning = false;

        if (workerError != null)
        {
            // The worker threw: drop the edit so the mesh is left as it was.
            Debug.LogError("[ModelDecimate] worker failed: " + workerError);
            polyShave.ExternalCancel();
            CloseWindow(false);
            Say("Decimate: something went wrong on " + lastPartName + " - nothing was changed. (" + workerError.Message + ")");
            Report("error " + workerError.GetType().Name + ": " + workerError.Message);
            return;
        }

        if (LosslessLoopDissolver.lastCancelled)
        {
            // Cancelled: drop the edit, nothing is committed.
            polyShave.ExternalCancel();
            // A cancelled run leaves the mesh untouched, so the after-count equals the
            // before-count in the report.
            lastTrisAfter = lastTrisBefore;
            lastMs = runElapsed * 1000f;
            CloseWindow(false);
            Say("Decimate: cancelled on " + lastPartName + " - nothing was changed.");
            Report("cancelled");
            return;
        }

        // Tell the window the Unity-thread part starts.
        if (windowOpen && workerLoops > 0 && progress != null)
        {
            // Once the worker is done, Cancel is removed; the write step is applied in one piece.
            progress.SetCancel(null); // no reason to cancel a finished worker
            progress.Stage("write", "Writing " + workerLoops.ToString("N0") + " removed loops into the mesh (undo step, wireframe, paint copy)");
        }

        // Finish runs here on the main thread because it commits through PolyShave and reads
        // mf.sharedMesh; the worker only produced the loop count and reason.
        Finish(runFilter, workerLoops, workerWhy);
        CloseWindow(true);
        runFilter = null;
    }

    // Overall run progress, 0..1. Each phase is one unit; within a phase the share grows with the passes and
    // the position in the edge list, approaching the end of the unit without reaching it.
    public float ProgressFraction()
    {
        // The unit count must match the mapping below, or the bar would stop at half or run past
        // the step count.
        int units = partialLoops ? 4 : 2;
        int phase = LosslessLoopDissolver.progPhase;
        // With partial loops off, only phases 0 and 2 run. Phase 2 therefore counts as the second
        // of two units, and phases 1 and 3 never add a unit.
        int doneUnits = partialLoops ? phase : (phase >= 2 ? 1 : 0);
        int total = LosslessLoopDissolver.progEdgeTotal;
        float iter = total > 0 ? Mathf.Clamp01(LosslessLoopDissolver.progEdge / (float)total) : 0f;
        // Each pass plus the edge-list position counts as x, and the unit share is 1 - 1/(1 +
        // 0.5x), which never reaches 1. For example, x = 0.5 gives 0.2, x = 2 gives 0.5 and x = 6
        // gives 0.75, so the bar keeps creeping up without ever claiming a phase is done.
        float unitFrac = 1 - 1 / (1 + 0.5f * (LosslessLoopDissolver.progPassInPhase + iter));
        return Mathf.Clamp01((doneUnits + unitFrac) / units);
    }

    // The live message under the bar: which phase, which pass, and the worklist account.
    public string ProgressDetail()
    {
        int phase = Mathf.Clamp(LosslessLoopDissolver.progPhase, 0, 3);
        int totalPhases = partialLoops ? 4 : 2;
        // This uses the same phase-to-step mapping as ProgressFraction, so with partial loops off
        // the curved phase reads as "Step 2 of 2".
        int stepNumber = (partialLoops ? phase : (phase >= 2 ? 1 : 0)) + 1;
        return "Step " + stepNumber + " of " + totalPhases + ": " + PhaseNames[phase] + " - pass " + (LosslessLoopDissolver.progPassInPhase + 1)
            + ", " + LosslessLoopDissolver.progLoops.ToString("N0") + " loops removed so far (edge " + LosslessLoopDissolver.progEdge.ToString("N0")
            + " of " + LosslessLoopDissolver.progEdgeTotal.ToString("N0") + ")";
    }

    private void OpenWindow()
    {
        if (progress == null) progress = TaskProgressWindow.Find();
        if (progress == null) return;
        // The stage weight is about one unit per thousand triangles, e.g. 12,000 triangles gives
        // 12, with a floor of 0.05 for tiny parts.
        float tris = Mathf.Max(0.05f, lastTrisBefore / 1000f); // rough compute guess; the bar is live
        progress.Begin(ProgressJob, "Decimating " + lastPartName,
            lastTrisBefore.ToString("N0") + " triangles. Removing every edge loop that can go"
            + (maxErrorPct > 0f ? " within Max Error " + maxErrorPct.ToString("F2") + "%" : " without changing the shape") + ".",
            new[] { "dissolve", "write" },
            new[] { "Finding and removing edge loops", "Writing the mesh" },
            new[] { 0.05f, 0.01f },
            new[] { tris, tris });
        progress.Stage("dissolve");
        // The window pulls the fraction and the message each frame, reading the dissolver's prog*
        // fields while the worker writes them.
        progress.liveSource = ProgressFraction;       // bar live: the whole-dissolve fraction from the worklist account
        progress.detailSource = ProgressDetail;       // message under the bar: phase, pass, worklist account
        progress.SetCancel(RequestCancel);            // flag raised: the worker stops at the next pass
        windowOpen = true;
    }

    private void CloseWindow(bool ok)
    {
        // If the window never opened, because the run finished within the delay or no window was
        // found, there is nothing to end; only the flag is reset.
        if (!windowOpen || progress == null) { windowOpen = false; return; }
        progress.End(ok);
        windowOpen = false;
    }

    // Flag the worker to stop (also wired to the window's Cancel button).
    public void RequestCancel()
    {
        // A cancel with no run in flight would leave the flag raised, and it would then stop the
        // next run at once if it were not reset at start.
        if (!running) return;
        LosslessLoopDissolver.cancelRequested = true;
        if (progress != null) progress.Detail("Stopping...");
    }

    // Read-only setup shared by the synchronous and the threaded run: opens the edit on PolyShave, turns the
    // bounds-% setting into a part-local tolerance and hands the settings to the dissolver.
    // A refusal from ExternalEdit comes back as null + its lastRefusal.
    private bool Prepare(MeshFilter mf, out DecimateMeshEdit edit)
    {
        edit = null;
        if (mf == null || polyShave == null) return false;
        // Refuse while PolyShave still has a stroke, an apply or collider bakes pending; opening
        // an edit then would overlap them.
        if (polyShave.strokeActive || polyShave.applying || polyShave.pendingColliderBakes > 0)
        {
            Say("Decimate: still settling the last change - try again in a moment.");
            return false;
        }

        lastPartName = mf.name;
        runStartTime = Time.realtimeSinceStartup;
        edit = polyShave.ExternalEdit(mf);
        // A refused edit is still cancelled, so no half-opened edit frame is left behind for the
        // next click.
        if (edit == null)
        {
            // Refused: make sure nothing of the edit stays open, say why and leave the editor be.
            polyShave.ExternalCancel();
            Say("Decimate: this part cannot be changed right now (ghosted or unreadable).");
            Report("refused by PolyShave's edit lastRefusal='" + polyShave.lastRefusal + "'");
            return false;
        }

        lastTrisBefore = MeshTris(mf.sharedMesh);
        // A missing mesh gives size 0, which makes the tolerance 0 and makes the report show "0%".
        runSize = mf.sharedMesh != null ? mf.sharedMesh.bounds.size.magnitude : 0f;
        // The tolerance is a % of the bounds diagonal in the part's local units. For example, a
        // diagonal of 2.0 at 0.5% gives 0.01.
        lastMaxErrorLocal = runSize * maxErrorPct / 100f;

        LosslessLoopDissolver.maxError = lastMaxErrorLocal;
        // Allowed bend = max(maxBendDeg, the chosen tolerance + 5°)
        LosslessLoopDissolver.maxBendDeg = Mathf.Max(maxBendDeg, angleTolDeg + 5f);
        LosslessLoopDissolver.uvRelTolCurved = uvRelTolCurved;
        LosslessLoopDissolver.partialLoops = partialLoops;
        LosslessLoopDissolver.angleTolDeg = angleTolDeg;
        LosslessLoopDissolver.checkUv = keepUv;
        LosslessLoopDissolver.uvTol = uvTol;
        LosslessLoopDissolver.maxPasses = maxPasses;
        return true;
    }

    // Apply a run's result to the mesh owner (ONE ExternalCommit = one undo record).
    // Called after a synchronous Run() or once a threaded run finished - same semantics either way.
    private int Finish(MeshFilter mf, int loops, string why)
    {
        lastLoops = loops;
        lastQuadsIn = LosslessLoopDissolver.lastQuadsIn;
        lastQuadsOut = LosslessLoopDissolver.lastQuadsOut;
        // Nothing was removed, so the edit is dropped and no undo record is made; the before and
        // after counts stay equal.
        if (loops <= 0)
        {
            polyShave.ExternalCancel(); // nothing removed: drop what we prepped - no record
            lastTrisAfter = lastTrisBefore;
            lastMs = (Time.realtimeSinceStartup - runStartTime) * 1000f;
            Say("Decimate: nothing on " + mf.name + " can go without changing its shape - " + why + ".");
            Report("none: " + why);
            return 0;
        }

        // A single commit covers every loop removed in all passes, so one Ctrl+Z restores the
        // whole run.
        polyShave.ExternalCommit();
        lastTrisAfter = MeshTris(mf.sharedMesh);
        lastMs = (Time.realtimeSinceStartup - runStartTime) * 1000f;
        runs++;
        float size = runSize;
        // Percent of triangles removed, rounded. For example, 1000 -> 600 gives 40; it is 0 when
        // the mesh had no triangles, to avoid dividing by zero.
        int pct = lastTrisBefore > 0 ? Mathf.RoundToInt(100f * (lastTrisBefore - lastTrisAfter) / lastTrisBefore) : 0;
        Say("Decimate: " + mf.name + " " + lastTrisBefore.ToString("N0") + " -> " + lastTrisAfter.ToString("N0")
            + " triangles (-" + pct + "%), " + loops.ToString("N0") + " edge loop" + (loops == 1 ? "" : "s")
            + (LosslessLoopDissolver.lastLossy > 0
                ? " removed (" + LosslessLoopDissolver.lastLossy.ToString("N0") + " on curves, the shape moved at most "
                    + (size > 0f ? (100f * LosslessLoopDissolver.lastWorstError / size).ToString("F2") : "0") + "% of the part's size)"
                : " removed with no change to the shape" + (keepUv ? " or the texture" : ""))
            + (LosslessLoopDissolver.lastFiveSided > 0
                ? "; " + LosslessLoopDissolver.lastFiveSided.ToString("N0") + " loops stopped at a pole with a 5-sided face (purple in Color Wireframe)"
                : "")
            + ". Click again to go further, Ctrl+Z undoes it.");
        Report("done");
        return loops;
    }

    private void Report(string what)
    {
        lastReport = what;
        Debug.Log("[ModelDecimate] " + what + " part=" + lastPartName
            + " tris=" + lastTrisBefore + "->" + lastTrisAfter + " quads=" + LosslessLoopDissolver.lastQuadsIn + "->" + LosslessLoopDissolver.lastQuadsOut
            + " loops=" + LosslessLoopDissolver.lastLoops + " passes=" + LosslessLoopDissolver.lastPasses + " pointsRemoved=" + LosslessLoopDissolver.lastPointsRemoved
            + " phases=" + LosslessLoopDissolver.lastPhaseLoops[0] + "/" + LosslessLoopDissolver.lastPhaseLoops[1] + "/" + LosslessLoopDissolver.lastPhaseLoops[2] + "/" + LosslessLoopDissolver.lastPhaseLoops[3]
            + " fiveSidedOn=" + partialLoops
            + " partialPass=" + LosslessLoopDissolver.lastPartialPhaseRan + " partialSeen=" + LosslessLoopDissolver.lastPartialSeen
            + " partialUv=" + LosslessLoopDissolver.lastPartialRefusedUv + " partialBent=" + LosslessLoopDissolver.lastPartialRefusedBent
            + " partial=" + LosslessLoopDissolver.lastPartial
            + " fiveSided=" + LosslessLoopDissolver.lastFiveSided
            + " lossy=" + LosslessLoopDissolver.lastLossy + " worstErr=" + LosslessLoopDissolver.lastWorstError.ToString("G3")
            + " maxErr=" + lastMaxErrorLocal.ToString("G3") + " (" + maxErrorPct.ToString("F2") + "%)"
            + " loopsSeen=" + LosslessLoopDissolver.lastLoopsSeen + " endRefused=" + LosslessLoopDissolver.lastEndRefused
            + " [pole=" + LosslessLoopDissolver.lastEndPole + " foreign=" + LosslessLoopDissolver.lastEndForeign + " topo=" + LosslessLoopDissolver.lastEndTopo + " cross=" + LosslessLoopDissolver.lastEndCross + "]"
            + " bent=" + LosslessLoopDissolver.lastBentRefused
            + " uv=" + LosslessLoopDissolver.lastUvRefused
            + " clash=" + LosslessLoopDissolver.lastClashSkipped
            + " foreignPts=" + LosslessLoopDissolver.lastForeignPoints
            + " angle=" + angleTolDeg.ToString("F2") + " keepUv=" + keepUv
            + " dissolveMs=" + LosslessLoopDissolver.lastMs.ToString("F0") + " totalMs=" + lastMs.ToString("F0"));
    }

    private void Say(string msg)
    {
        if (statusBar != null)
            statusBar.SetStatus(msg);
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Screen coordinates start at the bottom while panel coordinates start at the top, so y is
        // flipped before the conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
