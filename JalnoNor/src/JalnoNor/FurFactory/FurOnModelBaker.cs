using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using JalnoNor.TextureFactory;
using JalnoNor.FurFactory;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;

namespace JalnoNor.FurFactory
{
    /// <summary>
    /// Fur on the model: strands that follow the Hair Brush lines, written into a layer on every part
    /// of the loaded model. Optionally tangent-space hair normals, height and roughness go to their
    /// channels as well, layered in the same group, so the strands catch the light.
    /// </summary>
    public class FurOnModelBaker : MonoBehaviour
    {
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public FurFactoryManager manager;
        public FurOnModelGenerator generator;
        public MeshBakeRasterizer rasterizer;
        public HairBrushTool hairBrush;
        public HairBrushLinesStore hairLines;
        public ChannelLayerManager channelLayers;
        public PbrViewCascade viewCascade;
        public ChannelWriteMask writeMask;
        /// <summary>Last run had the Normal channel chip off.</summary>
        public bool lastNormalsBlockedByChip;
        /// <summary>Text of the current step, shown under the progress bar. Also written from the
        /// worker thread.</summary>
        public volatile string stage = "";
        /// <summary>Last run had PBR off.</summary>
        public bool lastPbrOff;
        public LayerGroups layerGroups;
        public LayerChannelLink channelLink;
        /// <summary>Group of the fur colour layer, or -1 when there is none.</summary>
        public int lastGroupId = -1;

        /// <summary>Dilation width in texels, used for every channel the bake writes.</summary>
        public int seamPadPixels = 4;
        /// <summary>The layer the fur lands in, so a re-bake updates it instead of stacking a new one.</summary>
        public string layerName = "Fur";
        public int lastMembersRegistered;
        public PlainStrokeChannels plainStroke; // colour + shininess of the strokes
        public double tintWarmAmount = 0.18;
        public bool lastHeightBlockedByChip;
        public bool lastHeightZero;
        public float lastHeightDelta;
        public int lastHeightPartsWritten;
        public int lastRoughPartsWritten;
        public bool lastRoughBlockedByChip;
        public string statusText = "";
        public bool isBaking;
        public bool cancelRequested;
        public float progress;
        public volatile int partStage; // 0 setup, 1 generate, 2 colour, 3 normals
        public string lastSummary = "";
        public int lastSubmeshesWritten;
        public int lastNormalPartsWritten;
        public long lastMs;
        public int lastLayerIndex = -1;
        public string undoTag = "fur-grow";
        bool coalescing;

        public string Grow(Action onDone) { return Grow(onDone, false); }

        /// <summary>
        /// Grows the fur onto the model. <paramref name="reuseLayer"/> updates the standing Fur layer in
        /// place instead of stacking a new one; the caller is expected to have been told first.
        /// </summary>
        public string Grow(Action onDone, bool reuseLayer)
        {
            if (isBaking) return "Already growing fur - wait for it to finish.";
            if (paintEngine == null || layerManager == null || manager == null || generator == null
                || rasterizer == null) return "Grow on Model is not wired.";
            if (!layerManager.HasLayers()) return "Load a model first - fur grows into a paint layer on it.";
            StartCoroutine(Run(onDone, reuseLayer));
            return "Growing fur on the model...";
        }

        public void Cancel()
        {
            if (!isBaking) return;
            cancelRequested = true;
            if (generator != null) generator.abortRequested = true;
        }

        /// <summary>
        /// Fixed shares of one part: setup 2%, generation 8% to 88% by generator.workProgress,
        /// colour 90%, normals 96%.
        /// </summary>
        public float PartFraction()
        {
            switch (partStage)
            {
                case 0: return 0.02f;
                case 1: return 0.08f + 0.80f * Mathf.Clamp01(generator != null ? generator.workProgress : 0f);
                case 2: return 0.90f;
                default: return 0.96f;
            }
        }

        System.Collections.IEnumerator Run(Action onDone, bool reuseLayer)
        {
            // Everything up to Done is grouped into one undo step under undoTag; every exit has to
            // go through Done so the grouping is ended.
            isBaking = true;
            stage = "Starting...";
            if (paintEngine != null) { paintEngine.BeginUndoCoalesce(undoTag); coalescing = true; }
            cancelRequested = false;
            if (generator != null)
            {
                generator.abortRequested = false;
                generator.workProgress = 0f;
                // The markings live next to the generator; add them when they are missing.
                if (generator.markings == null) generator.markings = generator.GetComponent<FurModelMarkings>();
                if (generator.markings == null) generator.markings = generator.gameObject.AddComponent<FurModelMarkings>();
            }
            partStage = 0; progress = 0f;
            lastSubmeshesWritten = 0; lastNormalPartsWritten = 0;
            lastHeightPartsWritten = 0; lastRoughPartsWritten = 0;
            var sw = Stopwatch.StartNew();

            var pms = new List<XDPaint.PaintManager>();
            var pmPos = new List<int>();
            int stepped;
            FactoryParts.Collect(paintEngine, layerManager, pms, pmPos, out stepped);
            if (stepped > 0) UnityEngine.Debug.Log("[FurOnModelBaker] left " + stepped + " locked part(s) alone");
            // Done ends the undo grouping that was opened above, even when there is nothing to
            // grow.
            if (pms.Count == 0) { Done(FactoryParts.NoneMessage("fur", stepped), onDone); yield break; }

            stage = "Reading the Hair Brush lines...";
            HairFlowSnapshot snap = null;
            if (hairBrush != null) snap = hairBrush.Snapshot();
            else { var root = FindModelRoot(); snap = HairFlowSnapshot.Build(hairLines, root); }

            manager.EnsureReady();
            var s = manager.settings;
            var prm = manager.BuildParams();
            bool invert = s.invert;
            double brightness = s.brightness;
            var palette = TfPalettes.Find(s.paletteId);
            // One loop is hairScale times the model's size, in world units.
            double tileWorld = Mathf.Max(0.01f, (float)s.hairScale) * snap.modelSize;

            Bounds modelBounds;
            bool haveBounds = ModelBounds(out modelBounds);

            if (channelLayers == null) channelLayers = UnityEngine.Object.FindObjectOfType<ChannelLayerManager>();
            if (writeMask == null) writeMask = UnityEngine.Object.FindObjectOfType<ChannelWriteMask>();
            bool pbrOn = FactoryChannels.PbrOn(paintEngine);
            lastPbrOff = !pbrOn;
            bool normalsWritable = writeMask != null && writeMask.IsWriting(PaintChannel.Normal);
            lastNormalsBlockedByChip = !normalsWritable;
            bool wantNormals = pbrOn && normalsWritable && channelLayers != null;
            double normalStrength = s.normalStrength;
            // Colour / shininess / height from the plain strokes.
            if (plainStroke == null)
                plainStroke = UnityEngine.Object.FindObjectOfType<PlainStrokeChannels>(true);
            bool heightWritable = writeMask != null && writeMask.IsWriting(PaintChannel.Height);
            // Hair height is a delta around neutral 0.5, taken from the plain stroke height.
            float heightDelta = plainStroke != null ? plainStroke.height - 0.5f : 0f;
            lastHeightDelta = heightDelta;
            lastHeightBlockedByChip = !heightWritable;
            // A delta under 0.0005 in size would not change the height map, so the height layer is
            // skipped and ChannelsWritten tells why.
            lastHeightZero = heightWritable && Mathf.Abs(heightDelta) < 0.0005f;
            bool wantHeight = pbrOn && heightWritable && !lastHeightZero && channelLayers != null;
            bool roughWritable = writeMask != null && writeMask.IsWriting(PaintChannel.Rough);
            lastRoughBlockedByChip = !roughWritable;
            bool wantRough = pbrOn && roughWritable && channelLayers != null;
            float hairGloss = plainStroke != null ? Mathf.Clamp01(plainStroke.roughness) : 0.5f;
            // The stroke roughness value is passed on as the hair roughness, clamped to 0..1, with
            // 0.5 when there are no plain strokes.
            double hairRough = hairGloss;
            double clump = s.clump;
            double depthShadow = s.depthShadow;
            // With the palette "none" there is nothing to vary, so colour variation is turned off.
            double colorVar = s.paletteId == "none" ? 0.0 : s.colorVar;
            double warmAmount = tintWarmAmount;

            int layerIndex = -1;
            bool reused = false;
            int existing = layerManager.FindGeneratorLayer(layerName, lastLayerIndex);
            if (existing >= 0)
            {
                layerIndex = existing;
                reused = true;
                // A new bake makes the found layer active. On reuse the active layer is left as it
                // is.
                if (!reuseLayer && layerManager.GetActiveLayerIndex() != existing)
                    layerManager.SetActiveLayer(existing);
            }
            else
            {
                layerManager.AddLayer();
                layerIndex = layerManager.GetActiveLayerIndex();
                if (layerIndex < 0) { Done("Could not add a layer for the fur.", onDone); yield break; }
                layerManager.RenameLayer(layerIndex, layerName);
            }
            lastLayerIndex = layerIndex;

            // Colour group first so every new channel layer below has a group to join.
            lastGroupId = EnsureGroup(layerIndex);
            lastMembersRegistered = 0;

            for (int k = 0; k < pms.Count; k++)
            {
                if (cancelRequested) break;
                var pm = pms[k];
                statusText = "Growing fur - part " + (k + 1) + " of " + pms.Count + "...";
                progress = (float)k / pms.Count;
                // Reset per part so the progress bar starts each part at its first step.
                partStage = 0;
                var uvTag = pms.Count > 1 ? " (part " + (k + 1) + " of " + pms.Count + ")" : "";
                stage = "Finding where the UVs land on the model" + uvTag + "...";
                // Rasterize below runs on the main thread and does not yield, so this frame lets
                // the new label show first.
                yield return null; // paint the label; the rasterize below is the long part and it is sync

                var layers = pm.LayersController.Layers;
                // A part whose layer stack is shorter than the fur layer index, or has no texture
                // yet, is skipped and gets no fur.
                if (layers == null || layerIndex >= layers.Count || layers[layerIndex].RenderTexture == null) continue;
                int res = ((Texture)layers[layerIndex].RenderTexture).width;

                var m = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (m == null) continue;
                var t = pm.gameObject.transform;
                // pm.SubMesh is clamped into the mesh's submesh range; a mesh with no submeshes
                // still clamps to 0.
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, m.subMeshCount - 1));

                rasterizer.resolution = res;
                if (!rasterizer.Rasterize(m, t, sub)) continue;
                // The rasterizer's buffers are reused on the next Rasterize call, so the worker
                // gets private copies.
                var mapped = (bool[])rasterizer.texelMapped.Clone();
                var wpos = (Vector3[])rasterizer.texelWorldPos.Clone();
                var wnrm = (Vector3[])rasterizer.texelWorldNormal.Clone();
                var wtan = (Vector3[])rasterizer.texelWorldTangent.Clone();
                var wsign = rasterizer.texelTangentSign != null ? (float[])rasterizer.texelTangentSign.Clone() : null;

                // These values are copied into locals before Task.Run so the lambda captures this
                // part's settings and not fields that may change while the worker runs.
                var gen = generator;
                int pad = seamPadPixels;
                bool doNormals = wantNormals;
                bool doHeight = wantHeight;
                bool doRough = wantRough;
                float hBase = HeightBase(pmPos[k]); // base height of the part's display material
                float hDelta = heightDelta;
                var task = Task.Run(() =>
                {
                    partStage = 0;
                    stage = "Following the Hair Brush lines over every texel" + uvTag + "...";
                    var job = BuildJob(res, mapped, wpos, wnrm, wtan, wsign, snap, tileWorld, prm);
                    job.haveBounds = haveBounds;
                    job.modelCenter = modelBounds.center;
                    job.modelExtents = modelBounds.extents;
                    job.clump = clump;
                    job.depthShadow = depthShadow;
                    job.wantRough = doRough;
                    job.hairRough = hairRough;
                    job.colorVar = colorVar;

                    var surf = new FurSurfaceMaps(res);
                    FurNormalField nf = (doNormals || doHeight) ? new FurNormalField(res, res) : null;
                    if (nf != null && doHeight) nf.AllocateHeight();
                    partStage = 1;
                    stage = "Drawing hair strands on " + Environment.ProcessorCount + " worker threads" + uvTag + "...";
                    float[] field = gen.Generate(job, nf, surf);
                    // Cancel sets abortRequested on the generator, so an aborted part returns null
                    // and the loop stops at the check after the wait.
                    if (gen.abortRequested) return null;
                    partStage = 2;
                    stage = "Coloring the coat and padding the UV seams" + uvTag + "...";
                    if (invert) TfField.InvertInPlace(field);
                    TfField.ApplyBrightness(field, brightness);
                    var cols32 = TfColorMap.FieldToPixels(field, res, res, palette);
                    var cols = new Color[cols32.Length];
                    for (int i = 0; i < cols32.Length; i++)
                    {
                        var c = (Color)cols32[i];
                        // Alpha marks mapped texels; Dilate then spreads colour out from them
                        // across the seam by pad texels.
                        c.a = mapped[i] ? 1f : 0f;
                        cols[i] = c;
                    }
                    surf.ApplyTint(cols, mapped, warmAmount);
                    // Pad the colour out past the UV seams.
                    AOSeamDilator.Dilate(cols, (bool[])mapped.Clone(), res, res, pad, true);

                    // Tangent space, and only on mapped texels.
                    Color[] normCols = null;
                    if (nf != null && doNormals)
                    {
                        partStage = 3;
                        stage = "Building the normal map" + uvTag + "...";
                        normCols = TangentSpaceNormals(nf, job, wnrm, wtan, wsign, normalStrength);
                        AOSeamDilator.Dilate(normCols, (bool[])mapped.Clone(), res, res, pad, true);
                    }
                    // Height map greyscale 0..1 over mapped texels (unmapped = base height, alpha 0
                    // so the layer keeps what is under it - same as normals).
                    Color[] heightCols = null;
                    if (nf != null && nf.h != null)
                    {
                        heightCols = HeightColors(nf.h, mapped, hBase, hDelta);
                        AOSeamDilator.Dilate(heightCols, (bool[])mapped.Clone(), res, res, pad, true);
                    }
                    // Roughness greyscale 0..1 (surf.rough, recomputed per Generate); unmapped texels get alpha 0.
                    Color[] roughCols = null;
                    if (surf.rough != null)
                    {
                        roughCols = RoughColors(surf.rough, mapped);
                        AOSeamDilator.Dilate(roughCols, (bool[])mapped.Clone(), res, res, pad, true);
                    }
                    return new[] { cols, normCols, heightCols, roughCols };
                });
                // The mesh, the model transform and the bounds are all gathered on the calling thread
                // above, so nothing in the worker touches Unity or needs the main thread.
                while (!task.IsCompleted)
                {
                    // PartFraction gives how far the current part has got, so the bar moves on
                    // smoothly across parts: with 4 parts, part 1 halfway through generating reads
                    // (1 + 0.08 + 0.4) / 4 = 0.37.
                    progress = (k + PartFraction()) / pms.Count;
                    if (cancelRequested) stage = "Cancelling - waiting for the worker threads to finish their rows...";
                    yield return null;
                }
                // A failed worker ends the bake with the error logged.
                if (task.IsFaulted)
                {
                    UnityEngine.Debug.LogError("[FurFactory] Grow on Model failed: " + task.Exception);
                    Done("Growing fur failed - see the log.", onDone);
                    yield break;
                }
                var block = task.Result;
                // A cancel during this part's work drops its result, so no half-finished part is
                // written.
                if (block == null || cancelRequested) break;
                progress = (k + 1f) / pms.Count;
                stage = "Writing into the \"" + layerName + "\" layer" + uvTag + "...";

                // Colour is an sRGB texture; the channel textures in WriteChannelLayer are made
                // linear so the normal and height values are not gamma-converted.
                var srcTex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                srcTex.SetPixels(block[0]);
                srcTex.Apply(false, false);
                layerManager.OverwriteLayerWithImage(layerIndex, srcTex, pmPos[k]);
                UnityEngine.Object.Destroy(srcTex);
                lastSubmeshesWritten++;

                // The normal layer lands in the SAME channel-layer group as the fur colour. On a
                // re-Grow the existing member is overwritten rather than stacking a second normal layer.
                if (block.Length > 1 && block[1] != null)
                {
                    if (WriteNormalLayer(pmPos[k], block[1], res, reused)) lastNormalPartsWritten++;
                }
                // Height and roughness go into the same group.
                if (block.Length > 2 && block[2] != null)
                {
                    if (WriteChannelLayer(pmPos[k], PaintChannel.Height, block[2], res, reused)) lastHeightPartsWritten++;
                }
                if (block.Length > 3 && block[3] != null)
                {
                    if (WriteChannelLayer(pmPos[k], PaintChannel.Rough, block[3], res, reused)) lastRoughPartsWritten++;
                }
            }

            // Show the PBR channels once, after all parts are written.
            if (lastNormalPartsWritten > 0 || lastHeightPartsWritten > 0 || lastRoughPartsWritten > 0)
            {
                ShowNormals();
            }
            sw.Stop();
            lastMs = sw.ElapsedMilliseconds;
            var wisp = snap.lineCount == 0
                ? "no Hair Brush lines, so it hangs straight down"
                : "following " + snap.lineCount + (snap.lineCount == 1 ? " Hair Brush line" : " Hair Brush lines");
            var where = reused ? "the \"" + layerName + "\" layer" : "a new \"" + layerName + "\" layer";
            where += " (" + ChannelsWritten() + ")";
            lastSummary = cancelRequested
                ? "Stopped. " + lastSubmeshesWritten + " part(s) have fur in " + where + "."
                : (reused ? "Updated fur on " : "Grew fur on ") + lastSubmeshesWritten
                  + " part(s), " + wisp + ", in " + where + " (" + (lastMs / 1000f).ToString("0.0") + " s).";
            UnityEngine.Debug.Log("[FurFactory] " + lastSummary);
            Done(cancelRequested ? "Stopped." : "Done!", onDone);
        }

        /// <summary>Turns the fur normal field into tangent-space normal colours. Unmapped texels are
        /// flat with alpha 0.</summary>
        public static Color[] TangentSpaceNormals(FurNormalField nf, FurOnModelGenerator.Job job,
            Vector3[] wnrm, Vector3[] wtan, float[] wsign, double strength)
        {
            int n = nf.width * nf.height;
            var cols = new Color[n];
            for (int i = 0; i < n; i++)
            {
                // Unmapped texels get a flat normal (0.5, 0.5, 1) with alpha 0, so the layer
                // leaves what is under it alone.
                if (!job.mapped[i]) { cols[i] = new Color(0.5f, 0.5f, 1f, 0f); continue; }
                double tx, ty, tz; nf.Get(i, strength, out tx, out ty, out tz);

                Vector3 nw = wnrm[i];
                // The tangent is made perpendicular to the normal before the bitangent is built,
                // so the three axes are orthogonal.
                Vector3 tw = wtan[i] - nw * Vector3.Dot(wtan[i], nw); // Gram Schmidt
                // The field's bends are along the texel's U and V directions on the surface.
                Vector3 U = job.uAxis != null ? job.uAxis[i] : Vector3.zero;
                Vector3 V = job.vAxis != null ? job.vAxis[i] : Vector3.zero;

                // Without a usable frame the field's normal is written as it is.
                double nx = tx, ny = ty, nz = tz;
                // A near-zero tangent or U/V axis gives no frame, and the field value is then
                // encoded as it is.
                if (tw.sqrMagnitude > 1e-12f && U.sqrMagnitude > 1e-12f && V.sqrMagnitude > 1e-12f)
                {
                    tw.Normalize();
                    float sign = (wsign != null && wsign[i] < 0f) ? -1f : 1f;
                    Vector3 bw = Vector3.Cross(nw, tw) * sign;     // Unity's bitangent convention
                    Vector3 world = U * (float)tx + V * (float)ty + nw * (float)tz;
                    nx = Vector3.Dot(world, tw); ny = Vector3.Dot(world, bw); nz = Vector3.Dot(world, nw);
                    // The Z floor of 0.05 keeps the normal pointing out of the surface before
                    // renormalising.
                    if (nz < 0.05) nz = 0.05;
                    double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    nx /= len; ny /= len; nz /= len;
                }
                // Encode -1..1 into 0..1 colour.
                cols[i] = new Color((float)(nx * 0.5 + 0.5), (float)(ny * 0.5 + 0.5), (float)(nz * 0.5 + 0.5), 1f);
            }
            return cols;
        }

        /// <summary>Writes a generated normal map into the Normal channel of the part at
        /// <paramref name="positional"/>.</summary>
        public bool WriteNormalLayer(int positional, Color[] cols, int res, bool reuse)
        {
            return WriteChannelLayer(positional, PaintChannel.Normal, cols, res, reuse);
        }

        public string ChannelsWritten()
        {
            string w = "color";
            if (lastNormalPartsWritten > 0) w += " + normal";
            if (lastRoughPartsWritten > 0) w += " + rough";
            if (lastHeightPartsWritten > 0) w += " + height " + (lastHeightDelta >= 0f ? "+" : "") + lastHeightDelta.ToString("0.00");
            if (lastPbrOff) w += "; PBR is off, so color only";
            else if (lastNormalsBlockedByChip) w += "; no normal - the Norm chip is off";
            if (lastHeightZero) w += "; no height - the Height chip is +0.00";
            return w;
        }

        /// <summary>Greyscale height map for the Height channel: the base height plus the delta scaled
        /// by value/max, clamped to 0..1. Unmapped texels get the base height with alpha 0.</summary>
        public static Color[] HeightColors(float[] hts, bool[] mapped, float baseHeight, float delta)
        {
            // The max starts at 1e-6, so a field of all zeros does not divide by zero. The tallest
            // mapped texel gets base + delta; for example a base of 0.5 and a delta of 0.2 give
            // 0.7.
            float max = 1e-6f;
            for (int i = 0; i < hts.Length; i++) if (mapped[i] && hts[i] > max) max = hts[i];
            var cols = new Color[hts.Length];
            for (int i = 0; i < hts.Length; i++)
            {
                // Unmapped texels carry the base height so that dilation pads with it, and alpha 0
                // keeps the layer beneath.
                if (!mapped[i]) { cols[i] = new Color(baseHeight, baseHeight, baseHeight, 0f); continue; }
                float v = Mathf.Clamp01(baseHeight + delta * (hts[i] / max));
                cols[i] = new Color(v, v, v, 1f);
            }
            return cols;
        }

        /// <summary>Greyscale roughness for the Rough channel, clamped to 0..1.
        /// Unmapped texels get alpha 0.</summary>
        public static Color[] RoughColors(float[] rough, bool[] mapped)
        {
            var cols = new Color[rough.Length];
            for (int i = 0; i < rough.Length; i++)
            {
                float v = Mathf.Clamp01(rough[i]);
                cols[i] = new Color(v, v, v, mapped[i] ? 1f : 0f);
            }
            return cols;
        }

        public float HeightBase(int positional)
        {
            // Falls back to neutral 0.5 when the part or its _HeightBase property cannot be found.
            if (paintEngine == null || positional < 0 || positional >= paintEngine.activePaintManagers.Count) return 0.5f;
            var sh = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[positional]);
            if (sh != null && sh.HasProperty("_HeightBase")) return sh.GetFloat("_HeightBase");
            return 0.5f;
        }

        public bool WriteChannelLayer(int positional, PaintChannel ch, Color[] cols, int res, bool reuse)
        {
            if (channelLayers == null || paintEngine == null) return false;
            if (positional < 0 || positional >= paintEngine.activePaintManagers.Count) return false;
            var pm = paintEngine.activePaintManagers[positional];
            if (paintEngine.EnsureChannelManager(pm, ch) == null) return false;
            var t = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            t.SetPixels(cols); t.Apply(false, false);

            // First place: the layer this bake already tied into the group.
            int idx = GroupMember(positional, ch, lastGroupId);
            // Otherwise, when reusing, the last layer with the fur's name - unless it already belongs
            // to a group, in which case a new layer is made.
            if (idx < 0 && reuse)
            {
                idx = LastLayerNamed(positional, ch, layerName);
                // A layer with the same name that already belongs to some group is left alone when
                // this bake has a group, and a new layer is made instead.
                if (idx >= 0 && layerGroups != null
                    && layerGroups.GroupOfChannelIndex(positional, ch, idx) >= 0
                    && lastGroupId >= 0) idx = -1;
                if (idx >= 0 && lastGroupId >= 0)
                {
                    var h = channelLayers.GetLayerHandle(positional, ch, idx);
                    JoinGroup(positional, ch, idx);
                    // JoinGroup can reorder the stack, so the index is found again through the
                    // handle before writing.
                    if (h != null) idx = channelLayers.IndexOfLayer(positional, ch, h);
                }
            }
            bool ok;
            if (idx >= 0)
            {
                ok = channelLayers.OverwriteLayerUndoable(positional, ch, idx, t, true);
            }
            else
            {
                int newIdx = channelLayers.AddImageLayerUndoable(positional, ch, layerName, t, true);
                ok = newIdx >= 0;
                if (ok) JoinGroup(positional, ch, newIdx);
            }
            // OverwriteLayerUndoable and AddImageLayerUndoable are called before this, and t is
            // destroyed whether they succeed or not.
            UnityEngine.Object.Destroy(t);
            return ok;
        }

        public int EnsureGroup(int albedoIdx)
        {
            if (layerGroups == null) layerGroups = UnityEngine.Object.FindObjectOfType<LayerGroups>();
            if (channelLink == null) channelLink = UnityEngine.Object.FindObjectOfType<LayerChannelLink>();
            if (layerGroups == null || layerManager == null || albedoIdx < 0) return -1;
            // A colour layer that is already grouped keeps its group, so a re-bake adds to that
            // group and does not start a new one.
            int gid = layerGroups.GroupOfAlbedoIndex(albedoIdx);
            if (gid >= 0) return gid;
            var h = layerManager.GetLayerHandle(albedoIdx);
            if (h == null) return -1;
            gid = layerGroups.NewGroupId();
            layerGroups.RegisterAlbedoMember(h, gid);
            return gid;
        }
        public int GroupMember(int positional, PaintChannel ch, int gid)
        {
            if (layerGroups == null || channelLayers == null || gid < 0) return -1;
            var ms = layerGroups.channelMembers;
            var gs = layerGroups.channelMemberGroups;
            // channelMembers and channelMemberGroups are parallel lists, and the loop stops at the
            // shorter one. Members whose layer is no longer found are skipped.
            for (int i = 0; i < ms.Count && i < gs.Count; i++)
            {
                if (gs[i] != gid || ms[i].submesh != positional || ms[i].channel != ch) continue;
                int ix = channelLayers.IndexOfLayer(positional, ch, ms[i].handle);
                if (ix >= 0) return ix;
            }
            return -1;
        }
        public void JoinGroup(int positional, PaintChannel ch, int idx)
        {
            if (layerGroups == null || lastGroupId < 0 || idx < 0) return;
            var h = channelLayers.GetLayerHandle(positional, ch, idx);
            if (h == null) return;
            layerGroups.RegisterChannelMember(positional, ch, h, lastGroupId);
            lastMembersRegistered++;
            if (channelLink != null)
            {
                // Align the channel stack at once, then find the layer again where it landed.
                channelLink.AlignStackNow(positional, ch);
                int fixed_ = channelLayers.IndexOfLayer(positional, ch, h);
                if (fixed_ >= 0) idx = fixed_;
            }
            // The channel layer takes the opacity of the fur colour layer.
            if (lastLayerIndex >= 0)
                channelLayers.SetLayerOpacity(positional, ch, idx,
                    layerManager.GetLayerOpacity(lastLayerIndex));
        }

        public int LastLayerNamed(int positional, PaintChannel ch, string name)
        {
            for (int i = channelLayers.GetLayerCount(positional, ch) - 1; i >= 0; i--)
                if (channelLayers.GetLayerName(positional, ch, i) == name) return i;
            return -1;
        }

        /// <summary>Turns the PBR display on after the channel layers are written and refreshes the
        /// view so they show.</summary>
        void ShowNormals()
        {
            // The PBR display is turned on only when it is off; the material and clay preview are
            // refreshed on each call.
            if (!paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);
            if (viewCascade == null) return;
            if (viewCascade.baseMaterial != null)
            {
                // Drop the material's cached settings and apply them again to the current shader.
                viewCascade.baseMaterial.InvalidateMaterialCache();
                viewCascade.baseMaterial.ReapplyAll();
            }
            if (viewCascade.clayPreview != null) viewCascade.clayPreview.SuspendForPbr();
        }

        /// <summary>
        /// Ends the undo grouping only once, and clears the generator abort flag so the next run
        /// starts fresh.
        /// </summary>
        void Done(string msg, Action onDone) { if (coalescing) { coalescing = false; if (paintEngine != null) paintEngine.EndUndoCoalesce(); } isBaking = false; stage = ""; if (generator != null) generator.abortRequested = false;
            progress = 1f; statusText = msg;
            if (onDone != null) onDone();
        }

        /// <summary>World bounds of what is on show, taken from the model importer if there is one.</summary>
        public bool ModelBounds(out Bounds b)
        {
            b = default(Bounds);
            var root = FindModelRoot();
            if (root == null) return false;
            var rends = root.GetComponentsInChildren<Renderer>();
            bool any = false;
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] == null) continue;
                // Starts from the first renderer's bounds; Encapsulate from the zero default
                // Bounds would wrongly take in the origin.
                if (!any) { b = rends[i].bounds; any = true; }
                else b.Encapsulate(rends[i].bounds);
            }
            return any;
        }

        Transform FindModelRoot()
        {
            var mi = UnityEngine.Object.FindObjectOfType<ModelImporter>();
            if (mi == null || mi.currentModel == null) return null;
            return mi.currentModel.transform;
        }

        /// <summary>
        /// Plain static method, every input an argument. For each mapped texel it reads the hair flow
        /// at the texel's world position and turns it into a direction in texel space, plus the texel
        /// density along it. Every write is one texel's own cell, so the rows run in parallel.
        /// </summary>
        public static FurOnModelGenerator.Job BuildJob(int res, bool[] mapped,
            Vector3[] wpos, Vector3[] wnrm, Vector3[] wtan, float[] wsign, HairFlowSnapshot snap, double tileWorld, TfParams prm)
        {
            int n = res * res;
            var job = new FurOnModelGenerator.Job
            {
                res = res, mapped = mapped, dirX = new float[n], dirY = new float[n],
                texelsPerWorld = new float[n], lay = new float[n],
                tileWorld = tileWorld, p = prm, wpos = wpos,
                wnrm = wnrm, wdir = new Vector3[n], uAxis = new Vector3[n], vAxis = new Vector3[n]
            };
            float spacing = TexelAdjacencyBuilder.MedianTexelSpacing(wpos, mapped, res);
            // The negated test also catches NaN; with no usable spacing it becomes one texel of a
            // unit-wide UV square (1/res).
            if (!(spacing > 0f)) spacing = 1f / res;
            job.spacing = spacing;
            float jump2 = (spacing * 4f) * (spacing * 4f);

            // Each row writes only its own texels' cells in the job arrays and reads neighbours
            // from wpos and mapped, which nothing writes here, so rows need no locking.
            Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int c = y * res + x;
                    if (!mapped[c]) continue;
                    Vector3 pos = wpos[c];
                    Vector3 nrm = wnrm[c];
                    Vector3 flow;
                    float layAmount, spare;
                    snap.Evaluate(pos, nrm, out flow, out layAmount, out spare);

                    // World step of one texel along U and along V; fall back to the tangent frame
                    // where a neighbour is missing or across a seam.
                    Vector3 du, dv;
                    bool hasU = Step(wpos, mapped, res, x, y, 1, 0, jump2, out du);
                    bool hasV = Step(wpos, mapped, res, x, y, 0, 1, jump2, out dv);
                    if (!hasU || !hasV)
                    {
                        Vector3 tan = wtan[c];
                        float sign = (wsign != null && wsign[c] < 0f) ? -1f : 1f;
                        Vector3 bit = Vector3.Cross(nrm, tan) * sign;
                        if (!hasU) du = tan * spacing;
                        if (!hasV) dv = bit * spacing;
                    }

                    // Least squares: flow ~ a * du + b * dv gives the flow in texels.
                    float uu = Vector3.Dot(du, du);
                    float uv = Vector3.Dot(du, dv);
                    float vv = Vector3.Dot(dv, dv);
                    float fu = Vector3.Dot(flow, du);
                    float fv = Vector3.Dot(flow, dv);
                    float det = uu * vv - uv * uv;
                    float a, b;
                    // When du and dv are nearly parallel the system is singular, so each axis is
                    // projected on its own instead.
                    if (det > 1e-20f)
                    {
                        a = (vv * fu - uv * fv) / det;
                        b = (uu * fv - uv * fu) / det;
                    }
                    else
                    {
                        a = uu > 1e-20f ? fu / uu : 0f;
                        b = vv > 1e-20f ? fv / vv : 0f;
                    }
                    float len = Mathf.Sqrt(a * a + b * b);
                    // With no flow the strand points along +V and texelsPerWorld falls back to one
                    // over the median spacing.
                    if (len < 1e-12f)
                    {
                        job.dirX[c] = 0f;
                        job.dirY[c] = 1f;
                        job.texelsPerWorld[c] = 1f / spacing;
                    }
                    else
                    {
                        job.dirX[c] = a / len;
                        job.dirY[c] = b / len;
                        job.texelsPerWorld[c] = len;
                    }
                    job.lay[c] = layAmount;
                    job.wdir[c] = flow;
                    job.uAxis[c] = du.normalized;
                    job.vAxis[c] = dv.normalized;
                }
            });
            return job;
        }

        static bool Step(Vector3[] wpos, bool[] mapped, int res, int x, int y, int sx, int sy, float jump2, out Vector3 step)
        {
            step = Vector3.zero;
            int ci = y * res + x;
            int rx = x + sx, ry = y + sy, lx = x - sx, ly = y - sy;
            bool right = rx >= 0 && ry >= 0 && rx < res && ry < res && mapped[ry * res + rx]
                && (wpos[ry * res + rx] - wpos[ci]).sqrMagnitude < jump2;
            bool left = lx >= 0 && ly >= 0 && lx < res && ly < res && mapped[ly * res + lx]
                && (wpos[ci] - wpos[ly * res + lx]).sqrMagnitude < jump2;
            // With both neighbours the central difference is used: half the distance from the left
            // texel to the right one, which is one texel's step.
            if (right && left) { step = (wpos[ry * res + rx] - wpos[ly * res + lx]) * 0.5f; return true; }
            if (right) { step = wpos[ry * res + rx] - wpos[ci]; return true; }
            if (left) { step = wpos[ci] - wpos[ly * res + lx]; return true; }
            return false;
        }
    }
}
