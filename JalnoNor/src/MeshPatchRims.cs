using System.Collections.Generic;
using UnityEngine;

// The model's surroundings for the patch tool, gathered once per patch:
// the closed hole rims of every part within the slab of the plane (the
// loops the patch may weld shut), and a height scan of the surface on a
// grid over the plane, so the field can tell where painted patch would lie
// on existing support.
public class MeshPatchRims : MonoBehaviour
{
    public List<MeshPatchRimLoop> loops = new List<MeshPatchRimLoop>();
    public int openEdges;
    public int openChains;
    public float buildMs;

    float scanCell = 1f;
    readonly Dictionary<long, List<float>> scan = new Dictionary<long, List<float>>();

    public void Clear()
    {
        loops.Clear();
        scan.Clear();
        openEdges = 0;
        openChains = 0;
    }

    // Whether existing surface was scanned at plane point (x, y) within band of height h.
    public bool OverScanAt(float x, float y, float h, float band)
    {
        List<float> heights;
        if (!scan.TryGetValue(Cell(x, y), out heights)) return false;
        for (int i = 0; i < heights.Count; i++)
            if (Mathf.Abs(heights[i] - h) <= band) return true;
        return false;
    }

    long Cell(float x, float y)
    {
        long cx = Mathf.FloorToInt(x / scanCell), cy = Mathf.FloorToInt(y / scanCell);
        return (cx << 32) ^ (cy & 0xffffffffL);
    }

    public void Build(List<MeshFilter> parts, MeshDrawPlane plane, float slab, float cell)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Clear();
        scanCell = Mathf.Max(cell, 1e-6f);
        if (parts == null || plane == null) { buildMs = 0f; return; }
        for (int i = 0; i < parts.Count; i++)
        {
            MeshFilter f = parts[i];
            if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
            BuildPart(f, plane, slab);
        }
        buildMs = (float)sw.Elapsed.TotalMilliseconds;
    }

    void BuildPart(MeshFilter f, MeshDrawPlane plane, float slab)
    {
        Mesh mesh = f.sharedMesh;
        Vector3[] verts = mesh.vertices;
        int n = verts.Length;
        var world = new Vector3[n];
        var pl = new Vector3[n];
        var near = new bool[n];
        var canon = new int[n];
        var byPos = new Dictionary<Vector3, int>();
        for (int i = 0; i < n; i++)
        {
            world[i] = f.transform.TransformPoint(verts[i]);
            pl[i] = plane.ToPlane(world[i]);
            near[i] = pl[i].z <= slab && pl[i].z >= -slab;
            int c;
            if (!byPos.TryGetValue(verts[i], out c)) { c = i; byPos[verts[i]] = i; }
            canon[i] = c;
        }

        var count = new Dictionary<long, int>();
        var oriented = new Dictionary<long, long>();
        var edgeSub = new Dictionary<long, int>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] tris = mesh.GetTriangles(s);
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                ScanTriangle(pl[tris[t]], pl[tris[t + 1]], pl[tris[t + 2]]);
                for (int e = 0; e < 3; e++)
                {
                    int a = tris[t + e], b = tris[t + (e + 1) % 3];
                    if (!near[a] || !near[b]) continue;
                    int ca = canon[a], cb = canon[b];
                    if (ca == cb) continue;
                    long key = ca < cb ? ((long)ca << 32) | (uint)cb : ((long)cb << 32) | (uint)ca;
                    int c;
                    count.TryGetValue(key, out c);
                    count[key] = c + 1;
                    if (c == 0) { oriented[key] = ((long)a << 32) | (uint)b; edgeSub[key] = s; }
                }
            }
        }

        var leaving = new Dictionary<int, List<long>>();
        foreach (var pair in count)
        {
            if (pair.Value != 1) continue;
            openEdges++;
            int a = (int)(oriented[pair.Key] >> 32);
            List<long> bucket;
            if (!leaving.TryGetValue(canon[a], out bucket)) { bucket = new List<long>(2); leaving[canon[a]] = bucket; }
            bucket.Add(pair.Key);
        }
        var used = new HashSet<long>();
        foreach (var pair in count)
        {
            if (pair.Value != 1 || used.Contains(pair.Key)) continue;
            var loop = new MeshPatchRimLoop { part = f, sub = edgeSub[pair.Key] };
            long edge = pair.Key;
            int startCanon = canon[(int)(oriented[edge] >> 32)];
            bool closed = false;
            while (loop.entries.Count <= 20000)
            {
                used.Add(edge);
                long ab = oriented[edge];
                int a = (int)(ab >> 32), b = (int)(ab & 0xffffffff);
                loop.entries.Add(a);
                if (canon[b] == startCanon) { closed = true; break; }
                List<long> bucket;
                if (!leaving.TryGetValue(canon[b], out bucket)) break;
                long next = -1;
                for (int k = 0; k < bucket.Count; k++) if (!used.Contains(bucket[k])) { next = bucket[k]; break; }
                if (next < 0) break;
                edge = next;
            }
            if (!closed || loop.entries.Count < 3) { openChains++; continue; }
            loop.closed = true;
            loop.min = new Vector2(float.MaxValue, float.MaxValue);
            loop.max = new Vector2(float.MinValue, float.MinValue);
            float sum = 0f;
            for (int p = 0; p < loop.entries.Count; p++)
            {
                int vi = loop.entries[p];
                loop.local.Add(verts[vi]);
                loop.world.Add(world[vi]);
                loop.plane.Add(pl[vi]);
                loop.min = Vector2.Min(loop.min, new Vector2(pl[vi].x, pl[vi].y));
                loop.max = Vector2.Max(loop.max, new Vector2(pl[vi].x, pl[vi].y));
                if (p > 0) sum += Vector3.Distance(loop.world[p - 1], loop.world[p]);
            }
            sum += Vector3.Distance(loop.world[loop.world.Count - 1], loop.world[0]);
            loop.avgEdge = sum / loop.entries.Count;
            loops.Add(loop);
        }
    }

    // Records the triangle's plane height at every scan cell centre it covers.
    void ScanTriangle(Vector3 a, Vector3 b, Vector3 c)
    {
        float area = (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
        if (Mathf.Abs(area) < 1e-12f) return;
        int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / scanCell);
        int x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / scanCell);
        int y0 = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)) / scanCell);
        int y1 = Mathf.FloorToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)) / scanCell);
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 250000) return;
        for (int cy = y0; cy <= y1; cy++)
        {
            for (int cx = x0; cx <= x1; cx++)
            {
                float px = (cx + 0.5f) * scanCell, py = (cy + 0.5f) * scanCell;
                float w0 = ((b.x - px) * (c.y - py) - (c.x - px) * (b.y - py)) / area;
                float w1 = ((c.x - px) * (a.y - py) - (a.x - px) * (c.y - py)) / area;
                float w2 = 1f - w0 - w1;
                if (w0 < 0f || w1 < 0f || w2 < 0f) continue;
                long key = ((long)cx << 32) ^ (cy & 0xffffffffL);
                List<float> heights;
                if (!scan.TryGetValue(key, out heights)) { heights = new List<float>(2); scan[key] = heights; }
                heights.Add(a.z * w0 + b.z * w1 + c.z * w2);
            }
        }
    }
}
