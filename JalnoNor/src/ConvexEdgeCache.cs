/*
 * Finds the convex creases of a mesh and caches them per mesh as bands that carry each side's UVs,
 * submesh and bend angle. GetTable returns the cached table while the mesh's vertex count is
 * unchanged; otherwise Build runs and its result is stored. Build decides whether face normals
 * must be flipped, welds vertices by exact position and passes the weld to Pair. Pair groups
 * triangle edges by welded vertex pair and keeps convex face pairs. When more than half the edges
 * stay open, Build tries a grid weld and keeps it only if it yields more bands. The last* fields
 * are shared build statistics that Pair overwrites on every call.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds and caches a ConvexEdgeTable per mesh. Vertices are welded by exact position; when
/// that leaves most edges open, a tolerance weld is tried and kept if it finds more bands.
/// The cache is dropped whenever the paint is cleared.
/// </summary>
public class ConvexEdgeCache : MonoBehaviour
{
    /// <summary>
    /// The paint-cleared subscription is made in Start, so this must be assigned before Start runs.
    /// </summary>
    public PaintEngine paintEngine;
    public bool logBuild = true;
    /// <summary>
    /// Grid cell size for the tolerance weld is the bounds diagonal times this fraction; a diagonal
    /// of 2 with the default gives cells of 2e-5.
    /// </summary>
    public float toleranceWeldFraction = 1e-05f;

    /// <summary>
    /// Statistics from the most recent Build; lastEdges and lastOpenEdges describe whichever weld
    /// was kept.
    /// </summary>
    public int lastEdges;
    public int lastOpenEdges;
    public int lastRejectedOpposite;
    public int lastRejectedConcave;
    public int lastRejectedTiny;
    public bool lastToleranceWeld;
    public bool lastWindingFlipped;
    public float lastSharpest;

    /// <summary>
    /// Keyed by Mesh reference; Clear empties it on paint clear and on destroy.
    /// </summary>
    readonly Dictionary<Mesh, ConvexEdgeTable> tables = new Dictionary<Mesh, ConvexEdgeTable>();

    /// <summary>
    /// One triangle's view of an edge; uvA and uvB are the UVs of the edge's two ends in that
    /// triangle's own winding order.
    /// </summary>
    struct EdgeFace
    {
        public Vector3 normal;
        public Vector3 centroid;
        public Vector2 uvA;
        public Vector2 uvB;
        public int submesh;
    }

    void Start()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared += HandlePaintCleared;
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintCleared -= HandlePaintCleared;
        Clear();
    }

    void HandlePaintCleared()
    {
        Clear();
    }

    public void Clear()
    {
        tables.Clear();
    }

    public ConvexEdgeTable GetTable(Mesh mesh)
    {
        if (mesh == null) return null;
        ConvexEdgeTable table;
        // Vertex count is the only staleness test, so a mesh edited in place with the same vertex
        // count keeps its old table.
        if (tables.TryGetValue(mesh, out table) && table != null && table.vertexCount == mesh.vertexCount)
            return table;
        table = Build(mesh);
        tables[mesh] = table;
        return table;
    }

    ConvexEdgeTable Build(Mesh mesh)
    {
        var table = new ConvexEdgeTable();
        table.vertexCount = mesh.vertexCount;
        table.bands = new ConvexEdgeTable.Band[0];

        Vector3[] verts = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        // Without matching UVs an empty table is returned and cached, so it is not rebuilt until
        // Clear or a vertex count change.
        if (uvs == null || uvs.Length != verts.Length) return table;

        // Winding: when most triangles face against their vertex normals, flip every face normal.
        Vector3[] normals = mesh.normals;
        bool flip = false;
        if (normals != null && normals.Length == verts.Length)
        {
            long agree = 0, disagree = 0;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                int[] tris = mesh.GetTriangles(s);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    Vector3 p0 = verts[tris[t]];
                    Vector3 cross = Vector3.Cross(verts[tris[t + 1]] - p0, verts[tris[t + 2]] - p0);
                    // Compares the unnormalised face cross product with the sum of its three
                    // vertex normals; a dot of exactly 0 counts for neither side.
                    float dot = Vector3.Dot(cross, normals[tris[t]] + normals[tris[t + 1]] + normals[tris[t + 2]]);
                    if (dot > 0f) agree++;
                    else if (dot < 0f) disagree++;
                }
            }
            // Flips only on a clear majority: 70 against 30 flips (70 > 60), while 60 against 40
            // does not (60 < 80).
            flip = disagree > agree * 2;
        }

        // Exact weld: every vertex maps to the first vertex at the same position.
        int[] weld = new int[verts.Length];
        // Each vertex maps to the lowest index sharing its position, so welded indices are
        // canonical and usable as edge keys.
        var firstAt = new Dictionary<Vector3, int>(verts.Length);
        for (int v = 0; v < verts.Length; v++)
        {
            int target;
            if (!firstAt.TryGetValue(verts[v], out target))
            {
                target = v;
                firstAt[verts[v]] = v;
            }
            weld[v] = target;
        }

        // This call overwrites every last* counter with the exact-weld results.
        List<ConvexEdgeTable.Band> bands = Pair(mesh, verts, uvs, weld, flip);

        bool toleranceWeld = false;
        // Runs the grid weld when open edges exceed half of all edges; with 100 edges, 51 open
        // triggers it and 50 does not.
        if (lastEdges > 0 && lastOpenEdges > lastEdges / 2)
        {
            // Both floors keep the cell positive and finite, so inv cannot divide by zero.
            float cell = Mathf.Max(1e-09f, mesh.bounds.size.magnitude * Mathf.Max(1e-08f, toleranceWeldFraction));
            float inv = 1f / cell;
            var firstInCell = new Dictionary<Vector3Int, int>(verts.Length);
            int[] looseWeld = new int[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                Vector3 p = verts[v];
                // Positions that round to the same grid cell merge; two close points that straddle
                // a cell boundary still stay apart.
                var key = new Vector3Int(Mathf.RoundToInt(p.x * inv), Mathf.RoundToInt(p.y * inv), Mathf.RoundToInt(p.z * inv));
                int target;
                if (!firstInCell.TryGetValue(key, out target))
                {
                    target = v;
                    firstInCell[key] = v;
                }
                looseWeld[v] = target;
            }

            // Saved because the second Pair call overwrites these counters, and they are put back
            // if the exact weld wins.
            int exactOpen = lastOpenEdges;
            int exactEdges = lastEdges;
            List<ConvexEdgeTable.Band> looseBands = Pair(mesh, verts, uvs, looseWeld, flip);
            // Strictly more bands is required, so a tie keeps the exact weld.
            if (looseBands.Count > bands.Count)
            {
                bands = looseBands;
                toleranceWeld = true;
            }
            else
            {
                lastOpenEdges = exactOpen;
                lastEdges = exactEdges;
            }
        }

        lastToleranceWeld = toleranceWeld;
        lastWindingFlipped = flip;
        table.bands = bands.ToArray();

        // The largest band deviation in degrees; it stays 0 when there are no bands.
        lastSharpest = 0f;
        for (int b = 0; b < table.bands.Length; b++)
            if (table.bands[b].deviation > lastSharpest) lastSharpest = table.bands[b].deviation;

        if (logBuild)
        {
            Debug.Log("[ConvexEdgeCache] Welded '" + mesh.name + "' (" + mesh.vertexCount + " verts, " + mesh.subMeshCount
                + " submeshes): " + table.bands.Length + " convex band(s) cached for every angle limit. edges " + lastEdges
                + ", open " + lastOpenEdges + ", skipped: double-sided " + lastRejectedOpposite + ", concave " + lastRejectedConcave
                + ", under 0.5 deg " + lastRejectedTiny + " | weld " + (toleranceWeld ? "TOLERANCE (exact left most edges open)" : "exact")
                + ", winding " + (flip ? "FLIPPED (triangles face against the mesh normals)" : "ok")
                + ", sharpest " + lastSharpest.ToString("F1") + " deg");
        }
        return table;
    }

    List<ConvexEdgeTable.Band> Pair(Mesh mesh, Vector3[] verts, Vector2[] uvs, int[] weld, bool flip)
    {
        // One entry per welded, undirected edge, holding up to eight faces that share it.
        var edges = new Dictionary<long, List<EdgeFace>>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] tris = mesh.GetTriangles(s);
            for (int t = 0; t < tris.Length; t += 3)
            {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                Vector3 p0 = verts[i0], p1 = verts[i1], p2 = verts[i2];
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                // Checks the squared cross length before Normalize, so degenerate triangles add no
                // edges at all.
                if (normal.sqrMagnitude < 1e-16f) continue;   // degenerate triangle
                normal.Normalize();
                if (flip) normal = -normal;
                Vector3 centroid = (p0 + p1 + p2) / 3f;
                AddEdgeFace(edges, weld, uvs, i0, i1, normal, centroid, s);
                AddEdgeFace(edges, weld, uvs, i1, i2, normal, centroid, s);
                AddEdgeFace(edges, weld, uvs, i2, i0, normal, centroid, s);
            }
        }

        lastEdges = edges.Count;
        lastOpenEdges = 0;
        lastRejectedOpposite = 0;
        lastRejectedConcave = 0;
        lastRejectedTiny = 0;

        var bands = new List<ConvexEdgeTable.Band>();
        foreach (var faces in edges.Values)
        {
            // An edge seen by only one face is counted as open and yields nothing.
            if (faces.Count < 2) { lastOpenEdges++; continue; }
            // Every pair of faces on the edge is tested; with the cap of eight that is at most 28
            // pairs.
            for (int p = 0; p < faces.Count; p++)
            {
                for (int q = p + 1; q < faces.Count; q++)
                {
                    EdgeFace a = faces[p];
                    EdgeFace b = faces[q];
                    float angle = Vector3.Angle(a.normal, b.normal);
                    // Normals more than 160 degrees apart are treated as back-to-back faces, not
                    // as a crease.
                    if (angle > 160f) { lastRejectedOpposite++; continue; }

                    Vector3 toOther = b.centroid - a.centroid;
                    // Coincident centroids give no direction to test, so the pair is skipped
                    // without being counted.
                    if (toOther.sqrMagnitude < 1e-12f) continue;
                    // The pair is convex only if b's centroid lies clearly behind a's plane. For
                    // cube faces with centroids (1,0,0) and (0,1,0) and a's normal +x, the dot is
                    // about -0.707, so the pair is kept with an angle of 90.
                    if (Vector3.Dot(a.normal, toOther.normalized) >= -0.001f) { lastRejectedConcave++; continue; }
                    // Pairs at 0.5 degrees or less are treated as flat.
                    if (angle <= 0.5f) { lastRejectedTiny++; continue; }

                    // Each accepted pair yields two bands, one per side, each with that face's UVs
                    // and submesh but the same deviation.
                    bands.Add(new ConvexEdgeTable.Band { deviation = angle, uvA = a.uvA, uvB = a.uvB, submesh = a.submesh });
                    bands.Add(new ConvexEdgeTable.Band { deviation = angle, uvA = b.uvA, uvB = b.uvB, submesh = b.submesh });
                }
            }
        }
        return bands;
    }

    void AddEdgeFace(Dictionary<long, List<EdgeFace>> edges, int[] weld, Vector2[] uvs, int a, int b, Vector3 faceNormal, Vector3 faceCentroid, int submesh)
    {
        int wa = weld[a];
        int wb = weld[b];
        // Edges whose two ends weld to the same vertex are dropped.
        if (wa == wb) return;
        // The smaller index goes in the high 32 bits, so both directions share a key: vertices 7
        // and 3 give (3 << 32) | 7.
        long key = wa < wb ? ((long)wa << 32) | (uint)wb : ((long)wb << 32) | (uint)wa;
        List<EdgeFace> faces;
        if (!edges.TryGetValue(key, out faces))
        {
            faces = new List<EdgeFace>(2);
            edges[key] = faces;
        }
        // Faces past the eighth on one edge are ignored.
        if (faces.Count >= 8) return;
        faces.Add(new EdgeFace { normal = faceNormal, centroid = faceCentroid, uvA = uvs[a], uvB = uvs[b], submesh = submesh });
    }
}
