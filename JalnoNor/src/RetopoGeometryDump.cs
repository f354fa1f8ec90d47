/*
 * Gathers the cage's vertices and faces, plus the brush's octree when a brush is given, into one
 * plain-text report and writes it next to the project's Assets folder. Edge use is counted by
 * walking each face ring: edges used once are open, edges used more than twice are overused, and
 * each vertex line shows its open-edge count. Octree leaves holding a point are matched to
 * vertices by exact position. Leaves whose centers fall inside the padded cage bounds are listed
 * last.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes the live cage, its octree, and the leaf each cage vertex sits on to RetopoDump.txt in
/// the project folder.
///
/// VALIDATION TOOL, not a feature.
/// </summary>
public class RetopoGeometryDump : MonoBehaviour
{
    /// <summary>
    /// Set only after a successful write, so a failed write leaves the previous path in place.
    /// </summary>
    public static string lastPath;

    /// <summary>
    /// Returns a one-line status: a summary and the path written, or why nothing was written.
    /// Never throws on a failed write.
    /// </summary>
    public static string Write(RetopoMeshBuilder mesh, RetopoGridBrush brush)
    {
        if (mesh == null) return "RETOPO DUMP: no cage";

        // Invariant culture keeps the timestamp and decimal separators the same whatever the
        // machine's locale.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("RETOPO DUMP " + DateTime.Now.ToString("s", inv));

        RetopoOctree t = brush != null ? brush.tree : null;
        if (brush != null)
            sb.AppendLine("brush cellSize " + F(brush.cellSize) + " rootSize " + F(brush.rootSize) +
                          " lastLevel " + brush.lastLevel + " lastCell " + F(brush.lastCellSize) +
                          " overlapRule " + brush.overlapRule + " facingDot " + F(brush.facingDot) +
                          " weldFraction " + F(brush.weldFraction) + " refusals [" + brush.RefusalSummary() + "]");
        if (t != null)
            sb.AppendLine("tree origin " + V(t.origin) + " hasOrigin " + t.hasOrigin +
                          " rootSize " + F(t.rootSize) + " maxLevel " + t.maxLevel +
                          " leaves " + t.leaves.Count + " internals " + t.internals.Count);

        sb.AppendLine("weldDistance " + F(mesh.weldDistance));

        // ── edges and boundary ──
        var edgeUse = new Dictionary<long, int>();
        foreach (RetopoFace f in mesh.faces)
        {
            for (int i = 0; i < f.indices.Length; i++)
            {
                // The modulo closes the ring, so a quad adds four edges and a triangle three.
                long key = RetopoTopologyProbe.Key(f.indices[i], f.indices[(i + 1) % f.indices.Length]);
                int c;
                // When the key is absent, TryGetValue leaves c at 0, so the first use stores 1.
                edgeUse.TryGetValue(key, out c);
                edgeUse[key] = c + 1;
            }
        }
        var openPerVertex = new int[mesh.VertexCount];
        int openEdges = 0, overused = 0;
        foreach (KeyValuePair<long, int> e in edgeUse)
        {
            if (e.Value == 1)
            {
                openEdges++;
                // The key is split back into its high and low 32 bits; the index checks skip any
                // value outside the vertex range.
                int a = (int)(e.Key >> 32), b = (int)(uint)e.Key;
                if (a < openPerVertex.Length) openPerVertex[a]++;
                if (b < openPerVertex.Length) openPerVertex[b]++;
            }
            if (e.Value > 2) overused++;
        }

        // Vector3 keys compare exactly, so a vertex finds a leaf only when the leaf's point equals
        // its base position; the first leaf seen wins for a repeated point.
        var atLeaf = new Dictionary<Vector3, RetopoOctreeNode>();
        if (t != null)
            foreach (RetopoOctreeNode n in t.leaves.Values)
                if (n.hasPoint && !atLeaf.ContainsKey(n.point)) atLeaf[n.point] = n;

        Bounds bounds = new Bounds();

        sb.AppendLine("VERTICES " + mesh.VertexCount + " (index | base | normal | openEdges | leaf)");
        for (int i = 0; i < mesh.VertexCount; i++)
        {
            RetopoVertex v = mesh.vertices[i];
            // Seeding from the first vertex with zero size keeps the origin out of the box, which
            // a default Bounds would include.
            if (i == 0) bounds = new Bounds(v.basePosition, Vector3.zero);
            else bounds.Encapsulate(v.basePosition);

            RetopoOctreeNode n;
            string leaf = atLeaf.TryGetValue(v.basePosition, out n) ? Leaf(n) : "-";
            sb.AppendLine("v " + i + " | " + V(v.basePosition) + " | " + V(v.normal) + " | " + openPerVertex[i] + " | " + leaf);
        }

        sb.AppendLine("FACES " + mesh.FaceCount);
        for (int i = 0; i < mesh.FaceCount; i++)
            sb.AppendLine("f " + i + " | " + string.Join(" ", mesh.faces[i].indices));

        sb.AppendLine("OPEN EDGES " + openEdges);
        foreach (KeyValuePair<long, int> e in edgeUse)
            if (e.Value == 1) sb.AppendLine("o " + (int)(e.Key >> 32) + " " + (int)(uint)e.Key);
        sb.AppendLine("OVERUSED EDGES " + overused);
        foreach (KeyValuePair<long, int> e in edgeUse)
            if (e.Value > 2) sb.AppendLine("x " + (int)(e.Key >> 32) + " " + (int)(uint)e.Key + " uses " + e.Value);

        // ── leaves near the cage bounds ──
        if (t != null && mesh.VertexCount > 0)
        {
            // Expand grows the total size, so each side moves out by a quarter of rootSize: with a
            // rootSize of 4, the box gains 1 on every side.
            bounds.Expand(t.rootSize * 0.5f);
            int inside = 0;
            // Leaf lines are buffered so the count header can be written ahead of them.
            var lines = new StringBuilder();
            foreach (RetopoOctreeNode n in t.leaves.Values)
            {
                Vector3 c = t.Center(n);
                if (!bounds.Contains(c)) continue;
                inside++;
                lines.AppendLine("l " + Leaf(n) + " center " + V(c) +
                                 (n.hasPoint ? " point " + V(n.point) : ""));
            }
            sb.AppendLine("LEAVES NEAR CAGE " + inside);
            sb.Append(lines);
        }

        // Combining with ".." and calling GetFullPath resolves to the folder above Assets.
        string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "RetopoDump.txt"));
        try
        {
            File.WriteAllText(path, sb.ToString());
            lastPath = path;
        }
        catch (Exception ex)
        {
            return "RETOPO DUMP: could not write " + path + ": " + ex.Message;
        }

        return "RETOPO DUMP: " + mesh.VertexCount + " verts, " + mesh.FaceCount + " faces, " +
               openEdges + " open edges, " + overused + " overused edges -> " + path;
    }

    private static string Leaf(RetopoOctreeNode n)
    {
        return "L" + n.level + " (" + n.i + "," + n.j + "," + n.k + ")" + (n.on ? " on" : " off");
    }

    private static string F(float f)
    {
        // The round-trip format prints enough digits for the value to parse back exactly.
        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string V(Vector3 v)
    {
        return F(v.x) + " " + F(v.y) + " " + F(v.z);
    }
}
