/*
 * Keeps, for each paint manager, a CPU-side tiled normal-and-coverage texture and paints bevel
 * normals into it around each brush dab. StencilForDab is the entry point. EnsureEntry builds or
 * reuses the cached mesh data, triangle grid and texture, then a sharp-edge table is built from
 * the triangles gathered near the dab. The dab is snapped to, or at least checked against, the
 * nearest edge, and RasterizeAround writes texels into tiles that FlushDirtyTiles then uploads.
 * gatherScratch is shared state: StencilForDabInner fills it, then RasterizeAround and the
 * statistics code read it, so that order must hold within one dab. Stored coverage only grows
 * until the tool's fieldVersion changes or the cache is invalidated.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Tools.Raycast.Data;

namespace JalnoNor.PBR {
    /// <summary>
    /// Owns the per-paint-object edge-normal field used by the edge-normal tool and draws
    /// each dab into it through a spatial hash of the mesh and per-dab UV write-back.
    ///
    /// Field format: tangent-space normal in RGB, alpha = accumulated coverage (max-kept).
    ///
    /// A cached field is rebuilt when the canvas size changes, reset when the tool's
    /// fieldVersion changes, and dropped when the component is enabled.
    /// </summary>
    public class EdgeNormalField : MonoBehaviour
    {
        [Tooltip("Set by PbrSetup.Install.")]
        public PaintEngine paintEngine;

        [Tooltip("Set by PbrSetup.Install.")]
        public EdgeNormalToolController tool;

        [Tooltip("Optional; when set, the snap rejection reason is shown on the status bar once per stroke.")]
        public StatusBarController statusBar;
        /// <summary>
        /// Set when a rejection is posted and cleared by the next dab that snaps, so a run of
        /// rejected dabs posts at most one status message.
        /// </summary>
        private bool reportedRejectionThisStroke;

        public bool logSetup = true;

        [Tooltip("Log per-dab texel counts and timing.")]
        public bool logDabs = false;

        /// <summary>
        /// Diagnostics written by setup and by each dab; they are for display only and nothing in
        /// this class reads them back to make decisions.
        /// </summary>
        public int lastSetupMilliseconds;
        public int setupCount;
        public int lastEdgeCount;
        public bool lastSnapped;
        public float lastSnapDistance;
        public int lastDabTriangles;
        public int lastDabTexels;
        public int lastDabTiles;

        /// <summary>
        /// Bevel-width multiple added to the triangle gather radius around each dab.
        /// </summary>
        public float haloBevelMultiple = 4f;

        /// <summary>
        /// Tile size of the CPU-side field buffer; dirty tiles are flushed via
        /// Graphics.CopyTexture, or through SetPixels32 + Apply where CopyTexture is unsupported.
        /// </summary>
        public const int TileSize = 128;
        /// <summary>
        /// RejectionSummary text from the most recent dab that failed to snap; successful dabs
        /// leave it unchanged.
        /// </summary>
        public string lastRejection = "";
        /// <summary>
        /// Smallest tangent-space Z written by the latest rasterised dab; it is reset to 1 each
        /// time, so 1 means no tilted texel was written.
        /// </summary>
        public float lastDabMinZ = 1f;

        /// <summary>
        /// One block of the field held on the CPU; tiles on the right and top edges are narrower
        /// when the canvas is not a multiple of TileSize (width 300 gives columns 128, 128 and 44
        /// wide). x,y is the tile's texel origin, and px and interior are row-major w*h arrays.
        /// </summary>
        private class Tile {
            public int x, y, w, h;
            public Color32[] px;
            // Texels written by the core pass (texel centre inside a triangle in UV space).
            // The band pass skips them.
            public bool[] interior;
            /// <summary>
            /// True while the tile sits in dirtyScratch, so WriteTexel lists it only once per dab.
            /// </summary>
            public bool dirty;
        }

        /// <summary>
        /// Everything cached for one paint manager: world vertex positions baked at setup, local
        /// normals and tangents transformed per dab, the triangle grid, the GPU texture and the
        /// sparse tile map.
        /// </summary>
        private class Entry {
            public int width, height;
            public Texture2D tex;
            public int version = int.MinValue;
            /// <summary>
            /// Baked with the transform at setup time; they are only recomputed when the entry is
            /// rebuilt.
            /// </summary>
            public Vector3[] worldVerts;
            // Local-space tangent frame; converted to world space per dab.
            public Vector4[] localTangents;
            public Vector3[] localNormals;
            public Vector2[] uvs;
            public int[] tris;
            // Triangle range of the paint submesh.
            public int paintTriStart;
            public int paintTriEnd;
            // Transform used to bring the local frame into world space.
            public Transform meshTransform;
            // -1 when the transform has a negative determinant, flipping TBN handedness.
            public float oddNegativeScale = 1f;
            /// <summary>
            /// Built over worldVerts and tris, so its cell size and query radii are in world units.
            /// </summary>
            public MeshTriangleGrid grid;
            /// <summary>
            /// Tile columns, ceil(width / TileSize); a tile's key is row * tileCols + column.
            /// </summary>
            public int tileCols;
            /// <summary>
            /// Holds only tiles that have been written; a missing tile reads as flat with zero
            /// alpha.
            /// </summary>
            public readonly Dictionary<int, Tile> tiles = new Dictionary<int, Tile>();
        }

        /// <summary>
        /// Keyed by paint manager, so each painted object keeps its own field and mesh data.
        /// </summary>
        private readonly Dictionary<PaintManager, Entry> cache = new Dictionary<PaintManager, Entry>();
        // Per-dab scratch: spatial-hash gather, then the surface subset actually rasterised
        // (the gather pads by the bevel and halo margins, so many gathered
        // triangles are outside the brush sphere).
        private readonly List<int> gatherScratch = new List<int>();
        private readonly List<int> paintScratch = new List<int>();
        /// <summary>
        /// Tiles touched during the current dab; WriteTexel appends to it and FlushDirtyTiles
        /// drains it.
        /// </summary>
        private readonly List<Tile> dirtyScratch = new List<Tile>();
        /// <summary>
        /// A single TileSize-square texture reused for every tile upload on the CopyTexture path.
        /// </summary>
        private Texture2D staging;
        /// <summary>
        /// Static, so all instances share it; it is reused only when the requested pixel count
        /// matches exactly, and reallocated otherwise.
        /// </summary>
        private static Color32[] flatBuffer;

        /// <summary>
        /// Dab statistics accumulated since the last StatsLine call.
        /// </summary>
        public int statDabs;
        public int statNullDabs;
        public double statTotalMs;
        public double statMaxMs;
        public int statMaxTexels;
        public int statMaxGathered;
        public int statMaxEdges;

        /// <summary>
        /// One-shot request to dump the cached fields; consumed on the next Update.
        /// </summary>
        public bool dumpFieldsNow;

        /// <summary>
        /// avgMs prints "-" when no dab ran, which avoids dividing by zero. The counters are zeroed
        /// after the line is built, so each call covers only dabs since the previous call;
        /// lastDabMinZ and lastDabTiles are reported but not reset.
        /// </summary>
        public string StatsLine() {
            string line = "EdgeNormalField since last dump: dabs=" + statDabs + " null=" + statNullDabs
                + " avgMs=" + (statDabs > 0 ? (statTotalMs / statDabs).ToString("0.00") : "-")
                + " maxMs=" + statMaxMs.ToString("0.00")
                + " maxTexels=" + statMaxTexels + " maxGathered=" + statMaxGathered + " maxEdges=" + statMaxEdges
                + " lastMinZ=" + lastDabMinZ.ToString("0.000") + " tiles=" + lastDabTiles;
            statDabs = 0;
            statNullDabs = 0;
            statTotalMs = 0;
            statMaxMs = 0;
            statMaxTexels = 0;
            statMaxGathered = 0;
            statMaxEdges = 0;
            return line;
        }

        /// <summary>
        /// Draws one dab into the field and records timing statistics for it.
        /// </summary>
        public Texture StencilForDab(PaintManager albedoPm, Vector3 worldPoint, float worldRadius, out Vector3 dabPoint) {
            Stopwatch sw = Stopwatch.StartNew();
            // Zeroed here because the inner call can return before RasterizeAround sets it, and a
            // dab that paints nothing should report 0.
            lastDabTexels = 0;
            Texture result = StencilForDabInner(albedoPm, worldPoint, worldRadius, out dabPoint);
            sw.Stop();
            double ms = sw.Elapsed.TotalMilliseconds;
            statDabs++;
            if (result == null) statNullDabs++;
            statTotalMs += ms;
            if (ms > statMaxMs) statMaxMs = ms;
            if (lastDabTexels > statMaxTexels) statMaxTexels = lastDabTexels;
            // If the inner call returned before querying the grid, gatherScratch and lastEdgeCount
            // still hold the previous dab's values.
            if (gatherScratch.Count > statMaxGathered) statMaxGathered = gatherScratch.Count;
            if (lastEdgeCount > statMaxEdges) statMaxEdges = lastEdgeCount;
            return result;
        }

        /// <summary>
        /// Returns null whenever nothing was painted, and the entry's texture otherwise; dabPoint
        /// stays at the hit point unless the dab snaps.
        /// </summary>
        private Texture StencilForDabInner(PaintManager albedoPm, Vector3 worldPoint, float worldRadius, out Vector3 dabPoint) {
            dabPoint = worldPoint;
            if (albedoPm == null || !albedoPm.Initialized) return null;
            if (paintEngine == null || tool == null) return null;
            Vector2Int size = paintEngine.GetChannelCanvasSize(albedoPm);
            if (size.x <= 0 || size.y <= 0) return null;
            var entry = EnsureEntry(albedoPm, size.x, size.y);
            if (entry == null || entry.grid == null) return null;

            // Floors keep the bevel and brush radii from reaching zero, which would break the
            // radius and falloff divisions later on.
            float bevel = Mathf.Max(tool.bevelWidth, 1e-5f);
            float brushRadius = Mathf.Max(worldRadius, 0.0001f);
            float snapRadius = brushRadius * Mathf.Max(tool.snapSearchBrushMultiple, 0.1f);
            // Fold the bevel and the halo radius into the gather margin.
            float colliderMargin = bevel * Mathf.Max(haloBevelMultiple, 1f) + entry.grid.cell;
            // Example: brush 0.1, snap multiple 2 (snap 0.2), bevel 0.01, halo multiple 4 and grid
            // cell 0.05 give a margin of 0.04 + 0.05 = 0.09, so the query radius is 0.2 + 0.1 +
            // 0.01 + 0.09 = 0.4.
            float queryRadius = snapRadius + brushRadius + bevel + colliderMargin;
            // RasterizeAround filters this same gather instead of querying the grid again.
            entry.grid.Query(worldPoint, queryRadius, gatherScratch);
            if (gatherScratch.Count == 0) {
                lastDabTriangles = 0;
                lastSnapped = false;
                return null;
            }

            // The table is built every dab from the local gather only, so its cost depends on the
            // triangles near the brush rather than on the whole mesh.
            SharpEdgeTable table = SharpEdgeTable.Build(
                entry.worldVerts, entry.tris, gatherScratch,
                tool.sharpAngleThresholdDegrees, tool.roundConvexEdges, tool.roundConcaveEdges,
                tool.weldEpsilon, bevel);
            lastEdgeCount = table.edges.Count;

            Vector3 supported;
            float distSq;
            // The edge search is limited to snapRadius; no edge in range means the dab paints
            // nothing.
            if (!table.NearestPointOnEdge(worldPoint, snapRadius, out supported, out distSq)) {
                lastDabTriangles = 0;
                lastSnapped = false;
                lastRejection = table.RejectionSummary();
                if (statusBar != null && !reportedRejectionThisStroke) {
                    reportedRejectionThisStroke = true;
                    statusBar.SetStatus(lastRejection);
                }
                return null;
            }
            // Cleared on success so the next rejection gets reported again.
            reportedRejectionThisStroke = false;

            // With snapToEdge off, the edge test still decides whether to paint, but the dab stays
            // at the hit point.
            dabPoint = tool.snapToEdge ? supported : worldPoint;
            lastSnapped = tool.snapToEdge;
            lastSnapDistance = Mathf.Sqrt(distSq);

            // The paint radius adds the bevel so triangles the bevel reaches beyond the brush are
            // included, while falloff uses the bare brush radius (0.1 + 0.01 = 0.11 against 0.1).
            RasterizeAround(entry, table, dabPoint, brushRadius + bevel, brushRadius);
            return entry.tex;
        }

        /// <summary>
        /// Reuses a cached entry only if it still has a texture and the canvas size matches; a
        /// fieldVersion change clears its tiles but keeps the mesh data. Anything else disposes the
        /// old entry and rebuilds, and every failed check returns null. A disposed entry stays in
        /// the cache with a null texture, so the next call tries again.
        /// </summary>
        private Entry EnsureEntry(PaintManager pm, int width, int height) {
            Entry entry;
            bool have = cache.TryGetValue(pm, out entry);
            if (have && entry.tex != null && entry.width == width && entry.height == height) {
                if (entry.version != tool.fieldVersion) {
                    ResetTiles(entry);
                    entry.version = tool.fieldVersion;
                }
                return entry;
            }
            if (have) DisposeEntry(entry);

            // Started after the reuse check, so lastSetupMilliseconds measures rebuilds only.
            Stopwatch sw = Stopwatch.StartNew();
            if (pm.ObjectForPainting == null) return null;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) return null;
            int subMesh = pm.SubMesh;
            if (subMesh < 0 || subMesh >= mesh.subMeshCount) return null;
            if (mesh.uv == null || mesh.uv.Length == 0) return null;
            // Missing or miscounted tangents, and normals below, are recalculated on the mesh
            // object itself.
            if (mesh.tangents == null || mesh.tangents.Length != mesh.vertexCount) mesh.RecalculateTangents();

            entry = new Entry();
            entry.meshTransform = pm.ObjectForPainting.transform;
            entry.localTangents = mesh.tangents;
            if (mesh.normals == null || mesh.normals.Length != mesh.vertexCount) mesh.RecalculateNormals();
            entry.localNormals = mesh.normals;
            // A mirrored transform flips the handedness of the tangent frame; the rasteriser folds
            // this sign into the binormal.
            entry.oddNegativeScale = entry.meshTransform.localToWorldMatrix.determinant < 0f ? -1f : 1f;
            entry.uvs = mesh.uv;
            entry.tris = mesh.triangles;
            if (entry.tris.Length < 3) return null;
            // Index range of the paint submesh ("triangles" is the concatenation of
            // submeshes in declaration order).
            SubMeshDescriptor subDesc = mesh.GetSubMesh(subMesh);
            // Example: indexStart 300 and indexCount 600 give triangles 100 up to, but not
            // including, 300.
            entry.paintTriStart = subDesc.indexStart / 3;
            entry.paintTriEnd = (subDesc.indexStart + subDesc.indexCount) / 3;

            Vector3[] src = mesh.vertices;
            // These length checks guarantee that every vertex index valid for worldVerts is also
            // valid for tangents, normals and UVs during rasterisation.
            if (entry.localTangents == null || entry.localTangents.Length != src.Length) return null;
            if (entry.localNormals == null || entry.localNormals.Length != src.Length) return null;
            if (entry.uvs.Length != src.Length) return null;
            entry.worldVerts = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++) entry.worldVerts[i] = entry.meshTransform.TransformPoint(src[i]);

            // All later spatial queries use these world positions.
            entry.grid = MeshTriangleGrid.Build(entry.worldVerts, entry.tris, 8);
            entry.width = width;
            entry.height = height;
            // Example: width 1000 gives (1000 + 127) / 128 = 8 columns.
            entry.tileCols = (width + TileSize - 1) / TileSize;
            entry.version = tool.fieldVersion;
            entry.tex = CreateFlatTexture(width, height, subMesh);
            cache[pm] = entry;

            sw.Stop();
            lastSetupMilliseconds = (int)sw.ElapsedMilliseconds;
            setupCount++;
            if (logSetup) UnityEngine.Debug.Log("[EdgeNormalField] Ready on submesh " + subMesh + ": " + (entry.tris.Length / 3) + " triangles indexed (grid cell " + entry.grid.cell.ToString("0.####") + "), canvas " + width + "x" + height + ", " + lastSetupMilliseconds + " ms. Per-dab work is local from here.");
            return entry;
        }

        /// <summary>
        /// Flat normal-neutral texture with zero coverage, (128,128,255,0).
        /// </summary>
        private Texture2D CreateFlatTexture(int width, int height, int submesh) {
            // The final true makes the texture linear, so the normal bytes are not treated as
            // sRGB, and point filtering keeps each texel's normal unblended.
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = "EdgeNormalField_sub" + submesh, hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.SetPixels32(FlatBuffer(width * height));
            tex.Apply(false);
            return tex;
        }

        /// <summary>
        /// Each texel holds the tangent-space normal (0,0,1) encoded as 128,128,255 with zero
        /// coverage.
        /// </summary>
        private static Color32[] FlatBuffer(int count) {
            if (flatBuffer != null && flatBuffer.Length == count) return flatBuffer;
            flatBuffer = new Color32[count];
            Color32 flat = new Color32(128, 128, 255, 0);
            for (int i = 0; i < flatBuffer.Length; i++) flatBuffer[i] = flat;
            return flatBuffer;
        }

        /// <summary>
        /// Per-dab write-back into the tiled field. The gathered triangles are filtered to
        /// those within the paint radius; each is rasterised in UV space, limited to a box
        /// around the dab's UV position. For each texel the world point is recovered by
        /// barycentric interpolation, weighted by the brush falloff, and the blended bevel
        /// normal is converted to tangent space, tilt-clamped and written where its
        /// coverage beats the stored alpha.
        ///
        /// Pass 1 (core) writes texels whose centre lies inside the triangle. Pass 2 (band)
        /// writes texels outside it but within uvPaddingTexels of it, skipping texels
        /// already claimed by the core pass.
        /// </summary>
        private void RasterizeAround(Entry e, SharpEdgeTable table, Vector3 worldPoint, float paintRadius, float brushRadius) {
            // Runs only after a successful snap, on the gatherScratch left by the query in
            // StencilForDabInner.
            if (e == null || table == null) return;
            Stopwatch sw = logDabs ? Stopwatch.StartNew() : null;
            float bevel = Mathf.Max(tool.bevelWidth, 1e-5f);
            paintScratch.Clear();
            // Surface patch = the spatial-hash gather filtered to the under-brush sphere.
            float paintRadiusSq = paintRadius * paintRadius;
            for (int i = 0; i < gatherScratch.Count; i++) {
                int ti = gatherScratch[i];
                // The grid gather can include triangles from other submeshes, and only the paint
                // submesh's range is drawn.
                if (ti < e.paintTriStart || ti >= e.paintTriEnd) continue;
                int b = ti * 3;
                // Guards against indices running past the triangle or vertex arrays, so a short or
                // inconsistent index buffer skips triangles instead of throwing.
                if (b + 2 >= e.tris.Length) continue;
                int t0 = e.tris[b], t1 = e.tris[b + 1], t2 = e.tris[b + 2];
                if (t0 >= e.worldVerts.Length || t1 >= e.worldVerts.Length || t2 >= e.worldVerts.Length) continue;
                // Drops triangles whose closest point lies beyond the paint radius from the dab.
                if (DistSqPointTriangle(worldPoint, e.worldVerts[t0], e.worldVerts[t1], e.worldVerts[t2]) > paintRadiusSq) continue;
                paintScratch.Add(ti);
            }
            lastDabTriangles = paintScratch.Count;
            if (paintScratch.Count == 0) return; // no surface under the brush - mask untouched.

            dirtyScratch.Clear();
            int texels = 0;
            lastDabMinZ = 1f;
            // The tilt limit is clamped to 1..89 degrees; 60 degrees gives cosTiltLimit 0.5.
            float cosTiltLimit = Mathf.Cos(Mathf.Clamp(tool.maxTiltDegrees, 1f, 89f) * Mathf.Deg2Rad);
            int padding = Mathf.Max(0, tool.uvPaddingTexels);
            float rb = Mathf.Max(brushRadius, 1e-5f);
            // The core pass runs first so that every interior flag is set before the band pass
            // checks for them.
            for (int pass = 0; pass < 2; pass++) {
                for (int pi = 0; pi < paintScratch.Count; pi++) {
                int b = paintScratch[pi] * 3;
                int i0 = e.tris[b], i1 = e.tris[b + 1], i2 = e.tris[b + 2];
                Vector3 w0 = e.worldVerts[i0], w1 = e.worldVerts[i1], w2 = e.worldVerts[i2];
                Vector3 geometricNormal = Vector3.Cross(w1 - w0, w2 - w0);
                // Triangles with near-zero world area are skipped; they would give no usable
                // normal.
                if (geometricNormal.sqrMagnitude < 1e-18f) continue;
                geometricNormal.Normalize();
                // Normals and tangents are brought to world space with the current transform for
                // every dab.
                Vector3 wn0 = e.meshTransform.TransformDirection(e.localNormals[i0]);
                Vector3 wn1 = e.meshTransform.TransformDirection(e.localNormals[i1]);
                Vector3 wn2 = e.meshTransform.TransformDirection(e.localNormals[i2]);
                Vector4 tn0 = e.localTangents[i0];
                Vector4 tn1 = e.localTangents[i1];
                Vector4 tn2 = e.localTangents[i2];
                Vector3 wt0 = e.meshTransform.TransformDirection(new Vector3(tn0.x, tn0.y, tn0.z));
                Vector3 wt1 = e.meshTransform.TransformDirection(new Vector3(tn1.x, tn1.y, tn1.z));
                Vector3 wt2 = e.meshTransform.TransformDirection(new Vector3(tn2.x, tn2.y, tn2.z));
                // Handedness comes from the first corner's tangent w, times the mirror sign.
                float tsHandSign = (tn0.w >= 0f ? 1f : -1f) * e.oddNegativeScale;
                // UVs scaled to texel units; uv (0.25, 0.5) on a 1024x512 canvas is (256, 256).
                Vector2 a = new Vector2(e.uvs[i0].x * e.width, e.uvs[i0].y * e.height);
                Vector2 bb = new Vector2(e.uvs[i1].x * e.width, e.uvs[i1].y * e.height);
                Vector2 c = new Vector2(e.uvs[i2].x * e.width, e.uvs[i2].y * e.height);
                // Pass 1 (core) uses the triangle's own UV bounding box; pass 2 (band)
                // pads it by `padding` texels.
                int pad = pass == 0 ? 0 : padding;
                // Bounding box clamped to the canvas, so x and y stay valid texel indices.
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(bb.x, c.x))) - pad);
                int maxX = Mathf.Min(e.width - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(bb.x, c.x))) + pad);
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(bb.y, c.y))) - pad);
                int maxY = Mathf.Min(e.height - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(bb.y, c.y))) + pad);
                // Limit the box to the brush footprint around the dab's UV position
                // within this triangle.
                Vector3 apexBary = Barycentric3D(worldPoint, w0, w1, w2);
                Vector2 apexUv = a * apexBary.x + bb * apexBary.y + c * apexBary.z;
                // The largest texels-per-world-unit ratio over the three edges turns the brush
                // radius into a texel radius.
                float uvScale = 0f;
                uvScale = Mathf.Max(uvScale, EdgeScale(a, bb, w0, w1));
                uvScale = Mathf.Max(uvScale, EdgeScale(bb, c, w1, w2));
                uvScale = Mathf.Max(uvScale, EdgeScale(c, a, w2, w0));
                if (uvScale > 0f) {
                    // Example: rb 0.1 and uvScale 2000 give a slack of 202 texels around apexUv;
                    // the extra 2 covers rounding at the box edges.
                    float slack = rb * uvScale + 2f;
                    minX = Mathf.Max(minX, Mathf.FloorToInt(apexUv.x - slack));
                    maxX = Mathf.Min(maxX, Mathf.CeilToInt(apexUv.x + slack));
                    minY = Mathf.Max(minY, Mathf.FloorToInt(apexUv.y - slack));
                    maxY = Mathf.Min(maxY, Mathf.CeilToInt(apexUv.y + slack));
                }
                // The brush box and the triangle box can fail to overlap, which leaves nothing to
                // draw for this triangle.
                if (minX > maxX || minY > maxY) continue;
                for (int y = minY; y <= maxY; y++) {
                    for (int x = minX; x <= maxX; x++) {
                        // Coverage tests use the texel centre.
                        Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                        // A degenerate UV triangle yields (-1,-1,-1), so the core test fails, and
                        // in the band pass the clamped sum is 0 and the texel is skipped.
                        Vector3 bary = Barycentric(p, a, bb, c);
                        bool inside = bary.x >= 0f && bary.y >= 0f && bary.z >= 0f;
                        if (pass == 0) {
                            if (!inside) continue; // core pass: the triangle's own patch only.
                        } else {
                            // Band pass: texels outside the triangle, within `padding` texels
                            // of it and not claimed by the core pass; clamped onto the triangle.
                            if (inside || padding == 0 || IsInteriorTexel(e, x, y)) continue;
                            // Zeroing negative weights and renormalising pulls the texel onto the
                            // triangle: (1.2, -0.1, -0.1) becomes (1, 0, 0), the corner a. Texels
                            // farther than padding from that point in UV are skipped.
                            Vector3 cb = new Vector3(Mathf.Max(0f, bary.x), Mathf.Max(0f, bary.y), Mathf.Max(0f, bary.z));
                            float cs = cb.x + cb.y + cb.z;
                            if (cs < 1e-6f) continue;
                            cb /= cs;
                            Vector2 gp = a * cb.x + bb * cb.y + c * cb.z;
                            if ((p - gp).sqrMagnitude > (float)padding * (float)padding) continue;
                            bary = cb;
                        }
                        // The true world distance decides whether the texel is painted.
                        Vector3 worldP = w0 * bary.x + w1 * bary.y + w2 * bary.z;
                        float dSq = (worldP - worldPoint).sqrMagnitude;
                        if (dSq > paintRadiusSq) continue;
                        // Falloff is measured against the bare brush radius, so texels between the
                        // brush and the paint radius are dropped here.
                        float distRatio = (worldP - worldPoint).magnitude / rb;
                        if (distRatio >= 1f) continue;
                        float brushS = Mathf.Clamp01(tool.brushPlateauFraction);
                        // Example: plateau 0.5 and ratio 0.875 give t = 0.75 and smoothstep
                        // 0.84375, so the envelope is round(0.15625 * 255) = 40.
                        int envelope = Mathf.RoundToInt((distRatio <= brushS ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (distRatio - brushS) / Mathf.Max(1f - brushS, 1e-4f))) * 255f);
                        if (envelope <= 0) continue;
                        // The envelope bounds any coverage this dab could produce, since mask
                        // coverage is at most 1, so a texel already at or above it cannot gain and
                        // is skipped.
                        if (ExistingAlpha(e, x, y) >= envelope) continue;
                        Vector3 baseNormal = wn0 * bary.x + wn1 * bary.y + wn2 * bary.z;
                        // Falls back to the face normal when the interpolated vertex normals
                        // cancel out.
                        if (baseNormal.sqrMagnitude < 1e-12f) baseNormal = geometricNormal; else baseNormal.Normalize();
                        Vector3 rawTangent = wt0 * bary.x + wt1 * bary.y + wt2 * bary.z;
                        // Removes the normal component from the tangent so the frame is
                        // orthogonal; a tangent parallel to the normal leaves no frame, and the
                        // texel is skipped.
                        Vector3 tangent = rawTangent - baseNormal * Vector3.Dot(rawTangent, baseNormal);
                        if (tangent.sqrMagnitude < 1e-12f) continue;
                        tangent.Normalize();
                        Vector3 binormal = Vector3.Cross(baseNormal, tangent) * tsHandSign;
                        Vector3 finalNormal = baseNormal;
                        float coverage = 0f;
                        float bevelDepth;
                        // If no bevel applies, coverage stays 0; WriteTexel still writes the RGB
                        // but keeps the stored alpha.
                        if (table.BlendedNormal(worldP, bevel, baseNormal, tool.CornerPower, tool.cornerSumFaces, out finalNormal, out bevelDepth)) {
                            // Mask coverage: full inside maskInnerFraction, smoothstepped to the rim.
                            float d = bevelDepth;
                            float s = Mathf.Clamp01(tool.maskInnerFraction);
                            // Example: maskInnerFraction 0.5 and depth 0.75 give t = 0.5 and
                            // smoothstep 0.5, so mask coverage is 0.5.
                            coverage = d <= s ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (d - s) / Mathf.Max(1f - s, 1e-4f));
                            // Brush envelope: falloff outside the brush plateau.
                            float dist = ((worldP - worldPoint).magnitude) / rb;
                            float plateau = Mathf.Clamp01(tool.brushPlateauFraction);
                            coverage *= dist <= plateau ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (dist - plateau) / Mathf.Max(1f - plateau, 1e-4f));
                        }
                        // Projecting onto tangent, binormal and base normal gives the
                        // tangent-space normal, with the unperturbed surface at (0,0,1).
                        Vector3 texelNormal = new Vector3(Vector3.Dot(finalNormal, tangent), Vector3.Dot(finalNormal, binormal), Vector3.Dot(finalNormal, baseNormal));
                        if (texelNormal.sqrMagnitude < 1e-12f) texelNormal = new Vector3(0f, 0f, 1f);
                        texelNormal.Normalize();
                        // Clamp the tilt away from the surface normal to maxTiltDegrees.
                        if (texelNormal.z < cosTiltLimit) {
                            Vector2 tilt = new Vector2(texelNormal.x, texelNormal.y);
                            float tiltLen = tilt.magnitude;
                            if (tiltLen > 1e-6f) {
                                float sinTiltLimit = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTiltLimit * cosTiltLimit));
                                tilt *= sinTiltLimit / tiltLen;
                                texelNormal = new Vector3(tilt.x, tilt.y, cosTiltLimit);
                            } else {
                                texelNormal = new Vector3(0f, 0f, 1f);
                            }
                        }
                        if (texelNormal.z < lastDabMinZ) lastDabMinZ = texelNormal.z;
                        // Maps [-1, 1] to [0, 255]; 0 becomes 127.5, which Mathf.RoundToInt rounds
                        // to 128 and so matches the flat value.
                        Color32 col = new Color32(
                            (byte)Mathf.Clamp(Mathf.RoundToInt((texelNormal.x * 0.5f + 0.5f) * 255f), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt((texelNormal.y * 0.5f + 0.5f) * 255f), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt((texelNormal.z * 0.5f + 0.5f) * 255f), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(coverage * 255f), 0, 255));
                        // Only core-pass writes mark texels as interior.
                        WriteTexel(e, x, y, col, pass == 0);
                        texels++;
                    }
                }
                }
            }
            lastDabTexels = texels;
            // Uploads happen once per dab, after both passes.
            FlushDirtyTiles(e);
            if (logDabs && sw != null) {
                sw.Stop();
                UnityEngine.Debug.Log("[EdgeNormalField] dab: " + gatherScratch.Count + " gathered, " + lastDabTriangles + " rasterized, " + table.edges.Count + " edges, " + texels + " texels, " + lastDabTiles + " tiles, minZ " + lastDabMinZ.ToString("0.000") + ", " + sw.Elapsed.TotalMilliseconds.ToString("0.00") + " ms.");
            }
        }

        /// <summary>
        /// A missing tile returns 0, the same as the flat fill's alpha.
        /// </summary>
        private int ExistingAlpha(Entry e, int px, int py) {
            int key = (py / TileSize) * e.tileCols + (px / TileSize);
            Tile tile;
            if (!e.tiles.TryGetValue(key, out tile) || tile.px == null) return 0;
            int lx = px - tile.x, ly = py - tile.y;
            if (lx < 0 || ly < 0 || lx >= tile.w || ly >= tile.h) return 0;
            return tile.px[ly * tile.w + lx].a;
        }

        // Set by the core pass only (WriteTexel isInterior), so the band pass can
        // skip texels whose centre lies inside a surface triangle.
        private bool IsInteriorTexel(Entry e, int px, int py) {
            // Uses the same tile key as WriteTexel; a missing tile means no core write has
            // happened there yet.
            int key = (py / TileSize) * e.tileCols + (px / TileSize);
            Tile tile;
            if (!e.tiles.TryGetValue(key, out tile) || tile.interior == null) return false;
            int lx = px - tile.x, ly = py - tile.y;
            if (lx < 0 || ly < 0 || lx >= tile.w || ly >= tile.h) return false;
            return tile.interior[ly * tile.w + lx];
        }

        /// <summary>
        /// Tiles are created on first write and filled flat. Example: texel (300, 130) on a
        /// width-1000 canvas is tile (2, 1), key 1 * 8 + 2 = 10, local position (44, 2).
        /// </summary>
        private void WriteTexel(Entry e, int px, int py, Color32 col, bool isInterior) {
            int tx = px / TileSize, ty = py / TileSize;
            int key = ty * e.tileCols + tx;
            Tile tile;
            if (!e.tiles.TryGetValue(key, out tile)) {
                tile = new Tile();
                tile.x = tx * TileSize;
                tile.y = ty * TileSize;
                tile.w = Mathf.Min(TileSize, e.width - tile.x);
                tile.h = Mathf.Min(TileSize, e.height - tile.y);
                // Guards against a texel outside the canvas, which would give an empty tile.
                if (tile.w <= 0 || tile.h <= 0) return;
                tile.px = new Color32[tile.w * tile.h];
                tile.interior = new bool[tile.w * tile.h];
                Color32 flat = new Color32(128, 128, 255, 0);
                for (int i = 0; i < tile.px.Length; i++) tile.px[i] = flat;
                e.tiles[key] = tile;
            }
            int lx = px - tile.x, ly = py - tile.y;
            if (lx < 0 || ly < 0 || lx >= tile.w || ly >= tile.h) return;
            int idx = ly * tile.w + lx;
            // Never let a later write lower the coverage already stored.
            byte existing = tile.px[idx].a;
            // RGB is always replaced, while alpha keeps the larger value.
            if (col.a < existing) col.a = existing;
            tile.px[idx] = col;
            if (isInterior) tile.interior[idx] = true;
            // Lists the tile for the flush once, however many texels this dab writes into it.
            if (!tile.dirty) {
                tile.dirty = true;
                dirtyScratch.Add(tile);
            }
        }

        /// <summary>
        /// With CopyTexture, each tile is written into the staging texture, applied, and copied on
        /// the GPU into the field; otherwise the tiles go into the field's CPU pixels with a single
        /// Apply at the end.
        /// </summary>
        private void FlushDirtyTiles(Entry e) {
            lastDabTiles = dirtyScratch.Count;
            if (dirtyScratch.Count == 0) return;
            bool useCopy = SystemInfo.copyTextureSupport != CopyTextureSupport.None;
            bool needApply = false;
            for (int i = 0; i < dirtyScratch.Count; i++) {
                Tile tile = dirtyScratch[i];
                tile.dirty = false;
                if (useCopy) {
                    Texture2D s = EnsureStaging();
                    // Only the tile's w x h corner of the staging texture is filled and copied, so
                    // narrow edge tiles reuse the same staging texture.
                    s.SetPixels32(0, 0, tile.w, tile.h, tile.px);
                    s.Apply(false);
                    Graphics.CopyTexture(s, 0, 0, 0, 0, tile.w, tile.h, e.tex, 0, 0, tile.x, tile.y);
                } else {
                    e.tex.SetPixels32(tile.x, tile.y, tile.w, tile.h, tile.px);
                    needApply = true;
                }
            }
            if (needApply) e.tex.Apply(false);
            dirtyScratch.Clear();
        }

        private Texture2D EnsureStaging() {
            if (staging != null) return staging;
            staging = new Texture2D(TileSize, TileSize, TextureFormat.RGBA32, false, true);
            staging.name = "EdgeNormalFieldStaging";
            staging.hideFlags = HideFlags.HideAndDontSave;
            staging.filterMode = FilterMode.Point;
            staging.wrapMode = TextureWrapMode.Clamp;
            return staging;
        }

        /// <summary>
        /// Writes each cached field as two PNGs: the field RGB as-is and its alpha
        /// coverage as a greyscale mask.
        /// </summary>
        public void DumpFields() {
            int saved = 0;
            foreach (KeyValuePair<PaintManager, Entry> kv in cache) {
                Entry e = kv.Value;
                if (e == null || e.tex == null) continue;
                string dir = System.IO.Path.Combine(UnityEngine.Application.dataPath, "../_EdgeNormalDumps");
                dir = System.IO.Path.GetFullPath(dir);
                System.IO.Directory.CreateDirectory(dir);
                string normalsPath = System.IO.Path.Combine(dir, "EdgeNormalField_" + saved + "_rgb.png");
                System.IO.File.WriteAllBytes(normalsPath, e.tex.EncodeToPNG());
                // mask: coverage = field alpha, greyscale
                Color32[] field = e.tex.GetPixels32();
                Color32[] mask = new Color32[field.Length];
                // Each texel's coverage becomes an opaque grey value.
                for (int i = 0; i < field.Length; i++) mask[i] = new Color32(field[i].a, field[i].a, field[i].a, 255);
                Texture2D maskTex = new Texture2D(e.width, e.height, TextureFormat.RGBA32, false, true);
                maskTex.SetPixels32(mask);
                maskTex.Apply(false);
                string maskPath = System.IO.Path.Combine(dir, "EdgeNormalField_" + saved + "_mask.png");
                System.IO.File.WriteAllBytes(maskPath, maskTex.EncodeToPNG());
                // The mask texture is temporary and is destroyed once encoded.
                UnityEngine.Object.Destroy(maskTex);
                UnityEngine.Debug.Log("[EdgeNormalField] Dumped " + e.width + "x" + e.height + " field to " + normalsPath + " and " + maskPath);
                saved++;
            }
            if (saved == 0) UnityEngine.Debug.Log("[EdgeNormalField] Nothing cached to dump - paint a stroke first.");
        }

        private void Update() {
            if (!dumpFieldsNow) return;
            // Cleared before dumping, so an exception inside DumpFields does not retrigger it
            // every frame.
            dumpFieldsNow = false;
            DumpFields();
        }

        /// <summary>
        /// With no tiles written, the texture is still flat and nothing needs doing; otherwise a
        /// new flat texture replaces the old one, instead of clearing the old one's pixels.
        /// </summary>
        private void ResetTiles(Entry e) {
            if (e.tiles.Count == 0) return;
            e.tiles.Clear();
            if (e.tex != null) {
                UnityEngine.Object.Destroy(e.tex);
                e.tex = CreateFlatTexture(e.width, e.height, 0);
            }
        }

        /// <summary>
        /// The entry itself stays in the cache; InvalidateAll or a rebuild in EnsureEntry replaces
        /// it.
        /// </summary>
        private void DisposeEntry(Entry e) {
            if (e == null) return;
            if (e.tex != null) UnityEngine.Object.Destroy(e.tex);
            e.tex = null;
            e.tiles.Clear();
        }

        /// <summary>
        /// Drops every entry, so the next dab rebuilds mesh data, grid and texture from scratch.
        /// </summary>
        public void InvalidateAll() {
            foreach (KeyValuePair<PaintManager, Entry> kv in cache) DisposeEntry(kv.Value);
            cache.Clear();
        }

        /// <summary>
        /// Re-enabling starts from fresh mesh data and blank fields.
        /// </summary>
        private void OnEnable() { InvalidateAll(); }
        private void OnDestroy() { InvalidateAll(); if (staging != null) UnityEngine.Object.Destroy(staging); }

        /// <summary>
        /// Barycentric weights of a point projected onto a triangle's plane. Returns
        /// weights indexed like the corners.
        /// </summary>
        private static Vector3 Barycentric3D(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
            // A zero denominator means a degenerate triangle; all weight then goes to a. Example:
            // p = b gives (0, 1, 0).
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d00 = Vector3.Dot(ab, ab), d01 = Vector3.Dot(ab, ac), d11 = Vector3.Dot(ac, ac);
            float d20 = Vector3.Dot(ap, ab), d21 = Vector3.Dot(ap, ac);
            float denom = d00 * d11 - d01 * d01;
            if (Mathf.Abs(denom) < 1e-20f) return new Vector3(1f, 0f, 0f);
            float v = (d11 * d20 - d01 * d21) / denom;
            float w = (d00 * d21 - d01 * d20) / denom;
            return new Vector3(1f - v - w, v, w);
        }

        /// <summary>
        /// Squared 3D distance from a point to the nearest point on the triangle.
        /// </summary>
        private static float DistSqPointTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
            // If p projects inside the triangle, the answer is its distance to the plane;
            // otherwise it is the nearest of the three edges.
            Vector3 w = Barycentric3D(p, a, b, c);
            if (w.x >= 0f && w.y >= 0f && w.z >= 0f) {
                Vector3 onFace = a * w.x + b * w.y + c * w.z;
                return (p - onFace).sqrMagnitude;
            }
            return Mathf.Min(Mathf.Min(SharpEdgeTable.DistSqPointSegment(p, a, b), SharpEdgeTable.DistSqPointSegment(p, b, c)), SharpEdgeTable.DistSqPointSegment(p, c, a));
        }

        /// <summary>
        /// UV length of pa->pb per unit length of the world edge wa->wb: how many UV
        /// pixels one world unit covers along that edge; 0 for a degenerate world edge.
        /// </summary>
        private static float EdgeScale(Vector2 pa, Vector2 pb, Vector3 wa, Vector3 wb) {
            // Example: a 50-texel UV edge over a 0.025-unit world edge gives 2000 texels per unit.
            float worldLen = (wb - wa).magnitude;
            if (worldLen < 1e-9f) return 0f;
            return (pb - pa).magnitude / worldLen;
        }

        /// <summary>
        /// Barycentric weights of a 2D point in a triangle; (-1,-1,-1) for a degenerate triangle.
        /// </summary>
        private static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
            // The same Gram-matrix solution as Barycentric3D, but in 2D, with a different
            // degenerate result.
            Vector2 ab = b - a, ac = c - a, ap = p - a;
            float d00 = Vector2.Dot(ab, ab), d01 = Vector2.Dot(ab, ac), d11 = Vector2.Dot(ac, ac);
            float d20 = Vector2.Dot(ap, ab), d21 = Vector2.Dot(ap, ac);
            float denom = d00 * d11 - d01 * d01;
            if (Mathf.Abs(denom) < 1e-12f) return new Vector3(-1f, -1f, -1f);
            float v = (d11 * d20 - d01 * d21) / denom;
            float w = (d00 * d21 - d01 * d20) / denom;
            return new Vector3(1f - v - w, v, w);
        }
    }
}
