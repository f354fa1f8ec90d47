// The project's Combine + Unwrap: merges every mesh of the loaded model into one and gives it one fresh UV atlas.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Combine + Unwrap. Every renderer under the loaded model (skinned ones at their bind pose) is
/// merged, in the model root's space, into one single-submesh mesh; the atlas unwrap
/// (<see cref="UVQuadUnwrap"/>) runs on a worker thread and the result is
/// <see cref="lastCombinedMesh"/>. <see cref="OnFinished"/> reports success and a summary on
/// the main thread.
/// </summary>
public class UVCombineBaker : MonoBehaviour
{
    public ModelImporter modelImporter;
    /// <summary>
    /// resolution and padding are passed straight to the unwrap options when a run starts.
    /// </summary>
    public int resolution = 2048;
    public int padding = 4;
    /// <summary>
    /// Read once in BeginCombine, so changing it during a run does not affect that run.
    /// </summary>
    public bool quadsOnly;

    public bool isRunning;
    public float progress01;
    public string progressLabel = "";
    public Mesh lastCombinedMesh;
    /// <summary>Corner count of each polygon of lastCombinedMesh, or null when it is all triangles.</summary>
    public int[] combinedPolygonSizes;
    /// <summary>
    /// Counts only the renderers whose mesh contributed vertices; it is reset at the start of every
    /// Gather.
    /// </summary>
    public int lastSourceMeshes;

    public event Action<bool, string> OnFinished;

    /// <summary>
    /// The merged vertices, in model-root space and kept at their original scale. BuildMesh copies
    /// from these through the unwrap's cross-references.
    /// </summary>
    private Vector3[] jobVerts;
    private Vector3[] jobNormals;
    private int[] jobIndices;
    /// <summary>
    /// Shared between the worker task and Update. jobDone is set last, so Update reads the results
    /// only after the worker has written them.
    /// </summary>
    private volatile bool jobDone;
    private volatile bool cancelRequested;
    /// <summary>
    /// Written only by the worker and read by Update once jobDone is true.
    /// </summary>
    private bool jobOk;
    private string jobError;
    private CWUVAtlasBridge.UnwrapResult jobResult;
    private UVQuadFixReport jobReport;

    public void BeginCombine()
    {
        // Calls made while a run is active are ignored, not queued.
        if (isRunning) return;
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null)
        {
            // Failures found before the job starts report through Finish at once, and isRunning is
            // never set.
            Finish(false, "Load a model before Combine + Unwrap.");
            return;
        }
        if (!Gather(model.transform))
        {
            Finish(false, "The model has no mesh geometry to combine.");
            return;
        }
        isRunning = true;
        jobDone = false;
        cancelRequested = false;
        progress01 = 0f;
        // The triangle count is indices / 3; for example, 3,000 gathered indices reads as 1,000
        // triangles.
        progressLabel = "Unwrapping " + (jobIndices.Length / 3) + " triangles from " + lastSourceMeshes + " meshes...";
        float scale = Normalise(jobVerts);
        Vector3[] scaled = jobVerts;
        // A scaled copy goes to the unwrap while jobVerts keeps the real positions, so the mesh
        // built later keeps the model's size.
        if (scale != 1f)
        {
            scaled = new Vector3[jobVerts.Length];
            for (int i = 0; i < jobVerts.Length; i++) scaled[i] = jobVerts[i] * scale;
        }
        var input = new CWUVAtlasBridge.UnwrapInput { positions = scaled, indices = jobIndices, normals = jobNormals };
        var options = new CWUVAtlasBridge.UnwrapOptions { resolution = resolution, padding = padding, maxIterations = 1, normalSeamWeight = 4f };
        // Copied to a local so the worker does not read the field while it runs.
        bool quads = quadsOnly;
        Task.Run(() =>
        {
            try
            {
                // The cancel lambda polls the volatile flag that Cancel sets.
                jobOk = UVQuadUnwrap.TryUnwrap(input, options, null, quads, null, () => cancelRequested,
                    out jobResult, out jobError, out jobReport);
            }
            catch (Exception e)
            {
                jobOk = false;
                jobError = e.Message;
            }
            jobDone = true;
        });
    }

    public void Cancel()
    {
        if (!isRunning) return;
        cancelRequested = true;
        CWUVAtlasBridge.RequestCancel();
    }

    void Update()
    {
        if (!isRunning) return;
        // The bridge reports whole percents, so 50 becomes 0.5; Update keeps polling until the
        // worker is done.
        if (CWUVAtlasBridge.GetProgress(out int stage, out int percent)) progress01 = percent / 100f;
        if (!jobDone) return;
        isRunning = false;
        // Once cancel was asked for, any result is discarded, even one that succeeded.
        if (cancelRequested) { Finish(false, "Combine + Unwrap canceled."); return; }
        // A run that reports success but has no UVs or no charts is also treated as a failure.
        if (!jobOk || jobResult.uvs == null || jobResult.uvs.Length == 0 || jobResult.chartCount <= 0)
        {
            Finish(false, "Combine + Unwrap failed: " + (string.IsNullOrEmpty(jobError) ? "the unwrap made no charts." : jobError));
            return;
        }
        // The previous combined mesh is destroyed before it is replaced, so only one lives at a
        // time.
        if (lastCombinedMesh != null) Destroy(lastCombinedMesh);
        lastCombinedMesh = BuildMesh(jobResult);
        combinedPolygonSizes = null;
        progress01 = 1f;
        Finish(true, "Combined " + lastSourceMeshes + " meshes into one with " + jobResult.chartCount + " UV charts ("
            + Mathf.RoundToInt(jobResult.utilization * 100f) + "% of the atlas used)"
            + (jobReport != null ? "; " + jobReport.Describe() : "") + ".");
    }

    bool Gather(Transform root)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var indices = new List<int>();
        lastSourceMeshes = 0;
        // Each renderer's matrix is multiplied by this one, which puts every vertex in the model
        // root's space rather than world space.
        Matrix4x4 toRoot = root.worldToLocalMatrix;
        // Passing false leaves out renderers on inactive objects.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
        {
            Mesh mesh = null;
            // sharedMesh gives the unskinned vertices, which is why skinned parts appear at their
            // bind pose.
            if (r is SkinnedMeshRenderer smr) mesh = smr.sharedMesh;
            else if (r is MeshRenderer)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                mesh = mf != null ? mf.sharedMesh : null;
            }
            // Meshes that cannot be read from script, or that are empty, add nothing and are not
            // counted.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0) continue;
            Matrix4x4 m = toRoot * r.transform.localToWorldMatrix;
            // The inverse-transpose keeps normals perpendicular to their surfaces when the scale
            // is non-uniform.
            Matrix4x4 nm = m.inverse.transpose;
            Vector3[] v = mesh.vertices;
            Vector3[] n = mesh.normals;
            int baseIndex = verts.Count;
            for (int i = 0; i < v.Length; i++)
            {
                verts.Add(m.MultiplyPoint3x4(v[i]));
                // If normals are missing or their count does not match the vertices, Vector3.up is
                // used for every vertex.
                normals.Add(n != null && n.Length == v.Length ? nm.MultiplyVector(n[i]).normalized : Vector3.up);
            }
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // Submeshes that are not triangles are left out of the indices, but their mesh's
                // vertices are still added above.
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                int[] tris = mesh.GetTriangles(s);
                // baseIndex shifts each mesh's indices past the vertices gathered before it: a
                // second mesh after 100 vertices has its index 0 stored as 100.
                for (int t = 0; t < tris.Length; t++) indices.Add(baseIndex + tris[t]);
            }
            lastSourceMeshes++;
        }
        jobVerts = verts.ToArray();
        jobNormals = normals.ToArray();
        jobIndices = indices.ToArray();
        // A run needs at least one full triangle.
        return jobIndices.Length >= 3;
    }

    /// <summary>1 for healthy sizes; otherwise the factor that makes the largest extent 1.</summary>
    static float Normalise(Vector3[] v)
    {
        if (v.Length == 0) return 1f;
        Vector3 min = v[0], max = v[0];
        for (int i = 1; i < v.Length; i++) { min = Vector3.Min(min, v[i]); max = Vector3.Max(max, v[i]); }
        Vector3 size = max - min;
        float largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // An extent between 0.25 and 100 (exclusive) keeps its scale. A largest extent of 500
        // returns 0.002, and 0.1 returns 10. A point-sized or flat-zero model returns 1.
        if (largest <= 1e-9f || (largest > 0.25f && largest < 100f)) return 1f;
        return 1f / largest;
    }

    Mesh BuildMesh(CWUVAtlasBridge.UnwrapResult r)
    {
        // There is one output vertex per UV. Vertices split at seams share one source vertex
        // through xrefs.
        int n = r.uvs.Length;
        var verts = new Vector3[n];
        var normals = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            int xs = r.xrefs[i];
            // A cross-reference outside the source range falls back to source vertex 0.
            if (xs < 0 || xs >= jobVerts.Length) xs = 0;
            verts[i] = jobVerts[xs];
            normals[i] = jobNormals[xs];
        }
        var mesh = new Mesh { name = "Combined" };
        // 16-bit indices cannot address more than 65,535 vertices, so larger results switch to
        // 32-bit indices.
        if (n > 65534) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = r.uvs;
        mesh.subMeshCount = 1;
        mesh.SetTriangles(r.indices, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Both BeginCombine and Update call this on the main thread, so OnFinished listeners run there
    /// too.
    /// </summary>
    void Finish(bool ok, string summary)
    {
        isRunning = false;
        if (OnFinished != null) OnFinished(ok, summary);
    }
}
