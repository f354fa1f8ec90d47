// Builds a paintable relief mesh from a photo (or a given height map) and loads it as the model.
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR.Photo;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// A grid of <see cref="tessellation"/> vertices along the photo's longest side, spanning one
    /// unit that way. Vertices keep the relief as z in 0..1; the shown depth is the relief
    /// object's z scale (<see cref="SetDepth"/>, <see cref="GetEffectiveDepthScale"/>), so depth
    /// changes never rebuild. Height comes from the photo pipeline, or from
    /// <see cref="heightSourceOverride"/> for the heightmap and terrain tools. OnBuilt is raised
    /// once for every successful Build: when the new model's Photo layer is in place, or at the
    /// end of Build when there is no paint engine.
    /// </summary>
    public class PhotoMeshBuilder : MonoBehaviour
    {
        public AppManager appManager;
        /// <summary>
        /// When set, OnBuilt waits for this engine's OnPaintReady. When null, Build raises OnBuilt
        /// itself.
        /// </summary>
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        // Optional (found in the scene when unset): measured depth for the "model" depth mode.
        public PhotoDepthModel depthModel;

        /// <summary>
        /// Read by HeightFromPhoto and by PredictedVertexCount, and copied on each Build to become
        /// the new model's Photo layer.
        /// </summary>
        public Texture2D sourcePhoto;
        /// <summary>
        /// Created from the app defaults on first use when left unset.
        /// </summary>
        public PhotoParams parameters;
        /// <summary>
        /// Taken relative to Application.streamingAssetsPath. An empty value, or a missing file,
        /// leaves the parameters as they are.
        /// </summary>
        public string autoPresetPath = "PhotoPresets/PhotoMesh.pbrpreset.json";

        // Vertices along the longest side.
        public int tessellation = 256;
        /// <summary>
        /// Handed to paintEngine.paintResolutionOverride on every Build.
        /// </summary>
        public int paintResolution = 2048;
        // Depth shown right after a build.
        public float displacement;
        /// <summary>
        /// Applies only to heights made from the photo. Override maps are used exactly as given.
        /// </summary>
        public bool invertHeight;
        /// <summary>
        /// When true, the measured baseline becomes z = 0 and anything below it is clamped to 0.
        /// When false, the relief is levelled around PhotoMeshBaseline.Centered.
        /// </summary>
        public bool oneSidedRelief = true;
        /// <summary>
        /// Photo builds flatten the border only when this is above 0. Override builds use
        /// overrideFlattenBorder to decide, but the width still comes from this count.
        /// </summary>
        public int borderFlattenCells = 4;
        public bool cutStretchedTriangles;
        public float stretchCutSlope = PhotoMeshStretchCut.DefaultSlope;
        // Depth at which stretched triangles are judged.
        public float stretchCutReferenceHeight = 0.25f;

        // One-build overrides, set and cleared by the tools around a Build call.
        public PhotoImageGray heightSourceOverride;
        /// <summary>
        /// Read only on override builds; vertices sampling above 0.5 are kept.
        /// </summary>
        public PhotoImageGray overrideKeepMask;
        public bool overrideFlattenBorder = true;
        /// <summary>
        /// Lays the new root flat with a -90 degree turn about X.
        /// </summary>
        public bool overrideLayFlat;
        /// <summary>
        /// Names the root "Terrain" and is copied into lastBuildWasTerrain. Build itself never
        /// clears it.
        /// </summary>
        public bool terrainNextBuild;

        public int lastGridWidth;
        public int lastGridHeight;
        public int lastTotalTriangles;
        public int lastCutTriangles;
        public int lastHiddenTriangles;
        /// <summary>
        /// True when a keep mask was given but kept no vertex, so the whole grid was shown instead.
        /// </summary>
        public bool lastKeepFellBack;
        public bool lastBuildWasOverride;
        public bool lastBuildWasTerrain;
        /// <summary>
        /// True when the last photo build actually got a depth-model map.
        /// </summary>
        public bool usedDepth;

        public event Action OnBuilt;

        private GameObject lastRoot;
        private Transform relief;
        private Mesh lastMesh;
        private Material lastMaterial;
        /// <summary>
        /// Kept separately from the transform, so that it survives until a relief exists and can be
        /// read back by callers.
        /// </summary>
        private float shownDepth;
        /// <summary>
        /// A copy of the photo, owned here, waiting for the paint system. It is destroyed after use
        /// or when the next Build replaces it.
        /// </summary>
        private Texture2D pendingAlbedo;
        /// <summary>
        /// Set by each Build and cleared by the first paint-ready event after it, so later events
        /// can't apply the photo a second time.
        /// </summary>
        private bool pendingSetup;

        public bool HasMesh()
        {
            return lastMesh != null && lastRoot != null;
        }

        public Mesh GetLastMesh()
        {
            return lastMesh;
        }

        public GameObject GetLastRoot()
        {
            return lastRoot;
        }

        /// <summary>Factor from the mesh's stored z to its shown depth (the relief's z scale).</summary>
        public float GetEffectiveDepthScale()
        {
            return shownDepth;
        }

        public void SetDepth(float depth)
        {
            // Negative depths become 0. The scale only reaches the transform when a relief exists;
            // each Build applies displacement.
            shownDepth = Mathf.Max(0f, depth);
            if (relief != null) relief.localScale = new Vector3(1f, 1f, shownDepth);
        }

        public void TryLoadAutoPreset()
        {
            // parameters ends up non-null whether or not a preset is found.
            if (parameters == null) parameters = PhotoParams.AppDefault();
            if (string.IsNullOrEmpty(autoPresetPath)) return;
            string path = Path.Combine(Application.streamingAssetsPath, autoPresetPath);
            if (!File.Exists(path)) return;
            string err;
            // The preset is applied onto the existing parameters. On failure only a warning is
            // logged.
            if (!PhotoPresetIO.ApplyPresetJson(File.ReadAllText(path), parameters, out err))
                Debug.LogWarning("[PhotoMesh] Preset " + path + " not used: " + err);
        }

        /// <summary>Vertices the next build will make from the current photo and tessellation.</summary>
        public int PredictedVertexCount()
        {
            // Counts from the photo's size. With no photo, a 1x1 size gives a square grid, so
            // tessellation 256 predicts 65536 vertices.
            int w = sourcePhoto != null ? sourcePhoto.width : 1;
            int h = sourcePhoto != null ? sourcePhoto.height : 1;
            int gw, gh;
            GridSize(w, h, out gw, out gh);
            return gw * gh;
        }

        public void Build()
        {
            // Cleared first, so an early return leaves all three false.
            lastBuildWasOverride = false;
            lastBuildWasTerrain = false;
            usedDepth = false;
            bool isOverride = heightSourceOverride != null;
            // An override map is used as is; it skips the pipeline, normalising and invertHeight.
            PhotoImageGray height = isOverride ? heightSourceOverride : HeightFromPhoto();
            // A grid needs at least 2x2 samples to make one cell.
            if (height == null || height.w < 2 || height.h < 2)
            {
                Debug.LogWarning("[PhotoMesh] Nothing to build from: " + (sourcePhoto == null ? "no photo." : "the photo could not be read."));
                return;
            }
            int gw, gh;
            GridSize(height.w, height.h, out gw, out gh);
            Mesh mesh = new Mesh { name = "PhotoMesh" };
            // The 16-bit index format can address at most 65535 vertices. A 256x256 grid (65536
            // vertices) therefore switches to 32-bit indices.
            if ((long)gw * gh > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The keep mask and overrideFlattenBorder apply only to override builds. Photo builds
            // flatten when borderFlattenCells is above 0.
            FillMesh(mesh, height, isOverride ? overrideKeepMask : null, gw, gh, isOverride ? overrideFlattenBorder : borderFlattenCells > 0);

            GameObject root = new GameObject(terrainNextBuild ? "Terrain" : "Photo Mesh");
            GameObject child = new GameObject("Relief");
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material mat = QuadMeshFactory.BuildMaterial();
            child.AddComponent<MeshRenderer>().sharedMaterial = mat;
            root.transform.localRotation = overrideLayFlat ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;

            // The previous mesh and material are freed only after the new ones exist, then
            // replaced by the new references.
            FreePrevious();
            lastRoot = root;
            relief = child.transform;
            lastMesh = mesh;
            lastMaterial = mat;
            lastGridWidth = gw;
            lastGridHeight = gh;
            // Must come after relief is set, so the new relief gets displacement as its z scale.
            SetDepth(displacement);
            lastBuildWasOverride = isOverride;
            lastBuildWasTerrain = terrainNextBuild;

            if (paintEngine != null)
            {
                paintEngine.paintResolutionOverride = paintResolution;
                // Removing the handler before adding it keeps exactly one subscription however
                // many builds run.
                paintEngine.OnPaintReady -= HandlePaintReady;
                paintEngine.OnPaintReady += HandlePaintReady;
            }
            // Releases a copy from an earlier build whose paint setup never arrived.
            if (pendingAlbedo != null) Destroy(pendingAlbedo);
            pendingAlbedo = CopyPhoto(sourcePhoto);
            // Set before the model is loaded, so that any paint-ready event raised from here on
            // applies this build's photo.
            pendingSetup = true;
            if (appManager != null) appManager.LoadRebuiltModel(root, "");
            Debug.Log("[PhotoMesh] Built " + gw + "x" + gh + " grid, " + lastTotalTriangles + " triangles"
                + (lastCutTriangles > 0 ? ", " + lastCutTriangles + " stretched cut" : "") + ".");
            // With no paint engine there is no paint-ready event to wait for, so the build is
            // announced now.
            if (paintEngine == null && OnBuilt != null) OnBuilt();
        }

        /// <summary>
        /// Rewrites the heights of the current mesh when the new map gives the same grid; false
        /// (nothing changed) when there is no mesh or the grid would differ.
        /// </summary>
        public bool UpdateHeightInPlace(PhotoImageGray height, PhotoImageGray keep)
        {
            // The existing mesh is reused only if it exists and the new map makes the same grid
            // size. Border flattening is decided by overrideFlattenBorder.
            if (!HasMesh() || height == null || height.w < 2 || height.h < 2) return false;
            int gw, gh;
            GridSize(height.w, height.h, out gw, out gh);
            if (gw != lastGridWidth || gh != lastGridHeight) return false;
            // The triangles are rebuilt as well, so the keep mask and the stretch cut are judged
            // again against the new heights.
            FillMesh(lastMesh, height, keep, gw, gh, overrideFlattenBorder);
            return true;
        }

        private PhotoImageGray HeightFromPhoto()
        {
            if (sourcePhoto == null) return null;
            PhotoImageRGBA src = PhotoTextureBridge.FromTexture(sourcePhoto);
            // Pipeline input is capped at twice the tessellation, with a floor of 256.
            // Tessellation 256 shrinks a 4000x3000 photo to 512x384.
            int maxEdge = Mathf.Max(256, tessellation * 2);
            if (Mathf.Max(src.w, src.h) > maxEdge)
            {
                float s = (float)maxEdge / Mathf.Max(src.w, src.h);
                src = PhotoResample.ResizeRGBA(src, Mathf.Max(2, Mathf.RoundToInt(src.w * s)), Mathf.Max(2, Mathf.RoundToInt(src.h * s)));
            }
            if (parameters == null) parameters = PhotoParams.AppDefault();
            PhotoParams run;
            PhotoImageRGBA prepared = PhotoPipeline.Prepare(src, parameters, out run);
            if (depthModel == null) depthModel = FindObjectOfType<PhotoDepthModel>();
            // The depth model runs only in "model" mode, and only when a PhotoDepthModel exists;
            // otherwise depthMap stays as the run settings hold it.
            if (depthModel != null && run.depth != null && run.depth.mode == "model")
                run.depthMap = depthModel.Infer(prepared, run.depth);
            usedDepth = run.depthMap != null;
            PhotoImageGray h = PhotoPipeline.RunPrepared(prepared, run).height;
            // Heights are divided by Max Height and clamped to 0..1, and the floor of 1e-6 guards
            // against zero. With Max Height 0.5, a height of 0.3 becomes 0.6, and 0.6 becomes 1.
            float max = Mathf.Max(1e-6f, run.height.maxHeight);
            for (int i = 0; i < h.data.Length; i++)
            {
                float v = Mathf.Clamp01(h.data[i] / max);
                h.data[i] = invertHeight ? 1f - v : v;
            }
            return h;
        }

        private void GridSize(int w, int h, out int gw, out int gh)
        {
            // The longest side gets tessellation vertices (at least 2), and the other side keeps
            // the aspect ratio. For 4000x3000 with tessellation 256, the grid is 256 by 192.
            int longest = Mathf.Max(2, tessellation);
            if (w >= h)
            {
                gw = longest;
                gh = Mathf.Max(2, Mathf.RoundToInt(longest * (float)h / Mathf.Max(1, w)));
            }
            else
            {
                gh = longest;
                gw = Mathf.Max(2, Mathf.RoundToInt(longest * (float)w / Mathf.Max(1, h)));
            }
        }

        /// <summary>
        /// Samples the height at each grid vertex, levels it on the base (one-sided) or around the
        /// middle, flattens the border, hides kept-out cells and cuts stretched triangles.
        /// </summary>
        private void FillMesh(Mesh mesh, PhotoImageGray height, PhotoImageGray keepMap, int gw, int gh, bool flattenBorder)
        {
            int n = gw * gh;
            // The longer side spans one unit, and the shorter side is scaled by its cell count so
            // that cells stay square. For 256x192, spanY = 191/255 ≈ 0.749.
            float spanX = gw >= gh ? 1f : (gw - 1f) / (gh - 1f);
            float spanY = gh >= gw ? 1f : (gh - 1f) / (gw - 1f);
            float baseZ = oneSidedRelief ? PhotoMeshBaseline.Measure(height) : PhotoMeshBaseline.Centered;
            // The -1 widths are never used, because Factor is only called when flattenBorder is
            // true.
            float bw = flattenBorder ? PhotoMeshBorderFlatten.WidthFromCells(borderFlattenCells, gw) : -1f;
            float bh = flattenBorder ? PhotoMeshBorderFlatten.WidthFromCells(borderFlattenCells, gh) : -1f;
            Vector3[] v = new Vector3[n];
            Vector2[] uv = new Vector2[n];
            bool[] keep = keepMap != null ? new bool[n] : null;
            int kept = 0;
            for (int j = 0; j < gh; j++)
            {
                for (int i = 0; i < gw; i++)
                {
                    float u = i / (gw - 1f), t = j / (gh - 1f);
                    // u and t run from 0 to 1 across the grid, whatever size the height map is.
                    float z = Sample(height, u, t) - baseZ;
                    if (oneSidedRelief) z = Mathf.Max(0f, z);
                    if (flattenBorder) z *= PhotoMeshBorderFlatten.Factor(u, t, bw, bh);
                    int k = j * gw + i;
                    // The grid is centred on the origin; t grows downward, so y is flipped.
                    v[k] = new Vector3((u - 0.5f) * spanX, (0.5f - t) * spanY, z);
                    // v is flipped to match the image's bottom-up texture rows.
                    uv[k] = new Vector2(u, 1f - t);
                    // The assignment sits inside the condition, so keep[k] is stored and counted
                    // in one step.
                    if (keep != null && (keep[k] = Sample(keepMap, u, t) > 0.5f)) kept++;
                }
            }
            lastKeepFellBack = keep != null && kept == 0;
            // An all-false mask is dropped rather than hiding every triangle.
            if (lastKeepFellBack) keep = null;
            if (keep != null)
            {
                float floor;
                PhotoMeshBlackFloor.Snap(v, keep, gw, gh, out floor);
            }

            List<int> tris = new List<int>((gw - 1) * (gh - 1) * 6);
            lastTotalTriangles = 0;
            lastCutTriangles = 0;
            lastHiddenTriangles = 0;
            for (int j = 0; j < gh - 1; j++)
            {
                for (int i = 0; i < gw - 1; i++)
                {
                    // Both triangles of a cell share the tl-bl-tr winding order.
                    int tl = j * gw + i, tr = tl + 1, bl = tl + gw, br = bl + 1;
                    AddTriangle(tris, v, keep, tl, bl, tr);
                    AddTriangle(tris, v, keep, tr, bl, br);
                }
            }
            // The old indices are emptied before the vertices are replaced, so they never refer to
            // vertices the new array lacks.
            mesh.triangles = new int[0];
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.triangles = tris.ToArray();
            // Normals and bounds are rebuilt from the new heights.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        private void AddTriangle(List<int> tris, Vector3[] v, bool[] keep, int a, int b, int c)
        {
            // Counted before any hiding or cutting, so the total includes hidden and cut
            // triangles.
            lastTotalTriangles++;
            // A triangle is hidden only when all three of its corners are outside the keep mask;
            // one kept corner keeps it.
            if (keep != null && !keep[a] && !keep[b] && !keep[c])
            {
                lastHiddenTriangles++;
                return;
            }
            // Stretch is judged at stretchCutReferenceHeight, not at the shown depth. A later
            // SetDepth, which never rebuilds, therefore leaves the cut set unchanged.
            if (cutStretchedTriangles && PhotoMeshStretchCut.TriangleIsStretched(v[a].z, v[b].z, v[c].z,
                Run(v[a], v[b]), Run(v[b], v[c]), Run(v[c], v[a]), stretchCutReferenceHeight, stretchCutSlope))
            {
                lastCutTriangles++;
                return;
            }
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        private static float Run(Vector3 a, Vector3 b)
        {
            // The flat distance in x and y only; z is left out.
            float dx = a.x - b.x, dy = a.y - b.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static float Sample(PhotoImageGray g, float u, float t)
        {
            // Maps u and t in 0..1 onto the map's own pixel range, so the map need not match the
            // grid's size.
            return PhotoResample.Bilinear(g.data, g.w, g.h, 1, 0, u * (g.w - 1), t * (g.h - 1));
        }

        private void HandlePaintReady()
        {
            if (!pendingSetup) return;
            pendingSetup = false;
            ApplyPhoto();
        }

        /// <summary>Puts the photo on the new model's first layer as soon as the paint system is set up, then raises OnBuilt.</summary>
        private void ApplyPhoto()
        {
            if (layerManager != null && pendingAlbedo != null && paintEngine != null)
            {
                // Undo is turned off while the layer is added and the history is cleared
                // afterwards, so the new model starts with nothing to undo.
                paintEngine.SetUndoRecordingEnabled(false);
                layerManager.AddLayerWithTexture("Photo", pendingAlbedo, false);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
            }
            // The copy is released whether or not a layer was made.
            if (pendingAlbedo != null) Destroy(pendingAlbedo);
            pendingAlbedo = null;
            // Raised even when the photo couldn't be put on a layer.
            if (OnBuilt != null) OnBuilt();
        }

        private static Texture2D CopyPhoto(Texture2D src)
        {
            if (src == null) return null;
            try
            {
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name };
                copy.wrapMode = TextureWrapMode.Clamp;
                // GetPixels32 throws for a texture that is not CPU-readable. This method then
                // returns null, and the build goes on without a Photo layer.
                copy.SetPixels32(src.GetPixels32());
                copy.Apply(false);
                return copy;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PhotoMesh] The photo could not be copied to paint on: " + e.Message);
                return null;
            }
        }

        private void FreePrevious()
        {
            // Only the mesh and material are destroyed here. The previous root is not, and relief
            // is cleared until Build sets the next one.
            if (lastMesh != null) Destroy(lastMesh);
            if (lastMaterial != null) Destroy(lastMaterial);
            lastMesh = null;
            lastMaterial = null;
            relief = null;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the engine never calls back into a destroyed builder.
            if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
            FreePrevious();
            if (pendingAlbedo != null) Destroy(pendingAlbedo);
        }
    }
}
