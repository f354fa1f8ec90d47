/*
 * Checks every distinct shared mesh under the imported model, from MeshFilters and
 * SkinnedMeshRenderers, and builds one MeshReport each. Edge counts come from MeshAdjacency, while
 * UV and zero-area counts are computed here. The hidden-part count comes from
 * SubmeshVisibilityController over the paint engine's submeshes. Run builds the reports and the
 * summary, and Details formats the reports from the latest Run.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Checks the loaded model's meshes for what breaks painting and export: open edges (holes),
/// edges shared by more than two faces, degenerate (zero-area) triangles, missing or
/// out-of-range UVs, and parts the Meshes list hides. One line per mesh plus a summary.
/// </summary>
public class MeshDiagnostics : MonoBehaviour
{
    public class MeshReport
    {
        public string name = "";
        public int vertices, triangles, weldedVertices;
        public int openEdges, nonManifoldEdges, degenerateTriangles;
        public bool hasUv;
        public int uvOutside;

        /// <summary>
        /// UVs outside 0..1 do not make a mesh unclean; only missing UVs do.
        /// </summary>
        public bool Clean { get { return openEdges == 0 && nonManifoldEdges == 0 && degenerateTriangles == 0 && hasUv; } }
    }

    public SubmeshVisibilityController submeshVisibility;
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    /// <summary>
    /// Cleared and refilled by each Run; Details reads it.
    /// </summary>
    public List<MeshReport> reports = new List<MeshReport>();
    public string lastSummary = "";

    /// <summary>Checks every mesh of the loaded model; returns the summary.</summary>
    public string Run()
    {
        reports.Clear();
        // Inactive children are included (the true arguments below).
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) { lastSummary = "No model is loaded."; return lastSummary; }
        var seen = new HashSet<Mesh>();
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true)) Check(f.sharedMesh, seen);
        foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Check(s.sharedMesh, seen);
        int open = 0, nonManifold = 0, degenerate = 0, noUv = 0;
        foreach (MeshReport r in reports)
        {
            open += r.openEdges; nonManifold += r.nonManifoldEdges; degenerate += r.degenerateTriangles;
            if (!r.hasUv) noUv++;
        }
        var sb = new StringBuilder();
        sb.Append(reports.Count).Append(" mesh").Append(reports.Count == 1 ? "" : "es").Append(": ");
        // UVs outside 0..1 are not totalled here; they appear only in Details.
        if (open + nonManifold + degenerate + noUv == 0) sb.Append("no problems found.");
        else
        {
            if (open > 0) sb.Append(open).Append(" open edges (holes); ");
            if (nonManifold > 0) sb.Append(nonManifold).Append(" edges shared by more than two faces; ");
            if (degenerate > 0) sb.Append(degenerate).Append(" zero-area triangles; ");
            if (noUv > 0) sb.Append(noUv).Append(" mesh").Append(noUv == 1 ? "" : "es").Append(" without UVs; ");
        }
        int hidden = 0;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (submeshVisibility != null && paintEngine != null)
            for (int i = 0; i < paintEngine.GetSubmeshCount(); i++) if (submeshVisibility.IsSubmeshHidden(i)) hidden++;
        if (hidden > 0) sb.Append(" ").Append(hidden).Append(" part(s) hidden in the Meshes list.");
        // Each problem ends in "; ", so trimming removes the last separator.
        lastSummary = sb.ToString().TrimEnd(' ', ';');
        return lastSummary;
    }

    void Check(Mesh mesh, HashSet<Mesh> seen)
    {
        // A mesh shared by several renderers is reported once.
        if (mesh == null || !seen.Add(mesh)) return;
        var r = new MeshReport { name = mesh.name, vertices = mesh.vertexCount };
        reports.Add(r);
        // An unreadable mesh keeps a report with zero counts and hasUv false, so it counts as a
        // mesh without UVs.
        if (!mesh.isReadable) return;
        Vector2[] uv = mesh.uv;
        // UVs count only when there is exactly one per vertex.
        r.hasUv = uv != null && uv.Length == mesh.vertexCount && uv.Length > 0;
        // Counts vertices, not triangles, with any coordinate outside 0..1.
        if (r.hasUv) foreach (Vector2 u in uv) if (u.x < 0f || u.y < 0f || u.x > 1f || u.y > 1f) r.uvOutside++;
        var adj = new MeshAdjacency();
        // When adjacency cannot be built, the triangle and edge counts stay 0.
        if (adj.Build(mesh))
        {
            r.triangles = adj.triangleCount;
            r.weldedVertices = adj.weldedVertexCount;
            r.openEdges = adj.openEdgeCount;
            r.nonManifoldEdges = adj.nonManifoldEdgeCount;
        }
        int[] t = mesh.triangles;
        Vector3[] v = mesh.vertices;
        // Over all submeshes; a triangle is zero-area when the cross product of two edges is
        // shorter than 1e-10.
        for (int i = 0; i + 2 < t.Length; i += 3)
            if (Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).sqrMagnitude < 1e-20f) r.degenerateTriangles++;
    }

    public string Details()
    {
        var sb = new StringBuilder();
        foreach (MeshReport r in reports)
        {
            sb.Append(r.name).Append(": ").Append(r.triangles).Append(" triangles, ").Append(r.vertices).Append(" vertices (")
              .Append(r.weldedVertices).Append(" welded)");
            if (r.openEdges > 0) sb.Append(", ").Append(r.openEdges).Append(" open edges");
            if (r.nonManifoldEdges > 0) sb.Append(", ").Append(r.nonManifoldEdges).Append(" non-manifold edges");
            if (r.degenerateTriangles > 0) sb.Append(", ").Append(r.degenerateTriangles).Append(" zero-area triangles");
            if (!r.hasUv) sb.Append(", no UVs");
            else if (r.uvOutside > 0) sb.Append(", ").Append(r.uvOutside).Append(" UVs outside 0..1");
            if (r.Clean) sb.Append(" - clean");
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
