// The real polygon edges of an imported mesh, per submesh, without the triangulation's diagonals.

using System.Collections.Generic;

/// <summary>
/// Undirected vertex-index edges kept once each per submesh, as flat pairs, plus a count of the polygons
/// they came from by side count (triangles, quads, n-gons).
/// </summary>
public class PolygonEdgeSet
{
    public readonly List<List<int>> edges = new List<List<int>>();
    public int polygonCount;
    public int triangleCount;
    public int quadCount;
    public int ngonCount;

    private readonly List<HashSet<long>> seen = new List<HashSet<long>>();

    public int SubmeshCount
    {
        get { return edges.Count; }
    }

    /// <summary>Whether the submesh has any polygon edges recorded.</summary>
    public bool HasSubmesh(int submesh)
    {
        return submesh >= 0 && submesh < edges.Count && edges[submesh].Count > 0;
    }

    /// <summary>Whether a-b (either way round) is a polygon edge of the submesh.</summary>
    public bool Contains(int submesh, int a, int b)
    {
        if (submesh < 0 || submesh >= seen.Count) return false;
        int lo = a < b ? a : b, hi = a < b ? b : a;
        return seen[submesh].Contains(((long)lo << 32) | (uint)hi);
    }

    public void EnsureSubmeshCount(int count)
    {
        while (edges.Count < count)
        {
            edges.Add(new List<int>());
            seen.Add(new HashSet<long>());
        }
    }

    /// <summary>Adds the edge a-b to the submesh unless it (either way round) is already there.</summary>
    public void AddEdge(int submesh, int a, int b)
    {
        if (submesh < 0 || a == b) return;
        EnsureSubmeshCount(submesh + 1);
        int lo = a < b ? a : b, hi = a < b ? b : a;
        long key = ((long)lo << 32) | (uint)hi;
        if (!seen[submesh].Add(key)) return;
        edges[submesh].Add(lo);
        edges[submesh].Add(hi);
    }

    public void CountPolygon(int sides)
    {
        if (sides < 3) return;
        polygonCount++;
        if (sides == 3) triangleCount++;
        else if (sides == 4) quadCount++;
        else ngonCount++;
    }

    /// <summary>The flat index pairs of one submesh (empty when it has none).</summary>
    public List<int> Edges(int submesh)
    {
        return submesh >= 0 && submesh < edges.Count ? edges[submesh] : new List<int>();
    }

    /// <summary>Keeps only the listed submeshes, in that order, so indices follow a mesh that dropped empty ones.</summary>
    public void Compact(List<int> keptSubmeshes)
    {
        var keptEdges = new List<List<int>>(keptSubmeshes.Count);
        var keptSeen = new List<HashSet<long>>(keptSubmeshes.Count);
        for (int i = 0; i < keptSubmeshes.Count; i++)
        {
            int s = keptSubmeshes[i];
            bool have = s >= 0 && s < edges.Count;
            keptEdges.Add(have ? edges[s] : new List<int>());
            keptSeen.Add(have ? seen[s] : new HashSet<long>());
        }
        edges.Clear();
        edges.AddRange(keptEdges);
        seen.Clear();
        seen.AddRange(keptSeen);
    }

    public string Describe()
    {
        int edgeCount = 0;
        for (int s = 0; s < edges.Count; s++) edgeCount += edges[s].Count / 2;
        return polygonCount + " polygons (" + triangleCount + " triangles, " + quadCount + " quads, " + ngonCount
            + " n-gons), " + edgeCount + " edges in " + edges.Count + " submeshes";
    }
}
