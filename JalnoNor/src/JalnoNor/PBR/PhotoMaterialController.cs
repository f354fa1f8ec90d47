using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR.Photo;
using UnityEngine;
using XDPaint;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Drives the PBR layer: reads the loaded photo, runs the pipeline, and
    /// writes each result into XD Paint's channel system.
    /// </summary>
    public class PhotoMaterialController : MonoBehaviour
    {
        /// <summary>
        /// Must be set before any apply or extract; Ready and ExtractPbrFromLayer refuse to run
        /// without it and the layer manager.
        /// </summary>
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public StatusBarController statusBar;
        public SubmeshSelectionController submeshSelection;
        // Optional. Read when the depth mode is "model".
        public PhotoDepthModel depthModel;

        public Texture2D sourcePhoto;
        // Put the albedo on a new image layer instead of overwriting the active one.
        public bool createNewLayer;

        public ChannelGroupTargeting channelTargeting;
        public PhotoMapSet lastResult;
        public bool lastRunWasProxy;
        public string loadedPresetName;

        // Write to the selected sub-mesh only; when off the result goes to every mesh.
        public bool applyToSelectedMeshOnly = true;

        /// <summary>
        /// Replaced wholesale by the preset helpers below, so hold no reference to the old instance
        /// across a preset switch.
        /// </summary>
        public PhotoParams parameters = PhotoParams.AppDefault();
        public bool compensateColorSpace = true;
        // Layer the written channel layers are tied to.
        public int channelOwnerLayer = -1;
        public string layerName = "Photo Material";

        // How many times the extracted texture repeats across the model in each
        // direction. 1 = normal, the model just stretches to fit.
        public int photoTilesU = 1;
        public int photoTilesV = 1;

        public void SetPhotoTiles(int tiles)
        {
            // U and V always share one clamped value here; only code writing the fields directly
            // can make them differ.
            photoTilesU = PhotoTile.ClampTiles(tiles);
            photoTilesV = photoTilesU;
        }

        public bool IsTiled()
        {
            return !PhotoTile.IsIdentity(photoTilesU, photoTilesV);
        }

        public event Action OnApplied;
        public event Action OnParametersChanged;

        // Settings file under StreamingAssets loaded by TryLoadAutoPreset.
        // Leave empty to keep the built-in defaults.
        public string autoPresetPath = "PhotoPresets/Default.pbrpreset.json";

        // Settings file for photos of shaped objects.
        public string objectPresetPath = "PhotoPresets/ObjectPhoto.pbrpreset.json";

        // Preview pass: the working photo is downsampled so its longest edge is
        // at most this many pixels. 0 disables the downscale.
        public int livePreviewMaxSize = 1024;
        // Use the depth map from the last pass again while the settings, photo
        // and perspective are all unchanged, instead of asking the model again.
        public bool reuseDepthWhenUnchanged = true;
        // Mesh the last result was made for (-1 = all); the tile re-apply only
        // writes while the target still matches it.
        public int lastResultMesh = -1;

        /// <summary>Load the startup settings file if it exists.</summary>
        public void TryLoadAutoPreset()
        {
            if (string.IsNullOrEmpty(autoPresetPath)) return;
            string path = Path.Combine(Application.streamingAssetsPath, autoPresetPath);
            // No file: parameters keep what they already hold.
            if (!File.Exists(path)) return;
            LoadPresetFile(path, announce: false);
        }

        /// <summary>Load a preset and tell the UI to redraw sliders/toggles.</summary>
        public bool LoadPresetFile(string path, bool announce)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Report("JalnoNor could not find that settings file.", isError: true);
                return false;
            }
            string json;
            try { json = File.ReadAllText(path); }
            catch (Exception e)
            {
                Report("JalnoNor could not read that settings file. Details: " + e.Message, isError: true);
                return false;
            }
            // Never apply on top of null.
            if (parameters == null) parameters = PhotoParams.AppDefault();
            if (!PhotoPresetIO.ApplyPresetJson(json, parameters, out string err))
            {
                Report("JalnoNor could not use that settings file. Details: " + err, isError: true);
                return false;
            }
            // Display name from the file's own "name", not the filename.
            string name = PhotoPresetIO.ReadBaseName(json);
            loadedPresetName = !string.IsNullOrEmpty(name) ? name : Path.GetFileNameWithoutExtension(path);
            RaiseParametersChanged();
            if (announce) Report("Loaded settings: " + loadedPresetName + ".", isError: false);
            return true;
        }

        public void RaiseParametersChanged() { if (OnParametersChanged != null) OnParametersChanged(); }

        [ContextMenu("Apply Photo Material")]
        public void ApplyPhoto()
        {
            ApplyPhoto(false);
        }

        /// <summary>
        /// Run the pipeline on the source photo and write the result. A proxy
        /// run works on a downscaled copy for a quick preview.
        /// </summary>
        public void ApplyPhoto(bool proxy)
        {
            // Ready reports its own error, so a failed check just returns with nothing changed.
            if (!Ready(out List<PaintManager> pms)) return;
            PhotoImageRGBA src = PhotoTextureBridge.FromTexture(sourcePhoto);
            // Only the working copy shrinks; sourcePhoto itself is left at full size.
            if (proxy) src = Downscale(src, livePreviewMaxSize);

            var run = PhotoPipeline.Prepare(src, parameters, out PhotoParams runParams);
            // Depth is inferred from the prepared image, after Prepare, so the cache key sees the
            // same size the model saw.
            runParams.depthMap = InferDepth(run, runParams);
            var maps = PhotoPipeline.RunPrepared(run, runParams);

            lastResult = maps; lastRunWasProxy = proxy;
            // Recorded before writing so ReapplyTiling can refuse a target the result was not made
            // for.
            lastResultMesh = ResolveTargetMesh(pms); // remember it for the tile re-apply
            WriteMaterial(maps, pms);
        }

        /// <summary>
        /// Read a layer back out as PBR channels: each mesh's copy of the layer
        /// goes through the pipeline, then Normal, Metallic, Rough, AO and
        /// Height are written into that mesh.
        /// </summary>
        public int ExtractPbrFromLayer(int layerIndex)
        {
            return ExtractPbrFromLayer(layerIndex, false);
        }

        public int ExtractPbrFromLayer(int layerIndex, bool proxy)
        {
            if (paintEngine == null || layerManager == null)
            { Report("Extract PBR: not wired up.", isError: true); return 0; }
            if (!paintEngine.isPainting)
            { Report("Extract PBR: load a model first.", isError: true); return 0; }
            var pms = paintEngine.activePaintManagers;
            if (pms == null || pms.Count == 0)
            { Report("Extract PBR needs a paintable model.", isError: true); return 0; }
            if (layerIndex < 0 || layerIndex >= layerManager.GetLayerCount())
            { Report("Extract PBR: that layer no longer exists.", isError: true); return 0; }

            string layerName = layerManager.GetLayerName(layerIndex);
            int written = 0, meshesTouched = 0;

            // One group + coalesce for the whole extraction, so it is a single
            // undo entry.
            paintEngine.BeginUndoGroup(true);
            try
            {
            paintEngine.BeginUndoCoalesce("extractPbr");
            // Everything this run allocates belongs to the layer it read.
            channelOwnerLayer = layerIndex;
            for (int m = 0; m < pms.Count; m++)
            {
                PaintManager pm = pms[m];
                if (pm == null || !pm.Initialized) continue;

                // Index m is used both as the paint manager index and the sub-mesh index, so the
                // two lists must stay in the same order.
                RenderTexture source = layerManager.GetSubmeshLayerRenderTexture(m, layerIndex);
                if (source == null) continue;
                Texture2D snap = layerManager.ReadLayerTexture(
                    layerIndex, m, source.width, source.height);
                if (snap == null) continue;

                PhotoImageRGBA layerImage;
                try { layerImage = PhotoTextureBridge.FromTexture(snap); }
                finally { if (snap != null) UnityEngine.Object.Destroy(snap); }

                if (proxy) layerImage = Downscale(layerImage, livePreviewMaxSize);

                // No depth map is inferred here, so the "model" depth mode falls back to
                // brightness for layers.
                var five = PhotoPipeline.RunPrepared(
                    PhotoPipeline.Prepare(layerImage, parameters, out PhotoParams layerParams), layerParams);
                Texture2D normal    = BuildChannelTexture(five.normal,    five.subjectMatte, "Extract_Normal");
                Texture2D metallic  = BuildScalarTexture (five.metallic,  five.subjectMatte, "Extract_Metallic");
                Texture2D rough     = BuildScalarTexture (five.roughness, five.subjectMatte, "Extract_Rough");
                Texture2D ao        = BuildScalarTexture (five.ao,        five.subjectMatte, "Extract_AO");
                Texture2D height    = BuildScalarTexture (five.height,    five.subjectMatte, "Extract_Height");

                try
                {
                    written += WriteChannel(pm, PaintChannel.Normal,    normal);
                    written += WriteChannel(pm, PaintChannel.Metallic,  metallic);
                    written += WriteChannel(pm, PaintChannel.Rough,     rough);
                    written += WriteChannel(pm, PaintChannel.AO,        ao);
                    written += WriteChannel(pm, PaintChannel.Height,    height);
                }
                finally
                {
                    if (normal   != null) UnityEngine.Object.Destroy(normal);
                    if (metallic != null) UnityEngine.Object.Destroy(metallic);
                    if (rough    != null) UnityEngine.Object.Destroy(rough);
                    if (ao       != null) UnityEngine.Object.Destroy(ao);
                    if (height   != null) UnityEngine.Object.Destroy(height);
                }
                meshesTouched++;
            }
            }
            finally
            {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
            }
            // Runs after the undo group is closed so the redraw is not recorded as part of it.
            layerManager.RenderAll();

            if (OnApplied != null) OnApplied.Invoke();
            if (written == 0)
                Report("Extract PBR wrote nothing - no channel could be allocated.", isError: true);
            else
            {
                hasExtractedFromLayer = true;
                string depthNote = parameters != null && parameters.depth != null
                    && parameters.depth.mode == "model"
                    ? " Shape estimated from brightness (the depth model is not used on layers)."
                    : "";
                string tier = proxy ? " (preview quality)" : "";
                Report("Extracted PBR from layer '" + layerName + "': " + written
                     + " channels on " + meshesTouched + " mesh" + (meshesTouched == 1 ? "" : "es") + tier + "." + depthNote
                     + " Turn PBR Display on to see them.", isError: false);
            }
            return written;
        }

        /// <summary>
        /// True once Extract PBR has written channels from a layer; never reset.
        /// </summary>
        public bool hasExtractedFromLayer = false;

        public string DepthStatusText()
        {
            // Only the "model" depth mode reads the depth model.
            if (parameters != null && parameters.depth != null && parameters.depth.mode != "model")
                return "Depth: not used (surface settings)";
            if (depthModel == null) return "Depth: OFF (model not loaded)";
            return depthModel.StatusText();
        }

        /// <summary>
        /// True when the last run used a depth map from the model, fresh or cached.
        /// </summary>
        public bool lastRunUsedDepth = false;
        private PhotoImageGray cachedDepth;
        // identity of the input the cache was measured from
        private string cachedDepthKey;

        /// <summary>The depth map the run will use, or null for none.
        /// Reused from <see cref="cachedDepth"/> while nothing that would
        /// change it has changed, so repeated runs on the same photo stop
        /// asking the model the same question.</summary>
        PhotoImageGray InferDepth(PhotoImageRGBA prepared, PhotoParams runParams)
        {
            lastRunUsedDepth = false;
            if (depthModel == null || prepared == null || runParams == null)
                return null;
            // AppDefault has a null depth; nothing here may assume otherwise.
            if (runParams.depth == null || runParams.depth.mode != "model")
                return null;

            string key = DepthCacheKey(prepared, runParams);
            // With reuse off the cache is still refreshed below, so turning reuse back on can hit
            // at once.
            if (reuseDepthWhenUnchanged && cachedDepth != null && cachedDepthKey == key)
            {
                lastRunUsedDepth = true;
                return cachedDepth;
            }

            PhotoImageGray map = depthModel.Infer(prepared, runParams.depth);
            // A failed inference clears the cache so a stale map is never returned for a later
            // key.
            if (map == null)
            {
                cachedDepth = null;
                cachedDepthKey = null;
                return null;
            }
            cachedDepth = map;
            cachedDepthKey = key;
            lastRunUsedDepth = true;
            return map;
        }

        /// <summary>Signature for the depth cache: the same source + the same
        /// settings means the same job.
        ///
        /// Perspective straightening is part of the key too, since its corners
        /// change without any slider moving. The corners' values go in, so a
        /// change that ends where it started still reuses.</summary>
        private string DepthCacheKey(PhotoImageRGBA prepared, PhotoParams p)
        {
            // The stamp identifies the texture object, so a photo edited in place under the same
            // object would reuse old depth.
            long stamp = UnityIds.Of(sourcePhoto);
            // "R" round-trips the value exactly, so two corners that differ
            // by the smallest amount still differ here.
            string tilt = "id"; // identity, or no perspective block at all
            // Identity and missing perspective share the key "id", since both leave the image
            // unstraightened.
            if (p.perspective != null && !PhotoPerspective.IsIdentity(p.perspective.corners))
            {
                tilt = "";
                for (int i = 0; i < p.perspective.corners.Length; i++)
                    tilt += p.perspective.corners[i][0].ToString("R") + ","
                          + p.perspective.corners[i][1].ToString("R") + ";";
            }
            // Example key shape: "stamp|1024x768|seamless:feather:flatten|id|model:size:path".
            // p.depth is non-null here because InferDepth returned earlier otherwise.
            return stamp + "|" + prepared.w + "x" + prepared.h + "|"
                 + (p.global != null ? p.global.seamless + ":" + p.global.feather + ":" + p.global.flatten : "-") + "|"
                 + tilt + "|"
                 + p.depth.mode + ":" + p.depth.size + ":" + p.depth.modelPath;
        }

        private int ResolveTargetMesh(List<PaintManager> albedoPms)
        {
            // -1 means every mesh; an index out of range also falls back to that.
            if (!applyToSelectedMeshOnly || submeshSelection == null) return -1;
            int idx = submeshSelection.SelectedIndex;
            if (idx >= 0 && albedoPms != null && idx < albedoPms.Count) return idx;
            return -1; // "All Objects" view or nothing chosen: whole model
        }

        /// <summary>Rewrite the last result with the current tile count,
        /// without running the pipeline again.</summary>
        public void ReapplyTiling()
        {
            if (lastResult == null) return;
            if (!Ready(out List<PaintManager> pms)) return;
            // The result belongs to one mesh. Writing it to a different one
            // repaints it with a texture that was never made for it.
            if (ResolveTargetMesh(pms) != lastResultMesh) return;
            WriteMaterial(lastResult, pms);
        }

        public bool CanReapplyTiling()
        {
            if (lastResult == null) return false;
            if (paintEngine == null || !paintEngine.isPainting) return false;
            return ResolveTargetMesh(paintEngine.activePaintManagers) == lastResultMesh;
        }

        private bool Ready(out List<PaintManager> albedoPms)
        {
            albedoPms = null;
            if (paintEngine == null || layerManager == null)
            { Report("Photo Material: not wired up.", isError: true); return false; }
            if (!paintEngine.isPainting)
            { Report("Photo Material: load a model first.", isError: true); return false; }
            if (sourcePhoto == null)
            { Report("Photo Material: choose a photo first.", isError: true); return false; }
            albedoPms = paintEngine.activePaintManagers;
            if (albedoPms == null || albedoPms.Count == 0)
            { Report("Photo Material: no paintable meshes.", isError: true); return false; }
            return true;
        }

        private void WriteMaterial(PhotoMapSet rawMaps, List<PaintManager> albedoPms)
        {
            // Albedo and the five channel maps travel TOGETHER. Tiling them as
            // two separate steps would let one get applied without the other and
            // the two would not line up.
            PhotoMapSet maps = PhotoTile.Apply(rawMaps, photoTilesU, photoTilesV);
            // Albedo is sRGB bytes; the channel maps are linear data.
            var albedoTex = PhotoTextureBridge.ToTexture(maps.albedo, "Photo_Albedo", false);
            Texture2D normalTex   = BuildChannelTexture(maps.normal,    maps.subjectMatte, "Photo_Normal");
            Texture2D metallicTex = BuildScalarTexture (maps.metallic,  maps.subjectMatte, "Photo_Metallic");
            Texture2D roughTex    = BuildScalarTexture (maps.roughness, maps.subjectMatte, "Photo_Rough");
            Texture2D aoTex       = BuildScalarTexture (maps.ao,        maps.subjectMatte, "Photo_AO");
            Texture2D heightTex   = BuildScalarTexture (maps.height,    maps.subjectMatte, "Photo_Height");

            int written = 0;

            // The photo is selected onto one mesh, so its channels belong to
            // that mesh and nothing else. With nothing selected (all-objects
            // view) the material goes to every mesh.
            int targetMesh = ResolveTargetMesh(albedoPms);

            // Group so the whole apply is one undoable entry.
            paintEngine.BeginUndoGroup(true);
            // createNewLayer puts the albedo on a new image layer instead of
            // overwriting the active one.
            bool newLayer = createNewLayer;
            try
            {
                paintEngine.BeginUndoCoalesce("photoMaterial");
                // A new layer takes ownership of albedoTex, which is why it is not destroyed in
                // the finally below.
                if (newLayer)
                    channelOwnerLayer = layerManager.AddImageLayerUndoable(layerName, albedoTex, false);
                else if (targetMesh >= 0)
                {
                    int layer = layerManager.GetActiveLayerIndex();
                    layerManager.OverwriteLayerWithImage(layer, albedoTex, targetMesh);
                }
                else
                {
                    int layer = layerManager.GetActiveLayerIndex();
                    layerManager.OverwriteLayerWithImage(layer, albedoTex);
                }
                // Also covers AddImageLayerUndoable returning a negative index, falling back to
                // the active layer.
                if (!newLayer || channelOwnerLayer < 0)
                    channelOwnerLayer = layerManager.GetActiveLayerIndex();

                for (int m = 0; m < albedoPms.Count; m++)
                {
                    // With a target mesh only that index is written; albedo above was likewise
                    // limited to it.
                    if (targetMesh >= 0 && m != targetMesh) continue;
                    PaintManager pm = albedoPms[m];
                    if (pm == null || !pm.Initialized) continue;

                    written += WriteChannel(pm, PaintChannel.Normal,    normalTex);
                    written += WriteChannel(pm, PaintChannel.Metallic,  metallicTex);
                    written += WriteChannel(pm, PaintChannel.Rough,     roughTex);
                    written += WriteChannel(pm, PaintChannel.AO,        aoTex);
                    written += WriteChannel(pm, PaintChannel.Height,    heightTex);
                }
                }
                finally
                {
                paintEngine.EndUndoCoalesce();
                paintEngine.EndUndoGroup(true);
                // Destroyed only after EndUndoGroup, since the layer and channel writes read these
                // textures until then.
                if (!newLayer) DestroyIfSet(albedoTex);
                DestroyIfSet(normalTex); DestroyIfSet(metallicTex);
                DestroyIfSet(roughTex); DestroyIfSet(aoTex); DestroyIfSet(heightTex);
                }
            layerManager.RenderAll();

            if (OnApplied != null) OnApplied.Invoke();
            string tileNote = IsTiled()
                ? " Repeating " + photoTilesU + " x " + photoTilesV + "."
                : "";
            if (written == 0)
                Report("Photo Material applied color only - no PBR channels were written." + tileNote, isError: true);
            else
            {
                // Shown one-based, so target index 0 reads as "mesh 1".
                string meshNote = targetMesh >= 0 ? "mesh " + (targetMesh + 1)
                                                  : albedoPms.Count + " meshes";
                string tierNote = lastRunWasProxy ? " (preview quality)" : "";
                string depthNote = "";
                if (parameters != null && parameters.depth != null
                    && parameters.depth.mode == "model")
                {
                    // lastRunUsedDepth comes from the last pipeline run, so a tile re-apply
                    // reports the depth state of that run.
                    depthNote = lastRunUsedDepth
                        ? " Shape measured with the depth model."
                        : " Shape estimated from brightness - no depth model loaded.";
                }
                Report("Photo Material applied: " + written + " channels on " + meshNote
                     + tierNote + "." + tileNote + depthNote + " Turn PBR Display on to see them.", isError: false);
            }
        }

        private int WriteChannel(PaintManager albedoPm, PaintChannel ch, Texture2D map)
        {
            if (map == null) return 0;
            // Returns 0 rather than failing when a channel cannot be allocated; callers sum these
            // to count written channels.
            var m = paintEngine.EnsureChannelManager(albedoPm, ch);
            if (m == null) return 0;
            if (channelTargeting == null)
                channelTargeting = UnityEngine.Object.FindObjectOfType<ChannelGroupTargeting>();
            // Retargeting must happen before the active layer texture is fetched, or the blit
            // lands on the previous layer.
            if (channelTargeting != null && channelOwnerLayer >= 0)
                channelTargeting.TargetChannelForLayer(albedoPm, ch, channelOwnerLayer);
            RenderTexture target = layerManager.GetActiveLayerRenderTexture(m);
            if (target == null) return 0;
            Graphics.Blit(map, target);
            layerManager.CommitActiveLayer(m);
            return 1;
        }

        // ---- channel texture builders ------------------------------------

        /// <summary>
        /// 8-bit scalar channels (height/metallic/rough/ao are 0..255 layers in
        /// XD Paint). Alpha doubles as the subject matte so the background is
        /// transparent.
        /// </summary>
        private Texture2D BuildScalarTexture(PhotoImageGray map, PhotoImageGray coverage, string name)
        {
            if (map == null) return null;
            int w = map.w, h = map.h;
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                // Photo images are top-row-first; Unity textures are bottom-up.
                int x = i % w, yTop = i / w;
                int src = (h - 1 - yTop) * w + x;
                float v = Mathf.Clamp01(map.data[src]);
                // Gamma encoding is applied because MakeLinearTexture stores bytes as linear and
                // XD Paint treats the layers as 8-bit.
                if (compensateColorSpace) v = Mathf.LinearToGammaSpace(v);
                // Rounds to nearest: 0.5 becomes 128 rather than 127.
                byte b = (byte)Mathf.Clamp(Mathf.FloorToInt(v * 255f + 0.5f), 0, 255);
                byte a = CoverageByteBottomUp(coverage, i, w, h);
                px[i] = new Color32(b, b, b, a);
            }
            return MakeLinearTexture(w, h, px, name);
        }

        /// <summary>Three-channel normal map with its own alpha coverage.</summary>
        private Texture2D BuildChannelTexture(PhotoImageRGBA map, PhotoImageGray coverage, string name)
        {
            if (map == null) return null;
            int w = map.w, h = map.h;
            // The colour bytes are already flipped, so only the matte needs the index conversion
            // below.
            byte[] bytes = PhotoImageOps.ToBytesBottomUp(map, true);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                byte a = CoverageByteBottomUp(coverage, i, w, h);
                // Coverage must share the map's width and height; a smaller matte would index out
                // of range.
                px[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], a);
            }
            return MakeLinearTexture(w, h, px, name);
        }

        private static byte CoverageByte(PhotoImageGray coverage, int topDownIndex)
        {
            // No matte means fully opaque.
            if (coverage == null) return 255;
            float c = Mathf.Clamp01(coverage.data[topDownIndex]);
            return (byte)Mathf.Clamp(Mathf.FloorToInt(c * 255f + 0.5f), 0, 255);
        }

        /// <summary>
        /// Coverage keyed on the SAME pixel the colour bytes in that slot come
        /// from, so channel colour and matte stay aligned.
        /// </summary>
        private static byte CoverageByteBottomUp(PhotoImageGray coverage, int bottomUpIndex, int w, int h)
        {
            if (coverage == null) return 255;
            int x = bottomUpIndex % w, yBottomUp = bottomUpIndex / w;
            int topDownIndex = (h - 1 - yBottomUp) * w + x;
            return CoverageByte(coverage, topDownIndex);
        }

        private static Texture2D MakeLinearTexture(int w, int h, Color32[] px, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false, linear: true);
            tex.name = name;
            tex.SetPixels32(px);
            tex.Apply(false);
            return tex;
        }

        // ---- UI helpers ---------------------------------------------------

        public void UseObjectPhotoPreset()
        {
            parameters = PhotoParams.ObjectPhoto();
            // Prefer the shipped preset file.
            if (!string.IsNullOrEmpty(objectPresetPath))
            {
                string objPath = Path.Combine(Application.streamingAssetsPath, objectPresetPath);
                if (File.Exists(objPath))
                    LoadPresetFile(objPath, false);
                // No file: ObjectPhoto() in code is used as-is.
            }
            // Raised even when LoadPresetFile already raised it, so listeners may see two events.
            RaiseParametersChanged();
            // Say whether the depth model can actually run.
            bool depthReady = depthModel != null && depthModel.IsAvailable();
            Report(depthReady
                ? "Photo Material: object-photo settings loaded. Depth model ready - shape will be measured."
                : "Photo Material: object-photo settings loaded. Depth model not available - using surface estimation.", isError: false);
        }

        public void UseSurfacePhotoPreset()
        {
            parameters = PhotoParams.AppDefault();
            RaiseParametersChanged();
            Report("Photo Material: surface-photo settings loaded.", isError: false);
        }

        /// <summary>
        /// Shrink the working photo so its longest edge is at most maxEdge, for a
        /// draft pass. The proxy still goes through the same pipeline, so speed
        /// is the only thing it changes.
        /// </summary>
        private static PhotoImageRGBA Downscale(PhotoImageRGBA src, int maxEdge)
        {
            if (maxEdge <= 0) return src;
            int longest = src.w > src.h ? src.w : src.h;
            if (longest <= maxEdge) return src; // already small enough
            // Example: 4000x3000 with maxEdge 1024 gives s=0.256 and 1024x768.
            double s = (double)maxEdge / longest;
            // The floor of 1 keeps a very thin image from collapsing to zero width or height.
            int nw = Math.Max(1, (int)Math.Round(src.w * s));
            int nh = Math.Max(1, (int)Math.Round(src.h * s));
            return PhotoResample.ResizeRGBA(src, nw, nh);
        }

        private static void DestroyIfSet(UnityEngine.Object o)
        {
            if (o != null) UnityEngine.Object.Destroy(o);
        }

        private void Report(string message, bool isError)
        {
            if (isError) Debug.LogWarning("[PhotoMaterial] " + message);
            else         Debug.Log("[PhotoMaterial] " + message);
            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
