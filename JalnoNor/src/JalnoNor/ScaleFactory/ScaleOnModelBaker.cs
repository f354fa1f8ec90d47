/*
 * Grows a procedural scale pattern onto each paintable part of the loaded model and writes it as a
 * colour layer, plus normal and height channel layers when PBR and the matching chips allow it.
 * Grow checks the wiring and starts the Run coroutine. Run gathers the parts, reads the settings
 * and the flow lines, and picks or creates the target layer and its group. For each part it
 * rasterises the mesh UVs on the main thread and hands copies to a background Task, which builds
 * the flow field, grows the scales, colours them and pads the seams. The coroutine polls that task
 * every frame for progress and Cancel, then writes the results through the layer manager and the
 * channel-layer helpers. isBaking, stage, progress and the undo coalesce span the whole run, and
 * each exit of Run goes through Done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using TriLibCore;
using UnityEngine;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;
using JalnoNor.TextureFactory;
using XDPaint;
using ILayer = XDPaint.Core.Layers.ILayer;

namespace JalnoNor.ScaleFactory
{
    /// <summary>
    /// Grows the scale field onto the painted model, part by part, mapped through the UV.
    ///
    /// UV rasterisation is Unity-side (it needs the mesh, which cannot leave the main
    /// thread); the flow field, the algorithm and the colouring then run in Task.Run, and
    /// the main thread yields a frame each pass for the progress bar and the Stop button.
    /// </summary>
    public class ScaleOnModelBaker : MonoBehaviour
    {
        /// <summary>
        /// Grow refuses to run while any of the first five references is null; channelLayers,
        /// writeMask, plainStroke, layerGroups and channelLink are looked up with FindObjectOfType
        /// during a run when left unset.
        /// </summary>
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public ScaleFactoryManager manager;
        public ScaleOnModelGenerator generator;
        public MeshBakeRasterizer rasterizer;
        public HairBrushTool hairBrush;
        public HairBrushLinesStore hairLines;
        public ChannelLayerManager channelLayers;
        public PbrViewCascade viewCascade;
        public ChannelWriteMask writeMask;
        /// <summary>
        /// Flags and counters from the last run, set inside Run and read back by ChannelsWritten
        /// and the summary text.
        /// </summary>
        public bool lastNormalsBlockedByChip;
        public bool lastPbrOff;
        public LayerGroups layerGroups;
        public LayerChannelLink channelLink;
        public int lastMembersRegistered;
        public PlainStrokeChannels plainStroke;
        public bool lastHeightBlockedByChip;
        public bool lastHeightZero;
        public float lastHeightDelta;
        public int lastHeightPartsWritten;

        public bool isBaking;
        /// <summary>
        /// Volatile because the worker task writes it and the main thread reads it for display.
        /// </summary>
        public volatile string stage = "";
        /// <summary>
        /// The part loop and the polling loop check this between frames; the worker threads watch
        /// generator.abortRequested, which Cancel sets alongside it.
        /// </summary>
        public bool cancelRequested;
        public float progress;
        public volatile int partStage;          // 0 raster, 1 algorithm, 2 colour
        public int lastGroupId = -1;
        public int lastSubmeshesWritten;
        public int lastNormalPartsWritten;
        /// <summary>
        /// Width in texels that each AOSeamDilator.Dilate call grows colour past the UV islands.
        /// </summary>
        public int seamPadPixels = 4;
        /// <summary>
        /// Names the colour layer and every channel layer this baker writes, and is the key used to
        /// find them again on a rerun.
        /// </summary>
        public string layerName = "Scales";

        public string statusText = "";
        public string lastSummary = "";
        public int lastLayerIndex = -1;
        public string undoTag = "scale-grow";
        public long lastMs;

        /// <summary>
        /// True only between BeginUndoCoalesce in Run and the matching EndUndoCoalesce in Done, so
        /// the coalesce is never closed twice.
        /// </summary>
        private bool coalescing;

        // ===================================================================
        //  Run it
        // ===================================================================

        public string Grow(Action onDone, bool reuseLayer)
        {
            // Returns a status message immediately instead of starting work; a message is returned
            // in every case.
            if (isBaking) return "Already growing scales - wait for it to finish.";
            if (paintEngine == null || layerManager == null || manager == null
                || generator == null || rasterizer == null)
            {
                return "Grow on Model is not wired.";
            }
            if (!layerManager.HasLayers())
            {
                return "Load a model first - scales grow into a paint layer on it.";
            }

            // The coroutine spreads the work over many frames; onDone is only invoked later, from
            // Done.
            StartCoroutine(Run(onDone, reuseLayer));
            return "Growing scales on the model...";
        }

        public void Cancel()
        {
            if (!isBaking) return;
            // cancelRequested stops the main-thread loop, while abortRequested lets the running
            // generator stop mid-part.
            cancelRequested = true;
            if (generator != null) generator.abortRequested = true;
        }

        /// <summary>
        /// What a part counts for inside the OVERALL bar. Per-stage, because they take
        /// very different shares of the time.
        /// </summary>
        public float PartFraction()
        {
            // Example: in stage 1 with workProgress 0.5 the fraction is 0.05 + 0.87 * 0.5 = 0.485,
            // so part 1 of 3 shows (1 + 0.485) / 3 ≈ 0.495 overall.
            if (partStage == 0) return 0.02f;
            if (partStage == 1) return 0.05f + 0.87f * Mathf.Clamp01(generator != null ? generator.workProgress : 0f);
            return 0.95f;
        }

        private IEnumerator Run(Action onDone, bool reuseLayer)
        {
            isBaking = true;
            stage = "Starting...";
            if (paintEngine != null)
            {
                // Every layer write in this run is grouped under undoTag until Done ends the
                // coalesce.
                paintEngine.BeginUndoCoalesce(undoTag);
                coalescing = true;
            }
            cancelRequested = false;
            // Clears any abort left from an earlier run so the generator does not stop at once.
            if (generator != null) { generator.abortRequested = false; generator.workProgress = 0f; }
            partStage = 0;
            progress = 0f;
            lastSubmeshesWritten = 0;
            lastNormalPartsWritten = 0;
            lastHeightPartsWritten = 0;
            Stopwatch sw = Stopwatch.StartNew();

            List<PaintManager> pms = new List<PaintManager>();
            List<int> pmPos = new List<int>();
            // Fills pms with the parts to paint and pmPos with each part's positional index into
            // activePaintManagers; locked parts are counted, not collected.
            FactoryParts.Collect(paintEngine, layerManager, pms, pmPos, out int locked);
            if (locked > 0) UnityEngine.Debug.Log("[ScaleOnModelBaker] left " + locked + " locked part(s) alone");
            if (pms.Count == 0)
            {
                Done(FactoryParts.NoneMessage("scales", locked), onDone);
                yield break;
            }

            stage = "Reading the Hair Brush lines...";
            // The flow lines come from the live Hair Brush tool when present, otherwise from the
            // stored lines and the model root.
            HairFlowSnapshot snap = hairBrush != null ? hairBrush.Snapshot()
                                                      : HairFlowSnapshot.Build(hairLines, FindModelRoot());

            manager.EnsureReady();
            ScaleFactorySettings s = manager.settings;
            TfParams p = manager.BuildParams();
            ScaleKnobs knobs = s.ToKnobs();
            string ty = p.GetOption("type", "keeled");
            ScaleStyle style = manager.generator.ModelStyleFor(ty);
            int count = manager.generator.CountFor(p.GetOption("size", "medium"));
            string pattern = p.GetOption("markings", "none");
            bool invert = s.invert;
            double brightness = s.brightness;
            TfPalette palette = ScalePalettes.Find(s.paletteId);

            // Example: tileScale 0.1 on a model of size 2 gives tileWorld 0.2; tileScale is
            // floored at 0.005 so it never reaches zero.
            double tileWorld = Mathf.Max(0.005f, (float)s.tileScale) * snap.modelSize;

            // Body frame: the whole model's box.
            Bounds topBounds;
            bool topOk = ModelBounds(out topBounds);
            // topOk tells the frame whether topBounds holds a real box or the default empty one.
            ScaleBodyFrame frame = ScaleBodyFrame.FromBounds(topOk, topBounds, tileWorld);

            if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>();
            if (writeMask == null) writeMask = FindObjectOfType<ChannelWriteMask>();
            // PBR off draws no maps at all, so nothing writes a channel.
            bool pbrOn = FactoryChannels.PbrOn(paintEngine);
            lastPbrOff = !pbrOn;
            // Normals only when PBR is on and the Norm chip is writing.
            bool normalChipOn = writeMask != null && writeMask.IsWriting(PaintChannel.Normal);
            lastNormalsBlockedByChip = !normalChipOn;
            // Normals need all three: PBR on, the Norm chip writing, and a ChannelLayerManager to
            // receive them.
            bool wantNormals = pbrOn && normalChipOn && channelLayers != null;
            double normalStrength = s.normalStrength;

            // The Height chip: the plain-stroke height minus 0.5 (flat) is how far the
            // scales raise the surface.
            if (plainStroke == null) plainStroke = FindObjectOfType<PlainStrokeChannels>(true);
            bool heightChipOn = writeMask != null && writeMask.IsWriting(PaintChannel.Height);
            // Example: plain-stroke height 0.7 gives delta +0.2; height 0.5 gives 0, which counts
            // as zero below, so no height map is made.
            float heightDelta = plainStroke != null ? plainStroke.height - 0.5f : 0f;
            lastHeightDelta = heightDelta;
            lastHeightBlockedByChip = !heightChipOn;
            lastHeightZero = heightChipOn && Mathf.Abs(heightDelta) < 0.0005f;
            bool wantHeight = pbrOn && heightChipOn && !lastHeightZero && channelLayers != null;

            int layerIndex = -1;
            bool reused = false;
            // An existing layer of this name, preferring lastLayerIndex, is overwritten instead of
            // stacking a new one.
            int existing = layerManager.FindGeneratorLayer(layerName, lastLayerIndex);
            if (existing >= 0)
            {
                layerIndex = existing;
                reused = true;
                // With reuseLayer false the found layer is made active; with reuseLayer true the
                // active selection is left alone.
                if (!reuseLayer && layerManager.GetActiveLayerIndex() != existing)
                    layerManager.SetActiveLayer(existing);
            }
            else
            {
                layerManager.AddLayer();
                layerIndex = layerManager.GetActiveLayerIndex();
                // The new layer's index is read back as the active index; a negative value means
                // the add did not take.
                if (layerIndex < 0) { Done("Could not add a layer for the scales.", onDone); yield break; }
                layerManager.RenameLayer(layerIndex, layerName);
            }
            lastLayerIndex = layerIndex;

            // Later channel layers join this group so they follow the colour layer; -1 leaves them
            // ungrouped.
            lastGroupId = EnsureGroup(layerIndex);
            lastMembersRegistered = 0;

            // Cancel is checked before each part starts, so a part already running finishes its
            // polling loop first.
            for (int part = 0; part < pms.Count && !cancelRequested; part++)
            {
                PaintManager pm = pms[part];
                statusText = "Growing scales - part " + (part + 1) + " of " + pms.Count + "...";
                progress = (float)part / pms.Count;
                partStage = 0;
                string partTag = pms.Count > 1 ? " (part " + (part + 1) + " of " + pms.Count + ")" : "";

                stage = "Finding where the UVs land on the model" + partTag + "...";
                // Yields once so the stage text shows before rasterising blocks this frame.
                yield return null;

                ReadOnlyCollection<ILayer> layers = pm.LayersController.Layers;
                // A part whose stack lacks this layer index or its render texture is skipped
                // without counting as written.
                if (layers == null || layerIndex >= layers.Count || layers[layerIndex].RenderTexture == null) continue;
                // Resolution comes from each part's own layer texture, so parts can differ in
                // size.
                int res = layers[layerIndex].RenderTexture.width;

                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (mesh == null) continue;
                Transform modelTransform = pm.gameObject.transform;
                // Example: SubMesh 3 on a mesh with 2 submeshes clamps to 1; a mesh reporting 0
                // submeshes clamps to 0.
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

                rasterizer.resolution = res;
                // A part the rasterizer cannot map is skipped.
                if (!rasterizer.Rasterize(mesh, modelTransform, sub)) continue;

                // Snapshot the rasterizer's buffers on the main thread before the worker uses them.
                bool[] mapped = (bool[])rasterizer.texelMapped.Clone();
                Vector3[] wpos = (Vector3[])rasterizer.texelWorldPos.Clone();
                Vector3[] wnrm = (Vector3[])rasterizer.texelWorldNormal.Clone();

                Vector3[] wtan = (Vector3[])rasterizer.texelWorldTangent.Clone();
                float[] wsign = rasterizer.texelTangentSign != null ? (float[])rasterizer.texelTangentSign.Clone() : null;

                // The whole part off the main thread.
                ScaleOnModelGenerator gen = generator;
                // Fields are copied into locals so the worker lambda sees the values fixed for
                // this part.
                int pad = seamPadPixels;
                bool doNormals = wantNormals;
                bool doHeight = wantHeight;
                // Read here because it touches a Material, which the worker thread cannot.
                float hBase = HeightBase(pmPos[part]);
                float hDelta = heightDelta;
                Task<Color[][]> task = System.Threading.Tasks.Task.Run(() =>
                {
                    // These writes happen on the worker; stage and partStage are volatile so the
                    // main thread sees them.
                    partStage = 0;
                    stage = "Following the Hair Brush lines over every texel" + partTag + "...";
                    ScaleModelJob job = new ScaleModelJob();
                    job.res = res;
                    job.mapped = mapped;
                    job.wpos = wpos;
                    job.wnrm = wnrm;
                    job.wtan = wtan;
                    job.wsign = wsign;
                    job.wdir = FlowField(res, mapped, wpos, wnrm, snap);
                    job.spacing = TexelAdjacencyBuilder.MedianTexelSpacing(wpos, mapped, res);
                    // The negated test also catches NaN and negative spacing; example: tileWorld
                    // 0.2 at res 1024 falls back to about 0.000195.
                    if (!(job.spacing > 0f)) job.spacing = (float)(tileWorld / res);
                    job.style = style;
                    job.knobs = knobs;
                    job.p = p;
                    job.count = count;
                    job.pattern = pattern;
                    job.frame = frame;
                    job.wantNormals = doNormals;
                    job.normalStrength = normalStrength;

                    partStage = 1;
                    stage = "Laying scales on " + Environment.ProcessorCount + " worker threads" + partTag + "...";
                    // Generate fills these buffers when they are non-null and leaves the channel
                    // out when they are null.
                    Color[] normalCols = doNormals ? new Color[res * res] : null;
                    float[] htBuf = doHeight ? new float[res * res] : null;
                    float[] field = gen.Generate(job, normalCols, htBuf);
                    // A null result ends this part early; the main loop sees it and breaks out of
                    // the part loop.
                    if (field == null || gen.abortRequested) return null;

                    partStage = 2;
                    stage = "Coloring the skin and padding the UV seams" + partTag + "...";
                    // Invert runs before brightness, so brightness applies to the inverted field.
                    if (invert) TfField.InvertInPlace(field);
                    TfField.ApplyBrightness(field, brightness);

                    Color32[] cols32 = TfColorMap.FieldToPixels(field, res, res, palette);
                    Color[] cols = new Color[cols32.Length];
                    for (int i = 0; i < cols32.Length; i++)
                    {
                        Color c = cols32[i];
                        // Alpha marks the model's footprint: 1 on mapped texels, 0 elsewhere,
                        // which the dilation then pads outward.
                        c.a = mapped[i] ? 1f : 0f;
                        cols[i] = c;
                    }
                    // Each Dilate call gets its own copy of the coverage mask, so nothing it does
                    // to that array reaches the later HeightColors call or the next Dilate.
                    AOSeamDilator.Dilate(cols, (bool[])mapped.Clone(), res, res, pad, true);
                    if (normalCols != null)
                    {
                        AOSeamDilator.Dilate(normalCols, (bool[])mapped.Clone(), res, res, pad, true);
                    }
                    Color[] htCols = null;
                    if (htBuf != null)
                    {
                        htCols = HeightColors(htBuf, mapped, hBase, hDelta);
                        AOSeamDilator.Dilate(htCols, (bool[])mapped.Clone(), res, res, pad, true);
                    }
                    // Slot 0 is colour, slot 1 normal, slot 2 height; slots 1 and 2 stay null when
                    // those channels were not wanted.
                    return new Color[][] { cols, normalCols, htCols };
                });

                // Keep the bar moving while the threads work. Stop sets the generator's
                // abortRequested, so the task ends early.
                while (!task.IsCompleted)
                {
                    // The bar moves within this part's share by the stage weights from
                    // PartFraction.
                    progress = (part + PartFraction()) / pms.Count;
                    if (cancelRequested) stage = "Cancelling - waiting for the worker threads to finish their rows...";
                    yield return null;
                }
                // A faulted task ends the whole run; later parts are not attempted.
                if (task.IsFaulted)
                {
                    UnityEngine.Debug.LogError("[ScaleFactory] Grow on Model failed: " + task.Exception);
                    Done("Growing scales failed - see the log.", onDone);
                    yield break;
                }
                // Breaking here still reaches the summary, which then reports the run as stopped.
                if (task.Result == null || cancelRequested) break;

                progress = (float)(part + 1) / pms.Count;
                stage = "Writing into the \"" + layerName + "\" layer" + partTag + "...";
                // The texture is only a carrier for the pixels and is destroyed once the layer has
                // been overwritten.
                Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                tex.SetPixels(task.Result[0]);
                tex.Apply(false, false);
                layerManager.OverwriteLayerWithImage(layerIndex, tex, pmPos[part]);
                UnityEngine.Object.Destroy(tex);
                lastSubmeshesWritten++;

                // The normal and height maps go into their own channel layers.
                if (task.Result[1] != null && WriteNormalLayer(pmPos[part], task.Result[1], res, reused))
                    lastNormalPartsWritten++;
                // The counters rise only when the channel write reports success.
                if (task.Result[2] != null && WriteChannelLayer(pmPos[part], PaintChannel.Height, task.Result[2], res, reused))
                    lastHeightPartsWritten++;
            }

            // The PBR display is switched on only when some part got a normal or height map.
            if (lastNormalPartsWritten > 0 || lastHeightPartsWritten > 0) ShowNormals();

            sw.Stop();
            lastMs = sw.ElapsedMilliseconds;

            // With no lines the summary reports that the scales point straight down.
            string dirNote = snap.lineCount == 0
                ? "no Hair Brush lines, so they point straight down"
                : "pointing along " + snap.lineCount + (snap.lineCount == 1 ? " Hair Brush line" : " Hair Brush lines");
            string where = reused ? "the \"" + layerName + "\" layer" : "a new \"" + layerName + "\" layer";
            where += " (" + ChannelsWritten() + ")";
            // A stopped run reports only the parts written; a finished run also gives the
            // direction note, scale width and time.
            lastSummary = cancelRequested
                ? "Stopped. " + lastSubmeshesWritten + " part(s) have scales in " + where + "."
                : (reused ? "Updated scales on " : "Grew scales on ") + lastSubmeshesWritten + " part(s), " + dirNote
                  + ", in " + where + ", scale width " + generator.lastScaleWidthWorld.ToString("0.0000")
                  + " (" + (lastMs / 1000f).ToString("0.0") + " s).";
            UnityEngine.Debug.Log("[ScaleFactory] " + lastSummary);
            // Done runs after the summary is set, so onDone sees the final text.
            Done(cancelRequested ? "Stopped." : "Done!", onDone);
        }

        // ===================================================================
        //  The flow field
        // ===================================================================

        public static Vector3[] FlowField(int res, bool[] mapped, Vector3[] wpos, Vector3[] wnrm, HairFlowSnapshot snap)
        {
            // Unmapped texels keep the zero vector.
            Vector3[] dir = new Vector3[res * res];
            // Rows run in parallel; each texel index is written by just one row, so no locking is
            // needed.
            System.Threading.Tasks.Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int id = y * res + x;
                    if (!mapped[id]) continue;
                    // Only the direction is kept; conv and radius are not used here.
                    snap.Evaluate(wpos[id], wnrm[id], out Vector3 d, out float conv, out float radius);
                    dir[id] = d;
                }
            });
            return dir;
        }

        public string ChannelsWritten()
        {
            // Example: normals written and lastHeightDelta 0.25 give "color + normal + height
            // +0.25".
            string list = "color";
            if (lastNormalPartsWritten > 0) list += " + normal";
            if (lastHeightPartsWritten > 0)
                list += " + height " + (lastHeightDelta >= 0f ? "+" : "") + lastHeightDelta.ToString("0.00");
            // When PBR is off, the chip note for normals is not added.
            if (lastPbrOff) list += "; PBR is off, so color only";
            else if (lastNormalsBlockedByChip) list += "; no normal - the Norm chip is off";
            if (lastHeightZero) list += "; no height - the Height chip is +0.00";
            return list;
        }

        /// <summary>
        /// The height map: base + delta * height, clamped. Uncovered texels are BASE with
        /// alpha 0, never black, so a seam pixel blends onto flat.
        /// </summary>
        public static Color[] HeightColors(float[] hts, bool[] mapped, float baseHeight, float delta)
        {
            Color[] cols = new Color[hts.Length];
            for (int i = 0; i < hts.Length; i++)
            {
                // Unmapped texels carry the base height with zero alpha, so dilated seam pixels
                // blend toward flat.
                if (!mapped[i]) { cols[i] = new Color(baseHeight, baseHeight, baseHeight, 0f); continue; }
                // Example: base 0.5, delta 0.2, height 0.8 gives 0.66; base 0.5, delta -0.6,
                // height 1 clamps to 0.
                float h = Mathf.Clamp01(baseHeight + delta * hts[i]);
                cols[i] = new Color(h, h, h, 1f);
            }
            return cols;
        }

        /// <summary>
        /// The height base for THIS part, read from the _HeightBase of its display
        /// material; 0.5 when there is none.
        /// </summary>
        public float HeightBase(int positional)
        {
            // positional indexes activePaintManagers; any out-of-range index falls back to flat
            // 0.5.
            if (paintEngine == null || positional < 0 || positional >= paintEngine.activePaintManagers.Count)
                return 0.5f;
            Material m = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[positional]);
            if (m == null || !m.HasProperty("_HeightBase")) return 0.5f;
            return m.GetFloat("_HeightBase");
        }

        /// <summary>
        /// Writes the normal map into the part's Normal channel layer.
        /// </summary>
        public bool WriteNormalLayer(int positional, Color[] cols, int res, bool reuse)
        {
            // Uses the same placement, grouping and undo rules as the height layer.
            return WriteChannelLayer(positional, PaintChannel.Normal, cols, res, reuse);
        }

        /// <summary>
        /// One painted layer per CHANNEL: a rerun OVERWRITES this factory's own layer in
        /// place (its group member, or with reuse the last layer of the same name) rather
        /// than stacking a duplicate. Alpha is the model's footprint.
        /// </summary>
        public bool WriteChannelLayer(int positional, PaintChannel ch, Color[] cols, int res, bool reuse)
        {
            // Returns false without writing when wiring is missing or the part's channel manager
            // cannot be made.
            if (channelLayers == null || paintEngine == null) return false;
            if (positional < 0 || positional >= paintEngine.activePaintManagers.Count) return false;
            PaintManager pm = paintEngine.activePaintManagers[positional];
            if (paintEngine.EnsureChannelManager(pm, ch) == null) return false;

            // The last argument makes the texture linear, so normal and height values are stored
            // without sRGB conversion.
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            tex.SetPixels(cols);
            tex.Apply(false, false);

            bool ok;
            // First choice is this run's group member on this part and channel, resolved to its
            // current index.
            int existing = GroupMember(positional, ch, lastGroupId);
            if (existing < 0 && reuse)
            {
                // Fallback with reuse: the topmost channel layer carrying the same name.
                existing = LastLayerNamed(positional, ch, layerName);
                // A named layer that already belongs to a group is left to that group.
                if (existing >= 0 && layerGroups != null
                    && layerGroups.GroupOfChannelIndex(positional, ch, existing) >= 0 && lastGroupId >= 0)
                {
                    existing = -1;
                }
                // A name match is pulled into this group, and its index is re-read through its
                // handle because joining reorders the stack.
                if (existing >= 0 && lastGroupId >= 0)
                {
                    object h = channelLayers.GetLayerHandle(positional, ch, existing);
                    JoinGroup(positional, ch, existing);
                    // The stack ordering below renumbers every index it touches.
                    if (h != null) existing = channelLayers.IndexOfLayer(positional, ch, h);
                }
            }
            // Overwrite in place when a target was found; otherwise add a new layer and group it.
            if (existing >= 0)
            {
                ok = channelLayers.OverwriteLayerUndoable(positional, ch, existing, tex, true);
            }
            else
            {
                int idx = channelLayers.AddImageLayerUndoable(positional, ch, layerName, tex, true);
                ok = idx >= 0;
                if (ok) JoinGroup(positional, ch, idx);
            }

            // The texture is destroyed whether or not the write succeeded.
            UnityEngine.Object.Destroy(tex);
            return ok;
        }

        /// <summary>
        /// The group of the colour layer; a new one is made and the colour layer
        /// registered in it when it has none.
        /// </summary>
        public int EnsureGroup(int albedoIdx)
        {
            if (layerGroups == null) layerGroups = FindObjectOfType<LayerGroups>();
            if (channelLink == null) channelLink = FindObjectOfType<LayerChannelLink>();
            if (layerGroups == null || layerManager == null || albedoIdx < 0) return -1;
            // Reuses the group the colour layer already belongs to, so reruns keep one group.
            int gid = layerGroups.GroupOfAlbedoIndex(albedoIdx);
            if (gid >= 0) return gid;
            object lh = layerManager.GetLayerHandle(albedoIdx);
            // Without a handle the colour layer cannot be registered, so no group is made.
            if (lh == null) return -1;
            gid = layerGroups.NewGroupId();
            layerGroups.RegisterAlbedoMember(lh, gid);
            return gid;
        }

        /// <summary>
        /// Which member of the group is on this channel and part, resolved to an index NOW -
        /// a remembered index is a time bomb, because the channel's own stack reorder renumbers it.
        /// </summary>
        public int GroupMember(int positional, PaintChannel ch, int gid)
        {
            if (layerGroups == null || channelLayers == null || gid < 0) return -1;
            List<LayerGroups.ChannelMember> m = layerGroups.channelMembers;
            List<int> mg = layerGroups.channelMemberGroups;
            // channelMembers and channelMemberGroups are parallel lists, walked only up to the
            // shorter one.
            for (int i = 0; i < m.Count && i < mg.Count; i++)
            {
                if (mg[i] != gid) continue;
                if (m[i].submesh != positional || m[i].channel != ch) continue;
                int idx = channelLayers.IndexOfLayer(positional, ch, m[i].handle);
                // A member whose handle no longer resolves is skipped and the search continues.
                if (idx >= 0) return idx;
            }
            return -1;
        }

        /// <summary>
        /// Registers the channel layer in the colour layer's group, aligns the channel
        /// stack, re-resolves the index after the alignment (it renumbers indices) and
        /// gives the channel layer the colour layer's opacity.
        /// </summary>
        public void JoinGroup(int positional, PaintChannel ch, int idx)
        {
            if (layerGroups == null || lastGroupId < 0 || idx < 0) return;
            object h = channelLayers.GetLayerHandle(positional, ch, idx);
            if (h == null) return;
            layerGroups.RegisterChannelMember(positional, ch, h, lastGroupId);
            // Counts every registration in this run; Run resets it to 0 before the parts loop.
            lastMembersRegistered++;
            if (channelLink != null)
            {
                // Aligning the stack can renumber layers, so the index is looked up again by
                // handle.
                channelLink.AlignStackNow(positional, ch);
                int nIdx = channelLayers.IndexOfLayer(positional, ch, h);
                if (nIdx >= 0) idx = nIdx;
            }
            // Opacity comes from the colour layer at lastLayerIndex, keeping the channel layers in
            // step with it.
            if (lastLayerIndex >= 0)
                channelLayers.SetLayerOpacity(positional, ch, idx, layerManager.GetLayerOpacity(lastLayerIndex));
        }

        public int LastLayerNamed(int positional, PaintChannel ch, string name)
        {
            // Scans from the top down, so the highest-index layer with the name wins.
            for (int i = channelLayers.GetLayerCount(positional, ch) - 1; i >= 0; i--)
                if (channelLayers.GetLayerName(positional, ch, i) == name) return i;
            return -1;
        }

        private void ShowNormals()
        {
            // Turns on the PBR display only when it is not already on.
            if (!paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);
            if (viewCascade == null) return;
            if (viewCascade.baseMaterial != null)
            {
                viewCascade.baseMaterial.InvalidateMaterialCache();
                viewCascade.baseMaterial.ReapplyAll();
            }
            // The clay preview is suspended so the PBR result is what shows.
            if (viewCascade.clayPreview != null) viewCascade.clayPreview.SuspendForPbr();
        }

        private void Done(string msg, Action onDone)
        {
            // Ends the undo coalesce only if Run started one.
            if (coalescing)
            {
                coalescing = false;
                if (paintEngine != null) paintEngine.EndUndoCoalesce();
            }
            isBaking = false;
            stage = "";
            // Cleared so the next run's generator does not start already aborted.
            if (generator != null) generator.abortRequested = false;
            progress = 1f;
            statusText = msg;
            // The callback runs last, after every status field has its final value.
            if (onDone != null) onDone();
        }

        public bool ModelBounds(out Bounds b)
        {
            b = new Bounds();
            Transform root = FindModelRoot();
            if (root == null) return false;
            // Renderer bounds are in world space, so the result is the world box around all child
            // renderers.
            Renderer[] rends = root.GetComponentsInChildren<Renderer>();
            bool any = false;
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] == null) continue;
                // The first renderer seeds the box; the rest are encapsulated into it, and it
                // stays empty with false returned when none exist.
                if (!any) { b = rends[i].bounds; any = true; }
                else b.Encapsulate(rends[i].bounds);
            }
            return any;
        }

        /// <summary>
        /// The loaded model ROOT, as the ModelImporter holds it.
        /// </summary>
        private Transform FindModelRoot()
        {
            ModelImporter imp = FindObjectOfType<ModelImporter>();
            // Null when no importer is in the scene or no model is loaded.
            return (imp != null && imp.currentModel != null) ? imp.currentModel.transform : null;
        }
    }
}
