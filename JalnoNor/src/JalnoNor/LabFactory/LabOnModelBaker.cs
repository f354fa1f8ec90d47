using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using JalnoNor.FactoryWindow;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;
using Debug = UnityEngine.Debug;

namespace JalnoNor.LabFactory
{
    /// <summary>
    /// Grow on Model: bakes the Hair Brush lattice straight onto the mesh.
    ///
    /// Each mesh part's UV layout is rasterised into a texture, each texel is looked up against
    /// the Hair Brush flow, and the Lab generator fills the texels' colours; normals and height
    /// follow when the PBR channels are on.
    ///
    /// ### Threads on the heavy part
    /// The per-texel flow evaluation and the Lab generate run on a task thread over copied
    /// inputs - the rasterised texel data and the Hair Brush snapshot taken on the main thread -
    /// and the result arrays are only read here once the task has completed. The Undo history
    /// is coalesced so a grow is one undo step.
    /// </summary>
    public class LabOnModelBaker : MonoBehaviour
    {
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public LabFactoryManager manager;     // the Lab section the picker settings live in
        public LabModelGenerator generator;   // which brick is doing the growing ("Grow ... on Model")
        public MeshBakeRasterizer rasterizer;
        public HairBrushTool hairBrush;
        public HairBrushLinesStore hairLines;

        // PBR painting: when on, the same sweep grows the PBR channels - the normal map is
        // built from the height the generator writes - into the paint-channel layers.
        public ChannelLayerManager channelLayers;
        public PbrViewCascade viewCascade;
        public ChannelWriteMask writeMask;
        public LayerGroups layerGroups;      // joined so an opacity setting covers every channel
        public LayerChannelLink channelLink; // realigns a channel stack after a layer joins a group
        public PlainStrokeChannels plainStroke;

        public bool isBaking;
        public bool cancelRequested;
        public float progress;
        public string statusText = "";
        public volatile string stage = "";

        /// <summary>0 = flow evaluation, 1 = threaded generator fill, 2 = colour mapping / seam
        /// padding / normal maps. Only the fill stage drives the progress bar smoothly.</summary>
        public volatile int partStage;

        // Read for the status line and the test report.
        public int lastSubmeshesWritten;
        public int lastNormalPartsWritten;
        public int lastHeightPartsWritten;
        public int lastExtraPartsWritten;
        /// <summary>Extra channels the sweep asked the generator for, as " + metal" and so on.</summary>
        public string lastExtrasWritten = "";
        public string lastSummary = "";
        /// <summary>True when the normal channel was left out because the Norm chip is off.</summary>
        public bool lastNormalsBlockedByChip;
        public bool lastPbrOff;                // true when the user's PBR toggle is off (colour only grew)
        public bool lastHeightBlockedByChip;
        /// <summary>True when the H slider is parked on zero: the height channel is then left out.</summary>
        public bool lastHeightZero;
        /// <summary>The height luminance bias used, so the test can print the value, not infer it.</summary>
        public float lastHeightDelta;
        public long lastMs;

        /// <summary>Radius (pixels) the UV-seam padding extends every written map.</summary>
        public int seamPadPixels = 4;

        /// <summary>Grow radius (texels) passed to the normal-from-height build.</summary>
        public int normalGrowTexels = 3;

        // overNormalFloor: tilt below which a normal texel over a body does not count as
        // painted (alpha 0).
        public float overNormalFloor = 0.004f;

        // The multiplier that turns the normal's tilt into its alpha over a body.
        public float overNormalGain = 25f;

        // The multiplier that turns the relief magnitude into the height alpha over a body.
        public float overHeightGain = 8f;

        public float HeightBase(int positional)
        {
            if (paintEngine == null || positional < 0 || positional >= paintEngine.activePaintManagers.Count)
                return 0.5f;
            Material m = paintEngine.GetDisplayMaterial(paintEngine.activePaintManagers[positional]);
            if (m != null && m.HasProperty("_HeightBase")) return m.GetFloat("_HeightBase");
            return 0.5f;
        }

        // The layer the last grow put down, passed as a hint when the next grow looks its
        // layer up by name. -1 = grow never ran.
        public int lastLayerIndex = -1;

        // The layer group this sweep files its channel layers into, found or started for the
        // albedo layer before any channel layer is written.
        public int lastGroupId = -1;

        // How many channel layers a grow just joined its group - reported in the status line
        // and the test report.
        public int lastMembersRegistered;

        // True while the sweep holds an undo coalesce open.
        private bool coalescing;

        public string undoTag = "lab-grow"; // per-sweep tag for the coalesced undo entry

        private string layerName = "Lab";

        /// <summary>Starts one sweep and returns a note ("growing ... on the model").</summary>
        public string Grow(Action onDone, bool reuseLayer)
        {
            if (isBaking) return "Already growing - wait for it to finish.";
            if (paintEngine == null || layerManager == null || manager == null || generator == null ||
                rasterizer == null)
                return "Grow on Model is not wired.";
            if (!layerManager.HasLayers()) return "Load a model first - it grows into a paint layer on it.";

            StartCoroutine(Run(onDone, reuseLayer));
            return "Growing " + generator.LayerName().ToLowerInvariant() + " on the model...";
        }

        public void Cancel()
        {
            // Setting generator.abortRequested here lets the generator stop between its stages.
            if (!isBaking) return;
            cancelRequested = true;
            if (generator != null) generator.abortRequested = true;
        }

        /// <summary>
        /// Fraction of the current PART finished, in partStage units: the threaded fill (the
        /// only real wall time) owns 0.05..0.90 of the part, the post-processing the tail.
        /// The generator's own workProgress drives the fill smoothly.
        /// </summary>
        public float PartFraction()
        {
            switch (partStage)
            {
                case 0: return 0.02f;
                case 1:
                    return 0.05f + 0.85f * Mathf.Clamp01(generator != null ? generator.workProgress : 0f);
                default: return 0.95f;
            }
        }

        private static PaintChannel ChannelOf(string kind)
        {
            return kind == "metal" ? PaintChannel.Metallic : PaintChannel.Rough;
        }

        /// <summary>
        /// Main-thread sweep over every unlocked part. A part with no layer at this index, no posed
        /// mesh or a failed rasterise is skipped without counting. A fault ends the whole sweep. A
        /// cancel keeps the parts already written.
        /// </summary>
        private IEnumerator Run(Action onDone, bool reuseLayer)
        {
            isBaking = true;
            stage = "Starting...";
            layerName = generator.LayerName();
            undoTag = "lab-grow-" + layerName.ToLowerInvariant();

            // One Grow on Model click may walk several parts and write several channels.
            // Wrapping the whole pass in an undo coalesce turns it into ONE Undo entry;
            // Done(...) closes it on every way out.
            if (paintEngine != null)
            {
                paintEngine.BeginUndoCoalesce(undoTag);
                coalescing = true;
            }

            cancelRequested = false;
            // Arm the generator's stop polls BEFORE the bar moves.
            generator.abortRequested = false;
            generator.workProgress = 0f;
            partStage = 0;
            progress = 0f;
            lastSubmeshesWritten = 0;
            lastNormalPartsWritten = 0;
            lastHeightPartsWritten = 0;
            lastExtraPartsWritten = 0;
            lastExtrasWritten = "";

            Stopwatch sw = Stopwatch.StartNew();

            List<PaintManager> pms = new List<PaintManager>();
            List<int> pmPos = new List<int>();
            int excluded;
            FactoryParts.Collect(paintEngine, layerManager, pms, pmPos, out excluded);
            if (excluded > 0)
                Debug.Log("[LabOnModelBaker] left " + excluded + " locked part(s) alone");
            if (pms.Count == 0)
            {
                Done(FactoryParts.NoneMessage("Grow", excluded), onDone);
                yield break;
            }

            stage = "Reading the Hair Brush lines...";
            HairFlowSnapshot snap = hairBrush != null ? hairBrush.Snapshot()
                                  : HairFlowSnapshot.Build(hairLines, FindModelRoot());

            manager.EnsureReady();
            // The clone lets the task thread read settings that the window can change meanwhile.
            LabSettings s = manager.settings.Clone();   // a snapshot - the window is untouched by baking
            // The tile size is a fraction of the model size, floored at 0.005. For example,
            // tileScale 0.02 on a model of size 3 gives 0.06 world units.
            double tileWorld = Math.Max(0.005, s.Get("tileScale")) * snap.modelSize;
            LabFactoryManager mgr = manager;
            LabModelGenerator gen = generator;

            if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>();
            if (writeMask == null) writeMask = FindObjectOfType<ChannelWriteMask>();
            // The PBR toggle, read once up front so the generator spends nothing on channels
            // the user turned off.
            bool pbrOn = FactoryChannels.PbrOn(paintEngine);
            lastPbrOff = !pbrOn;
            bool chipNormal = writeMask != null && writeMask.IsWriting(PaintChannel.Normal);
            lastNormalsBlockedByChip = !chipNormal;
            bool wantNormals = pbrOn && chipNormal && channelLayers != null;
            if (plainStroke == null) plainStroke = FindObjectOfType<PlainStrokeChannels>(true);
            bool chipHeight = writeMask != null && writeMask.IsWriting(PaintChannel.Height);
            // Height is stored as an offset from mid-grey. A slider at 0.5 gives a delta of 0, and
            // that counts as "parked on zero" within 0.0005.
            float heightDelta = plainStroke != null ? plainStroke.height - 0.5f : 0f;
            lastHeightDelta = heightDelta;
            lastHeightBlockedByChip = !chipHeight;
            lastHeightZero = chipHeight && Mathf.Abs(heightDelta) < 0.0005f;
            bool wantHeight = pbrOn && chipHeight && !lastHeightZero && channelLayers != null;

            // The extra channels are written only when PBR AND their Factory chip are on, so
            // the generator spends nothing on a channel this sweep will discard.
            List<string> extras = new List<string>();
            List<string> wanted = gen.ExtraMaps();
            for (int i = 0; i < wanted.Count; i++)
                if (pbrOn && channelLayers != null && writeMask != null &&
                    writeMask.IsWriting(ChannelOf(wanted[i])))
                    extras.Add(wanted[i]);

            // Layer for this sweep: the Lab layer of this look found by name, else a fresh
            // one named for this look.
            bool reused = false;
            // The last layer index is only a hint. The name decides the match, so a layer the user
            // moved or deleted is still found, or a new one is added.
            int layerIndex = layerManager.FindGeneratorLayer(layerName, lastLayerIndex);
            if (layerIndex >= 0)
            {
                reused = true;
                // With reuseLayer the active layer is left as the user had it, even when the grow
                // writes into another one.
                if (!reuseLayer && layerManager.GetActiveLayerIndex() != layerIndex)
                    layerManager.SetActiveLayer(layerIndex);
            }
            else
            {
                layerManager.AddLayer();
                layerIndex = layerManager.GetActiveLayerIndex();
                if (layerIndex < 0) { Done("Could not add a layer.", onDone); yield break; }
                layerManager.RenameLayer(layerIndex, layerName);
            }
            lastLayerIndex = layerIndex;
            // The group is settled before any channel layer is written, because WriteChannelLayer
            // and JoinGroup read lastGroupId.
            lastGroupId = EnsureGroup(layerIndex);
            lastMembersRegistered = 0;
            string note = "";

            for (int k = 0; k < pms.Count && !cancelRequested; k++)
            {
                PaintManager pm = pms[k];
                statusText = "Growing " + layerName.ToLowerInvariant() + " - part " + (k + 1) + " of " + pms.Count + "...";
                // Progress runs over the whole sweep. Part k of n covers k/n up to (k+1)/n, and
                // PartFraction fills the span in between.
                progress = (float)k / pms.Count;
                partStage = 0;
                // " (part k of n)" on every stage line of a multi-part sweep.
                string partTag = pms.Count > 1 ? " (part " + (k + 1) + " of " + pms.Count + ")" : "";

                stage = "Finding where the UVs land on the model" + partTag + "...";
                // Yield once so the stage line is drawn before the rasterise blocks the main
                // thread.
                yield return null;

                ReadOnlyCollection<XDPaint.Core.Layers.ILayer> layers = pm.LayersController.Layers;
                if (layers == null || layerIndex >= layers.Count || layers[layerIndex].RenderTexture == null)
                    continue;
                int res = layers[layerIndex].RenderTexture.width;

                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (mesh == null) continue;
                Transform modelTf = pm.gameObject.transform;
                // Clamped to the submesh this paint manager owns, else a model presenting more
                // PaintManagers than sub-meshes would rasterise out of range.
                int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

                rasterizer.resolution = res;
                if (!rasterizer.Rasterize(mesh, modelTf, sub))
                    continue;

                // The rasteriser's arrays are reused on the next part, so the task thread gets its
                // own copies.
                bool[] mapped = (bool[])rasterizer.texelMapped.Clone();
                Vector3[] wpos = (Vector3[])rasterizer.texelWorldPos.Clone();
                Vector3[] wnrm = (Vector3[])rasterizer.texelWorldNormal.Clone();
                int pad = seamPadPixels;

                // The threaded part: per-texel flow and the generator's whole job.
                int growN = normalGrowTexels;
                // Locals are copied before Task.Run so the closure reads this part's values and
                // not later edits to fields.
                bool doNormals = wantNormals;
                bool doHeight = wantHeight;
                float hBase = HeightBase(pmPos[k]);
                float hDelta = heightDelta;
                List<string> ex = extras;
                Task<object[]> task = Task.Run<object[]>(delegate
                {
                    partStage = 0;
                    stage = "Following the Hair Brush lines over every texel" + partTag + "...";
                    LabModelJob job = new LabModelJob();
                    job.res = res;
                    job.mapped = mapped;
                    job.wpos = wpos;
                    job.wnrm = wnrm;
                    job.wdir = FlowField(res, mapped, wpos, wnrm, snap);
                    job.spacing = TexelAdjacencyBuilder.MedianTexelSpacing(wpos, mapped, res);
                    // A spacing of zero or NaN fails this test. The fallback then spreads one tile
                    // over the texture, for example 0.06 / 512 units per texel.
                    if (!(job.spacing > 0f)) job.spacing = (float)(tileWorld / res);
                    job.tileWorld = tileWorld;
                    job.s = s;

                    partStage = 1;
                    stage = "Growing " + layerName.ToLowerInvariant() + " on " + Environment.ProcessorCount +
                            " worker threads" + partTag + "...";
                    LabModelResult r = gen.Generate(job);
                    // A null result, or a raised abort, tells the main thread to stop without
                    // writing this part.
                    if (r == null || gen.abortRequested) return null;
                    partStage = 2;
                    stage = "Mapping the colors and padding the UV seams" + partTag + "...";
                    bool obj = r.overSurface;
                    Color[] co = ToColors(mgr.Map(r.job, "color"), mapped, false, obj);
                    // Over a body the colour's own alpha floors the normal / height alphas.
                    float[] colA = null;
                    if (obj)
                    {
                        colA = new float[co.Length];
                        for (int ai = 0; ai < co.Length; ai++) colA[ai] = co[ai].a;
                    }
                    // Each dilate gets a fresh copy of the mask, so the shared mapped array stays
                    // the same for the later maps. Over a body the dilate is passed false.
                    AOSeamDilator.Dilate(co, (bool[])mapped.Clone(), res, res, pad, !obj);

                    Color[] nrm = null;
                    if (doNormals && r.height != null)
                    {
                        stage = "Building the normal map from the height" + partTag + "...";
                        nrm = LabNormalFromHeight.Build(r.height, mapped, res, r.normalK, growN);
                        if (obj) NormalAlphaOver(nrm, mapped, colA);
                        AOSeamDilator.Dilate(nrm, (bool[])mapped.Clone(), res, res, pad, !obj);
                    }
                    Color[] hgt = null;
                    if (doHeight && r.relief != null)
                    {
                        hgt = HeightColors(r.relief, mapped, hBase, hDelta);
                        if (obj) HeightAlphaOver(hgt, r.relief, mapped, colA);
                        AOSeamDilator.Dilate(hgt, (bool[])mapped.Clone(), res, res, pad, !obj);
                    }
                    List<Color[]> exCols = new List<Color[]>();
                    for (int ei = 0; ei < ex.Count; ei++)
                    {
                        Color[] exCo = ToColors(mgr.Map(r.job, ex[ei]), mapped, true, obj);
                        AOSeamDilator.Dilate(exCo, (bool[])mapped.Clone(), res, res, pad, !obj);
                        exCols.Add(exCo);
                    }
                    // The slot order here is the order the main thread casts back: 0 colour, 1
                    // normal, 2 height, 3 extras, 4 note.
                    return new object[] { co, nrm, hgt, exCols, r.note };
                });

                // Poll instead of a bare await so the bar keeps moving during long generates.
                while (!task.IsCompleted)
                {
                    progress = (k + PartFraction()) / pms.Count;
                    if (cancelRequested)
                        stage = "Cancelling - waiting for the worker threads to finish their rows...";
                    yield return null;
                }
                if (task.IsFaulted)
                {
                    Debug.LogError("[LabFactory] " + manager.title + " Grow on Model failed: " + task.Exception);
                    Done("Growing failed - see the log.", onDone);
                    yield break;
                }
                // Cancelling mid-part keeps the layer the earlier parts already grew.
                if (task.Result == null || cancelRequested) break;
                progress = (k + 1f) / pms.Count;
                stage = "Writing into the \"" + layerName + "\" layer" + partTag + "...";

                Color[] colors = (Color[])task.Result[0];
                Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
                tex.SetPixels(colors);
                tex.Apply(false, false);
                // The temporary texture is destroyed right after it is copied into the layer, so
                // no texture builds up from part to part.
                layerManager.OverwriteLayerWithImage(layerIndex, tex, pmPos[k]);
                Destroy(tex);
                lastSubmeshesWritten++;
                note = (string)task.Result[4];

                Color[] normals = (Color[])task.Result[1];
                // Channel layers are keyed by the part's position in activePaintManagers, not by
                // k.
                if (normals != null && WriteChannelLayer(pmPos[k], PaintChannel.Normal, normals, res, reused))
                    lastNormalPartsWritten++;
                Color[] heights = (Color[])task.Result[2];
                if (heights != null && WriteChannelLayer(pmPos[k], PaintChannel.Height, heights, res, reused))
                    lastHeightPartsWritten++;
                List<Color[]> extraCols = (List<Color[]>)task.Result[3];
                bool anyExtra = false;
                // extras and extraCols are built in the same order, so index w pairs a map with
                // its channel.
                for (int w = 0; w < extraCols.Count && w < extras.Count; w++)
                    if (WriteChannelLayer(pmPos[k], ChannelOf(extras[w]), extraCols[w], res, reused))
                        anyExtra = true;
                if (anyExtra) lastExtraPartsWritten++;
            }

            for (int x = 0; x < extras.Count; x++)
                lastExtrasWritten = lastExtrasWritten + " + " + extras[x];
            if (lastNormalPartsWritten > 0 || lastHeightPartsWritten > 0 || lastExtraPartsWritten > 0)
                ShowPbr();

            sw.Stop();
            lastMs = sw.ElapsedMilliseconds;
            string work = snap.lineCount == 0 ? generator.FollowsWhat() + " straight down (no Hair Brush lines)"
                                              : generator.FollowsWhat() + " down " + snap.lineCount +
                                                (snap.lineCount == 1 ? " Hair Brush line" : " Hair Brush lines");
            string where = (reused ? "the \"" : "a new \"") + layerName + "\" layer (" + ChannelsWritten() + ")";
            lastSummary = cancelRequested
                ? "Stopped. " + lastSubmeshesWritten + " part(s) done in " + where + "."
                : (reused ? "Updated " : "Grew ") + layerName.ToLowerInvariant() + " on " +
                  lastSubmeshesWritten + " part(s), " + work + ", in " + where +
                  (string.IsNullOrEmpty(note) ? "" : ", " + note) + " (" + (lastMs / 1000f).ToString("0.0") + " s).";

            Debug.Log("[LabFactory] " + lastSummary);
            // Done runs here, as on every early exit, so the undo coalesce always closes and
            // isBaking is cleared.
            Done(cancelRequested ? "Stopped." : lastSummary, onDone);
        }

        public static Color[] ToColors(Color32[] px, bool[] mapped, bool linear)
        {
            return ToColors(px, mapped, linear, false);
        }

        /// <summary>Unmapped texels get alpha 0; mapped ones 1, or their own alpha with keepAlpha.</summary>
        public static Color[] ToColors(Color32[] px, bool[] mapped, bool linear, bool keepAlpha)
        {
            Color[] cols = new Color[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                // The colour channels are copied for every texel. Only the alpha follows the mask,
                // so padding can later fill the unmapped texels' alpha.
                c.a = mapped[i] ? (keepAlpha ? px[i].a / 255f : 1f) : 0f;
                cols[i] = c;
            }
            return cols;
        }

        /// <summary>Over a body: a normal texel's alpha grows with its tilt away from flat,
        /// floored by the colour's alpha.</summary>
        public void NormalAlphaOver(Color[] n, bool[] mapped, float[] colA)
        {
            for (int i = 0; i < n.Length; i++)
            {
                if (!mapped[i]) continue;
                // b*2-1 is the normal's z. For example, z 0.98 gives a tilt of 0.02, and (0.02 -
                // 0.004) * 25 = 0.4 alpha. A flat normal gives 0.
                float a = Mathf.Clamp01((1f - (n[i].b * 2f - 1f) - overNormalFloor) * overNormalGain);
                if (colA != null && colA[i] > a) a = colA[i];
                n[i].a = a;
            }
        }

        /// <summary>Over a body: a height texel's alpha grows with the relief magnitude,
        /// floored by the colour's alpha.</summary>
        public void HeightAlphaOver(Color[] h, float[] relief, bool[] mapped, float[] colA)
        {
            for (int i = 0; i < h.Length; i++)
            {
                if (!mapped[i]) continue;
                // For example, a relief of 0.05 with gain 8 gives 0.4 alpha, and 0.125 or more
                // saturates at 1.
                float a = Mathf.Clamp01(Mathf.Abs(relief[i]) * overHeightGain);
                if (colA != null && colA[i] > a) a = colA[i];
                h[i].a = a;
            }
        }

        /// <summary>The Hair Brush flow direction at every mapped texel, one row per worker.</summary>
        public static Vector3[] FlowField(int res, bool[] mapped, Vector3[] wpos, Vector3[] wnrm, HairFlowSnapshot snap)
        {
            Vector3[] dir = new Vector3[res * res];
            // Rows write disjoint slices of dir, so no lock is needed. snap.Evaluate is called
            // from several threads at once.
            Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int i = y * res + x;
                    if (!mapped[i]) continue;
                    Vector3 d;
                    float ignoredA, ignoredB;
                    snap.Evaluate(wpos[i], wnrm[i], out d, out ignoredA, out ignoredB);
                    dir[i] = d;
                }
            });
            return dir;
        }

        public string ChannelsWritten()
        {
            string text = "color";
            if (lastNormalPartsWritten > 0) text += " + normal";
            if (lastHeightPartsWritten > 0)
                text = text + " + height " + (lastHeightDelta >= 0f ? "+" : "") + lastHeightDelta.ToString("0.00");
            if (lastExtraPartsWritten > 0) text += lastExtrasWritten;
            if (lastPbrOff) text += "; PBR is off, so color only";
            else if (lastNormalsBlockedByChip) text += "; no normal - the Norm chip is off";
            if (lastHeightZero) text += "; no height - the Height chip is +0.00";
            return text;
        }

        public static Color[] HeightColors(float[] relief, bool[] mapped, float baseHeight, float delta)
        {
            Color[] cols = new Color[relief.Length];
            for (int i = 0; i < relief.Length; i++)
            {
                if (!mapped[i])
                {
                    // Unmapped texels take the base height with alpha 0, so seam padding blends
                    // toward a neutral level.
                    cols[i] = new Color(baseHeight, baseHeight, baseHeight, 0f);
                }
                else
                {
                    // For example, base 0.5, delta 0.2 and relief -1 gives 0.3. The result is
                    // clamped to 0..1.
                    float v = Mathf.Clamp01(baseHeight + delta * relief[i]);
                    cols[i] = new Color(v, v, v, 1f);
                }
            }
            return cols;
        }

        /// <summary>Writes one channel of one part: overwrites this sweep's group member (or,
        /// on a reuse, the last layer of this look's name), else adds a new layer and joins it
        /// to the sweep's group.</summary>
        public bool WriteChannelLayer(int positional, PaintChannel ch, Color[] cols, int res, bool reuse)
        {
            if (channelLayers == null || paintEngine == null) return false;
            if (positional < 0 || positional >= paintEngine.activePaintManagers.Count) return false;
            PaintManager pm = paintEngine.activePaintManagers[positional];
            if (paintEngine.EnsureChannelManager(pm, ch) == null) return false;

            // The last argument requests linear data, so normals and heights are not
            // sRGB-converted. The colour layer's texture is created without it.
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            tex.SetPixels(cols);
            tex.Apply(false, false);

            bool ok;
            int idx = GroupMember(positional, ch, lastGroupId);
            if (idx < 0 && reuse)
            {
                idx = LastLayerNamed(positional, ch, layerName);
                // A same-named layer already filed in another group is left alone.
                if (idx >= 0 && layerGroups != null && layerGroups.GroupOfChannelIndex(positional, ch, idx) >= 0 &&
                    lastGroupId >= 0)
                    idx = -1;
                if (idx >= 0 && lastGroupId >= 0)
                {
                    object handle = channelLayers.GetLayerHandle(positional, ch, idx);
                    JoinGroup(positional, ch, idx);
                    // Joining a group may reorder the stack. The handle finds the layer again at
                    // its new index before the overwrite.
                    if (handle != null) idx = channelLayers.IndexOfLayer(positional, ch, handle);
                }
            }
            if (idx >= 0)
            {
                ok = channelLayers.OverwriteLayerUndoable(positional, ch, idx, tex, true);
            }
            else
            {
                int added = channelLayers.AddImageLayerUndoable(positional, ch, layerName, tex, true);
                ok = added >= 0;
                if (ok) JoinGroup(positional, ch, added);
            }
            Destroy(tex);
            return ok;
        }

        /// <summary>The group of the albedo layer, started when it has none; -1 without groups.</summary>
        public int EnsureGroup(int albedoIdx)
        {
            if (layerGroups == null) layerGroups = FindObjectOfType<LayerGroups>();
            if (channelLink == null) channelLink = FindObjectOfType<LayerChannelLink>();
            if (layerGroups == null || layerManager == null || albedoIdx < 0) return -1;

            // A re-grow on the same albedo layer finds its existing group, so its channel members
            // are overwritten and not duplicated.
            int gid = layerGroups.GroupOfAlbedoIndex(albedoIdx);
            if (gid >= 0) return gid;
            object handle = layerManager.GetLayerHandle(albedoIdx);
            if (handle == null) return -1;
            gid = layerGroups.NewGroupId();
            layerGroups.RegisterAlbedoMember(handle, gid);
            return gid;
        }

        /// <summary>Index of the group's member layer in this part's channel stack, or -1.</summary>
        public int GroupMember(int positional, PaintChannel ch, int gid)
        {
            if (layerGroups == null || channelLayers == null || gid < 0) return -1;
            List<LayerGroups.ChannelMember> members = layerGroups.channelMembers;
            List<int> groups = layerGroups.channelMemberGroups;
            for (int i = 0; i < members.Count && i < groups.Count; i++)
            {
                if (groups[i] != gid || members[i].submesh != positional || members[i].channel != ch) continue;
                int idx = channelLayers.IndexOfLayer(positional, ch, members[i].handle);
                if (idx >= 0) return idx;
            }
            return -1;
        }

        /// <summary>Files a channel layer into the sweep's group and gives it the albedo layer's opacity.</summary>
        public void JoinGroup(int positional, PaintChannel ch, int idx)
        {
            if (layerGroups == null || lastGroupId < 0 || idx < 0) return;
            object handle = channelLayers.GetLayerHandle(positional, ch, idx);
            if (handle == null) return;
            layerGroups.RegisterChannelMember(positional, ch, handle, lastGroupId);
            lastMembersRegistered++;
            if (channelLink != null)
            {
                // Aligning may move the layer, so the index is looked up again by handle before
                // the opacity is set.
                channelLink.AlignStackNow(positional, ch);
                int moved = channelLayers.IndexOfLayer(positional, ch, handle);
                if (moved >= 0) idx = moved;
            }
            if (lastLayerIndex >= 0)
                channelLayers.SetLayerOpacity(positional, ch, idx, layerManager.GetLayerOpacity(lastLayerIndex));
        }

        public int LastLayerNamed(int positional, PaintChannel ch, string name)
        {
            // The search runs from the top of the stack, so the most recent layer with this name
            // wins.
            for (int i = channelLayers.GetLayerCount(positional, ch) - 1; i >= 0; i--)
                if (channelLayers.GetLayerName(positional, ch, i) == name)
                    return i;
            return -1;
        }

        private void ShowPbr()
        {
            if (!paintEngine.useSmpPbrDisplay) paintEngine.SetSmpPbrDisplay(true);
            if (viewCascade == null) return;
            if (viewCascade.baseMaterial != null)
            {
                viewCascade.baseMaterial.InvalidateMaterialCache();
                viewCascade.baseMaterial.ReapplyAll();
            }
            if (viewCascade.clayPreview != null) viewCascade.clayPreview.SuspendForPbr();
        }

        /// <summary>Every way out of the sweep ends here: closes the undo coalesce, clears the
        /// stop flag and reports.</summary>
        private void Done(string msg, Action onDone)
        {
            if (coalescing)
            {
                // The flag is cleared before EndUndoCoalesce, so a second Done can never close the
                // coalesce twice.
                coalescing = false;
                if (paintEngine != null) paintEngine.EndUndoCoalesce();
            }
            isBaking = false;
            stage = "";
            // Clearing the abort here keeps a stale cancel from stopping the next sweep at once.
            if (generator != null) generator.abortRequested = false;
            progress = 1f;
            statusText = msg;
            if (onDone != null) onDone();
        }

        private Transform FindModelRoot()
        {
            ModelImporter importer = FindObjectOfType<ModelImporter>();
            if (importer == null || importer.currentModel == null) return null;
            return importer.currentModel.transform;
        }
    }
}
