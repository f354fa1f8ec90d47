/*
 * Prepares the loaded model for printing by cutting its static meshes along evenly spaced planes,
 * laying the pieces flat on a virtual bed, or both. Begin collects each visible, readable mesh,
 * captures its full surface, moves the vertices into a bed space, and hands the result to a
 * PrintSliceJob that runs on a background thread. Update polls that thread every frame. When it
 * finishes, Finish maps the output back into each mesh's local space, writes it, adds an undo step
 * and keeps a record per mesh for the next run. The four run lists are parallel to job.parts and
 * must stay aligned from Begin to Finish. TexturizeTool.anyRunning is shared with Texturize so the
 * two never run at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalnoNor.Ornament;
using UnityEngine;

public class PrintSliceTool : MonoBehaviour
{
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public StatusBarController statusBar;
    public DecimateBrushTool polyShave;
    public TexturizeTool texturize;
    public PrintSliceSettings settings;
    public PrintSliceOptionBar optionBar;
    public PrintSliceOptionsPanel optionsPanel;
    public PrintSlicePlanePreview planePreview;
    public TaskProgressWindow progress;
    public MeasureState measureState;

    [NonSerialized] public bool active;
    [NonSerialized] public bool running;
    [NonSerialized] public int runs;
    [NonSerialized] public float lastMs;
    [NonSerialized] public int lastPieces;
    [NonSerialized] public int lastParts;
    [NonSerialized] public int lastSkippedParts;
    [NonSerialized] public PrintSliceJob lastJob;
    [NonSerialized] public string lastReport = "";
    /// <summary>
    /// Millimetres per bed unit used by the last run. With 1000, a bed extent of 0.12 units is
    /// reported as 120 mm.
    /// </summary>
    [NonSerialized] public float lastMmPerUnit = 1000f;
    [NonSerialized] public bool lastOriginalScale = true;
    [NonSerialized] public bool lastOriginalOrientation = true;
    [NonSerialized] public List<PrintSliceRecord> records = new List<PrintSliceRecord>();
    /// <summary>
    /// Upper bound on remembered records. The oldest are dropped first, and at least one is always
    /// kept.
    /// </summary>
    public int maxRecords = 64;

    public const string ProgressJob = "printslice";
    /// <summary>
    /// The progress window opens only once a run has lasted this long, so quick runs never flash
    /// it.
    /// </summary>
    public float windowDelaySeconds = 0.3f;
    [NonSerialized] public bool windowOpen;
    float runStartTime;
    PrintSliceJob runJob;
    bool runSlice;
    bool runFlat;
    Thread worker;
    /// <summary>
    /// Written by the worker thread and read by Update on the main thread, hence volatile.
    /// </summary>
    volatile bool workerDone;
    volatile Exception workerError;

    public const float MmPerBedUnit = 1000f;

    /// <summary>
    /// Parallel lists filled in Begin, one entry per job part and in the same order as job.parts.
    /// </summary>
    readonly List<MeshFilter> runFilters = new List<MeshFilter>();
    readonly List<Mesh> runMeshes = new List<Mesh>();
    readonly List<TexturizeMeshSnapshot> runBefore = new List<TexturizeMeshSnapshot>();
    readonly List<Matrix4x4> runToBed = new List<Matrix4x4>();

    /// <summary>
    /// A run in progress is asked to stop and the shared busy flag is released, so Texturize is not
    /// left blocked after this object is gone.
    /// </summary>
    void OnDestroy()
    {
        if (running && runJob != null) runJob.cancel = true;
        if (running) TexturizeTool.anyRunning = false;
    }

    /// <summary>
    /// Switches the input blocker and the option bar together. Turning off also closes the options
    /// panel, and RefreshPreview hides the planes whenever the tool is not active.
    /// </summary>
    public void SetActive(bool on)
    {
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.printSliceActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (!on && optionsPanel != null) optionsPanel.Close();
        RefreshPreview();
        if (on) Say("Print Slice: the orange sheets show where the model will be cut. Pick the direction and Pieces in the top bar, then Slice. Lay Flat turns every piece onto a flat face and sets them out on the bed. Ctrl+Z undoes it.");
    }

    /// <summary>
    /// Persists the settings, syncs both UIs to them, and redraws the cut planes so the preview
    /// follows every change.
    /// </summary>
    public void SettingsChanged()
    {
        if (settings != null) settings.Save();
        if (optionBar != null) optionBar.SyncFromTool();
        if (optionsPanel != null) optionsPanel.Refresh();
        RefreshPreview();
    }

    public void Slice() { Begin(doSlice: true, doLayFlat: false); }
    public void LayFlat() { Begin(doSlice: false, doLayFlat: true); }
    public void SliceAndLayFlat() { Begin(doSlice: true, doLayFlat: true); }

    /// <summary>
    /// Presets the export window to STL with no textures before opening it.
    /// </summary>
    public void OpenExportStl()
    {
        var ew = UnityEngine.Object.FindFirstObjectByType<ExportWindow>(FindObjectsInactive.Include);
        if (ew == null) { Say("Print Slice: the Export window is not ready yet - use File > Export."); return; }
        ew.plan.meshFormat = JalnoNor.Export.MeshExportFormat.Stl;
        ew.plan.exportTextures = false;
        ew.Open();
    }

    GameObject ModelRoot()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    /// <summary>
    /// Returns the world-space union of the bounds of every enabled renderer that has a mesh. It
    /// returns false when there are none, and b is then a zero box at the origin.
    /// </summary>
    public bool ModelBounds(out Bounds b)
    {
        b = new Bounds(Vector3.zero, Vector3.zero);
        GameObject root = ModelRoot();
        if (root == null) return false;
        var rends = root.GetComponentsInChildren<MeshRenderer>(false);
        bool first = true;
        for (int r = 0; r < rends.Length; r++)
        {
            if (rends[r] == null || !rends[r].enabled) continue;
            var mf = rends[r].GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            // The first valid renderer seeds the box, so the empty starting box at the origin
            // never gets encapsulated.
            if (first) { b = rends[r].bounds; first = false; }
            else b.Encapsulate(rends[r].bounds);
        }
        return !first;
    }

    /// <summary>
    /// Builds the world-to-bed matrix. The root's worldToLocalMatrix is applied first, then the
    /// export prefix. Because it reads the export window's original-scale and orientation choices,
    /// bed space follows that export setup. The choices are stored for Report.
    /// </summary>
    public Matrix4x4 RootToBed(GameObject root)
    {
        if (root == null) return Matrix4x4.identity;
        // The MeasureState lookup is cached in the field after the first search.
        if (measureState == null) measureState = UnityEngine.Object.FindFirstObjectByType<MeasureState>(FindObjectsInactive.Include);
        bool origScale = true, origOrient = true;
        var ew = UnityEngine.Object.FindFirstObjectByType<ExportWindow>(FindObjectsInactive.Include);
        if (ew != null && ew.plan != null) { origScale = ew.plan.useOriginalScale; origOrient = ew.plan.useOriginalOrientation; }
        lastOriginalScale = origScale;
        lastOriginalOrientation = origOrient;
        return JalnoNor.Export.ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                   measureState, origScale, origOrient) * root.transform.worldToLocalMatrix;
    }

    /// <summary>
    /// Gives a conservative bed-space box. It takes the eight corners of each mesh's local bounds
    /// and transforms them, which can be looser than the true vertex extent once the mesh is
    /// rotated. bedToWorld is returned so the preview can draw the planes back in the scene.
    /// </summary>
    public bool BedBounds(out Bounds b, out Matrix4x4 bedToWorld)
    {
        b = new Bounds(Vector3.zero, Vector3.zero);
        bedToWorld = Matrix4x4.identity;
        GameObject root = ModelRoot();
        if (root == null) return false;
        Matrix4x4 rootToBed = RootToBed(root);
        bedToWorld = rootToBed.inverse;
        var filters = root.GetComponentsInChildren<MeshFilter>(false);
        bool first = true;
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter mf = filters[i];
            if (mf == null || mf.sharedMesh == null) continue;
            MeshRenderer rend = mf.GetComponent<MeshRenderer>();
            if (rend == null || !rend.enabled) continue;
            Matrix4x4 toBed = rootToBed * mf.transform.localToWorldMatrix;
            Mesh m = mf.sharedMesh;
            Vector3 c = m.bounds.center, e = m.bounds.extents;
            for (int cr = 0; cr < 8; cr++)
            {
                // The low three bits of cr choose the sign per axis. For example, cr = 5 (binary
                // 101) gives +x, -y, +z.
                Vector3 cp = c + new Vector3((cr & 1) == 0 ? -e.x : e.x, (cr & 2) == 0 ? -e.y : e.y,
                                   (cr & 4) == 0 ? -e.z : e.z);
                Vector3 p = toBed.MultiplyPoint3x4(cp);
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else b.Encapsulate(p);
            }
        }
        return !first;
    }

    /// <summary>
    /// Planes are shown only while the tool is active, no run is going, showPlanes is on and the
    /// model has bed bounds. Otherwise the preview is hidden.
    /// </summary>
    public void RefreshPreview()
    {
        if (planePreview == null) return;
        Bounds b;
        Matrix4x4 bedToWorld;
        if (!(active && !running && settings != null && settings.showPlanes && BedBounds(out b, out bedToWorld)))
        {
            planePreview.Hide();
            return;
        }
        int axis = settings.Axis();
        // Plane positions span the model's bed-space extent along the chosen axis, using the
        // requested piece count and offset.
        List<float> pos = PrintSliceJob.PlanePositions(b.min[axis], b.max[axis], settings.Pieces(), settings.offsetPct);
        planePreview.Show(b, axis, pos, bedToWorld);
    }

    /// <summary>
    /// Returns false with a status message when it refuses. It returns true once the worker thread
    /// has started, and the result then arrives through Update.
    /// </summary>
    public bool Begin(bool doSlice, bool doLayFlat)
    {
        if (running) { Say("Print Slice: still working - wait for it, or press Cancel."); return false; }
        if (settings == null) return false;
        if (TexturizeTool.anyRunning) { Say("Print Slice: Texturize is still working - wait for it first."); return false; }
        if (polyShave == null || !polyShave.CanShaveNow()) { Say("Print Slice: load a model first."); return false; }
        // Waits until the decimate tool has no stroke, apply or collider bake pending, so the
        // captured mesh is settled.
        if (polyShave.strokeActive || polyShave.applying || polyShave.pendingColliderBakes > 0)
        { Say("Print Slice: still settling the last change - try again in a moment."); return false; }

        GameObject root = ModelRoot();
        if (root == null) { Say("Print Slice: load a model first."); return false; }

        // Clears leftovers from the previous run, which error and refusal paths in PollRun do not
        // clear.
        runFilters.Clear(); runMeshes.Clear(); runBefore.Clear(); runToBed.Clear();
        var job = new PrintSliceJob();
        Matrix4x4 rootToBed = RootToBed(root);
        MeshGhoster ghoster = polyShave.ghoster;
        var filters = root.GetComponentsInChildren<MeshFilter>(false);
        // The skipped count starts with every skinned renderer and grows with each mesh that
        // cannot be read or has blend shapes. It picks the message when nothing is sliceable.
        int skipped = root.GetComponentsInChildren<SkinnedMeshRenderer>(false).Length;
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter mf = filters[i];
            if (mf == null) continue;
            Mesh mesh = mf.sharedMesh;
            MeshRenderer rend = mf.GetComponent<MeshRenderer>();
            if (mesh == null || rend == null || !rend.enabled) continue;
            // Meshes that are not CPU-readable, or that have blend shapes, are counted as skipped
            // rather than cut.
            if (!mesh.isReadable || mesh.blendShapeCount > 0) { skipped++; continue; }

            // hidden faces: the print has to be the whole surface
            TexturizeMeshSnapshot realSnap;
            if (ghoster != null)
            {
                // If the ghost edit cannot begin, the whole run is refused before any mesh is
                // touched.
                if (!ghoster.BeginGhostedEdit(mesh, mf.gameObject))
                {
                    Say("Print Slice: the ghost record of " + mf.name + " does not fit it (" + ghoster.lastGhostedEdit +
                        ") - restore the ghost, then try again.");
                    return false;
                }
                // The hidden triangle lists are per submesh, so each array's length divided by 3
                // is its triangle count.
                int[][] hidden = ghoster.OpenEditHiddenTris(mesh);
                int hiddenTris = 0;
                if (hidden != null) for (int s = 0; s < hidden.Length; s++)
                        if (hidden[s] != null) hiddenTris += hidden[s].Length / 3;
                // The snapshot is taken between BeginGhostedEdit and EndGhostedEdit.
                realSnap = TexturizeMeshSnapshot.Capture(mesh, null);
                ghoster.EndGhostedEdit(mesh, mf.gameObject);
                if (hiddenTris > 0)
                {
                    Say("Print Slice: " + mf.name + " has ghosted (hidden) faces - show them first (Ghost tool), then try again. A print needs the whole surface.");
                    return false;
                }
            }
            else realSnap = TexturizeMeshSnapshot.Capture(mesh, null);
            // A mesh with no triangles is skipped silently and not counted as skipped.
            if (realSnap == null || realSnap.TriangleCount == 0) continue;

            Matrix4x4 toBed = rootToBed * mf.transform.localToWorldMatrix;
            // Normals use the inverse-transpose so they stay perpendicular to the surface under
            // non-uniform scale. Missing normals become Vector3.up.
            Matrix4x4 normXf = toBed.inverse.transpose;
            int n = realSnap.vertices.Length;
            var pos = new Vector3[n];
            var nrm = new Vector3[n];
            for (int s = 0; s < n; s++)
            {
                pos[s] = toBed.MultiplyPoint3x4(realSnap.vertices[s]);
                nrm[s] = realSnap.normals != null ? normXf.MultiplyVector(realSnap.normals[s]).normalized : Vector3.up;
            }

            var pm = PrintSliceMesh.From(pos, nrm, realSnap.uv, realSnap.uv2, realSnap.colors, realSnap.triangles);
            // A record matching this mesh and checksum hands the job the previous run's per-vertex
            // piece and cap data. It is used only if its length equals the current vertex count.
            PrintSliceRecord prev = FindRecord(mesh, realSnap.checksum);
            if (prev != null && prev.entryPiece != null && prev.entryPiece.Length == n)
            { pm.inEntryPiece = prev.entryPiece; pm.inEntryCap = prev.entryCap; }

            job.parts.Add(pm);
            runFilters.Add(mf); runMeshes.Add(mesh); runBefore.Add(realSnap); runToBed.Add(toBed);
        }
        if (job.parts.Count == 0)
        {
            Say(skipped > 0
                ? "Print Slice works on static meshes - this model is skinned (animated) or has blend shapes, so it is left alone."
                : "Print Slice: there is nothing to slice (no visible mesh).");
            return false;
        }

        lastParts = job.parts.Count;
        lastSkippedParts = skipped;
        float mmPerUnit = MmPerBedUnit;
        lastMmPerUnit = mmPerUnit;
        job.doSlice = doSlice;
        job.doLayFlat = doLayFlat;
        job.axis = settings.Axis();
        job.pieces = settings.Pieces();
        job.offsetPct = settings.offsetPct;
        // Negative settings are clamped to zero and millimetres are converted to bed units. For
        // example, gapMm 3 gives a gap of 0.003. Bed size is 0 when useBed is off.
        job.spreadPct = Mathf.Max(0f, settings.spreadPct);
        job.faceDown = settings.faceDown;
        job.alignLong = settings.alignLong;
        job.gap = Mathf.Max(0f, settings.gapMm) / mmPerUnit;
        job.bedWidth = settings.useBed ? Mathf.Max(0f, settings.bedWidthMm) / mmPerUnit : 0f;
        job.bedDepth = settings.useBed ? Mathf.Max(0f, settings.bedDepthMm) / mmPerUnit : 0f;

        runJob = job;
        runSlice = doSlice;
        runFlat = doLayFlat;
        runStartTime = Time.realtimeSinceStartup;
        // The busy flags are set before the thread starts, so a second Begin or a Texturize run is
        // refused right away.
        running = true;
        TexturizeTool.anyRunning = true;
        windowOpen = false;
        workerDone = false;
        workerError = null;
        if (planePreview != null) planePreview.Hide();

        // A local copy is captured so the thread never reads runJob, which PollRun sets to null.
        PrintSliceJob captured = job;
        worker = new Thread(() =>
        {
            // Exceptions are stored rather than thrown on the worker. The finally block sets
            // workerDone even on failure, so PollRun always ends the run.
            try { captured.Run(); }
            catch (Exception e) { workerError = e; }
            finally { workerDone = true; }
        });
        worker.IsBackground = true;
        worker.Name = "PrintSlice";
        worker.Start();
        return true;
    }

    /// <summary>
    /// Scans newest first and prunes null or destroyed entries as it goes. A match needs the same
    /// Mesh object, the same vertex count and a checksum within a relative tolerance of 1e-6 × (1 +
    /// |checksum|). For a checksum of 1000, that tolerance is about 0.001.
    /// </summary>
    PrintSliceRecord FindRecord(Mesh mesh, double checksum)
    {
        for (int i = records.Count - 1; i >= 0; i--)
        {
            PrintSliceRecord r = records[i];
            if (r == null || r.mesh == null) { records.RemoveAt(i); continue; }
            if (r.mesh == mesh && r.vertexCount == mesh.vertexCount &&
                Math.Abs(r.checksum - checksum) < 1e-6 * (1.0 + Math.Abs(checksum)))
                return r;
        }
        return null;
    }

    void Update()
    {
        if (!running) return;
        PollRun();
    }

    void PollRun()
    {
        // While the worker runs, this only opens the window after the delay. Once the worker is
        // done, the busy flags are cleared first, so every exit path below leaves the tool idle.
        float now = Time.realtimeSinceStartup - runStartTime;
        if (!workerDone)
        {
            if (!windowOpen && now >= windowDelaySeconds) OpenWindow();
            return;
        }
        worker = null;
        running = false;
        TexturizeTool.anyRunning = false;
        PrintSliceJob job = runJob;
        lastJob = job;
        runJob = null;
        string what = runSlice && runFlat ? "Slice + Lay Flat" : runSlice ? "Slice" : "Lay Flat";

        // A worker exception leaves the meshes untouched, because meshes are written only in
        // Finish.
        if (workerError != null)
        {
            Debug.LogError("[PrintSlice] worker failed: " + workerError);
            CloseWindow(false);
            Say("Print Slice: something went wrong - nothing was changed. (" + workerError.Message + ")");
            Report("error " + workerError.GetType().Name + ": " + workerError.Message, job);
            RefreshPreview();
            return;
        }
        if (job == null || !job.ok)
        {
            CloseWindow(false);
            string why = job != null ? job.why : "no job";
            // The job reports "cancelled" as its reason when stopped. That gets its own message,
            // and any other reason is shown as is.
            Say(why == "cancelled"
                ? "Print Slice: cancelled - nothing was changed."
                : "Print Slice: " + what + " changed nothing - " + why + ".");
            Report(why == "cancelled" ? "cancelled" : "refused: " + why, job);
            RefreshPreview();
            return;
        }

        if (windowOpen && progress != null)
        {
            // Cancel is removed here because writing into the meshes on the main thread cannot be
            // stopped part-way.
            progress.SetCancel(null);
            progress.Stage("write", "Writing " + job.trisOut.ToString("N0") + " triangles into the model (undo step, wireframe, collider)");
        }
        bool ok = Finish(job, what);
        CloseWindow(ok);
        runFilters.Clear(); runMeshes.Clear(); runBefore.Clear(); runToBed.Clear();
        RefreshPreview();
    }

    /// <summary>
    /// The first pass refuses the whole result if any filter now holds a different mesh than at
    /// Begin. The second pass writes each part and collects before and after snapshots for undo.
    /// </summary>
    bool Finish(PrintSliceJob job, string what)
    {
        int n = runFilters.Count;
        for (int i = 0; i < n; i++)
        {
            MeshFilter mf = runFilters[i];
            if (mf == null || mf.sharedMesh != runMeshes[i])
            {
                Say("Print Slice: the model changed while working - nothing was changed. Try again.");
                Report("refused: model changed", job);
                return false;
            }
        }
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        var doneFilters = new List<MeshFilter>();
        var doneMeshes = new List<Mesh>();
        var doneBefore = new List<TexturizeMeshSnapshot>();
        var doneAfter = new List<TexturizeMeshSnapshot>();
        for (int i = 0; i < n; i++)
        {
            MeshFilter mf = runFilters[i];
            Mesh mesh = runMeshes[i];
            PrintSliceMesh pm = job.parts[i];
            TexturizeMeshSnapshot realBefore = runBefore[i];
            Matrix4x4 back = runToBed[i].inverse;
            // Normals go back through the transpose of toBed. That is the inverse-transpose of
            // back, because (M⁻¹)⁻¹ transposed equals Mᵀ.
            Matrix4x4 backN = runToBed[i].transpose;

            int vc = pm.pos.Count;
            var after = new TexturizeMeshSnapshot();
            after.vertices = new Vector3[vc];
            after.normals = new Vector3[vc];
            for (int s = 0; s < vc; s++)
            {
                after.vertices[s] = back.MultiplyPoint3x4(pm.pos[s]);
                after.normals[s] = backN.MultiplyVector(pm.nrm[s]).normalized;
            }
            // UVs are kept only if the original had them. UV2 and colours follow whatever the job
            // produced.
            after.uv = realBefore.uv != null ? pm.uv.ToArray() : null;
            after.uv2 = pm.uv2 != null ? pm.uv2.ToArray() : null;
            after.colors = pm.colors != null ? pm.colors.ToArray() : null;
            after.triangles = pm.SubmeshTriangles();
            after.indexFormat = realBefore.indexFormat;
            // Tangents are recalculated only when the original mesh had tangents.
            after.recalcTangents = realBefore.tangents != null;

            // A failed ghost edit skips only this part. The others are still written and included
            // in the undo step.
            if (ghoster != null && !ghoster.BeginGhostedEdit(mesh, mf.gameObject))
            {
                // the ghost record must have changed - leave this part alone
                Debug.LogWarning("[PrintSlice] ghost record of " + mf.name + " changed while working - that part was left as it was.");
                continue;
            }
            after.Apply(mesh);
            // The checksum is taken from the written mesh so the next Begin's FindRecord can
            // recognise it.
            after.checksum = TexturizeMeshSnapshot.Checksum(mesh.vertices, after.TriangleCount);
            RefreshPart(mf, mesh);

            var rec = new PrintSliceRecord();
            rec.mesh = mesh;
            rec.vertexCount = mesh.vertexCount;
            rec.checksum = after.checksum;
            rec.entryPiece = pm.outEntryPiece;
            rec.entryCap = pm.outEntryCap;
            // Any older record for the same mesh is removed so each mesh has at most one. The list
            // is then trimmed from the front, dropping the oldest.
            for (int r2 = records.Count - 1; r2 >= 0; r2--)
                if (records[r2] == null || records[r2].mesh == mesh || records[r2].mesh == null)
                    records.RemoveAt(r2);
            records.Add(rec);
            while (records.Count > Mathf.Max(1, maxRecords)) records.RemoveAt(0);

            doneFilters.Add(mf); doneMeshes.Add(mesh); doneBefore.Add(realBefore); doneAfter.Add(after);
        }

        // If every part was skipped, no undo step is added and the run counts as failed.
        if (doneFilters.Count == 0)
        {
            Say("Print Slice: nothing could be written - nothing was changed.");
            Report("refused: nothing written", job);
            return false;
        }

        PaintEngine engine = polyShave != null ? polyShave.paintEngine : null;
        // Undo and redo reapply the captured before and after snapshots through ApplyAll, using
        // lists owned by this closure alone.
        if (engine != null && engine.undoJournal != null)
            engine.undoJournal.AddObjectStep(new UndoObjectStep("print slice",
                () => ApplyAll(doneFilters, doneMeshes, doneBefore),
                () => ApplyAll(doneFilters, doneMeshes, doneAfter)));
        MarkProjectChanged();

        runs++;
        lastPieces = job.pieceCount;
        lastMs = (Time.realtimeSinceStartup - runStartTime) * 1000f;
        var op = FindFirstObjectByType<OrnamentLightPreview>(FindObjectsInactive.Include);
        if (op != null && op.IsShowing()) op.Hide();
        // After Lay Flat, the camera is framed on the model's new world bounds.
        if (runFlat && orbitCamera != null && ModelBounds(out Bounds b2)) orbitCamera.FocusOn(b2);
        Say(Summary(job, what));
        Report("done", job);
        return true;
    }

    /// <summary>
    /// Builds the status line from the job's counts with singular and plural wording. Layout size
    /// is converted back to millimetres, so 0.2 × 1000 = 200 mm. tooBig is reported in preference
    /// to overflow.
    /// </summary>
    string Summary(PrintSliceJob job, string what)
    {
        float mm = lastMmPerUnit;
        string msg = "Print Slice: ";
        if (runSlice)
        {
            msg += job.pieceCount + " piece" + (job.pieceCount == 1 ? "" : "s") +
                   " (" + job.planesUsed + " cut" + (job.planesUsed == 1 ? "" : "s") + " " +
                   PrintSliceSettings.AxisNames[Mathf.Clamp(job.axis, 0, 2)] + ")";
            if (job.loops > 0) msg += ", every cut closed with a flat face";
            if (job.openChains > 0)
                msg += ". " + job.openChains + " cut edge" + (job.openChains == 1 ? " was" : "s were") +
                       " left open: the model has holes there, so the piece is not a closed solid";
        }
        else msg += job.pieceCount + " piece" + (job.pieceCount == 1 ? "" : "s") + " found";

        if (runFlat && job.layout != null)
        {
            Vector3 sz = job.layout.size * mm;
            msg += ". Laid flat: " + sz.x.ToString("F0") + " x " + sz.z.ToString("F0") + " mm on the bed, " + sz.y.ToString("F0") + " mm tall";
            if (settings.useBed)
            {
                if (job.layout.tooBig > 0)
                    msg += ". " + job.layout.tooBig + " piece" + (job.layout.tooBig == 1 ? " is" : "s are") +
                           " bigger than the " + settings.bedWidthMm.ToString("F0") + " x " + settings.bedDepthMm.ToString("F0") +
                           " mm bed - cut it into more pieces";
                else if (job.layout.overflow)
                    msg += ". They need more than one " + settings.bedWidthMm.ToString("F0") + " x " + settings.bedDepthMm.ToString("F0") +
                           " mm bed: print the rows in batches";
                else msg += " (fits the " + settings.bedWidthMm.ToString("F0") + " x " + settings.bedDepthMm.ToString("F0") + " mm bed)";
            }
            if (job.layout.noFlatFace > 0)
                msg += ". " + job.layout.noFlatFace + " piece" + (job.layout.noFlatFace == 1 ? " has" : "s have") +
                       " no flat face and " + (job.layout.noFlatFace == 1 ? "was" : "were") + " left upright";
        }
        else if (runSlice && settings.spreadPct > 0f && job.pieceCount > 1)
            msg += ", spread apart so the cut shows";

        if (lastSkippedParts > 0) msg += ". " + lastSkippedParts + " skinned / blend shape part" + (lastSkippedParts == 1 ? " was" : "s were") + " left alone";
        msg += ". Ctrl+Z undoes it. " + (runFlat ? "Export STL... writes it for printing." : "Lay Flat sets the pieces on the bed.");
        return msg;
    }

    /// <summary>
    /// Reapplies snapshots for undo or redo. It skips any part whose filter now holds a different
    /// mesh or whose ghost edit cannot begin, then refreshes the same things Finish does.
    /// </summary>
    void ApplyAll(List<MeshFilter> filters, List<Mesh> meshes, List<TexturizeMeshSnapshot> snaps)
    {
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        for (int i = 0; i < filters.Count; i++)
        {
            MeshFilter mf = filters[i];
            Mesh mesh = meshes[i];
            if (mf == null || mesh == null || snaps[i] == null || mf.sharedMesh != mesh) continue;
            if (ghoster != null && !ghoster.BeginGhostedEdit(mesh, mf.gameObject)) continue;
            snaps[i].Apply(mesh);
            RefreshPart(mf, mesh);
        }
        MarkProjectChanged();
        var op = FindFirstObjectByType<OrnamentLightPreview>(FindObjectsInactive.Include);
        if (op != null && op.IsShowing()) op.Hide();
        RefreshPreview();
    }

    /// <summary>
    /// Texturize's own refresh is used when present. The fallback ends the ghost edit begun before
    /// the write, updates the separate collider mesh, derived data and the model counts.
    /// </summary>
    void RefreshPart(MeshFilter mf, Mesh mesh)
    {
        if (texturize != null) { texturize.RefreshPart(mf, mesh); return; }
        // no texturize: the minimum - keep the ghost record, the collider and the wireframe in step
        MeshGhoster ghoster = polyShave != null ? polyShave.ghoster : null;
        if (ghoster != null) ghoster.EndGhostedEdit(mesh, mf.gameObject);
        MeshCollider mc = mf.GetComponent<MeshCollider>();
        // Only a separate, readable collider mesh is touched. It is emptied, and its index format
        // and submesh count are set to match the edited mesh.
        if (mc != null && mc.sharedMesh != null && mc.sharedMesh != mesh && mc.sharedMesh.isReadable)
        {
            Mesh col = mc.sharedMesh;
            col.Clear(false);
            col.indexFormat = mesh.indexFormat;
            col.subMeshCount = mesh.subMeshCount;
        }
        if (polyShave != null) polyShave.RefreshDerived(mf, mesh);
        if (statusBar != null) statusBar.RecountModel();
    }

    /// <summary>
    /// Flags both the project assets and the export as out of date after any shape change,
    /// including undo and redo.
    /// </summary>
    void MarkProjectChanged()
    {
        ProjectManager pm = polyShave != null ? polyShave.projectManager : null;
        if (pm == null) return;
        pm.MarkAssetsDirty();
        if (pm.exportDirty != null) pm.exportDirty.MarkDirty("Print Slice changed the model's shape");
    }

    /// <summary>
    /// Polled by the progress window as its live source. Each job stage maps to a fixed fraction,
    /// for example stage 2 gives 0.65, and any stage above 3 gives 0.98.
    /// </summary>
    public float ProgressFraction()
    {
        PrintSliceJob j = runJob;
        if (j == null) return 0f;
        switch (j.progStage) { case 0: return 0.1f; case 1: return 0.35f; case 2: return 0.65f; case 3: return 0.85f; default: return 0.98f; }
    }

    public string ProgressDetail()
    {
        PrintSliceJob j = runJob;
        if (j == null) return "";
        // The stage index is clamped so an out-of-range stage still names the first or last stage.
        return PrintSliceJob.StageNames[Mathf.Clamp(j.progStage, 0, PrintSliceJob.StageNames.Length - 1)];
    }

    /// <summary>
    /// Opens a two-stage window, build then write, with the given weights. It wires the live
    /// fraction, detail text and cancel button to this tool.
    /// </summary>
    void OpenWindow()
    {
        if (progress == null) progress = TaskProgressWindow.Find();
        if (progress == null) return;
        string title = runSlice && runFlat ? "Slicing and laying flat" : runSlice ? "Slicing the model" : "Laying the pieces flat";
        progress.Begin(ProgressJob, title, lastParts + " part" + (lastParts == 1 ? "" : "s") + ".",
                       new[] { "build", "write" },
                       new[] { "Cutting and arranging", "Writing the mesh" },
                       new[] { 0.2f, 0.05f }, new[] { 2f, 2f });
        progress.Stage("build");
        progress.liveSource = ProgressFraction;
        progress.detailSource = ProgressDetail;
        progress.SetCancel(RequestCancel);
        windowOpen = true;
    }

    /// <summary>
    /// Always leaves windowOpen false, and calls End only if the window was actually opened.
    /// </summary>
    void CloseWindow(bool ok)
    {
        if (!windowOpen || progress == null) { windowOpen = false; return; }
        progress.End(ok);
        windowOpen = false;
    }

    /// <summary>
    /// Only sets the job's cancel flag. The run still ends through PollRun, where a cancelled job
    /// reports that nothing was changed.
    /// </summary>
    public void RequestCancel()
    {
        if (!running || runJob == null) return;
        runJob.cancel = true;
        if (progress != null) progress.Detail("Stopping...");
    }

    /// <summary>
    /// Keeps the outcome in lastReport and logs one line with the job's settings, counts and
    /// timings. Without a job, only the outcome is logged.
    /// </summary>
    void Report(string what, PrintSliceJob j)
    {
        lastReport = what;
        if (j == null) { Debug.Log("[PrintSlice] " + what); return; }
        Debug.Log("[PrintSlice] " + what + " slice=" + j.doSlice + " layFlat=" + j.doLayFlat + " axis=" + j.axis +
                  " pieces(asked)=" + j.pieces + " offset=" + j.offsetPct.ToString("F1") +
                  " parts=" + lastParts + " skipped=" + lastSkippedParts +
                  " tris=" + j.trisIn + "->" + j.trisOut +
                  " planes=" + j.planesUsed + " split=" + j.splitTriangles + " loops=" + j.loops +
                  " caps=" + j.capTriangles + " openChains=" + j.openChains + " flatEars=" + j.flatEars +
                  " oldCapTris=" + j.capsKnownByUv +
                  " piecesFound=" + j.pieceCount + " copies=" + j.copies +
                  " origScale=" + lastOriginalScale + " origOrientation=" + lastOriginalOrientation +
                  (j.layout != null ? " layoutMm=" + (j.layout.size.x * lastMmPerUnit).ToString("F1") + "x" +
                   (j.layout.size.z * lastMmPerUnit).ToString("F1") + " rows=" + j.layout.rows +
                   " tooBig=" + j.layout.tooBig + " overflow=" + j.layout.overflow + " noFlat=" + j.layout.noFlatFace : "") +
                  " weldMs=" + j.msWeld.ToString("F0") + " cutMs=" + j.msCut.ToString("F0") +
                  " piecesMs=" + j.msPieces.ToString("F0") + " layoutMs=" + j.msLayout.ToString("F0") +
                  " totalMs=" + lastMs.ToString("F0"));
    }

    /// <summary>
    /// Does nothing when no status bar is assigned.
    /// </summary>
    void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
