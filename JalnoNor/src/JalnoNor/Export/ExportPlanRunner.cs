/*
 * Runs one export of the loaded painted model, from checking an export plan to reporting which
 * files were written. Run validates and clones the plan, prepares the folder, log capture and
 * progress display, then waits two frames and hands off to one mesh writer. FBX, GLB and Blender
 * writes finish through callbacks, while OBJ, STL and LWO write synchronously. Each mesh path that
 * reaches writing reports to OnMeshDone, which writes the textures and the optional Space Metal
 * kit and then calls Finish to check the planned files on disk. Failures after the start go
 * through Fail, Run's own rejections go through Refuse, and all steps of one run share isRunning,
 * the cloned plan, the done callback and the note strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor;
using JalnoNor.Gltf;
using UnityEngine;
using XDPaint;

namespace JalnoNor.Export
{
    /// <summary>
    /// A scene component that coordinates the exporters it references. Several of those references
    /// are looked up with FindObjectOfType the first time they are needed if they were not
    /// assigned.
    /// </summary>
    public class ExportPlanRunner : MonoBehaviour
    {
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public LayeredTextureExporter layeredExporter;
        public PbrExporter pbrExporter;
        public SharedTextureMerger sharedMerger;
        public TextureExportLink exportLink;
        public ExportPlanLink planLink;
        public ExportDirtyTracker exportDirty;
        public FbxSceneExporter fbxExporter;
        public GlbSceneExporter glbExporter;
        public GlbPbrSceneExporter glbPbrExporter;
        public SnowMeshBuilder snowMesh;
        public SnowLook snowLook;
        public SandstormMeshBuilder sandstormMesh;
        public SandstormLook sandstormLook;
        public IcicleBuilder icicles;
        public IcicleLook icicleLook;
        public SpiderWebTool spiderWebTool;
        public CableTool cablePipeTool;
        public DropletTool dropletTool;
        /// <summary>
        /// The one droplet part added by the latest AppendDroplets call. DropletMapsFor compares
        /// against it by reference, so it is reset at the start of each append.
        /// </summary>
        private GlbExportPart dropletPart;
        /// <summary>
        /// Cached droplet image set for this run, padded to four entries. It is null until
        /// DropletMapsFor first writes it.
        /// </summary>
        private List<string> dropletMapFiles;
        public TerrainRoadNetwork terrainRoads;
        public BlendBridgeLoader blendBridge;
        public BlenderHeadlessRunner blenderRunner;
        public BlendWriteBack blendWriteBack;
        public MeasureState measureState;
        public StatusBarController statusBar;
        public JalnoNor.SpaceMetal.SpaceMetalController spaceMetal;
        /// <summary>
        /// True from the moment Run accepts a plan until Finish succeeds or Fail runs. The Blender
        /// callbacks check it so that late replies after a failure do nothing.
        /// </summary>
        public bool isRunning;
        public ExportResultDialog resultDialog;
        public ExportProgressDialog progressDialog;
        public TaskProgressWindow taskProgress;
        /// <summary>
        /// Job id passed to the task progress window when an FBX export uses staged progress.
        /// </summary>
        public const string FbxJob = "export-fbx";
        /// <summary>
        /// Set in Run only for FBX exports with the task window available and both progress
        /// switches on. It selects the staged progress path, and EndProgress clears it.
        /// </summary>
        private bool fbxProgressJob;
        /// <summary>
        /// Wall-clock seconds of the last run, computed in EndProgress from runStartedRealtime. It
        /// is passed to the success dialog.
        /// </summary>
        public float lastElapsedSeconds;
        private float runStartedRealtime;

        /// <summary>
        /// Maps each cable part to the builder that made it, so that CableMapsFor can write that
        /// tube's own images. AppendCables clears and refills it on each call.
        /// </summary>
        private readonly Dictionary<GlbExportPart, CableMeshBuilder> cablePartOwners =
            new Dictionary<GlbExportPart, CableMeshBuilder>();

        /// <summary>
        /// Image files already written per cable builder during this run. CableMapsFor fills it so
        /// that each builder's maps are written at most once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<CableMeshBuilder, System.Collections.Generic.List<string>> cableMapFiles =
            new System.Collections.Generic.Dictionary<CableMeshBuilder, System.Collections.Generic.List<string>>();

        public ExportLogCapture logCapture;
        /// <summary>
        /// Accumulates the extra geometry summary (snow, sand, icicles, webs, cables, droplets,
        /// roads). AppendSnow assigns it and the other appenders add to it with a comma separator.
        /// </summary>
        private string snowNote = "";

        /// <summary>
        /// Passed to the Blender runner as its time limit for the GLB-to-blend conversion.
        /// </summary>
        public float blendTimeoutSeconds = 900f;
        /// <summary>
        /// Console tail from the latest Blender conversion, kept whether the conversion succeeded
        /// or failed.
        /// </summary>
        public string lastBlendConsoleTail = "";
        private string blendNote = "";
        /// <summary>
        /// Temporary folder holding the intermediate GLB for a .blend export. An empty string means
        /// there is nothing for CleanBlendTemp to delete.
        /// </summary>
        private string blendTempFolder = "";
        private string blendTempGlb = "";
        /// <summary>
        /// Destination .blend path, stored before Blender is located so that the asynchronous
        /// conversion knows where to write.
        /// </summary>
        private string blendFinalPath = "";

        /// <summary>
        /// A private clone of the caller's plan. Later changes to the caller's object do not affect
        /// a running export, and the stem may be filled in here.
        /// </summary>
        private ExportPlan plan;
        /// <summary>
        /// Caller's completion callback. Finish and Fail clear it before invoking it, so it fires
        /// at most once per run.
        /// </summary>
        private Action<bool, string> done;
        public string lastSpaceMetalReport = "";
        public string lastSummary = "";
        public bool showResultDialog = true;
        public bool useTaskProgressForFbx = true;
        public bool showProgressDialog = true;
        /// <summary>
        /// File names expected in the destination folder. It starts as ExportPlanFileList's
        /// prediction and grows as extra map files are written; Finish verifies it on disk and it
        /// feeds the summary and the dialogs.
        /// </summary>
        private List<string> plannedFiles;
        /// <summary>
        /// Parts handed to the running GLB writer. They are held in a field so that the completion
        /// handler can destroy their textures afterwards.
        /// </summary>
        private List<GlbExportPart> glbParts;
        /// <summary>
        /// Current OnFinished subscriptions. Each one unsubscribes itself when it fires, and a
        /// stale one is removed before a new one is added, so a single finish never reaches
        /// OnMeshDone twice.
        /// </summary>
        private Action<bool, string> fbxHandler;
        private Action<bool, string> glbHandler;
        private Action<bool, string> glbPbrHandler;
        /// <summary>
        /// Polygon and split-face counts reported by the OBJ or LWO writer. They are zero unless
        /// that write succeeded, and they only appear in the summary for those formats.
        /// </summary>
        private int objPolygons;
        private int objSplitFaces;
        /// <summary>
        /// UTC start time handed to ExportWriteCheck, so that the file check can judge files
        /// against this run's start.
        /// </summary>
        private DateTime runStartedUtc;
        /// <summary>
        /// Planned files the last check did not find. Refuse only resets it when no run is active,
        /// so a running export's list is kept.
        /// </summary>
        public List<string> lastMissingFiles = new List<string>();
        public string lastFailureCause = "";
        private string glbNote = "";
        private string sharedReport = "";
        private string udimNote = "";
        private string lwoNote = "";
        /// <summary>
        /// Explanation shown when a shared image set is skipped. SharedActive clears it when
        /// sharing is usable; otherwise whatever text it holds is quoted by OnMeshDone.
        /// </summary>
        public string lastSharedRefusal = "";

        /// <summary>
        /// Starts an export and returns true once it is under way; false means it was refused and
        /// nothing was changed. The actual writing begins two frames later in
        /// StartAfterProgressShown, and onDone receives the final result.
        /// </summary>
        public bool Run(ExportPlan p, Action<bool, string> onDone)
        {
            // Refused while running: a second plan would overwrite the shared state (plan, done,
            // plannedFiles) of the first.
            if (isRunning)
            {
                Refuse("An export is already running.", p);
                return false;
            }
            // A plan that writes neither a mesh nor textures is rejected here, before any folder
            // is created.
            if (p == null || !p.WritesAnything())
            {
                Refuse("Nothing to export - pick a mesh format or tick Export textures.", p);
                return false;
            }
            if (string.IsNullOrEmpty(p.folder))
            {
                Refuse("Pick a destination first.", p);
                return false;
            }
            // Exporting reads the painted canvases, so a model must be loaded and in painting
            // mode.
            if (paintEngine == null || !paintEngine.isPainting)
            {
                Refuse("Load a model first.", p);
                return false;
            }

            // Every surface is made paintable before the file list is planned, so that parts still
            // waiting for a canvas are included.
            PaintOnDemandExportGate.MakeAllPaintable(paintEngine, "Export");

            // The stem falls back to the model's name, so the mesh and texture names always have a
            // base.
            plan = p.Clone();
            if (string.IsNullOrEmpty(plan.stem)) plan.stem = ModelName();
            done = onDone;
            // All per-run notes and counters are reset here, because Finish appends whichever of
            // them are non-empty to the summary.
            objPolygons = 0;
            objSplitFaces = 0;
            sharedReport = "";
            udimNote = "";
            lwoNote = "";
            glbNote = "";
            lastSpaceMetalReport = "";
            snowNote = "";
            blendNote = "";
            // The expected file list is taken before anything is written; the extra-map writers
            // add to it later.
            plannedFiles = ExportPlanFileList.Files(plan, layeredExporter, pbrExporter, ModelName(), null);
            runStartedUtc = DateTime.UtcNow;
            lastMissingFiles = new List<string>();
            lastFailureCause = "";

            // Folder creation failure is a refusal rather than a Fail, because isRunning is still
            // false and there is nothing to undo yet.
            try
            {
                if (!Directory.Exists(plan.folder)) Directory.CreateDirectory(plan.folder);
            }
            catch (Exception ex)
            {
                Refuse("Cannot create folder: " + ex.Message, plan);
                return false;
            }

            // A log capture component is found or added so that Fail can attach the log lines from
            // this run to its failure details.
            if (logCapture == null) logCapture = GetComponent<ExportLogCapture>();
            if (logCapture == null) logCapture = gameObject.AddComponent<ExportLogCapture>();
            logCapture.Begin();

            // From here on the run is live, and every exit must pass through Finish or Fail, which
            // restore the LWO cage swap applied just below.
            isRunning = true;
            runStartedRealtime = Time.realtimeSinceStartup;
            LwoCageExportSwap.Apply(appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null);
            lastElapsedSeconds = 0f;

            // The FBX job gets staged progress in the task window; other formats, or FBX without
            // that window, use the simpler dialog listing up to six planned files.
            fbxProgressJob = plan.meshFormat == MeshExportFormat.Fbx && useTaskProgressForFbx && showProgressDialog && FindTaskProgress() != null;
            if (fbxProgressJob)
            {
                BeginFbxProgress();
            }
            else if (showProgressDialog && FindProgressDialog() != null)
            {
                progressDialog.Show(ExportPlanFileList.Describe(plannedFiles, 6));
            }
            // The writer is started from a coroutine so that the progress UI can draw before the
            // synchronous writers block the frame.
            StartCoroutine(StartAfterProgressShown());
            return true;
        }

        /// <summary>
        /// Waits two frames so the progress display is on screen, then starts the mesh writer. With
        /// no mesh format it goes straight to the texture stage through OnMeshDone.
        /// </summary>
        private System.Collections.IEnumerator StartAfterProgressShown()
        {
            yield return null;
            yield return null;
            // A run that was failed or finished during the wait is not restarted.
            if (!isRunning) yield break;
            if (plan.meshFormat == MeshExportFormat.None) { OnMeshDone(true, ""); yield break; }
            StartMesh();
        }

        private ExportProgressDialog FindProgressDialog()
        {
            if (progressDialog == null) progressDialog = FindObjectOfType<ExportProgressDialog>(true);
            return progressDialog;
        }

        /// <summary>
        /// Closes whichever progress display was used and records the elapsed time. For the FBX job
        /// it also detaches the stage callback and resets the static FBX writer progress, so the
        /// next run starts from zero.
        /// </summary>
        private void EndProgress(bool ok)
        {
            lastElapsedSeconds = Time.realtimeSinceStartup - runStartedRealtime;
            if (progressDialog != null) progressDialog.Close();
            if (fbxProgressJob)
            {
                fbxProgressJob = false;
                if (fbxExporter != null) fbxExporter.onStage = null;
                TriLibExporter.Fbx.Writer.FBXWriter.ProgressReset();
                if (taskProgress != null) taskProgress.End(ok);
            }
        }

        private TaskProgressWindow FindTaskProgress()
        {
            if (taskProgress == null) taskProgress = TaskProgressWindow.Find();
            return taskProgress;
        }

        /// <summary>
        /// Builds the staged progress bar for FBX. Each stage has a fixed time estimate and a
        /// capacity scaled by model size. writeUnits is triangles / 100,000 with a floor of 0.05;
        /// for example, 250,000 triangles give 2.5. Texture work is added to the prepare, read and
        /// write stages only where the plan needs it.
        /// </summary>
        private void BeginFbxProgress()
        {
            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            int triangles = CountTriangles(model);
            float writeUnits = Mathf.Max(0.05f, triangles / 100000f);
            float textureUnits = TextureUnits();
            bool embedded = plan.embedTextures;
            List<string> ids = new List<string>();
            List<string> labels = new List<string>();
            List<float> estimates = new List<float>();
            List<float> capacities = new List<float>();
            ids.Add("prepare"); labels.Add("Preparing the model (painted materials, quads)");
            estimates.Add(0.4f); capacities.Add(writeUnits + textureUnits * 0.3f);
            ids.Add("read"); labels.Add("Reading the meshes and textures");
            // The read and write stages only carry texture cost when textures are embedded in the
            // FBX; otherwise the texture files get their own stage below.
            estimates.Add(1f); capacities.Add(writeUnits + (embedded ? textureUnits * 0.5f : 0f));
            ids.Add("write"); labels.Add("Writing the FBX file");
            estimates.Add(1.5f); capacities.Add(writeUnits + (embedded ? textureUnits : 0f));
            if (plan.exportTextures)
            {
                ids.Add("textures"); labels.Add("Writing the texture files");
                estimates.Add(1.2f); capacities.Add(textureUnits);
            }
            // The check stage matches the disk check Finish performs.
            ids.Add("check"); labels.Add("Checking the files in the folder");
            estimates.Add(0.2f); capacities.Add(1f);
            string detail = ExportPlanFileList.Describe(plannedFiles, 3) + " (" + triangles.ToString("N0") + " triangles)";
            taskProgress.Begin(FbxJob, "Exporting FBX", detail, ids.ToArray(), labels.ToArray(),
                estimates.ToArray(), capacities.ToArray());
        }

        /// <summary>
        /// Receives stage ids from the FBX exporter. During "write" the bar and the detail text are
        /// driven live from the writer's static progress values; OnMeshDone detaches these sources
        /// again.
        /// </summary>
        private void OnFbxStage(string id)
        {
            if (!fbxProgressJob || taskProgress == null) return;
            taskProgress.Stage(id);
            if (id == "write")
            {
                taskProgress.liveSource = () => TriLibExporter.Fbx.Writer.FBXWriter.ProgressFraction;
                taskProgress.detailSource = () => TriLibExporter.Fbx.Writer.FBXWriter.ProgressText;
            }
        }

        /// <summary>
        /// Counts triangles on static and skinned meshes, including inactive children. The sum is
        /// kept in a long and clamped to int.MaxValue.
        /// </summary>
        private static int CountTriangles(GameObject model)
        {
            if (model == null) return 0;
            long total = 0;
            MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++) total += MeshTriangles(filters[i].sharedMesh);
            SkinnedMeshRenderer[] skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skins.Length; i++) total += MeshTriangles(skins[i].sharedMesh);
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Sums index count / 3 over all submeshes. For example, submeshes with 36 and 6 indices
        /// give 12 + 2 = 14 triangles.
        /// </summary>
        private static long MeshTriangles(Mesh m)
        {
            if (m == null) return 0;
            long n = 0;
            for (int s = 0; s < m.subMeshCount; s++) n += m.GetIndexCount(s) / 3;
            return n;
        }

        /// <summary>
        /// Estimates texture work in units of one 4-megapixel image. The pixels of every submesh's
        /// resolution are summed; a model reporting no pixels counts as one unit. A PBR set
        /// multiplies the result by four. For example, two 2048×2048 submeshes give 8,388,608 /
        /// 4,194,304 = 2 units, or 8 with PBR. The result is floored at 0.05.
        /// </summary>
        private float TextureUnits()
        {
            if (paintEngine == null) return 1f;
            int subs = paintEngine.GetSubmeshCount();
            double pixels = 0;
            for (int i = 0; i < subs; i++)
            {
                Vector2Int r = paintEngine.GetSubmeshResolution(i);
                pixels += (double)Mathf.Max(0, r.x) * (double)Mathf.Max(0, r.y);
            }
            if (pixels <= 0) pixels = 4.0 * 1024.0 * 1024.0;
            bool pbr = plan != null && plan.pbrSet;
            float sets = pbr ? 4f : 1f;
            return Mathf.Max(0.05f, (float)(pixels / (4.0 * 1024.0 * 1024.0)) * sets);
        }

        /// <summary>
        /// True only when the plan asks for one shared image set, textures are being exported, and
        /// the merger reports that the surfaces can be merged. It is called again at several
        /// points, so each caller sees the merger's current answer.
        /// </summary>
        private bool SharedActive()
        {
            if (plan == null || !plan.sharedTexture || !plan.exportTextures) return false;
            if (pbrExporter == null || sharedMerger == null || !sharedMerger.CanMerge()) return false;
            lastSharedRefusal = "";
            return true;
        }

        /// <summary>
        /// Path of the mesh file: the folder plus the sanitized stem plus the format's extension. A
        /// stem that stands for the mesh-names convention is replaced by the model name.
        /// </summary>
        private string MeshPath()
        {
            string stem = ExportFileNamer.IsMeshNamesStem(plan.stem) ? ModelName() : plan.stem;
            stem = TextureExporter.SanitizeFilename(stem);
            return Path.Combine(plan.folder, stem + "." + ExportPlan.MeshExtension(plan.meshFormat));
        }

        /// <summary>
        /// Dispatches on the mesh format. The return value is false only when the writer refused
        /// synchronously, and in that case Fail has already run.
        /// </summary>
        private bool StartMesh()
        {
            string path = MeshPath();
            // The terrain scale helper is told GLB when the target is .blend, because a .blend
            // made through Blender is built from an intermediate GLB.
            if (TerrainBuilderExportScale.Instance != null)
                TerrainBuilderExportScale.Instance.exportFormat =
                    (int)(plan.meshFormat == MeshExportFormat.Blend ? MeshExportFormat.Glb : plan.meshFormat);
            switch (plan.meshFormat)
            {
                case MeshExportFormat.Fbx: return StartFbx(path);
                case MeshExportFormat.Glb: return StartGlb(path);
                case MeshExportFormat.Obj: return WriteObj(path);
                case MeshExportFormat.Stl: return WriteStl(path);
                case MeshExportFormat.Lwo: return WriteLwo(path);
                case MeshExportFormat.Blend: return StartBlend(path);
                default: Fail("Unknown mesh format."); return false;
            }
        }

        /// <summary>
        /// Configures the FBX exporter from the plan and starts it asynchronously; completion
        /// arrives through OnFinished.
        /// </summary>
        private bool StartFbx(string path)
        {
            if (fbxExporter == null) { Fail("FBX export is not wired."); return false; }
            if (fbxExporter.isRunning) { Fail("An FBX export is already running."); return false; }

            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (model == null) { Fail("Load a model first."); return false; }

            fbxExporter.exportSceneRig = plan.includeSceneRig;
            // The material swap is told whether one shared image set is used, and whether only
            // composites (no PBR set) are written, so that the FBX materials point at the texture
            // names that OnMeshDone will write.
            if (fbxExporter.materialSwap != null)
            {
                fbxExporter.materialSwap.sharedTexture = SharedActive();
                fbxExporter.materialSwap.compositeOnly = !plan.pbrSet;
                fbxExporter.materialSwap.sharedStem = plan.stem;
                fbxExporter.materialSwap.naming = plan.naming;
                fbxExporter.materialSwap.meshNameFallback = ModelName();
            }
            fbxExporter.embedTextures = plan.embedTextures;
            // UDIM models never embed textures, because a tile set is identified by its file
            // names. The note warns when embedding was asked for, and when the texture files the
            // FBX refers to will not be written.
            if (UdimFbxMeshSwap.IsUdim(model))
            {
                if (plan.embedTextures) udimNote = "UDIM: textures written beside the FBX, not embedded - a tile set lives in its file names";
                fbxExporter.embedTextures = false;
                if (!plan.exportTextures) udimNote = (udimNote.Length > 0 ? udimNote + "; " : "UDIM: ")
                    + "tick Export textures too, the FBX points at tile files that were not written";
            }
            fbxExporter.textureExtension = TextureFileFormats.Extension(plan.format);
            // Source units are written only when original scale is asked for and the
            // terrain-meters rule does not apply to this model.
            fbxExporter.writeSourceUnits = plan.useOriginalScale
                && !ExportTransformChoice.TerrainMeters(measureState, plan.useOriginalScale, model.transform);
            fbxExporter.sourceFilePath = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentFilePath : "";
            fbxExporter.mergeVertices = true;
            if (fbxExporter.extrasSwap != null)
                fbxExporter.extrasSwap.fileStem = TextureExporter.SanitizeFilename(
                    string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);

            if (fbxHandler != null) fbxExporter.OnFinished -= fbxHandler;
            // Removes itself on first call, so the exporter's later finishes do not reach this
            // run.
            fbxHandler = (ok, msg) =>
            {
                fbxExporter.OnFinished -= fbxHandler; fbxHandler = null;
                OnMeshDone(ok, ok ? "" : "FBX: " + msg);
            };
            fbxExporter.OnFinished += fbxHandler;
            ExportTransformChoice.ApplyToFbx(fbxExporter, appManager, model.transform, measureState,
                plan.useOriginalScale, plan.useOriginalOrientation);
            // The stage callback is attached last, just before the export begins, so only this
            // run's stages drive the task window.
            if (fbxProgressJob) fbxExporter.onStage = OnFbxStage;
            fbxExporter.ExportGameObject(model, path);
            return true;
        }

        /// <summary>
        /// Writes a GLB with colour composites. When the plan wants PBR and the PBR writers are
        /// present it uses StartGlbPbr instead; when they are not, it writes colour only and leaves
        /// a note saying so. For a .blend target this same method writes the temporary GLB.
        /// </summary>
        private bool StartGlb(string path)
        {
            if (plan.pbrSet && glbPbrExporter != null && pbrExporter != null)
            {
                return StartGlbPbr(path);
            }
            if (plan.pbrSet)
            {
                glbNote = "GLB: color only - the full-PBR GLB writer is not wired";
            }
            if (glbExporter == null) { Fail("GLB export is not wired."); return false; }

            // glTF has no tile sets, so UDIM tiles become separate materials; the note records
            // this for the summary.
            if (UdimExportNaming.CountTiles(paintEngine) > 0)
                udimNote = "UDIM: glTF has no tile sets, each tile written as its own material";
            int hidden;
            // Body parts come first, with composite textures; the extra geometry is appended after
            // them in a fixed order shared with the other formats.
            glbParts = BuildParts(true, true, out hidden);
            if (glbParts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }
            AppendSnow(glbParts, true);
            AppendSnowSide(glbParts, true);
            AppendSandstorm(glbParts, true);
            AppendSandstormSide(glbParts, true);
            AppendIcicles(glbParts, true);
            AppendWebs(glbParts, true);

            if (glbHandler != null) glbExporter.OnFinished -= glbHandler;
            // The handler destroys the composite textures BuildParts made before passing on the
            // result, whether the write succeeded or not.
            glbHandler = (ok, msg) =>
            {
                glbExporter.OnFinished -= glbHandler; glbHandler = null;
                DestroyPartTextures(glbParts); glbParts = null;
                GlbWritten(ok, msg);
            };
            glbExporter.OnFinished += glbHandler;
            glbExporter.BeginExport(RootName(), glbParts, path);
            return true;
        }

        /// <summary>
        /// PBR variant of the GLB write. Parts are built without composites because the PBR writer
        /// takes its maps from pbrExporter. On success the writer's own note replaces glbNote.
        /// </summary>
        private bool StartGlbPbr(string path)
        {
            if (glbPbrExporter.isRunning) { Fail("A GLB export is already running."); return false; }

            if (UdimExportNaming.CountTiles(paintEngine) > 0)
                udimNote = "UDIM: glTF has no tile sets, each tile written as its own material";
            int hidden;
            glbParts = BuildParts(false, true, out hidden);
            if (glbParts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }
            AppendSnow(glbParts, true);
            AppendSnowSide(glbParts, true);
            AppendSandstorm(glbParts, true);
            AppendSandstormSide(glbParts, true);
            AppendIcicles(glbParts, true);
            AppendWebs(glbParts, true);

            if (glbPbrHandler != null) glbPbrExporter.OnFinished -= glbPbrHandler;
            glbPbrHandler = (ok, msg) =>
            {
                glbPbrExporter.OnFinished -= glbPbrHandler; glbPbrHandler = null;
                DestroyPartTextures(glbParts); glbParts = null;
                if (ok) glbNote = glbPbrExporter.lastNote;
                GlbWritten(ok, msg);
            };
            glbPbrExporter.OnFinished += glbPbrHandler;
            glbPbrExporter.BeginExport(RootName(), glbParts, path, pbrExporter);
            return true;
        }

        /// <summary>
        /// Routes the GLB result. A plain GLB export ends here; for a .blend target a successful
        /// GLB moves on to the Blender conversion, and a failed one removes the temp folder first.
        /// </summary>
        private void GlbWritten(bool ok, string msg)
        {
            if (plan.meshFormat != MeshExportFormat.Blend) { OnMeshDone(ok, ok ? "" : "GLB: " + msg); return; }
            if (!ok)
            {
                CleanBlendTemp();
                OnMeshDone(false, "Blender: the GLB it is made from could not be written - " + msg);
                return;
            }
            ConvertGlbToBlend();
        }

        /// <summary>
        /// Makes a .blend through a headless Blender. It returns true once Blender is being
        /// located, and the real work happens in one of the two callbacks. The first callback tries
        /// writing paint back into the original .blend and otherwise writes a temporary GLB into a
        /// uniquely named temp folder, which GlbWritten then converts.
        /// </summary>
        private bool StartBlend(string path)
        {
            if (!BlenderHeadlessRunner.IsSupported)
            {
                Fail("Blender cannot be run on this device, so a .blend cannot be made here. Export GLB or FBX and open it in Blender on a computer.");
                return false;
            }
            if (blendBridge == null) blendBridge = FindObjectOfType<BlendBridgeLoader>(true);
            if (blenderRunner == null)
                blenderRunner = blendBridge != null && blendBridge.runner != null
                    ? blendBridge.runner : FindObjectOfType<BlenderHeadlessRunner>(true);
            if (blendBridge == null || blenderRunner == null) { Fail("Blender export is not wired."); return false; }
            // A busy runner is refused up front, because the conversion later calls Run on that
            // same runner.
            if (blenderRunner.busy) { Fail("Blender is still working on another job - try again when it finishes."); return false; }
            blendFinalPath = path;
            blendBridge.EnsureBlender(b =>
            {
                // The callback can arrive after the run has already failed or finished; it is
                // ignored then.
                if (!isRunning) return;
                if (StartBlendFromOriginal(b, path)) return;
                try
                {
                    // Eight hex characters from a new GUID keep simultaneous temp folders apart.
                    blendTempFolder = Path.Combine(Path.GetTempPath(),
                        "mp_blend_export_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.CreateDirectory(blendTempFolder);
                }
                catch (Exception ex)
                {
                    Fail("Blender: cannot make a temp folder (" + ex.Message + ").");
                    return;
                }
                blendTempGlb = Path.Combine(blendTempFolder, Path.GetFileNameWithoutExtension(path) + ".glb");
                Report("Writing the model for Blender...", false);
                // With meshFormat still Blend, GlbWritten sends this GLB on to ConvertGlbToBlend
                // instead of ending the run.
                StartGlb(blendTempGlb);
            }, () =>
            {
                if (!isRunning) return;
                Fail("Blender was not found, and a .blend is made by Blender in the background. Install Blender (blender.org) or point JalnoNor at it with Find Blender... in Ctrl+K, then export again.");
            });
            return true;
        }

        /// <summary>
        /// Writes the paint back into the model's source .blend when the plan asks for it and the
        /// source file exists. It returns false to let StartBlend fall back to the GLB route, and
        /// true when it has taken over the run, including the case where it has already called
        /// Fail.
        /// </summary>
        private bool StartBlendFromOriginal(BlenderInstall b, string path)
        {
            if (!plan.blendFromOriginal) return false;
            ModelImporter importer = appManager != null ? appManager.modelImporter : null;
            string sourcePath = BlendSourceFile.Current(importer);
            if (sourcePath.Length == 0 || !File.Exists(sourcePath)) return false;
            if (blendWriteBack == null) blendWriteBack = FindObjectOfType<BlendWriteBack>(true);
            if (blendWriteBack == null) return false;
            bool stored = BlendSourceFile.UsingStoredCopy(importer);
            string originalPath = BlendSourceFile.OriginalPath(importer);
            // The library folder is passed only when the importer is using a stored copy because
            // the original file is gone.
            string libraryFolder = stored && originalPath.Length > 0
                ? Path.GetDirectoryName(originalPath) : "";
            try
            {
                // Before the export overwrites its own source file, a .bak copy is made, unless
                // one already exists, so the earliest backup is kept. The comparison uses full
                // paths and ignores case.
                if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(path),
                        StringComparison.OrdinalIgnoreCase) && !File.Exists(sourcePath + ".bak"))
                    File.Copy(sourcePath, sourcePath + ".bak");
            }
            catch (Exception ex)
            {
                Fail("Blender: could not keep a backup of " + Path.GetFileName(sourcePath)
                    + " before writing over it (" + ex.Message + ").");
                return true;
            }
            Report("Blender " + b.version + " is writing your paint into "
                + Path.GetFileName(sourcePath) + "...", false);
            // Textures go into a "textures" subfolder of the export folder unless they are packed
            // into the .blend.
            blendWriteBack.WriteBackForExport(b, sourcePath, path,
                Path.Combine(plan.folder, "textures"), plan.embedTextures, libraryFolder,
                (ok, sentence) =>
                {
                    if (!isRunning) return;
                    if (ok) blendNote = "Blender: " + sentence
                        + (stored ? " (the original was gone, so the copy stored in the project was used)" : "")
                        + (plan.embedTextures ? ", maps packed in the .blend" : ", maps in the textures folder");
                    OnMeshDone(ok, ok ? "" : sentence);
                });
            return true;
        }

        /// <summary>
        /// Runs Blender on the temporary GLB with a JSON argument object naming the input, the
        /// output, whether to pack images, and merge set to true. Paths are escaped with
        /// BlenderArgsJson.Str. When the runner refuses to start, the step handler is removed again
        /// and the temp folder is deleted.
        /// </summary>
        private void ConvertGlbToBlend()
        {
            var install = blendBridge != null ? blendBridge.Locate() : null;
            if (install == null) { CleanBlendTemp(); OnMeshDone(false, "Blender: Blender was not found."); return; }
            string args = "{\"input\": " + BlenderArgsJson.Str(blendTempGlb) +
                          ", \"output\": " + BlenderArgsJson.Str(blendFinalPath) +
                          ", \"pack\": " + (plan.embedTextures ? "true" : "false") +
                          ", \"merge\": true}";
            // Removing before adding keeps exactly one step subscription, even if an earlier run
            // left one behind.
            blenderRunner.OnStep -= HandleBlendStep;
            blenderRunner.OnStep += HandleBlendStep;
            Report("Blender " + install.version + " is making " + Path.GetFileName(blendFinalPath) + "...", false);
            bool started = blenderRunner.Run(install.executable, null, "mp_glb_to_blend.py",
                BlenderScripts.GlbToBlend, args, blendTimeoutSeconds, r => BlendConverted(r, install));
            if (!started)
            {
                blenderRunner.OnStep -= HandleBlendStep;
                CleanBlendTemp();
                OnMeshDone(false, "Blender: it is still working on another job - try again when it finishes.");
            }
        }

        private void HandleBlendStep(string id, string label)
        {
            if (!isRunning || plan == null || plan.meshFormat != MeshExportFormat.Blend) return;
            Report("Blender: " + label + "...", false);
        }

        /// <summary>
        /// Handles the end of the Blender run. The temp folder is deleted in every case. A run that
        /// failed, or that left no output file, ends the export with Blender's error, plus a
        /// version hint when the reported version number is below 283, which the message calls
        /// 2.83. On success it records a note and reports the mesh as done.
        /// </summary>
        private void BlendConverted(BlenderRunResult r, BlenderInstall b)
        {
            if (blenderRunner != null) blenderRunner.OnStep -= HandleBlendStep;
            CleanBlendTemp();
            lastBlendConsoleTail = r.consoleTail;
            if (!r.ok || !File.Exists(blendFinalPath))
            {
                if (!string.IsNullOrEmpty(r.consoleTail))
                    Debug.LogWarning("[ExportPlanRunner] Blender console (last lines):\n" + r.consoleTail);
                string reason = r.error.Length > 0 ? r.error : "it wrote no file";
                if (!r.ok && b != null && b.versionNumber > 0 && b.versionNumber < 283)
                    reason += " (Blender " + b.version + " is older than 2.83, the oldest this export is made for)";
                OnMeshDone(false, "Blender could not make the .blend: " + reason);
                return;
            }
            blendNote = "Blender " + (r.blenderVersion.Length > 0 ? r.blenderVersion : b.version)
                + (plan.embedTextures ? ", images packed in the .blend" : ", images in a textures folder beside it")
                + ", triangles (made through glTF)";
            for (int i = 0; i < r.notes.Count; i++) Debug.Log("[ExportPlanRunner] Blender: " + r.notes[i]);
            OnMeshDone(true, "");
        }

        /// <summary>
        /// Deletes the temp folder and forgets its paths. Deletion errors are swallowed because a
        /// stray temp folder must not turn a finished export into a failure.
        /// </summary>
        private void CleanBlendTemp()
        {
            if (string.IsNullOrEmpty(blendTempFolder)) return;
            try { if (Directory.Exists(blendTempFolder)) Directory.Delete(blendTempFolder, true); }
            catch { }
            blendTempFolder = "";
            blendTempGlb = "";
        }

        /// <summary>
        /// Writes an OBJ synchronously. Three lists must stay index-aligned with parts: mapNames
        /// (colour map per part), pbrPlans (PBR file set per part) and polygons (source polygon
        /// data). Each extra part pads mapNames and pbrPlans with nulls up to the index of the part
        /// it just appended, then adds its own entry.
        /// </summary>
        private bool WriteObj(string path)
        {
            int hidden;
            List<GlbExportPart> parts = BuildParts(false, true, out hidden);
            if (parts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            List<string> mapNames = ColorMapNames(parts);

            List<PbrSubmeshFiles> pbrPlans = null;
            // With a PBR texture set, each body part gets the file names the PBR exporter will
            // produce, so that the OBJ's materials match the textures written later.
            if (plan.exportTextures && plan.pbrSet && pbrExporter != null)
            {
                string tfmt = TextureFileFormats.Extension(plan.format);
                pbrPlans = new List<PbrSubmeshFiles>(parts.Count);
                for (int i = 0; i < parts.Count; i++)
                    pbrPlans.Add(pbrExporter.PlanSubmesh(plan.naming, parts[i].positional, plan.stem,
                        ModelName(), tfmt, SharedActive()));
            }
            List<SourcePolygons> polygons =
                SourcePolygons.Under(appManager != null && appManager.modelImporter != null
                    ? appManager.modelImporter.currentModel : null);
            // UDIM parts are collapsed into temporary polygon sets that take priority. They are
            // inserted at the front and destroyed in the finally block after writing.
            List<SourcePolygons> udimOverride = UdimObjParts.Collapse(parts, mapNames, pbrPlans, paintEngine);
            if (udimOverride.Count > 0) polygons.InsertRange(0, udimOverride);
            string udimReport = UdimObjParts.Describe();
            if (udimReport.Length > 0) udimNote = udimReport;

            List<string> snowPlan;
            PbrSubmeshFiles snowPbr;
            // AppendSnow returns the new part or null. When it returns a part, that part now sits
            // at index parts.Count - 1, which is where its map entries must land. For example,
            // with 3 body parts and an empty mapNames, three nulls are added and the snow map goes
            // in at index 3.
            if (AppendSnow(parts, false) != null)
            {
                snowPlan = WriteSnowMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(snowPlan.Count > 0 ? snowPlan[0] : null);
                if (pbrPlans == null) pbrPlans = new List<PbrSubmeshFiles>();
                while (pbrPlans.Count < parts.Count - 1) pbrPlans.Add(null);
                snowPbr = null;
                // A full snow set is exactly three files in the order colour, normal, roughness;
                // any other count leaves the snow without PBR maps.
                if (snowPlan.Count == 3)
                {
                    snowPbr = new PbrSubmeshFiles();
                    // -1 marks a file set that does not belong to a painted submesh.
                    snowPbr.positional = -1;
                    snowPbr.baseColor = snowPlan[0];
                    snowPbr.normal = snowPlan[1];
                    snowPbr.roughness = snowPlan[2];
                }
                pbrPlans.Add(snowPbr);
            }

            // The side surface gets its own image set, separate from the roof's.
            List<string> snowSidePlan;
            PbrSubmeshFiles snowSidePbr;
            if (AppendSnowSide(parts, false) != null)
            {
                snowSidePlan = WriteSnowSideMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(snowSidePlan.Count > 0 ? snowSidePlan[0] : null);
                if (pbrPlans == null) pbrPlans = new List<PbrSubmeshFiles>();
                while (pbrPlans.Count < parts.Count - 1) pbrPlans.Add(null);
                snowSidePbr = null;
                if (snowSidePlan.Count == 3)
                {
                    snowSidePbr = new PbrSubmeshFiles();
                    snowSidePbr.positional = -1;
                    snowSidePbr.baseColor = snowSidePlan[0];
                    snowSidePbr.normal = snowSidePlan[1];
                    snowSidePbr.roughness = snowSidePlan[2];
                }
                pbrPlans.Add(snowSidePbr);
            }

            // Sandstorm then the walls, the same order the GLB and LWO paths use.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 is the sandstorm surface and pass 1 its side surface; each pass writes
                // its own maps only when its geometry exists.
                if ((pass == 0 ? AppendSandstorm(parts, false) : AppendSandstormSide(parts, false)) == null) continue;
                List<string> dustPlan = pass == 0 ? WriteSandstormMaps() : WriteSandstormSideMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(dustPlan.Count > 0 ? dustPlan[0] : null);
                if (pbrPlans == null) pbrPlans = new List<PbrSubmeshFiles>();
                while (pbrPlans.Count < parts.Count - 1) pbrPlans.Add(null);
                PbrSubmeshFiles dustPbr = null;
                if (dustPlan.Count == 3)
                {
                    dustPbr = new PbrSubmeshFiles();
                    dustPbr.positional = -1;
                    dustPbr.baseColor = dustPlan[0];
                    dustPbr.normal = dustPlan[1];
                    dustPbr.roughness = dustPlan[2];
                }
                pbrPlans.Add(dustPbr);
            }

            List<string> iciclePlan;
            PbrSubmeshFiles iciclePbr;
            if (AppendIcicles(parts, false) != null)
            {
                iciclePlan = WriteIcicleMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(iciclePlan.Count > 0 ? iciclePlan[0] : null);
                if (pbrPlans == null) pbrPlans = new List<PbrSubmeshFiles>();
                while (pbrPlans.Count < parts.Count - 1) pbrPlans.Add(null);
                iciclePbr = null;
                if (iciclePlan.Count == 3)
                {
                    iciclePbr = new PbrSubmeshFiles();
                    iciclePbr.positional = -1;
                    iciclePbr.baseColor = iciclePlan[0];
                    iciclePbr.normal = iciclePlan[1];
                    iciclePbr.roughness = iciclePlan[2];
                }
                pbrPlans.Add(iciclePbr);
            }

            // The webs go last: another part's map index must not shift when
            // they appear or not.
            int beforeWebs = parts.Count;
            List<GlbExportPart> webParts = AppendWebs(parts, false);
            if (webParts != null && webParts.Count > 0)
            {
                // The dust map is written once and shared by every dust part.
                string dustMap = null;
                // The first dust part writes the shared dust map; later dust parts reuse it. A ""
                // result also stops the writing from being repeated.
                for (int i = 0; i < webParts.Count; i++)
                    if (webParts[i].name.EndsWith("_Dust") && dustMap == null) dustMap = WriteWebDustMap();
                while (mapNames.Count < beforeWebs) mapNames.Add(null);
                if (pbrPlans == null) pbrPlans = new List<PbrSubmeshFiles>();
                while (pbrPlans.Count < beforeWebs) pbrPlans.Add(null);
                string coatMap = null;
                for (int i = 0; i < webParts.Count; i++)
                    if (webParts[i].name.EndsWith("_Coat") && coatMap == null) coatMap = WriteWebCoatMap();
                for (int i = 0; i < webParts.Count; i++)
                {
                    bool isDust = webParts[i].name.EndsWith("_Dust");
                    bool isCoat = webParts[i].name.EndsWith("_Coat");
                    // A cable or droplet part has its own four-entry image set (colour, normal,
                    // roughness, metallic, with "" for any missing file). Other web parts fall
                    // back to the shared dust or coat map by their name suffix.
                    List<string> own = CableMapsFor(webParts[i]) ?? DropletMapsFor(webParts[i]);
                    string map = own != null ? own[0] : isDust ? dustMap : isCoat ? coatMap : null;
                    mapNames.Add(!string.IsNullOrEmpty(map) ? map : null);
                    PbrSubmeshFiles pbr = null;
                    if (!string.IsNullOrEmpty(map))
                    {
                        pbr = new PbrSubmeshFiles();
                        pbr.positional = -1;
                        pbr.baseColor = map;
                        if (own != null)
                        {
                            if (!string.IsNullOrEmpty(own[1])) pbr.normal = own[1];
                            if (!string.IsNullOrEmpty(own[2])) pbr.roughness = own[2];
                            if (!string.IsNullOrEmpty(own[3])) pbr.metallic = own[3];
                        }
                    }
                    pbrPlans.Add(pbr);
                }
            }

            // WeldVertices is a static setting, so it is set for this write only and restored in
            // finally, even if the write throws.
            bool oldWeld = ObjSceneWriter.WeldVertices;
            ObjSceneWriter.WeldVertices = plan.weldPoints;
            bool ok;
            try { ok = ObjSceneWriter.Write(path, parts, mapNames, pbrPlans, polygons); }
            finally
            {
                UdimObjParts.DestroyTemp(udimOverride);
                ObjSceneWriter.WeldVertices = oldWeld;
            }
            objPolygons = ok ? ObjSceneWriter.LastPolygonCount : 0;
            objSplitFaces = ok ? ObjSceneWriter.LastSplitFaceCount : 0;
            OnMeshDone(ok, ok ? "" : "OBJ: " + ObjSceneWriter.LastError);
            return true;
        }

        /// <summary>
        /// Colour map names per part, in part order, for writers that reference textures. Names are
        /// produced only when composites are exported merged for all submeshes and without a PBR
        /// set. With sharing they are the shared composite names; otherwise they are built from the
        /// layered exporter's planned suffixes, and only when there is exactly one suffix per part.
        /// In every other case the list is empty.
        /// </summary>
        private List<string> ColorMapNames(List<GlbExportPart> parts)
        {
            List<string> mapNames = new List<string>();
            bool writesTextures = plan.exportTextures && !plan.pbrSet
                && plan.merge && plan.allSubmeshes;
            if (writesTextures && SharedActive())
            {
                string ext = TextureFileFormats.Extension(plan.format);
                for (int i = 0; i < parts.Count; i++)
                    mapNames.Add(pbrExporter.SharedCompositeName(parts[i].positional, plan.naming,
                        plan.stem, ModelName(), ext));
            }
            else if (writesTextures)
            {
                List<string> suffixes = new List<string>();
                string pre, post;
                if (layeredExporter != null
                    && layeredExporter.PlanSuffixes(true, true, suffixes, out pre, out post)
                    && suffixes.Count == parts.Count)
                {
                    string compositeSuffix = NamingConventionCatalog.CompositeSuffix(plan.naming);
                    string ext = TextureFileFormats.Extension(plan.format);
                    for (int i = 0; i < suffixes.Count; i++)
                        mapNames.Add(ExportFileNamer.Compose(plan.stem, suffixes[i] + compositeSuffix, post) + "." + ext);
                }
            }
            return mapNames;
        }

        /// <summary>
        /// Writes an LWO synchronously. Like WriteObj it keeps per-part lists aligned with parts,
        /// but here the surface description is either a Space Metal look per body part or a
        /// principled surface per part, never both. Per-part layer markers and weight and morph
        /// maps are gathered at the end.
        /// </summary>
        private bool WriteLwo(string path)
        {
            if (UdimExportNaming.CountTiles(paintEngine) > 0)
                udimNote = "UDIM: LWO written with each tile as its own surface";
            int hidden;
            List<GlbExportPart> parts = BuildParts(false, true, out hidden);
            if (parts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            List<string> mapNames;
            // With a PBR texture set, the LWO's colour image per part is that part's planned base
            // colour file.
            if (plan.exportTextures && plan.pbrSet && pbrExporter != null)
            {
                string tfmt = TextureFileFormats.Extension(plan.format);
                mapNames = new List<string>(parts.Count);
                for (int i = 0; i < parts.Count; i++)
                {
                    PbrSubmeshFiles p = pbrExporter.PlanSubmesh(plan.naming, parts[i].positional,
                        plan.stem, ModelName(), tfmt, SharedActive());
                    mapNames.Add(p != null ? p.baseColor : null);
                }
            }
            else mapNames = ColorMapNames(parts);

            UnityEngine.GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            List<SourcePolygons> polygons = SourcePolygons.Under(root);

            List<JalnoNor.SpaceMetal.SpaceMetalLightwaveLook> lwoLooks = null;
            string lwoEnvFile = null;
            // With Space Metal active, each body part's surface is built from its painted base
            // values and the kit's environment image, which WriteSpaceMetalKit later writes under
            // KitStem.
            if (SpaceMetalActive())
            {
                lwoLooks = new List<JalnoNor.SpaceMetal.SpaceMetalLightwaveLook>(parts.Count);
                for (int i = 0; i < parts.Count; i++)
                {
                    var look = new JalnoNor.SpaceMetal.SpaceMetalKitSurface();
                    look.name = parts[i].name;
                    look.positional = parts[i].positional;
                    JalnoNor.SpaceMetal.SpaceMetalKitSurfaces.ReadBaseValues(paintEngine,
                        parts[i].positional, look);
                    lwoLooks.Add(JalnoNor.SpaceMetal.SpaceMetalLightwave.Look(spaceMetal, look));
                }
                lwoEnvFile = JalnoNor.SpaceMetal.SpaceMetalKitWriter.EnvPngRelative(KitStem());
            }

            // Without Space Metal each LWO material gets its own principled surface.
            List<LwoPrincipledSurface> lwoSurfaces = null;
            if (lwoLooks == null)
            {
                lwoSurfaces = new List<LwoPrincipledSurface>(parts.Count);
                // When PBR textures are exported, the principled planner takes its files from
                // pbrExporter, so no colour-only names are passed in.
                List<string> colorsOnly = plan.exportTextures && plan.pbrSet ? null : mapNames;
                for (int i = 0; i < parts.Count; i++)
                    lwoSurfaces.Add(LwoPrincipledPlanner.For(paintEngine, pbrExporter, plan,
                        ModelName(), SharedActive(), parts[i].positional,
                        colorsOnly != null && i < colorsOnly.Count ? colorsOnly[i] : null));
            }
            List<string> snowPlan = null;
            if (AppendSnow(parts, false) != null)
            {
                snowPlan = WriteSnowMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(snowPlan.Count > 0 ? snowPlan[0] : null);
                // Extra surfaces are added only on the principled path; with Space Metal, lwoLooks
                // covers the body parts alone and the extras get map names only.
                if (lwoSurfaces != null)
                {
                    while (lwoSurfaces.Count < parts.Count - 1) lwoSurfaces.Add(null);
                    LwoPrincipledSurface ps = new LwoPrincipledSurface();
                    ps.name = "Snow";
                    // Without a look component the surface falls back to a fixed roughness: 0.7
                    // for snow, 0.85 for sand and 0.15 for icicles.
                    ps.roughness = snowLook != null ? snowLook.AverageRoughness() : 0.7f;
                    if (snowPlan.Count == 3)
                    {
                        ps.colorFile = snowPlan[0];
                        ps.normalFile = snowPlan[1];
                        ps.roughnessFile = snowPlan[2];
                    }
                    lwoSurfaces.Add(ps);
                }
            }

            // The side surface (SnowSide) gets its own image set.
            List<string> snowSidePlan = null;
            if (AppendSnowSide(parts, false) != null)
            {
                snowSidePlan = WriteSnowSideMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(snowSidePlan.Count > 0 ? snowSidePlan[0] : null);
                if (lwoSurfaces != null)
                {
                    while (lwoSurfaces.Count < parts.Count - 1) lwoSurfaces.Add(null);
                    LwoPrincipledSurface ps = new LwoPrincipledSurface();
                    ps.name = "SnowSide";
                    ps.roughness = snowLook != null ? snowLook.AverageRoughness() : 0.7f;
                    if (snowSidePlan.Count == 3)
                    {
                        ps.colorFile = snowSidePlan[0];
                        ps.normalFile = snowSidePlan[1];
                        ps.roughnessFile = snowSidePlan[2];
                    }
                    lwoSurfaces.Add(ps);
                }
            }

            for (int pass = 0; pass < 2; pass++)
            {
                if ((pass == 0 ? AppendSandstorm(parts, false) : AppendSandstormSide(parts, false)) == null) continue;
                List<string> dustPlan = pass == 0 ? WriteSandstormMaps() : WriteSandstormSideMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(dustPlan.Count > 0 ? dustPlan[0] : null);
                if (lwoSurfaces != null)
                {
                    while (lwoSurfaces.Count < parts.Count - 1) lwoSurfaces.Add(null);
                    LwoPrincipledSurface ds = new LwoPrincipledSurface();
                    ds.name = pass == 0 ? "Sandstorm" : "SandstormSide";
                    ds.roughness = sandstormLook != null ? sandstormLook.AverageRoughness() : 0.85f;
                    if (dustPlan.Count == 3)
                    {
                        ds.colorFile = dustPlan[0];
                        ds.normalFile = dustPlan[1];
                        ds.roughnessFile = dustPlan[2];
                    }
                    lwoSurfaces.Add(ds);
                }
            }

            List<string> iciclePlan = null;
            if (AppendIcicles(parts, false) != null)
            {
                iciclePlan = WriteIcicleMaps();
                while (mapNames.Count < parts.Count - 1) mapNames.Add(null);
                mapNames.Add(iciclePlan.Count > 0 ? iciclePlan[0] : null);
                if (lwoSurfaces != null)
                {
                    while (lwoSurfaces.Count < parts.Count - 1) lwoSurfaces.Add(null);
                    LwoPrincipledSurface ps = new LwoPrincipledSurface();
                    ps.name = "Icicles";
                    ps.roughness = icicleLook != null ? icicleLook.AverageRoughness() : 0.15f;
                    if (iciclePlan.Count == 3)
                    {
                        ps.colorFile = iciclePlan[0];
                        ps.normalFile = iciclePlan[1];
                        ps.roughnessFile = iciclePlan[2];
                    }
                    lwoSurfaces.Add(ps);
                }
            }

            // The webs last; the dust is matte.
            int beforeWebs = parts.Count;
            List<GlbExportPart> webParts = AppendWebs(parts, false);
            if (webParts != null && webParts.Count > 0)
            {
                string dustMap = null;
                for (int i = 0; i < webParts.Count; i++)
                    if (webParts[i].name.EndsWith("_Dust") && dustMap == null) dustMap = WriteWebDustMap();
                while (mapNames.Count < beforeWebs) mapNames.Add(null);
                if (lwoSurfaces != null) while (lwoSurfaces.Count < beforeWebs) lwoSurfaces.Add(null);
                string coatMap = null;
                for (int i = 0; i < webParts.Count; i++)
                    if (webParts[i].name.EndsWith("_Coat") && coatMap == null) coatMap = WriteWebCoatMap();
                for (int i = 0; i < webParts.Count; i++)
                {
                    bool isDust = webParts[i].name.EndsWith("_Dust");
                    bool isCoat = webParts[i].name.EndsWith("_Coat");
                    List<string> own = CableMapsFor(webParts[i]) ?? DropletMapsFor(webParts[i]);
                    string map = own != null ? own[0] : isDust ? dustMap : isCoat ? coatMap : null;
                    mapNames.Add(!string.IsNullOrEmpty(map) ? map : null);
                    if (lwoSurfaces != null)
                    {
                        LwoPrincipledSurface ps = new LwoPrincipledSurface();
                        ps.name = webParts[i].name;
                        // Dust parts are always 0.85. Other web parts use their own roughness
                        // factor when it is not negative, else 0.30, clamped to 0..1.
                        ps.roughness = isDust ? 0.85f
                            : Mathf.Clamp01(webParts[i].roughnessFactor >= 0f ? webParts[i].roughnessFactor : 0.30f);
                        if (!string.IsNullOrEmpty(map)) ps.colorFile = map;
                        if (own != null)
                        {
                            if (!string.IsNullOrEmpty(own[1])) ps.normalFile = own[1];
                            if (!string.IsNullOrEmpty(own[2])) ps.roughnessFile = own[2];
                            if (!string.IsNullOrEmpty(own[3])) ps.metallicFile = own[3];
                        }
                        lwoSurfaces.Add(ps);
                    }
                }
            }

            // One layer marker, weight map and morph map set per part, in part
            // order - null where the painted object has none above it.
            List<LwoLayerMarker> lwoMarkers = new List<LwoLayerMarker>(parts.Count);
            List<LwoWeightMaps> lwoWeights = new List<LwoWeightMaps>(parts.Count);
            List<LwoMorphMaps> lwoMorphs = new List<LwoMorphMaps>(parts.Count);
            // Parts whose positional index is negative, or that have no paint manager or painted
            // object, get null entries, so all three lists stay the same length as parts.
            for (int i = 0; i < parts.Count; i++)
            {
                LwoLayerMarker marker = null;
                LwoWeightMaps weights = null;
                LwoMorphMaps morphs = null;
                int positional = parts[i].positional;
                if (positional >= 0 && paintEngine != null)
                {
                    XDPaint.PaintManager submesh = paintEngine.GetPaintManagerByIndex(positional);
                    if (submesh != null && submesh.ObjectForPainting != null)
                    {
                        marker = submesh.ObjectForPainting.GetComponentInParent<LwoLayerMarker>();
                        weights = submesh.ObjectForPainting.GetComponentInParent<LwoWeightMaps>();
                        morphs = submesh.ObjectForPainting.GetComponentInParent<LwoMorphMaps>();
                    }
                }
                lwoMarkers.Add(marker);
                lwoWeights.Add(weights);
                lwoMorphs.Add(morphs);
            }

            // WeldPoints is static, so it is set for this write only and restored in finally.
            bool oldWeld = LwoSceneWriter.WeldPoints;
            LwoSceneWriter.WeldPoints = plan.weldPoints;
            bool ok;
            try
            {
                ok = LwoSceneWriter.Write(path, parts, mapNames, polygons, lwoLooks, lwoEnvFile, lwoSurfaces,
                    lwoMarkers, ModelName(), lwoWeights, lwoMorphs,
                    root != null ? root.GetComponent<LwoSourceFile>() : null);
            }
            finally { LwoSceneWriter.WeldPoints = oldWeld; }
            // The write-back report only exists on success; on failure the note is cleared.
            lwoNote = ok ? LwoSceneWriter.LastWriteBackReport : "";
            objPolygons = ok ? LwoSceneWriter.LastPolygonCount : 0;
            objSplitFaces = ok ? LwoSceneWriter.LastSplitFaceCount : 0;
            OnMeshDone(ok, ok ? "" : "LWO: " + LwoSceneWriter.LastError);
            return true;
        }

        /// <summary>
        /// Writes an STL of the body parts and all extra geometry, without textures, in a single
        /// synchronous call. A negative triangle count from the writer means it failed.
        /// </summary>
        private bool WriteStl(string path)
        {
            int hidden;
            List<GlbExportPart> parts = BuildParts(false, true, out hidden);
            if (parts.Count == 0) { Fail("Nothing to export: every submesh is hidden or empty."); return false; }

            AppendSnow(parts, false);
            AppendSnowSide(parts, false);
            AppendSandstorm(parts, false);
            AppendSandstormSide(parts, false);
            AppendIcicles(parts, false);
            AppendWebs(parts, false);
            int tris = AuspexStlWriter.Write(path, parts, 1000f);
            OnMeshDone(tris >= 0, tris >= 0 ? "" : "STL: " + AuspexStlWriter.LastError);
            return true;
        }

        /// <summary>
        /// Turns each visible painted submesh into an export part carrying its mesh, submesh index
        /// and root-relative matrix, and optionally its composite texture. Hidden submeshes are
        /// counted in hiddenCount. Submeshes without a paint manager, painted object or mesh are
        /// skipped without being counted. The caller owns any composites and must destroy them.
        /// </summary>
        private List<GlbExportPart> BuildParts(bool withComposites, bool applyMeasuredScale, out int hiddenCount)
        {
            hiddenCount = 0;
            List<GlbExportPart> parts = new List<GlbExportPart>();
            if (paintEngine == null) return parts;

            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            Matrix4x4 rootScale = applyMeasuredScale && root != null
                ? ExportTransformChoice.RootLocalPrefix(appManager, root.transform, measureState,
                    plan.useOriginalScale, plan.useOriginalOrientation)
                : Matrix4x4.identity;
            bool applyRootScale = rootScale != Matrix4x4.identity;
            int subCount = paintEngine.GetSubmeshCount();
            for (int i = 0; i < subCount; i++)
            {
                if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i))
                {
                    hiddenCount++;
                    continue;
                }
                PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
                if (pm == null || pm.ObjectForPainting == null) continue;
                Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
                if (mesh == null) continue;

                // The matrix is relative to the model root, so the root's own placement in the
                // scene does not enter the file. The measured scale and orientation prefix is
                // multiplied in front only when it differs from identity.
                Matrix4x4 world = root != null
                    ? root.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix
                    : pm.ObjectForPainting.transform.localToWorldMatrix;
                if (applyRootScale) world = rootScale * world;

                Texture2D composite = null;
                if (withComposites && layeredExporter != null)
                    composite = layeredExporter.GetSubmeshComposite(i, false);

                // Keyed on the positional index too: name/submesh/renderer can
                // all repeat across an imported model's parts, the index can't.
                GlbExportPart part = GlbExportPart.FromSubmesh(
                    MeshGroupExporter.SanitizeFileName(
                        paintEngine.GetSubmeshDisplayName(i), "Submesh" + i),
                    mesh, pm.SubMesh, world, composite);
                // positional keeps the submesh index for the later lookups by index (PBR plans,
                // paint managers, Space Metal values); extra parts built elsewhere do not get it
                // from here.
                part.positional = i;
                parts.Add(part);
            }

            LogMissingObjects(root, parts, hiddenCount);
            return parts;
        }

        /// <summary>
        /// One line stating how many of the model's meshes shipped and, if any
        /// shown ones were dropped, which ones.
        /// </summary>
        private void LogMissingObjects(GameObject root, List<GlbExportPart> parts, int hiddenCount)
        {
            // Only active MeshFilters with an enabled Renderer are checked, and a mesh counts as
            // shipped if any part uses the same shared mesh. At most 20 missing names are listed,
            // followed by " ..." when there are more.
            if (root == null) return;
            HashSet<Mesh> shipped = new HashSet<Mesh>();
            for (int i = 0; i < parts.Count; i++)
                if (parts[i].mesh != null) shipped.Add(parts[i].mesh);

            MeshFilter[] all = root.GetComponentsInChildren<MeshFilter>(false);
            string missing = "";
            int missingCount = 0;
            for (int i = 0; i < all.Length; i++)
            {
                MeshFilter mf = all[i];
                if (mf.sharedMesh == null || shipped.Contains(mf.sharedMesh)) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled) continue;
                missingCount++;
                if (missingCount <= 20)
                    missing += (missing.Length > 0 ? ", " : "") + mf.name;
            }

            string line = "Parts: " + parts.Count + " exported, " + hiddenCount + " eye-hidden"
                + (missingCount > 0
                    ? ", " + missingCount + " shown object(s) NOT in the export: " + missing
                        + (missingCount > 20 ? " ..." : "")
                    : ", every shown object is in the export")
                + (paintEngine != null
                    ? " (waiting for a canvas: " + paintEngine.dormantPartCount + ")"
                    : "")
                + ".";
            Debug.Log("[ExportPlanRunner] " + line);
        }

        /// <summary>
        /// The painted snow, to write too, taken down the same root prefix the
        /// body is - the measured-size factor included.
        /// </summary>
        private GlbExportPart AppendSnow(List<GlbExportPart> parts, bool withTexture)
        {
            // Returns the appended snow part, or null when there is no snow geometry or model. Its
            // assignment to snowNote (rather than an append) starts the note; every path calls it
            // before the other appenders.
            if (parts == null || snowMesh == null || !snowMesh.HasGeometry()) return null;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return null;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart snow = SnowExport.Part(snowMesh, snowLook, root.transform, prefix, withTexture);
            if (snow == null) return null;
            parts.Add(snow);
            snowNote = "snow: " + snowMesh.triangleCount + " triangles";
            return snow;
        }

        /// <summary>Snow's side surface, down the same root prefix the roof takes.</summary>
        private GlbExportPart AppendSnowSide(List<GlbExportPart> parts, bool withTexture)
        {
            if (parts == null || snowMesh == null || !snowMesh.HasSideGeometry()) return null;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return null;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart part = SnowExport.SidePart(snowMesh, snowLook, root.transform, prefix, withTexture);
            if (part == null) return null;
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// Writes the side-surface maps under the sanitized stem and adds any new file names to
        /// plannedFiles, so that Finish checks them on disk.
        /// </summary>
        private List<string> WriteSnowSideMaps()
        {
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            List<string> maps = SnowExport.WriteSideMaps(snowLook, plan.folder, stem);
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            return maps;
        }

        /// <summary>Blowing sand, down the same prefix the roof takes.</summary>
        private GlbExportPart AppendSandstorm(List<GlbExportPart> parts, bool withTexture)
        {
            // Returns the appended sandstorm part or null, and adds its triangle count to the
            // shared note.
            if (parts == null || sandstormMesh == null || !sandstormMesh.HasGeometry()) return null;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return null;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart part = SandstormExport.Part(sandstormMesh, sandstormLook, root.transform, prefix, withTexture);
            if (part == null) return null;
            parts.Add(part);
            snowNote += (snowNote.Length > 0 ? ", " : "") + "sand: " + sandstormMesh.triangleCount + " triangles";
            return part;
        }

        /// <summary>Blowing sand's side surface, down the same prefix the roof takes.</summary>
        private GlbExportPart AppendSandstormSide(List<GlbExportPart> parts, bool withTexture)
        {
            if (parts == null || sandstormMesh == null || !sandstormMesh.HasSideGeometry()) return null;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return null;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart part = SandstormExport.SidePart(sandstormMesh, sandstormLook, root.transform, prefix, withTexture);
            if (part == null) return null;
            parts.Add(part);
            return part;
        }

        private List<string> WriteSandstormMaps()
        {
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            List<string> maps = SandstormExport.WriteMaps(sandstormLook, plan.folder, stem);
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            return maps;
        }

        /// <summary>The blowing sand's side surface image set.</summary>
        private List<string> WriteSandstormSideMaps()
        {
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            List<string> maps = SandstormExport.WriteSideMaps(sandstormLook, plan.folder, stem);
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            return maps;
        }

        /// <summary>
        /// The cables and pipes, one part per painted tube; each part's owning
        /// builder is recorded for its image set.
        /// </summary>
        private List<GlbExportPart> AppendCables(List<GlbExportPart> parts, bool withTexture)
        {
            // Both cable maps are cleared on every call, so CableMapsFor only resolves parts from
            // the latest append. A run that appends several times keeps only the last set of
            // owners.
            cablePartOwners.Clear();
            cableMapFiles.Clear();
            List<GlbExportPart> added = new List<GlbExportPart>();
            if (parts == null || cablePipeTool == null) return added;
            List<CableMeshBuilder> builders = cablePipeTool.MeshBuilders();
            if (CableExport.ShowingCount(builders) == 0) return added;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return added;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            // CableExport fills cablePartOwners as it creates the parts, linking each part to its
            // builder.
            added = CableExport.Parts(builders, root.transform, prefix, withTexture, cablePartOwners);
            if (added.Count == 0) return added;
            parts.AddRange(added);
            snowNote += (snowNote.Length > 0 ? ", " : "") + "cables + pipes: " + added.Count
                + " (" + CableExport.TriangleCount(builders) + " triangles)";
            return added;
        }
        /// <summary>The painted droplets, as one extra part.</summary>
        private List<GlbExportPart> AppendDroplets(List<GlbExportPart> parts, bool withTexture)
        {
            // Cleared on every call, so a part from an earlier append no longer matches
            // dropletPart.
            dropletPart = null;
            dropletMapFiles = null;
            List<GlbExportPart> added = new List<GlbExportPart>();
            if (parts == null || !DropletExport.Showing(dropletTool)) return added;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return added;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart part = DropletExport.Part(dropletTool, root.transform, prefix, withTexture);
            if (part == null) return added;
            dropletPart = part;
            added.Add(part);
            parts.AddRange(added);
            snowNote += (snowNote.Length > 0 ? ", " : "") + "droplets: " + dropletTool.store.Count
                + " (" + DropletExport.TriangleCount(dropletTool) + " triangles)";
            return added;
        }

        /// <summary>The image set of the droplet part, written once per run.</summary>
        private List<string> DropletMapsFor(GlbExportPart part)
        {
            // Only the current droplet part matches. The image set is written on first request and
            // then served from the cache.
            if (part == null || part != dropletPart || dropletTool == null) return null;
            if (dropletMapFiles != null) return dropletMapFiles;
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            dropletMapFiles = DropletExport.WriteMap(dropletTool, plan.folder, stem);
            while (dropletMapFiles.Count < 4) dropletMapFiles.Add("");
            // Only the colour map is added to the checked file list.
            if (plannedFiles != null && !string.IsNullOrEmpty(dropletMapFiles[0])
                && !plannedFiles.Contains(dropletMapFiles[0]))
                plannedFiles.Add(dropletMapFiles[0]);
            return dropletMapFiles;
        }

        /// <summary>
        /// One painted tube's own image set, written once per tube.
        /// Element 0 is the colour map.
        /// </summary>
        private List<string> CableMapsFor(GlbExportPart part)
        {
            // Returns null for parts that are not cables, so the caller can try the droplet lookup
            // next with ??.
            CableMeshBuilder builder;
            if (part == null || !cablePartOwners.TryGetValue(part, out builder) || builder == null) return null;
            List<string> maps;
            if (cableMapFiles.TryGetValue(builder, out maps)) return maps;
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            maps = CableExport.WriteMaps(builder, plan.folder, stem);
            while (maps.Count < 4) maps.Add("");
            // Every non-empty cable map is added to plannedFiles, once.
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!string.IsNullOrEmpty(maps[i]) && !plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            cableMapFiles[builder] = maps;
            return maps;
        }

        /// <summary>The matte image every spider-web dust part shares.</summary>
        private string WriteWebDustMap()
        {
            // Returns "" when there is no web tool. Callers treat "" as no map and store null.
            if (spiderWebTool == null) return "";
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            string file = SpiderWebExport.WriteDustMap(spiderWebTool.look, plan.folder, stem);
            if (!string.IsNullOrEmpty(file) && plannedFiles != null && !plannedFiles.Contains(file)) plannedFiles.Add(file);
            return file;
        }

        /// <summary>The powder coat every spider-web coat part shares.</summary>
        private string WriteWebCoatMap()
        {
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            string file = SpiderWebExport.WriteCoatMap(plan.folder, stem);
            if (!string.IsNullOrEmpty(file) && plannedFiles != null && !plannedFiles.Contains(file)) plannedFiles.Add(file);
            return file;
        }

        /// <summary>The shown webs as glTF parts.</summary>
        private List<GlbExportPart> AppendSpiderWebs(List<GlbExportPart> parts, bool withTexture)
        {
            List<GlbExportPart> added = new List<GlbExportPart>();
            if (parts == null || spiderWebTool == null) return added;
            List<WebMeshBuilder> builders = spiderWebTool.MeshBuilders();
            if (SpiderWebExport.ShowingCount(builders) == 0) return added;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return added;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            added = SpiderWebExport.Parts(builders, spiderWebTool.look, root.transform, prefix, withTexture);
            if (added.Count == 0) return added;
            parts.AddRange(added);
            int drawn = SpiderWebExport.ShowingCount(builders);
            snowNote += (snowNote.Length > 0 ? ", " : "") + "webs: " + drawn + " ("
                + SpiderWebExport.TriangleCount(builders) + " triangles)";
            return added;
        }

        /// <summary>The carved roads and paths, one part each, down the root prefix.</summary>
        private List<GlbExportPart> AppendRoads(List<GlbExportPart> parts, bool withTexture)
        {
            // Roads are appended whenever a road network and a model exist; an empty result adds
            // nothing and leaves the note alone.
            List<GlbExportPart> added = new List<GlbExportPart>();
            if (parts == null || terrainRoads == null) return added;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return added;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            added = TerrainRoadExport.Parts(terrainRoads, root.transform, prefix, withTexture);
            if (added.Count == 0) return added;
            parts.AddRange(added);
            snowNote += (snowNote.Length > 0 ? ", " : "") + "roads: " + added.Count + " meshes ("
                + TerrainRoadExport.TriangleCount(terrainRoads) + " triangles)";
            return added;
        }

        /// <summary>The webs, cables, droplets and roads, in that order.</summary>
        private List<GlbExportPart> AppendWebs(List<GlbExportPart> parts, bool withTexture)
        {
            List<GlbExportPart> added = AppendSpiderWebs(parts, withTexture);
            added.AddRange(AppendCables(parts, withTexture));
            added.AddRange(AppendDroplets(parts, withTexture));
            added.AddRange(AppendRoads(parts, withTexture));
            return added;
        }

        /// <summary>
        /// The painted icicles, to write too, down the same root prefix the body takes.
        /// </summary>
        private GlbExportPart AppendIcicles(List<GlbExportPart> parts, bool withTexture)
        {
            if (parts == null || icicles == null || !icicles.HasGeometry()) return null;
            GameObject root = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            if (root == null) return null;
            Matrix4x4 prefix = ExportTransformChoice.RootLocalPrefix(appManager, root.transform,
                measureState, plan.useOriginalScale, plan.useOriginalOrientation);
            GlbExportPart ice = SnowExport.IciclePart(icicles, icicleLook, root.transform, prefix, withTexture);
            if (ice == null) return null;
            parts.Add(ice);
            snowNote += (snowNote.Length > 0 ? ", " : "") + icicles.icicleCount + " icicles";
            return ice;
        }

        private List<string> WriteIcicleMaps()
        {
            string stem = TextureExporter.SanitizeFilename(string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            List<string> maps = SnowExport.WriteIcicleMaps(icicleLook, plan.folder, stem);
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            return maps;
        }

        private List<string> WriteSnowMaps()
        {
            string stem = TextureExporter.SanitizeFilename(
                string.IsNullOrEmpty(plan.stem) ? ModelName() : plan.stem);
            List<string> maps = SnowExport.WriteMaps(snowLook, plan.folder, stem);
            if (plannedFiles != null)
                for (int i = 0; i < maps.Count; i++)
                    if (!plannedFiles.Contains(maps[i])) plannedFiles.Add(maps[i]);
            return maps;
        }

        /// <summary>
        /// Destroys the composite textures that BuildParts handed to the GLB parts and clears the
        /// references. It is called from the GLB completion handlers whatever the outcome.
        /// </summary>
        private static void DestroyPartTextures(List<GlbExportPart> parts)
        {
            if (parts == null) return;
            for (int i = 0; i < parts.Count; i++)
                if (parts[i] != null && parts[i].texture != null) { Destroy(parts[i].texture); parts[i].texture = null; }
        }

        /// <summary>
        /// Name of the glTF root node: the model GameObject's name, sanitized, or "Model" when
        /// there is no model.
        /// </summary>
        private string RootName()
        {
            if (appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null)
                return MeshGroupExporter.SanitizeFileName(appManager.modelImporter.currentModel.name, "Model");
            return "Model";
        }

        /// <summary>
        /// Base name for files: the application's current model name, or "Texture" when none is
        /// set.
        /// </summary>
        private string ModelName()
        {
            return appManager != null && !string.IsNullOrEmpty(appManager.currentModelName)
                ? appManager.currentModelName : "Texture";
        }

        /// <summary>
        /// Second phase of a run after the mesh is written. It records the mesh folder use, moves
        /// the FBX progress to the texture stage, writes the texture set by one of three routes
        /// (shared, PBR or layered), writes the Space Metal kit, and hands over to Finish. A mesh
        /// failure goes straight to Fail.
        /// </summary>
        private void OnMeshDone(bool ok, string error)
        {
            if (!ok) { Fail(string.IsNullOrEmpty(error) ? "Mesh export failed." : error); return; }
            if (plan.meshFormat != MeshExportFormat.None)
                FolderRouter.RecordUse(FolderPurpose.ExportModel, MeshPath());
            // Live FBX sources are detached here because the static writer values no longer
            // describe the work in progress; Live(-1) clears the live value.
            if (fbxProgressJob && taskProgress != null)
            {
                if (fbxExporter != null) fbxExporter.onStage = null;
                taskProgress.liveSource = null;
                taskProgress.detailSource = null;
                taskProgress.Live(-1f);
                if (plan.exportTextures) taskProgress.Stage("textures");
            }
            // Without textures the kit is still written, because it can describe the surfaces
            // without exported maps.
            if (!plan.exportTextures) { WriteSpaceMetalKit(); Finish(true); return; }

            bool written;
            bool shared = SharedActive();
            // A requested shared set that is not usable falls back to one set per surface, and the
            // expected file list is rebuilt for a copy of the plan with sharing off, so the disk
            // check looks for the per-surface files.
            if (plan.sharedTexture && !shared)
            {
                Report("Shared image set skipped - " + (lastSharedRefusal.Length > 0 ? lastSharedRefusal
                    : "no two visible surfaces share a UV map") + "; each surface gets its own set.", false);
                ExportPlan flat = plan.Clone();
                flat.sharedTexture = false;
                plannedFiles = ExportPlanFileList.Files(flat, layeredExporter, pbrExporter, ModelName(), null);
            }
            if (shared)
            {
                string warn;
                // Overlapping UVs only produce a warning; the shared set is still written.
                if (sharedMerger.UvsOverlap(out warn))
                    Report("Warning: " + warn + ". Those surfaces share pixels in the one image set.", false);
                written = pbrExporter.ExportSharedToFolder(sharedMerger, plan.pbrSet, plan.naming,
                    plan.folder, plan.stem, plan.format, ModelName(), out sharedReport);
            }
            else if (plan.pbrSet)
            {
                if (pbrExporter == null) { Fail("PBR export is not wired."); return; }
                written = pbrExporter.ExportSetToFolder(plan.naming, plan.folder, plan.stem, plan.format);
            }
            else
            {
                if (layeredExporter == null) { Fail("Texture export is not wired."); return; }
                written = layeredExporter.ExportToFolder(plan.allSubmeshes, plan.merge, plan.folder, plan.stem,
                    plan.format, NamingConventionCatalog.CompositeSuffix(plan.naming));
            }

            if (!written) { Fail("Texture export failed - see the log."); return; }
            FolderRouter.RecordUse(FolderPurpose.ExportTexture, plan.folder);
            WriteSpaceMetalKit();
            Finish(true);
        }

        // The kit is written only when the controller is on and set to write with exports.
        public bool SpaceMetalActive()
        {
            if (spaceMetal == null) spaceMetal = FindObjectOfType<JalnoNor.SpaceMetal.SpaceMetalController>(true);
            return spaceMetal != null && spaceMetal.effectOn && spaceMetal.writeKitWithExports;
        }

        private string KitStem()
        {
            if (!ExportFileNamer.IsMeshNamesStem(plan.stem)) return plan.stem;
            return ModelName();
        }

        /// <summary>
        /// Writes the Space Metal kit when the controller is on and set to write with exports.
        /// Parts are rebuilt without the measured-scale prefix, and only their positional indices
        /// and names are used. Colour map names are passed only when colour textures (not PBR) are
        /// exported. The outcome goes into lastSpaceMetalReport, and a failed kit does not fail the
        /// export.
        /// </summary>
        private void WriteSpaceMetalKit()
        {
            if (!SpaceMetalActive()) return;
            int hidden;
            List<GlbExportPart> parts = BuildParts(false, false, out hidden);
            List<int> positionals = new List<int>(parts.Count);
            List<string> names = new List<string>(parts.Count);
            for (int i = 0; i < parts.Count; i++)
            {
                positionals.Add(parts[i].positional);
                names.Add(parts[i].name);
            }
            // The colour map names by part order; null when no colour textures are written.
            List<string> exportedColorMaps = plan.exportTextures && !plan.pbrSet
                ? ColorMapNames(parts) : null;
            List<JalnoNor.SpaceMetal.SpaceMetalKitSurface> surfaces =
                JalnoNor.SpaceMetal.SpaceMetalKitSurfaces.Build(
                    paintEngine, pbrExporter, plan, ModelName(), SharedActive(),
                    exportedColorMaps, positionals, names);
            List<string> translators = new List<string>();
            string error;
            bool wrote = JalnoNor.SpaceMetal.SpaceMetalKitWriter.Write(spaceMetal, plan.folder, KitStem(),
                surfaces, plan.meshFormat == MeshExportFormat.Lwo, translators, out error);
            lastSpaceMetalReport = wrote
                ? "Space Metal kit: " + JalnoNor.SpaceMetal.SpaceMetalKitWriter.KitFolderName(KitStem())
                    + " (Blender, Unreal, Unity, LightWave; " + surfaces.Count + " surface(s))"
                : "Space Metal kit NOT written: " + error;
        }

        /// <summary>
        /// Closes a run: verifies that every planned file is in the folder, and turns any shortfall
        /// into Fail. On success it restores the cage swap, ends the progress and log capture,
        /// updates the link objects and dirty marker, builds the summary, shows the result and
        /// calls done.
        /// </summary>
        private void Finish(bool ok)
        {
            if (fbxProgressJob && taskProgress != null) taskProgress.Stage("check");
            // Space Metal kit files are left out of this check; see CheckedFiles.
            lastMissingFiles = ExportWriteCheck.Missing(plan.folder, CheckedFiles(), runStartedUtc);
            if (lastMissingFiles.Count > 0)
            {
                Fail(lastMissingFiles.Count + " of the planned files " + (lastMissingFiles.Count == 1 ? "was" : "were")
                    + " not found in the folder afterwards: " + string.Join(", ", lastMissingFiles.ToArray()));
                return;
            }
            isRunning = false;
            LwoCageExportSwap.Restore();
            EndProgress(true);
            if (logCapture != null) logCapture.End();
            // The texture link is armed only for layered textures with keepLink set. A keepLink
            // plan with PBR or shared textures leaves any earlier link untouched, and only a plan
            // without keepLink clears it.
            if (exportLink != null)
            {
                bool layeredTextures = plan.exportTextures && !plan.pbrSet && !plan.sharedTexture;
                if (plan.keepLink && layeredTextures)
                    exportLink.Arm(plan.folder, plan.stem, plan.allSubmeshes, plan.merge, plan.format);
                else if (!plan.keepLink)
                    exportLink.Clear();
            }
            if (planLink != null)
            {
                if (plan.keepLink) planLink.Arm(plan);
                else planLink.Clear();
            }
            // The dirty tracker gets the first file's full path, plus a "(+n)" count of the
            // others.
            if (exportDirty != null && plannedFiles != null && plannedFiles.Count > 0)
                exportDirty.MarkExported(Path.Combine(plan.folder, plannedFiles[0])
                    + (plannedFiles.Count > 1 ? " (+" + (plannedFiles.Count - 1) + ")" : ""));
            // Substring(7) drops the first seven characters of Describe's text, so Describe must
            // return at least seven characters or this throws.
            string summary = "Exported " + ExportPlanFileList.Describe(plannedFiles, 6).Substring(7)
                + " to " + plan.folder;
            if (plan.meshFormat == MeshExportFormat.Stl) summary += " (STL: geometry only, mm)";
            if (plan.sharedTexture && !string.IsNullOrEmpty(sharedReport)) summary += " (" + sharedReport + ")";
            if (!string.IsNullOrEmpty(lastSpaceMetalReport)) summary += " (" + lastSpaceMetalReport + ")";
            if (!string.IsNullOrEmpty(snowNote)) summary += " (" + snowNote + ")";
            if (plan.meshFormat != MeshExportFormat.None)
            {
                GameObject m = appManager != null && appManager.modelImporter != null
                    ? appManager.modelImporter.currentModel : null;
                bool onScreen = m != null && ExportUsesOnScreenTransform.On(m.transform);
                // When the on-screen transform is used, the original-scale and orientation flags
                // are described as off, whatever the plan asked for.
                summary += " (" + ExportTransformChoice.Describe(measureState,
                    plan.useOriginalScale && !onScreen, plan.useOriginalOrientation && !onScreen) + ")";
            }
            if (plan.meshFormat != MeshExportFormat.None
                && ExportTransformChoice.MeasureApplies(measureState, plan.useOriginalScale))
                summary += " (at measured size, " + ExportMeasuredScale.MmPerUnit(measureState).ToString("0.###")
                    + " mm/unit from " + ExportMeasuredScale.SourceName(measureState) + ")";
            if ((plan.meshFormat == MeshExportFormat.Obj || plan.meshFormat == MeshExportFormat.Lwo) && objPolygons > 0)
                summary += " (" + objPolygons + " quads/n-gons kept" + (objSplitFaces > 0 ? ", " + objSplitFaces + " split by UV seams" : "") + ")";
            if (plan.meshFormat == MeshExportFormat.Fbx && fbxExporter != null
                && !string.IsNullOrEmpty(fbxExporter.lastMaterialReport))
                summary += " (FBX: " + fbxExporter.lastMaterialReport + ")";
            if (plan.meshFormat == MeshExportFormat.Fbx && !string.IsNullOrEmpty(UdimFbxMeshSwap.lastReport))
                summary += " (" + UdimFbxMeshSwap.lastReport + ")";
            if (!string.IsNullOrEmpty(udimNote))
                summary += " (" + udimNote + ")";
            if (plan.meshFormat == MeshExportFormat.Glb && !string.IsNullOrEmpty(glbNote))
                summary += " (" + glbNote + ")";
            if (plan.meshFormat == MeshExportFormat.Blend && !string.IsNullOrEmpty(blendNote))
                summary += " (" + blendNote + ")";
            if (plan.meshFormat == MeshExportFormat.Lwo && !string.IsNullOrEmpty(lwoNote))
                summary += " (LWO " + lwoNote + ")";
            lastSummary = summary;
            Report(summary, false);
            if (showResultDialog && FindResultDialog() != null)
                resultDialog.ShowSuccess(plan.folder, plannedFiles, summary, lastElapsedSeconds);
            // done is cleared before it is invoked, so a callback that starts a new Run gets a
            // fresh slot and is not called again.
            Action<bool, string> cb = done;
            done = null;
            if (cb != null) cb(true, summary);
        }

        /// <summary>
        /// Ends a started run as failed, in an order that undoes the run's side effects first: the
        /// running flag, the LWO cage swap, the Blender temp folder and the progress UI. The
        /// captured log lines are then attached to the failure dialog, and finally done is called
        /// once with false.
        /// </summary>
        private void Fail(string message)
        {
            isRunning = false;
            LwoCageExportSwap.Restore();
            CleanBlendTemp();
            EndProgress(false);
            List<string> lines = new List<string>();
            if (logCapture != null)
            {
                logCapture.End();
                lines = logCapture.Snapshot();
            }
            lastSummary = message;
            Report("Export failed: " + message, true);
            ShowFailure(message, plan, lines);
            Action<bool, string> cb = done;
            done = null;
            if (cb != null) cb(false, message);
        }

        /// <summary>
        /// Rejects a plan before a run starts. It leaves isRunning as it is, so a refusal caused by
        /// a running export does not stop that export.
        /// </summary>
        private void Refuse(string message, ExportPlan p)
        {
            if (!isRunning) lastMissingFiles = new List<string>();
            Report(message, true);
            ShowFailure(message, p, null);
        }

        /// <summary>
        /// Builds the likely cause from the message, the folder, plannedFiles and log lines. It
        /// logs the cause even when no dialog is shown. plannedFiles is used as it stands at the
        /// time of the call.
        /// </summary>
        private void ShowFailure(string message, ExportPlan p, List<string> logLines)
        {
            string folder = p != null ? p.folder : "";
            lastFailureCause = ExportFailureExplainer.Explain(message, folder, plannedFiles, logLines);
            if (!string.IsNullOrEmpty(lastFailureCause))
                Debug.LogWarning("[ExportPlanRunner] Likely cause: " + lastFailureCause);
            if (!showResultDialog || FindResultDialog() == null) return;
            string details = ExportFailureExplainer.Details(message, plannedFiles, lastMissingFiles, logLines);
            resultDialog.ShowFailure(message, lastFailureCause, folder, details);
        }

        /// <summary>
        /// Planned files to verify on disk: empty names and anything inside a "_SpaceMetal" folder
        /// (either path separator) are skipped, so only the mesh and texture files are checked.
        /// </summary>
        private List<string> CheckedFiles()
        {
            List<string> shown = new List<string>();
            if (plannedFiles == null) return shown;
            for (int i = 0; i < plannedFiles.Count; i++)
            {
                string f = plannedFiles[i];
                if (string.IsNullOrEmpty(f)) continue;
                if (f.Contains("_SpaceMetal/") || f.Contains("_SpaceMetal\\")) continue;
                shown.Add(f);
            }
            return shown;
        }

        private ExportResultDialog FindResultDialog()
        {
            if (resultDialog == null) resultDialog = FindObjectOfType<ExportResultDialog>(true);
            return resultDialog;
        }

        /// <summary>
        /// Errors go to the log as warnings and other messages as plain logs; both are also shown
        /// on the status bar when one is assigned.
        /// </summary>
        private void Report(string message, bool isError)
        {
            if (isError) Debug.LogWarning("[ExportPlanRunner] " + message);
            else Debug.Log("[ExportPlanRunner] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
