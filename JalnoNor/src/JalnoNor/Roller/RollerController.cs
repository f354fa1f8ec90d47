/*
 * Turns a picked image into a roller mesh in two phases. First a plain roller: PickImage or
 * UseImage stores the image and resets the crop, and Run asks the base starter to rebuild, which
 * calls BuildSurface and BuildGuideTexture and ends in OnSurfaceReady. Then, on Make Roller,
 * MakeRoller reads every setting on the main thread and starts a worker thread that builds the
 * height map, runs the TexturizeJob and, if asked, splits the result in half. Update polls the
 * worker's volatile done flag, opens the progress window after a short delay and calls FinishMake,
 * which passes the finished job through pendingJob and wantTextured into another Run. The flags
 * making and rebuilding keep the two phases from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JalnoNor.AssetForge;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Roller
{
    /// <summary>
    /// Turns a chosen image into a printable roller mesh. Until Make Roller is pressed the
    /// plain roller is shown with the image on its guide layer; the made roller is built on a
    /// worker thread, has the image cut into its surface and can be split in half.
    /// </summary>
    public class RollerController : AssetStarterController
    {
        public RollerSettings settings;
        public UIDocument uiDocument;

        /// <summary>The progress window; looked up when a build has run long enough to need it.</summary>
        public TaskProgressWindow progress;

        /// <summary>The chosen image.</summary>
        public Texture2D photo;
        /// <summary>
        /// Display name used in status lines, logs and the root object's name; UseImage falls back
        /// to "Image" when no name is given.
        /// </summary>
        public string photoName = "";
        /// <summary>
        /// Pixel size of the picked texture; the crop is clamped against it and the surface
        /// parameters are built from it.
        /// </summary>
        public int imageWidth;
        public int imageHeight;

        /// <summary>
        /// How long after the last settings change to remake the plain preview.
        /// </summary>
        public float previewDelay = 0.6f;

        /// <summary>
        /// Name of the guide layer and of its texture.
        /// </summary>
        public const string ImageLayerName = "Roller Image";

        /// <summary>
        /// Job id passed to the progress window's Begin.
        /// </summary>
        public const string ProgressJob = "roller";

        /// <summary>
        /// Replaced by a new Mesh on every BuildSurface and shared by the MeshFilter and
        /// MeshCollider.
        /// </summary>
        public Mesh mesh;
        /// <summary>
        /// True when the last built mesh came from a finished job; SettingsChanged uses it to
        /// choose between marking the roller stale and scheduling a plain preview.
        /// </summary>
        public bool made;
        /// <summary>
        /// Set by SettingsChanged on a made roller and cleared by every BuildSurface; Describe
        /// offers Update Roller while it is set.
        /// </summary>
        public bool stale;

        /// <summary>The last status line the roller wrote, so the window can show it.</summary>
        public string lastStatus = "";

        public RollerWindow window;
        public VisualElement host;

        /// <summary>
        /// Set by Run; cleared in OnSurfaceReady, in BuildSurface when it has nothing to build, or
        /// in Update after rebuildTimeout.
        /// </summary>
        public bool rebuilding;

        /// <summary>
        /// True from the worker's start in MakeRoller until FinishMake runs on the main thread.
        /// </summary>
        public bool making;
        /// <summary>
        /// Debounced preview request; Update runs a plain rebuild once unscaledTime reaches
        /// previewAt.
        /// </summary>
        public bool previewPending;
        public float previewAt;
        public int vertexCount;
        public int triangleCount;

        /// <summary>How many rebuilds have been started.</summary>
        public int builds;
        /// <summary>
        /// Milliseconds MakeRoller spent on the main thread before starting the worker; it is
        /// logged as prepMs.
        /// </summary>
        public int buildMs;

        /// <summary>The last build's log line.</summary>
        public string lastReport = "";
        public Color32 stripColor = new Color32(150, 150, 150, 255);
        /// <summary>
        /// Passed to RollerImage.FromPixels with a floor of 256.
        /// </summary>
        public int maxImageSide = 4096;
        private RollerImage image;
        /// <summary>
        /// Finished job handed from FinishMake to BuildSurface, which takes it and clears it, so it
        /// is used for one build only.
        /// </summary>
        private TexturizeJob pendingJob;
        /// <summary>
        /// The job of the make in flight; progress and cancel read it, and FinishMake clears it.
        /// </summary>
        private TexturizeJob runJob;

        /// <summary>The split job running on the worker, if any.</summary>
        private PrintSliceJob splitJob;
        /// <summary>
        /// Written by the worker and read by ProgressFraction and ProgressDetail on the main
        /// thread.
        /// </summary>
        private volatile bool splitting;
        /// <summary>
        /// Split results the worker records for the log, the status line and Describe; MakeRoller
        /// resets them before each make.
        /// </summary>
        private bool lastSplitDone;
        private string lastSplitWhy = "";
        private string lastSplitLog = "";

        private Thread worker;
        private volatile bool workerDone;
        /// <summary>
        /// Caught on the worker and reported by FinishMake once workerDone is seen.
        /// </summary>
        private Exception workerError;
        private float runStart;

        /// <summary>
        /// True only between OpenProgress and CloseProgress, so CloseProgress and RequestCancel
        /// touch the window only when it was opened.
        /// </summary>
        private bool progressOpen;

        /// <summary>
        /// Seconds after which Update gives up waiting for OnSurfaceReady and clears rebuilding.
        /// </summary>
        public float rebuildTimeout = 30f;
        /// <summary>
        /// Set by UseImage so that the window opens once, when the first plain roller is ready.
        /// </summary>
        private bool openWindowOnReady;
        /// <summary>
        /// Read by BuildSurface together with pendingJob; when false the plain shape is built even
        /// if a job is waiting.
        /// </summary>
        private bool wantTextured;
        private float rebuildStart;
        public float progressDelay = 0.3f;

        /// <summary>
        /// Configures the base starter's layer names, resolution and ready message before
        /// base.Start runs, so it starts with these values.
        /// </summary>
        protected override void Start()
        {
            paintLayerName = "Paint";
            guideLayerName = ImageLayerName;
            addGuideLayer = true;
            forcedResolution = 2048;
            askResolution = false;
            readyMessage = "Roller ready.";
            // Falls back to a RollerSettings on the same GameObject; without one most commands
            // refuse or return early.
            if (settings == null) settings = GetComponent<RollerSettings>();
            base.Start();
        }

        public bool IsRollerLoaded()
        {
            return loaded && mesh != null && image != null;
        }

        public bool HasImage()
        {
            return image != null && image.Valid;
        }

        /// <summary>
        /// Busy while either the worker is making or a rebuild has not reported ready.
        /// </summary>
        public bool Busy()
        {
            return making || rebuilding;
        }

        /// <summary>Roller > Open Roller...: chooses an image and reports the result.</summary>
        public void OpenRoller()
        {
            if (settings == null)
            {
                Report("Roller: not wired (needs RollerSettings).", true);
                return;
            }

            // A new image would reset the crop and start a plain rebuild while the make is still
            // running.
            if (making)
            {
                Say("Roller: wait for the roller being made (or Cancel it) before choosing another image.");
                return;
            }

            // PickImage returns an empty string when the dialog was cancelled, so nothing is said
            // then.
            string picked = PickImage();
            if (!string.IsNullOrEmpty(picked)) Say(picked);
        }

        /// <summary>
        /// Opens the file panel for one image, loads it and uses it.
        /// </summary>
        public string PickImage()
        {
            ExtensionFilter[] filters = ImageFileExtensions.Filters("Images");
            var selected = NativeDialogs.OpenFilePanel("Choose an Image for the Roller",
                FolderRouter.Start(FolderPurpose.ImportTexture), filters, false);

            // Any empty or nameless selection is treated as a cancel and gives an empty status.
            if (selected == null || selected.Count == 0 || selected[0] == null ||
                !selected[0].HasData || string.IsNullOrEmpty(selected[0].Name)) return "";

            string path = selected[0].Name;
            Texture2D tex = ImageFileLoader.Load(path);
            // A load failure returns the loader's error text as the status and changes nothing.
            if (tex == null) return ImageFileLoader.LastError;

            // The folder is remembered only after the image has loaded.
            FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
            return UseImage(tex, System.IO.Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Takes an image as the roller's: resets the area, builds the plain roller and opens
        /// the window when it is ready.
        /// </summary>
        public string UseImage(Texture2D tex, string name)
        {
            if (tex == null) return "No image.";

            Color32[] pixels;
            try
            {
                // Unity throws here for textures that are not readable; the texture is then
                // destroyed, because it is not kept.
                pixels = tex.GetPixels32();
            }
            catch (Exception ex)
            {
                Destroy(tex);
                return "Roller: that image could not be read (" + ex.Message + ").";
            }

            // maxImageSide is raised to at least 256 before being passed on; for example, 100
            // becomes 256.
            RollerImage robj = RollerImage.FromPixels(pixels, tex.width, tex.height,
                Mathf.Max(256, maxImageSide));
            // On rejection the previous photo and image stay in use and only the new texture is
            // destroyed.
            if (robj == null || !robj.Valid)
            {
                Destroy(tex);
                return "Roller: that image is empty.";
            }

            // The old photo is destroyed only once the new one has been accepted.
            if (photo != null) Destroy(photo);
            photo = tex;
            // Repeat makes sampling past the texture's edges wrap round.
            photo.wrapMode = TextureWrapMode.Repeat;
            photoName = string.IsNullOrEmpty(name) ? "Image" : name;
            image = robj;
            // The size comes from the texture, not from robj, so the crop works in the original
            // image's pixels.
            imageWidth = tex.width;
            imageHeight = tex.height;

            // The crop is reset and then clamped to the new image's size.
            settings.ResetCrop();
            settings.ClampCrop(imageWidth, imageHeight);
            // Dropping any finished job and pending preview makes the next Run build the plain
            // roller; openWindowOnReady opens the window when it is ready.
            pendingJob = null;
            previewPending = false;
            openWindowOnReady = true;
            wantTextured = false;
            Run();
            if (window != null) window.Rebuild();

            return "Roller: " + photoName + " (" + imageWidth + " x " + imageHeight +
                   " px). Move the bright area in the Roller window to choose the part the roller uses, " +
                   "set Length and Diameter (or press Fit), then Make Roller.";
        }

        /// <summary>
        /// A slider, spinner or toggle changed: clamp and save the settings; a made roller is
        /// marked out of date, otherwise the plain preview is remade after a short delay.
        /// </summary>
        public void SettingsChanged()
        {
            if (settings == null) return;

            // Settings are clamped, and the crop is clamped as well when there is an image, before
            // they are saved.
            settings.ClampAll();
            if (image != null) settings.ClampCrop(imageWidth, imageHeight);
            settings.Save();

            if (image == null) return;
            // A made roller is not rebuilt on changes; it only becomes stale until Make Roller is
            // pressed again.
            if (made)
            {
                stale = true;
                return;
            }

            previewPending = true;
            // Each change pushes the preview back; with previewDelay 0.6 and changes at 1.0 s and
            // 1.4 s, one preview runs at 2.0 s. The delay is never below 0.05 s.
            previewAt = Time.unscaledTime + Mathf.Max(0.05f, previewDelay);
        }

        /// <summary>Sets length and diameter so the whole image goes once round.</summary>
        public string Fit()
        {
            if (settings == null || image == null) return "Roller: choose an image first.";
            settings.Fit(imageWidth, imageHeight);
            // Goes through SettingsChanged so the new values are clamped, saved and previewed, or
            // marked stale, like any other change.
            SettingsChanged();
            return "Fit: " + UnitDisplay.Format(settings.lengthMm) + " long, " + UnitDisplay.Format(settings.diameterMm) +
                   " across - the whole image goes once round (" + UnitDisplay.Format(settings.CircumferenceMm()) + ").";
        }

        /// <summary>
        /// The Back button: rebuilds the plain roller. The image, the area in it and every
        /// setting are kept - only the made mesh goes.
        /// </summary>
        public void BackToPlain()
        {
            // Ignored while a make or rebuild is running.
            if (image == null || Busy()) return;
            // With no job and wantTextured false, BuildSurface takes the plain branch and sets
            // made back to false.
            wantTextured = false;
            pendingJob = null;
            Run();
        }

        /// <summary>
        /// The Make Roller button: bakes the image into a mesh on a worker thread. If the
        /// build is refused or cancelled the plain roller stays on screen.
        /// </summary>
        public string MakeRoller()
        {
            // Refusals are checked in order: no settings, no image, a make in flight, a rebuild in
            // flight.
            if (settings == null) return "Roller: not wired.";
            if (image == null) return "Roller: choose an image first (Choose Image... in the Roller window).";
            if (making) return "Roller: already making one.";
            if (rebuilding) return "Roller: the roller is still loading - press Make Roller again in a moment.";

            // Cancels a scheduled preview so it cannot replace the made roller with a plain one
            // after FinishMake.
            previewPending = false;
            settings.Save();
            var sw = Stopwatch.StartNew();

            // everything the worker needs is read here, before it starts
            RollerShape shape = settings.Shape();
            RollerSurfaceParams rp = settings.SurfaceParams(imageWidth, imageHeight);
            RollerMeshData plain = RollerBuilder.Build(shape);

            // Height-map resolution in each direction is the image pixels covered by the area,
            // clamped to 256..3072; for example, rp.h 0.5 of a 2000 px high image gives 1000, and
            // 0.1 of 1000 px gives 100, which is raised to 256.
            int aroundRes = Mathf.Clamp(Mathf.RoundToInt(rp.h * image.height), 256, 3072);
            int alongRes = Mathf.Clamp(Mathf.RoundToInt(rp.w * image.width), 256, 3072);

            RollerImage src = image;
            // The job starts with no map; the worker fills it in before running. Millimetre
            // settings are divided by 1000, and the triangle limit is given in thousands.
            TexturizeJob job = RollerSurface.Job(plain, shape, null,
                settings.depthMm / 1000f, settings.detailMm / 1000f, settings.maxTrisK * 1000);
            // Copied into locals so that the thread only reads values captured now, not the live
            // settings.
            string mapName = photoName;
            bool split = settings.splitHalves;
            float splitGap = settings.splitGapMm / 1000f;
            buildMs = (int)sw.ElapsedMilliseconds;
            // Split results from the previous make are cleared, so the log and messages describe
            // only this one.
            splitJob = null;
            splitting = false;
            lastSplitDone = false;
            lastSplitWhy = "";
            lastSplitLog = "";

            runJob = job;
            workerDone = false;
            workerError = null;
            making = true;
            // The progress window stays closed here; Update opens it once progressDelay has
            // passed.
            progressOpen = false;
            runStart = Time.realtimeSinceStartup;

            worker = new Thread(() =>
            {
                try
                {
                    job.map = RollerSurface.HeightMap(src, rp, aroundRes, alongRes, mapName);
                    job.Run();
                    // The split runs only when the texturing succeeded and was not cancelled.
                    if (split && job.ok && !job.cancel) SplitOnWorker(job, splitGap);
                }
                catch (Exception ex)
                {
                    workerError = ex;
                }
                finally
                {
                    // Set in finally, so Update ends the make even when the worker throws.
                    workerDone = true;
                }
            });
            // A background thread does not keep the process alive on exit.
            worker.IsBackground = true;
            worker.Name = "Roller";
            worker.Start();

            return "Making the roller: " + UnitDisplay.Format(settings.lengthMm) + " long, " +
                   UnitDisplay.Format(settings.diameterMm) + " across, pattern " +
                   UnitDisplay.Format(settings.depthMm) + " deep...";
        }

        /// <summary>
        /// Splits the finished mesh in half, on the worker. A refusal leaves the whole mesh.
        /// </summary>
        private void SplitOnWorker(TexturizeJob job, float gap)
        {
            var sw = Stopwatch.StartNew();
            // A null result keeps the whole mesh and records why for the status line.
            PrintSliceJob sp = RollerSplit.Prepare(job.outPos, job.outNrm, job.outUv,
                                                   job.outTris, gap);
            if (sp == null)
            {
                lastSplitWhy = "there was no roller to split";
                return;
            }

            // Published for RequestCancel, which reads splitJob from the main thread.
            splitJob = sp;
            // publish the phase before Run so a Cancel pressed meanwhile reaches the split job
            splitting = true;
            // Carries over a cancel that reached the texturing job before splitJob was published.
            if (job.cancel) sp.cancel = true;
            sp.Run();

            RollerSplit.Result res = RollerSplit.Finish(sp, (float)sw.Elapsed.TotalMilliseconds);
            splitting = false;

            // A cancel of either job makes the whole make count as cancelled, so FinishMake
            // changes nothing.
            if (sp.why == "cancelled" || job.cancel)
            {
                job.ok = false;
                job.why = "cancelled";
                return;
            }
            // A refused split leaves the job ok with the whole mesh; the reason is shown in the
            // log and the status line.
            if (!res.ok)
            {
                lastSplitWhy = res.why;
                return;
            }

            // The job's outputs are replaced by the two halves, and outUv2 is cleared.
            job.outPos = res.pos;
            job.outNrm = res.nrm;
            job.outUv = res.uv;
            job.outUv2 = null;
            job.outTris = res.tris;
            lastSplitDone = true;
            // The bed size is logged in x, z, y order, in millimetres.
            lastSplitLog = " split=halves gapMm=" + (gap * 1000f).ToString("F1") +
                           " capTris=" + res.capTriangles + " openChains=" + res.openChains +
                           " bedMm=" + (res.layoutSize.x * 1000f).ToString("F1") + "x" +
                           (res.layoutSize.z * 1000f).ToString("F1") + "x" +
                           (res.layoutSize.y * 1000f).ToString("F1") + " splitMs=" + res.ms.ToString("F0");
        }

        /// <summary>The Cancel button while a roller is being made: flags the build and split
        /// jobs to stop.</summary>
        public void RequestCancel()
        {
            // Only sets flags; the worker's jobs check them and stop on their own, and FinishMake
            // reports the cancel.
            if (!making || runJob == null) return;
            runJob.cancel = true;
            // Read once into a local because the worker writes splitJob.
            PrintSliceJob sp = splitJob;
            if (sp != null) sp.cancel = true;
            if (progress != null && progressOpen) progress.Detail("Stopping...");
        }

        /// <summary>0..1 for the progress window, from the job's stage, passes and triangles -
        /// read on the main thread.</summary>
        public float ProgressFraction()
        {
            // Read once into a local because FinishMake can set runJob to null.
            TexturizeJob j = runJob;
            if (j == null) return 0f;
            if (splitting) return 0.9f;
            switch (j.progStage)
            {
                case 0: return 0.02f;
                // The triangle fraction and a pass curve that keeps rising are combined with max,
                // mapped to 0.05..0.65; for example, 30000 of 100000 triangles gives 0.3, and pass
                // 2 gives 1 - 1/1.8 = 0.444, so the result is 0.05 + 0.6 * 0.444 = 0.317.
                case 1:
                    { float run = j.maxTris > 0 ? Mathf.Clamp01((float)j.progTris / j.maxTris) : 0f;
                      return 0.05f + 0.6f * Mathf.Max(run, 1f - 1f / (1f + 0.4f * j.progPass)); }
                case 2: return 0.7f;
                case 3: return 0.85f;
                default: return 0.98f;
            }
        }

        /// <summary>The current stage words for the progress window.</summary>
        public string ProgressDetail()
        {
            TexturizeJob j = runJob;
            if (j == null) return "";
            PrintSliceJob sp = splitJob;
            // Stage indices are clamped so that any out-of-range stage still names a stage.
            if (splitting && sp != null)
                return "Splitting in half - " + PrintSliceJob.StageNames[
                    Mathf.Clamp(sp.progStage, 0, PrintSliceJob.StageNames.Length - 1)];
            int s = Mathf.Clamp(j.progStage, 0, TexturizeJob.StageNames.Length - 1);
            string w = TexturizeJob.StageNames[s];
            // Passes are shown counting from 1.
            if (s == 1) w += " - pass " + (j.progPass + 1) + ", " + j.progTris.ToString("N0") + " triangles";
            return w;
        }

        private void OpenProgress()
        {
            // The window is looked up only when first needed; without one the make runs with no
            // progress shown.
            if (progress == null) progress = TaskProgressWindow.Find();
            if (progress == null) return;
            // The nominal value is the triangle limit in thousands over 100, at least 0.05; for
            // example, 500k gives 5.
            float nominal = Mathf.Max(0.05f, settings.maxTrisK / 100f);
            progress.Begin(ProgressJob, "Making the roller",
                photoName + ", " + UnitDisplay.Format(settings.lengthMm) + " x " +
                UnitDisplay.Format(settings.diameterMm) + ". Up to " + settings.maxTrisK.ToString("N0") + "k triangles.",
                new[] { "build", "write" }, new[] { "Adding detail and laying the image", "Loading the roller" },
                new[] { 0.2f, 0.05f }, new[] { nominal, nominal });
            progress.Stage("build");
            // The window pulls the live fraction and detail from these methods, and its cancel
            // calls RequestCancel.
            progress.liveSource = ProgressFraction;
            progress.detailSource = ProgressDetail;
            progress.SetCancel(RequestCancel);
            progressOpen = true;
        }

        private void CloseProgress(bool ok)
        {
            if (progressOpen && progress != null) progress.End(ok);
            progressOpen = false;
        }

        private void Update()
        {
            if (making)
            {
                // the progress window opens only once the worker has been on the job a moment
                if (!workerDone)
                {
                    if (!progressOpen && Time.realtimeSinceStartup - runStart >= progressDelay)
                        OpenProgress();
                    // Nothing else in Update runs while the worker is busy, so previews and the
                    // rebuild timeout wait.
                    return;
                }
                // The job's results are used only here, on the main thread, after the worker has
                // finished.
                FinishMake();
                return;
            }

            // If OnSurfaceReady has not come within rebuildTimeout seconds, rebuilding is cleared
            // so Busy and previews stop blocking.
            if (rebuilding && Time.realtimeSinceStartup - rebuildStart > rebuildTimeout)
            {
                rebuilding = false;
                CloseProgress(false);
            }

            // A preview that falls due during a rebuild stays pending until the rebuild ends.
            if (previewPending && !rebuilding && Time.unscaledTime >= previewAt)
            {
                previewPending = false;
                // the preview is the plain shape until Make is pressed
                if (image != null && !made)
                {
                    wantTextured = false;
                    Run();
                }
            }
        }

        private void FinishMake()
        {
            // Cleared first so a new make can start whatever the outcome.
            making = false;
            worker = null;
            TexturizeJob job = runJob;
            runJob = null;

            // An exception is checked before the job's own result; on either failure the plain
            // roller stays on screen.
            if (workerError != null)
            {
                CloseProgress(false);
                UnityEngine.Debug.LogError("[RollerController] make failed: " + workerError);
                Say("Roller: making it failed (" + workerError.Message + "). Nothing was changed.");
                return;
            }
            if (job == null || !job.ok)
            {
                CloseProgress(false);
                string why = job != null ? job.why : "no job";
                UnityEngine.Debug.Log("[RollerController] make " +
                    (why == "cancelled" ? "cancelled" : "refused: " + why));
                // The job's why text tells a cancel from a refusal.
                Say(why == "cancelled" ? "Roller: cancelled. Nothing was changed."
                                       : "Roller: could not make it (" + why + "). Nothing was changed.");
                return;
            }

            // The progress window stays open in its write stage; OnSurfaceReady closes it once the
            // rebuild is ready.
            if (progressOpen && progress != null) progress.Stage("write");
            pendingJob = job;
            wantTextured = true;
            Run();
        }

        /// <summary>
        /// Starts a rebuild: the plain roller, or the made one when FinishMake hands a
        /// finished job in.
        /// </summary>
        private void Run()
        {
            // Without settings or an image nothing is started, and rebuilding stays false.
            if (settings == null || image == null) return;

            builds++;
            rebuilding = true;
            // Start time for Update's rebuildTimeout check.
            rebuildStart = Time.realtimeSinceStartup;
            forcedResolution = settings.Texture();
            guideLayerName = ImageLayerName;
            // The ready message matches what BuildSurface will choose from the same two fields.
            readyMessage = (wantTextured && pendingJob != null)
                ? "Roller made."
                : "Roller: this is the plain roller with your image on it. " +
                  "Move the bright area in the Roller window, set Length and Diameter (or press Fit), " +
                  "then Make Roller.";
            RunStarter();
        }

        /// <summary>
        /// The roller's object, mesh and material. Called once per build, on the main thread.
        /// </summary>
        public override GameObject BuildSurface()
        {
            // Clears rebuilding because no surface will come back.
            if (settings == null || image == null)
            {
                rebuilding = false;
                return null;
            }

            var sw = Stopwatch.StartNew();
            mesh = new Mesh();

            // The job is taken and cleared, so any later rebuild is plain unless FinishMake hands
            // in a new one.
            TexturizeJob textured = wantTextured ? pendingJob : null;
            pendingJob = null;

            // A job with no positions or triangles falls through to the plain branch, which sets
            // made to false.
            if (textured != null && textured.ok && textured.outPos != null &&
                textured.outTris != null && textured.outTris.Length > 0)
            {
                mesh.name = "Roller";
                // large meshes need 32-bit indices
                mesh.indexFormat = textured.outPos.Length > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.vertices = textured.outPos;
                mesh.normals = textured.outNrm;
                if (textured.outUv != null) mesh.uv = textured.outUv;
                // Only the first triangle list is used; passing true computes the bounds from
                // these indices.
                mesh.SetTriangles(textured.outTris[0], 0, true);
                made = true;
                lastReport = "[RollerController] made image=" + photoName + " " + imageWidth + "x" + imageHeight +
                    " lengthMm=" + settings.lengthMm.ToString("F1") + " diameterMm=" + settings.diameterMm.ToString("F2") +
                    " holeMm=" + settings.holeMm.ToString("F1") + " depthMm=" + settings.depthMm.ToString("F2") +
                    " area=" + settings.cropCx.ToString("F3") + "," + settings.cropCy.ToString("F3") + " x" + settings.cropScale.ToString("F3") +
                    " invert=" + settings.invert + " mirror=" + settings.mirror + " seamPct=" + settings.seamBlendPct.ToString("F0") + " blurMm=" + settings.blurMm.ToString("F2") +
                    " map=" + (textured.map != null ? textured.map.width + "x" + textured.map.height : "none") +
                    " tris=" + textured.trisOut + " verts=" + textured.vertsOut + " passes=" + textured.passes +
                    " cap=" + textured.hitTriCap +
                    " edge=" + textured.requestedEdge.ToString("G3") + "->" + textured.maxEdge.ToString("G3") +
                    " worstMove=" + textured.worstMove.ToString("G3") +
                    " h=" + textured.heightMin.ToString("F2") + ".." + textured.heightMax.ToString("F2") +
                    " masked=" + textured.maskedFaces + " pinned=" + textured.pinnedPoints + " outside=" + textured.outsidePoints +
                    " weldMs=" + textured.msWeld.ToString("F0") + " subMs=" + textured.msSubdivide.ToString("F0") +
                    " heightMs=" + textured.msHeight.ToString("F0") + " shadeMs=" + textured.msNormals.ToString("F0") +
                    " prepMs=" + buildMs +
                    (lastSplitDone ? lastSplitLog : (settings.splitHalves ? " split=FAILED(" + lastSplitWhy + ")" : " split=off"));
            }
            else
            {
                // The plain roller is rebuilt from the current settings each time.
                RollerMeshData meshData = RollerBuilder.Build(settings.Shape());
                mesh.name = "Roller (plain)";
                mesh.indexFormat = meshData.vertices.Count > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.SetVertices(meshData.vertices);
                mesh.SetNormals(meshData.normals);
                mesh.SetUVs(0, meshData.uv);
                mesh.SetTriangles(meshData.triangles, 0, true);
                made = false;
                lastReport = "[RollerController] plain image=" + photoName +
                    " lengthMm=" + settings.lengthMm.ToString("F1") + " diameterMm=" + settings.diameterMm.ToString("F2") +
                    " holeMm=" + settings.holeMm.ToString("F1") +
                    " area=" + settings.cropCx.ToString("F3") + "," + settings.cropCy.ToString("F3") + " x" + settings.cropScale.ToString("F3") +
                    " buildMs=" + sw.ElapsedMilliseconds;
            }

            // Both branches clear stale, because the mesh now matches the settings it was built
            // from.
            stale = false;
            mesh.RecalculateBounds();
            vertexCount = mesh.vertexCount;
            // The triangle count comes from submesh 0's index count divided by 3.
            triangleCount = (int)(mesh.GetIndexCount(0) / 3);
            lastReport = lastReport + " verts=" + vertexCount + " tris=" + triangleCount;

            // The mesh sits on a child under a named root, and the collider shares the render
            // mesh.
            var go = new GameObject("Roller " + photoName);
            var child = new GameObject("Roller");
            child.transform.SetParent(go.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material material = QuadMeshFactory.BuildMaterial();
            material.name = "Roller";
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
            child.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        /// <summary>
        /// The guide layer's texture: the roller's surface laid out flat, with the image on it
        /// and the strip color where the image does not reach.
        /// </summary>
        public override Texture2D BuildGuideTexture(int size)
        {
            if (settings == null || image == null) return null;

            // The requested size is clamped; for example, 8192 becomes 4096 and 100 becomes 256.
            int side = Mathf.Clamp(size, 256, 4096);
            Color32[] pixels = RollerSurface.Texture(
                image, settings.SurfaceParams(imageWidth, imageHeight), side, stripColor);
            var tex = new Texture2D(side, side, TextureFormat.RGBA32, false);
            tex.name = ImageLayerName;
            tex.SetPixels32(pixels);
            // No mipmaps are built, and the texture stays readable.
            tex.Apply(false, false);
            return tex;
        }

        protected override void OnSurfaceReady()
        {
            rebuilding = false;
            CloseProgress(true);
            UnityEngine.Debug.Log(lastReport);
            // The made-roller summary names the split outcome only when halves were requested.
            if (made)
            {
                string halves = lastSplitDone
                    ? " Split in half: both halves lie cut face down, " + UnitDisplay.Format(settings.splitGapMm) + " apart."
                    : (settings.splitHalves ? " The split did not work (" + lastSplitWhy + "), so this is the whole roller." : "");
                Say("Roller made: " + triangleCount.ToString("N0") + " triangles, " +
                    UnitDisplay.Format(settings.lengthMm) + " long, " + UnitDisplay.Format(settings.diameterMm) +
                    " across, pattern " + UnitDisplay.Format(settings.depthMm) + " deep." + halves +
                    " Export STL... in the Roller window writes it for printing.");
            }
            // Cleared before opening, so only the first ready after UseImage opens the window.
            if (openWindowOnReady)
            {
                openWindowOnReady = false;
                OpenWindow();
            }
            if (window != null) window.Sync();
        }

        /// <summary>The one-line description under the settings.</summary>
        public string Describe()
        {
            if (settings == null) return "";
            if (image == null) return "Choose an image to start.";
            string size = UnitDisplay.Format(settings.lengthMm) + " long, " +
                          UnitDisplay.Format(settings.diameterMm) + " across, " +
                          UnitDisplay.Format(settings.CircumferenceMm()) + " once round.";
            // Making is checked before made, and stale before plain made, so the most urgent state
            // is described.
            if (making) return "Making the roller...";
            if (made && stale) return size + " Settings changed since this roller was made: Update Roller makes it again.";
            if (made) return size + " Made" + (lastSplitDone ? " in two halves" : "") +
                             ": " + triangleCount.ToString("N0") + " triangles.";
            return size + " This is the plain roller: Make Roller cuts the image into it" +
                   (settings.splitHalves ? " and splits it in half." : ".");
        }

        /// <summary>
        /// The window's Export STL button: opens the Export window set to STL, without textures.
        /// </summary>
        public void OpenExportStl()
        {
            // Passing true also finds an ExportWindow on an inactive object.
            var exportWindow = FindObjectOfType<ExportWindow>(true);
            if (exportWindow == null)
            {
                Say("Roller: the Export window is not ready yet - use File > Export.");
                return;
            }
            // The plan is set to STL without textures before the window opens.
            exportWindow.plan.meshFormat = JalnoNor.Export.MeshExportFormat.Stl;
            exportWindow.plan.exportTextures = false;
            exportWindow.Open();
        }

        public void Say(string message)
        {
            // Empty messages are dropped, so lastStatus keeps the last real one.
            if (string.IsNullOrEmpty(message)) return;
            lastStatus = message;
            if (statusBar != null) statusBar.SetStatus(message);
        }

        // < Window >

        /// <summary>Roller > Window: creates the window on demand, or shows it again.</summary>
        public void OpenWindow()
        {
            ResolveHost();
            if (host == null)
            {
                UnityEngine.Debug.LogWarning("[RollerController] No viewport-overlay host for the window.");
                return;
            }
            // The window is created once, as a child of this object, and later calls only show it
            // again.
            if (window == null)
            {
                var go = new GameObject("RollerWindow");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<RollerWindow>();
                window.Setup(this, host);
            }
            else
            {
                window.Show();
            }
        }

        public void HideWindow()
        {
            if (window != null) window.HideVisual();
            // Hiding also saves the settings.
            if (settings != null) settings.Save();
        }

        public bool WindowOpen()
        {
            return window != null && !window.hidden;
        }

        private void ResolveHost()
        {
            // The host is resolved once; it falls back from the viewport overlay to the app
            // element to the root.
            if (host != null) return;
            if (uiDocument == null || uiDocument.rootVisualElement == null) return;
            VisualElement root = uiDocument.rootVisualElement;
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        protected override void OnDestroy()
        {
            // an in-flight build is told to stop; the background thread ends on its own
            if (runJob != null) runJob.cancel = true;
            // the window lives under this GameObject, so it is destroyed with it
            if (photo != null) Destroy(photo);
            base.OnDestroy();
        }
    }
}
