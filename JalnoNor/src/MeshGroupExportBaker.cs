/*
 * Bakes a group of painted submeshes into one combined mesh with a fresh UV layout and a single
 * texture. BeginBake runs on the main thread and copies into snapshot arrays each member's
 * referenced vertices (in root-local space), its triangles and its layered composite pixels, then
 * starts RunJob on a worker thread. The worker unwraps the merged geometry through UVQuadUnwrap,
 * rasterizes each new triangle by sampling the member's composite at interpolated old UVs, and
 * dilates the result. Update polls volatile flags, reports progress and, once the job is done,
 * calls FinishOnMainThread, which builds the Mesh and Texture2D and raises OnFinished.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Controllers;

/// <summary>
/// Combine Group: a group's geometry is merged into one welded mesh, which
/// is unwrapped into a new UV atlas (CWUVAtlasBridge), and each member's
/// layered composite is resampled into that atlas by UV rasterization with
/// bilinear filtering and edge dilation.
/// </summary>
public class MeshGroupExportBaker : MonoBehaviour
{
    /// <summary>
    /// Width and height of the square output atlas in texels; it is also passed to the unwrap, and
    /// the baked buffer holds resolution*resolution texels.
    /// </summary>
    public int resolution = 2048;
    /// <summary>
    /// Padding, bruteForce, maxIterations and normalSeamWeight are only forwarded to the unwrap
    /// options in RunJob.
    /// </summary>
    public int padding = 4;
    public bool bruteForce = false;
    public int maxIterations = 2; // CWUVAtlasBridge option
    public float normalSeamWeight = 4f;
    /// <summary>
    /// Number of one-ring growth passes after rasterization; zero or less skips dilation.
    /// </summary>
    public int dilationPasses = 4;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;

    /// <summary>
    /// isRunning gates BeginBake and Update; progress01 spans 0 to 0.5 during unwrap and 0.5 to
    /// under 0.95 during rasterization, then is set to 1 on success.
    /// </summary>
    public bool isRunning;
    public float progress01;
    public string progressLabel = "";
    /// <summary>
    /// Raised once per bake with a success flag and a user-facing message; Fail also raises it
    /// synchronously when BeginBake rejects its input.
    /// </summary>
    public event Action<bool, string> OnFinished;

    // Outputs (set when a bake finishes successfully).
    public Mesh lastMesh;
    public Texture2D lastTexture;
    public int lastMemberCount;
    public int lastChartCount;
    public float lastUtilization;
    /// <summary>Per-source-polygon corner counts of the welded group mesh
    /// (null when no source polygon data was found).</summary>
    public int[] polygonSizes;
    /// <summary>Keep quad topology through unwrap and packing. Only matters
    /// when the group actually has quad source polygons.</summary>
    public bool quadsOnly = false;

    // Snapshot at bake start (used by the unwrap and the offline raster).
    Vector3[] snapVerts;
    Vector3[] snapNormals; // per merged vertex (valid if snapHadNormals)
    Vector2[] snapUVs;
    /// <summary>
    /// For each merged vertex, the index into memberPixels (the merged-member counter, not the
    /// caller's member id).
    /// </summary>
    int[] snapMemberOfVertex;
    int[] snapIndices;
    bool snapHadNormals;
    /// <summary>
    /// Composite pixels per merged member, with matching sizes in memberTexW and memberTexH at the
    /// same index.
    /// </summary>
    Color32[][] memberPixels;
    int[] memberTexW;
    int[] memberTexH;

    /// <summary>
    /// Written by the worker thread and read on the main thread only after jobDone is seen true.
    /// </summary>
    CWUVAtlasBridge.UnwrapResult jobResult;
    Color32[] bakedPixels;
    string jobError;
    UVQuadFixReport jobQuadReport;
    /// <summary>
    /// Marked volatile so flags set on one thread are seen by the other: jobDone ends the worker,
    /// Cancel sets cancelRequested, and unwrapPhaseDone switches progress reporting.
    /// </summary>
    volatile bool jobDone;
    volatile bool cancelRequested;
    volatile bool unwrapPhaseDone;
    /// <summary>
    /// Makes FinishOnMainThread run once per bake even though Update keeps seeing jobDone.
    /// </summary>
    bool built;

    /// <summary>
    /// Positions and normals kept after ReleaseSnapshot so FinishOnMainThread can still map new
    /// vertices back to their sources.
    /// </summary>
    Vector3[] snapVertsKeep;
    Vector3[] snapNormalsKeep;

    /// <summary>
    /// Validates wiring and input, gathers the group's geometry and paint on the main thread, then
    /// starts the worker; every early exit reports through Fail rather than throwing.
    /// </summary>
    public void BeginBake(List<int> members)
    {
        if (isRunning) { Debug.LogWarning("[MeshGroupExportBaker] Already running."); return; }
        if (paintEngine == null || layeredExporter == null) { Fail("Baker is not wired."); return; }
        if (members == null || members.Count < 1) { Fail("A combine group needs at least 1 mesh."); return; }
        var root = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        if (root == null) { Fail("Load a model before exporting."); return; }

        // Member vertices are expressed in the model root's local space, so the combined mesh
        // lines up with the root rather than with the world.
        var worldToLocal = root.transform.worldToLocalMatrix;
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var memberOfVertex = new List<int>();
        var indices = new List<int>();
        bool hadNormals = true;
        var pixels = new List<Color32[]>();
        var texW = new List<int>();
        var texH = new List<int>();

        // Collected once over the root and filtered per member.
        var groupRenderers = SourcePolygons.Under(root);
        var mergedPolySizes = new List<int>();
        bool anyPolySizes = false;

        int mergedMembers = 0;
        // Members lacking a paint manager, mesh, per-vertex UVs, triangle topology or composite
        // are skipped; mergedMembers counts only those kept.
        for (int land = 0; land < members.Count; land++)
        {
            var pm = paintEngine.GetPaintManagerByIndex(members[land]);
            if (pm == null || pm.ObjectForPainting == null) continue;
            var mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            var mv = mesh.vertices;
            var muv = mesh.uv;
            var mn = mesh.normals;
            if (mv == null || mv.Length == 0 || muv == null || muv.Length != mv.Length) continue;
            // Clamping keeps an out-of-range SubMesh on a valid submesh instead of throwing.
            int sub = Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1);
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            int[] si = mesh.GetTriangles(sub);
            if (si.Length < 3) continue;

            // The composite is copied into a pixel array and destroyed at once, so only the array
            // reaches the worker.
            var px = layeredExporter.GetSubmeshComposite(members[land], false);
            if (px == null) continue;
            pixels.Add(px.GetPixels32());
            texW.Add(px.width);
            texH.Add(px.height);
            UnityEngine.Object.Destroy(px);

            // Maps member-local to root-local space; with no rotation or scale, a child at world
            // (2,0,0) under a root at (1,0,0) has its positions shifted by (1,0,0).
            var l2w = worldToLocal * pm.ObjectForPainting.transform.localToWorldMatrix;
            // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
            // scale; they are renormalized after transforming.
            var normalMatrix = l2w.inverse.transpose;
            bool hasLocalNormals = mn != null && mn.Length == mv.Length;
            // One member without normals drops normals for the whole merged mesh; zero
            // placeholders keep the arrays aligned.
            if (!hasLocalNormals) hadNormals = false;

            // Only referenced vertices are welded in (a submesh shares its
            // mesh's full vertex buffer; baking the whole buffer would drag
            // in every other submesh's vertices).
            var remap = new Dictionary<int, int>(si.Length);
            for (int i = 0; i < si.Length; i++)
            {
                int old = si[i];
                // Example: with verts.Count 10, triangles [5,9,7,5,7,8] become
                // [10,11,12,10,12,13]; repeated corners within a member share one vertex, but
                // vertices are never shared across members.
                if (!remap.TryGetValue(old, out int nv))
                {
                    nv = verts.Count;
                    remap[old] = nv;
                    verts.Add(l2w.MultiplyPoint3x4(mv[old]));
                    normals.Add(hasLocalNormals ? normalMatrix.MultiplyVector(mn[old]).normalized : Vector3.zero);
                    uvs.Add(muv[old]);
                    memberOfVertex.Add(mergedMembers);
                }
                indices.Add(nv);
            }

            // Same submesh → same source faces, in order.
            SourcePolygons.AppendSizes(groupRenderers, mesh, sub, si.Length,
                mergedPolySizes, ref anyPolySizes);

            mergedMembers++;
        }
        // polygonSizes stays null unless at least one member contributed source polygon data.
        polygonSizes = anyPolySizes ? mergedPolySizes.ToArray() : null;

        if (mergedMembers < 1 || indices.Count < 3)
        {
            Fail("Group has no usable meshes (missing UVs or paint?).");
            return;
        }

        // Snapshot AFTER all manager accesses (never racing the main thread).
        snapVerts = verts.ToArray();
        snapHadNormals = hadNormals;
        snapNormals = normals.ToArray();
        snapUVs = uvs.ToArray();
        snapMemberOfVertex = memberOfVertex.ToArray();
        snapIndices = indices.ToArray();
        memberPixels = pixels.ToArray();
        memberTexW = texW.ToArray();
        memberTexH = texH.ToArray();
        lastMemberCount = mergedMembers;

        // Every job flag is reset before Task.Run so neither the worker nor Update sees values
        // from a previous bake.
        jobDone = false;
        unwrapPhaseDone = false;
        cancelRequested = false;
        built = false;
        isRunning = true;
        progress01 = 0f;
        progressLabel = "Preparing...";
        jobError = null;
        bakedPixels = null;
        // RunJob runs on the thread pool; its results come back only through fields that Update
        // polls.
        Task.Run(RunJob);
    }

    /// <summary>
    /// Only sets flags; the worker checks cancelRequested between phases and per triangle, and
    /// FinishOnMainThread reports the cancel once jobDone is set.
    /// </summary>
    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        CWUVAtlasBridge.RequestCancel();
        progressLabel = "Canceling...";
    }

    /// <summary>
    /// Worker-thread body: unwrap, then rasterize; errors and cancellation go into jobError, and
    /// the finally block sets jobDone so Update can finish.
    /// </summary>
    void RunJob()
    {
        try
        {
            if (cancelRequested) { jobError = "Canceled."; return; }
            // No UVs are passed to the unwrap; the old UVs are used later only to sample the
            // member composites.
            var input = new CWUVAtlasBridge.UnwrapInput
            {
                positions = snapVerts,
                indices = snapIndices,
                normals = snapHadNormals ? snapNormals : null,
                uvs = null
            };
            var opts = new CWUVAtlasBridge.UnwrapOptions
            {
                resolution = resolution,
                padding = padding,
                bruteForce = bruteForce,
                maxIterations = maxIterations,
                normalSeamWeight = normalSeamWeight
            };
            // Quad-aware unwrap + pack.
            jobQuadReport = null;
            // polygonSizes and quadsOnly let the unwrap keep quads; on failure its message, or a
            // generic one, becomes jobError.
            if (!UVQuadUnwrap.TryUnwrap(input, opts, polygonSizes, quadsOnly,
                    out var unwrapped, out string uvError, out jobQuadReport))
            {
                jobError = uvError ?? "Unwrap failed.";
                return;
            }
            if (jobQuadReport != null)
            {
                Debug.Log("[MeshGroupExportBaker][QUADS] " + jobQuadReport.Describe());
            }
            jobResult = unwrapped;
            // jobResult is assigned before this flag, so the main thread can switch its label to
            // baking.
            unwrapPhaseDone = true; // main thread builds the result mesh
            if (cancelRequested) { jobError = "Canceled."; return; }

            bakedPixels = BakeAtlasPixels(unwrapped);
        }
        catch (Exception e)
        {
            jobError = e.Message;
        }
        finally
        {
            jobDone = true;
        }
    }

    /// <summary>Offline rasterization: every output texel is filled from its
    /// member's old-UV-space composite via barycentric interpolation + bilinear
    /// sampling, then unmapped texels are dilated.</summary>
    Color32[] BakeAtlasPixels(CWUVAtlasBridge.UnwrapResult r)
    {
        int res = resolution;
        var pixels = new Color32[res * res];
        var mapped = new bool[res * res];

        int triCount = r.indices.Length / 3;
        for (int t = 0; t < triCount; t++)
        {
            if (cancelRequested) return null;
            int i0 = r.indices[t * 3], i1 = r.indices[t * 3 + 1], i2 = r.indices[t * 3 + 2];
            int s0 = SafeXref(r, i0), s1 = SafeXref(r, i1), s2 = SafeXref(r, i2);
            // The member comes from the first corner, so all three corners are read from that one
            // member's texture.
            int member = snapMemberOfVertex[s0];
            var tex = memberPixels[member];
            int tw = memberTexW[member], th = memberTexH[member];

            Vector2 a = snapUVs[s0], b = snapUVs[s1], c = snapUVs[s2];
            // New UVs are scaled to texel space: with res 2048, a UV of (0.25, 0.5) lands at (512,
            // 1024).
            Vector2 a2 = new Vector2(r.uvs[i0].x * res, r.uvs[i0].y * res);
            Vector2 b2 = new Vector2(r.uvs[i1].x * res, r.uvs[i1].y * res);
            Vector2 c2 = new Vector2(r.uvs[i2].x * res, r.uvs[i2].y * res);

            // Bounding box clamped to the atlas; x corners at 10.3, 12.8 and 11.0 scan columns 10
            // through 13.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a2.x, Mathf.Min(b2.x, c2.x))));
            int maxX = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a2.x, Mathf.Max(b2.x, c2.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a2.y, Mathf.Min(b2.y, c2.y))));
            int maxY = Mathf.Min(res - 1, Mathf.CeilToInt(Mathf.Max(a2.y, Mathf.Max(b2.y, c2.y))));

            for (int py = minY; py <= maxY; py++)
            {
                for (int px = minX; px <= maxX; px++)
                {
                    // Texel centers are tested; any negative weight means outside, and degenerate
                    // triangles return all -1, so they draw nothing.
                    Vector3 bc = Barycentric(new Vector2(px + 0.5f, py + 0.5f), a2, b2, c2);
                    if (bc.x < 0f || bc.y < 0f || bc.z < 0f) continue;
                    // Bilinear on the OLD-UV result (never nearest-neighbor).
                    Vector2 src = a * bc.x + b * bc.y + c * bc.z;
                    int idx = py * res + px;
                    // A texel covered by two triangles keeps the value of whichever is drawn
                    // later.
                    pixels[idx] = SampleBilinear(tex, tw, th, src.x, src.y);
                    mapped[idx] = true;
                }
            }

            // Progress updates every 1024 triangles, mapping rasterization onto 0.5 to 0.95.
            if ((t & 1023) == 0)
            {
                progress01 = 0.5f + 0.45f * (t / (float)triCount);
            }
        }

        Dilate(pixels, mapped, res, dilationPasses);
        return pixels;
    }

    static int SafeXref(CWUVAtlasBridge.UnwrapResult r, int newVertex)
    {
        // Unmapped entries clamp to 0.
        int old = r.xrefs[newVertex];
        return old >= 0 ? old : 0;
    }

    /// <summary>
    /// Main-thread poll: while the job runs it turns the bridge's unwrap percentage into the first
    /// half of progress01; once jobDone is set it finishes exactly once.
    /// </summary>
    void Update()
    {
        if (!isRunning) return;
        if (!jobDone)
        {
            if (!unwrapPhaseDone)
            {
                if (CWUVAtlasBridge.GetProgress(out _, out int percent))
                {
                    // [0,0.5) while the unwrap phase runs; the bake phase
                    // fills the rest as tris are rasterized.
                    progress01 = Mathf.Clamp01(percent / 100f) * 0.5f;
                    progressLabel = "Unwrapping " + percent + "%";
                }
            }
            else
            {
                progressLabel = "Baking texture...";
            }
            return;
        }
        if (built) return;
        built = true;
        FinishOnMainThread();
    }

    void FinishOnMainThread()
    {
        // Runs before both the failure and success paths so the large per-bake arrays are dropped
        // either way.
        ReleaseSnapshot();

        // Failure covers a cancel, a job error, or a missing baked buffer.
        if (cancelRequested || !string.IsNullOrEmpty(jobError) || bakedPixels == null)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, cancelRequested ? "Export canceled." : "Combine failed: " + (jobError ?? "no texture baked"));
            return;
        }

        // Build the welded UV mesh from the unwrap result.
        try
        {
            var r = jobResult;
            // n is the count of new vertices; each takes the position and normal of its xref
            // source plus its packed UV.
            int n = r.uvs != null ? r.uvs.Length : 0;
            var mv = new Vector3[n];
            Vector3[] mn = snapHadNormals ? new Vector3[n] : null;
            var muv = new Vector2[n];
            // The snapshot is released — use the kept arrays; slot 0 for
            // any out-of-range xref.
            for (int v = 0; v < n; v++)
            {
                int old = r.xrefs[v];
                if (old < 0 || old >= snapVertsKeep.Length) old = 0;
                mv[v] = snapVertsKeep[old];
                if (mn != null) mn[v] = snapNormalsKeep[old];
                muv[v] = r.uvs[v];
            }
            var mesh = new Mesh
            {
                name = "CombinedGroup",
                indexFormat = n > 65534 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                vertices = mv
            };
            if (mn != null) mesh.normals = mn;
            mesh.uv = muv; // NEW (packed) UV0
            mesh.subMeshCount = 1;
            mesh.SetTriangles(r.indices, 0);
            mesh.RecalculateBounds();
            // When any member lacked normals, they are recomputed from the welded triangles.
            if (mn == null) mesh.RecalculateNormals();

            // Uncompressed RGBA32 with no mipmaps; SetPixels32 fills it row by row from the
            // resolution*resolution baked buffer.
            var tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(bakedPixels);
            tex.Apply(false);

            lastMesh = mesh;
            lastTexture = tex;
            lastChartCount = r.chartCount;
            lastUtilization = r.utilization;
        }
        catch (Exception e)
        {
            isRunning = false;
            progress01 = 0f;
            progressLabel = "";
            Fire(false, "Combine failed while building the result: " + e.Message);
            return;
        }

        isRunning = false;
        progress01 = 1f;
        progressLabel = "Done";
        // The quad summary is appended to the success message only when it is non-empty.
        lastQuadReport = UVUnwrapBaker.SummarizeQuadReports(new[] { jobQuadReport });
        Fire(true, lastMemberCount + " meshes combined, " + lastChartCount + " charts, " +
            Mathf.RoundToInt(lastUtilization * 100f) + "% utilization." +
            (lastQuadReport.Length > 0 ? " " + lastQuadReport : ""));
    }

    public string lastQuadReport = "";

    /// <summary>
    /// Drops the per-bake arrays except positions and normals, which move to the Keep fields for
    /// mesh building.
    /// </summary>
    void ReleaseSnapshot()
    {
        snapVertsKeep = snapVerts;
        snapNormalsKeep = snapNormals;
        snapVerts = null;
        snapNormals = null;
        snapUVs = null;
        snapMemberOfVertex = null;
        snapIndices = null;
        memberPixels = null;
        memberTexW = null;
        memberTexH = null;
    }

    /// <summary>
    /// Dot-product solve for the weights of a, b and c, summing to 1; p equal to a gives (1,0,0),
    /// and a near-zero determinant (collinear corners) returns all -1 so callers treat p as
    /// outside.
    /// </summary>
    static Vector3 Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector2.Dot(v0, v0);
        float d01 = Vector2.Dot(v0, v1);
        float d11 = Vector2.Dot(v1, v1);
        float d20 = Vector2.Dot(v2, v0);
        float d21 = Vector2.Dot(v2, v1);
        float den = d00 * d11 - d01 * d01;
        if (Mathf.Abs(den) < 1e-12f) return new Vector3(-1f, -1f, -1f);
        float v = (d11 * d20 - d01 * d21) / den;
        float w = (d00 * d21 - d01 * d20) / den;
        return new Vector3(1f - v - w, v, w);
    }

    /// <summary>
    /// UVs are clamped to 0..1 and spread over pixel indices 0..w-1; with w = 4 and u = 0.5, fx =
    /// 1.5 blends columns 1 and 2 equally, and neighbors clamp at the last row and column.
    /// </summary>
    static Color32 SampleBilinear(Color32[] pixels, int w, int h, float u, float v)
    {
        float fx = Mathf.Clamp01(u) * (w - 1);
        float fy = Mathf.Clamp01(v) * (h - 1);
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
        float tx = fx - x0, ty = fy - y0;
        Color32 c00 = pixels[y0 * w + x0], c10 = pixels[y0 * w + x1];
        Color32 c01 = pixels[y1 * w + x0], c11 = pixels[y1 * w + x1];
        return new Color32(
            (byte)Lerp2(c00.r, c10.r, c01.r, c11.r, tx, ty),
            (byte)Lerp2(c00.g, c10.g, c01.g, c11.g, tx, ty),
            (byte)Lerp2(c00.b, c10.b, c01.b, c11.b, tx, ty),
            (byte)Lerp2(c00.a, c10.a, c01.a, c11.a, tx, ty));
    }

    /// <summary>
    /// Blends a to b and c to d along x, then top to bottom along y, then rounds and clamps to a
    /// byte; a = c = 0 and b = d = 200 at tx = 0.5 give 100 for any ty.
    /// </summary>
    static int Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
    {
        float top = a + (b - a) * tx;
        float bottom = c + (d - c) * tx;
        return Mathf.Clamp(Mathf.RoundToInt(top + (bottom - top) * ty), 0, 255);
    }

    /// <summary>Fill unmapped texels from the average of their mapped
    /// neighbors, growing one ring per pass.</summary>
    static void Dilate(Color32[] pixels, bool[] mapped, int res, int passes)
    {
        if (passes <= 0) return;
        for (int pass = 0; pass < passes; pass++)
        {
            // Texels filled in this pass are recorded in added and marked mapped only after the
            // full scan, so each pass grows exactly one ring instead of spreading along a row.
            bool[] added = null;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    int idx = y * res + x;
                    if (mapped[idx]) continue;
                    int r = 0, g = 0, b = 0, a = 0, count = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= res) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= res) continue;
                            int n = ny * res + nx;
                            if (!mapped[n]) continue;
                            var c = pixels[n];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                            count++;
                        }
                    }
                    // A texel with no mapped 8-neighbor waits for a later pass; averaging
                    // neighbors of 255 and 0 gives 127 by integer division.
                    if (count == 0) continue;
                    pixels[idx] = new Color32((byte)(r / count), (byte)(g / count),
                        (byte)(b / count), (byte)(a / count));
                    if (added == null) added = new bool[res * res];
                    added[idx] = true;
                }
            }
            // Stops early when a pass fills nothing, for example when no texel was mapped at all.
            if (added == null) break;
            for (int i = 0; i < mapped.Length; i++)
            {
                if (added[i]) mapped[i] = true;
            }
        }
    }

    /// <summary>
    /// Logs and raises OnFinished with false; it is called only before the worker starts, so
    /// isRunning is left unchanged.
    /// </summary>
    void Fail(string message)
    {
        Debug.LogWarning("[MeshGroupExportBaker] " + message);
        Fire(false, message);
    }

    void Fire(bool ok, string message) => OnFinished?.Invoke(ok, message);
}
