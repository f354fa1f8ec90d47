using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Triangle adjacency for ONE whole mesh, across submesh boundaries.
///
/// This treats the mesh as a single surface and welds coincident vertices by position. It then
/// lists each triangle's neighbors. An edge with no partner is left open, and the triangle
/// simply has no neighbor across it.
///
/// Built as a sorted edge table plus a compact neighbor list, with no per-triangle
/// dictionaries or lists.
/// </summary>
public class MeshAdjacency
{
    public Mesh sourceMesh;
    public int   triangleCount;

    public int[]     triangles;
    public Vector3[] faceNormals;
    public Vector3[] faceCentroids;
    public float[]   faceRadii;

    /// <summary>
    /// Indexed by mesh vertex, so several entries may share one welded position.
    /// </summary>
    public Vector3[] vertices;     // raw, one per mesh vertex
    public Vector2[] uv;           // raw UVs, or null
    public int[]     triangleSubmesh;

    /// <summary>
    /// Triangle t's neighbors are neighbors[neighborStart[t]] to neighbors[neighborStart[t] +
    /// neighborCount[t] - 1].
    /// </summary>
    public int[] neighborStart;
    public int[] neighborCount;
    public int[] neighbors;

    /// Distinct vertex positions after welding.
    public int weldedVertexCount;
    public int openEdgeCount;
    /// <summary>
    /// Counts faces beyond the first two on each shared edge, not the edges themselves.
    /// </summary>
    public int nonManifoldEdgeCount;

    /// 0-1 across the whole build. Written from the worker thread.
    public volatile float progress;

    // Per-stage timings in milliseconds.
    public float msFaceData;
    public float msWeld;
    public float msEdges;
    public float msNeighbors;

    // Filled by Capture() on the main thread; BuildCaptured() reads from these instead
    // of the Unity API so it can run on a background thread during an async build.
    public int[]   capturedSubmeshStart;
    public int[]   capturedSubmeshCount;
    public Bounds  capturedBounds;

    public bool Build(Mesh mesh)
    {
        if (!Capture(mesh)) return false;
        return BuildCaptured();
    }

    /// <summary>
    /// Reads everything the build needs from a Unity Mesh. Main thread only - the Mesh
    /// API is not safe to call from the worker.
    ///
    /// Copies triangles/vertices/UVs out so the worker never touches the Mesh again.
    /// </summary>
    public bool Capture(Mesh mesh)
    {
        sourceMesh     = mesh;
        triangleCount  = 0;
        progress       = 0f;

        buildStage = "Reading mesh";
        // Unreadable meshes fail here, before any arrays are copied.
        if (mesh == null || !mesh.isReadable) return false;

        triangles = mesh.triangles;
        vertices  = mesh.vertices;
        uv        = mesh.uv;

        if (triangles == null || vertices == null || triangles.Length < 3)
            return false;

        // A UV array of the wrong length is dropped, so uv is either per vertex or null.
        if (uv != null && uv.Length != vertices.Length)
            uv = null;

        int subCount = mesh.subMeshCount;
        capturedSubmeshStart = new int[subCount];
        capturedSubmeshCount = new int[subCount];
        for (int s = 0; s < subCount; s++)
        {
            SubMeshDescriptor d = mesh.GetSubMesh(s);
            capturedSubmeshStart[s] = d.indexStart;
            capturedSubmeshCount[s] = d.indexCount;
        }

        capturedBounds = mesh.bounds;

        triangleCount = triangles.Length / 3;
        return true;
    }

    /// <summary>
    /// The pure computation - no Unity API. Safe to run on a background thread once
    /// Capture() has filled the input arrays.
    /// </summary>
    public bool BuildCaptured()
    {
        // Fails when Capture has not succeeded, so BuildCaptured never reads a mesh.
        if (triangles == null || vertices == null || triangleCount <= 0) return false;

        Stopwatch sw = Stopwatch.StartNew();

        buildStage = "Face data";
        BuildSubmeshTable();
        BuildFaceData();
        msFaceData = (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        progress = 0.10f;

        buildStage = "Welding vertices";
        int[] weld = BuildWeldIds();
        msWeld = (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        progress = 0.35f;

        buildStage = "Pairing edges";
        BuildNeighbors(weld);
        progress = 1f;
        buildStage = "Done";
        return true;
    }

    void BuildSubmeshTable()
    {
        triangleSubmesh = new int[triangleCount];
        int submeshCount = capturedSubmeshStart != null ? capturedSubmeshStart.Length : 0;
        for (int s = 0; s < submeshCount; s++)
        {
            // Index offsets are divided by 3 to give triangle ranges; out-of-range parts are
            // clamped below.
            int start = capturedSubmeshStart[s] / 3;
            int end   = (capturedSubmeshStart[s] + capturedSubmeshCount[s]) / 3;

            if (start < 0) start = 0;
            if (end > triangleCount) end = triangleCount;

            for (int t = start; t < end; t++) triangleSubmesh[t] = s;
        }
    }

    void BuildFaceData()
    {
        faceNormals   = new Vector3[triangleCount];
        faceCentroids = new Vector3[triangleCount];
        faceRadii     = new float[triangleCount];

        for (int t = 0; t < triangleCount; t++)
        {
            int b = t * 3;
            Vector3 a = vertices[triangles[b]];
            Vector3 p = vertices[triangles[b + 1]];
            Vector3 q = vertices[triangles[b + 2]];

            Vector3 cross = Vector3.Cross(p - a, q - a);
            // Degenerate triangles get an up normal instead of NaN from normalizing a zero vector.
            faceNormals[t] = cross.sqrMagnitude > 1e-20f ? cross.normalized : Vector3.up;

            Vector3 c = (a + p + q) * (1f / 3f);
            faceCentroids[t] = c;
            float rA = (a - c).sqrMagnitude;
            float rP = (p - c).sqrMagnitude;
            float rQ = (q - c).sqrMagnitude;
            faceRadii[t] = Mathf.Sqrt(Mathf.Max(rA, Mathf.Max(rP, rQ)));

            // Progress is updated every 65536 triangles to keep volatile writes rare.
            if ((t & 0xFFFF) == 0) progress = 0.10f * t / triangleCount;
        }
    }

    /// <summary>
    /// Welds coincident vertices by quantised position, in the Mesh.triangles space, so
    /// the result indexes that space.
    /// </summary>
    int[] BuildWeldIds()
    {
        int vCount = vertices.Length;
        int[] weld = new int[vCount];

        Bounds b = capturedBounds;
        float scale = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // A point-sized mesh uses a scale of 1 so the cell size is never zero.
        if (scale <= 1e-6f) scale = 1f;

        // 1/100000 of the longest side: fine enough for coincident vertices, which is all this must do.
        float cell = scale * 1e-5f;
        float inv  = 1f / cell;
        // The origin sits half the longest side below min, so every vertex quantizes to a positive
        // coordinate.
        Vector3 origin = b.min - Vector3.one * (scale * 0.5f);

        Dictionary<long, int> cells = new Dictionary<long, int>(vCount);
        int next = 0;

        for (int i = 0; i < vCount; i++)
        {
            Vector3 p = vertices[i] - origin;
            long qx = Quantize(p.x * inv);
            long qy = Quantize(p.y * inv);
            long qz = Quantize(p.z * inv);

            // Three 21-bit axes packed into one 63-bit key; Quantize keeps each axis within its
            // bits.
            long key = (qx << 42) | (qy << 21) | qz;

            int id;
            if (!cells.TryGetValue(key, out id))
            {
                id = next++;
                cells.Add(key, id);
            }

            weld[i] = id;

            if ((i & 0xFFFF) == 0) progress = 0.10f + 0.25f * i / vCount;
        }

        weldedVertexCount = next;
        return weld;
    }

    static long Quantize(float f)
    {
        long q = (long)Mathf.Round(f);
        // 21 bits per axis; clamp keeps a runaway vertex from aliasing another cell's key.
        if (q < 0)         q = 0;
        // 0x1FFFFF is the largest 21-bit value.
        if (q > 0x1FFFFF)  q = 0x1FFFFF;
        return q;
    }

    void BuildNeighbors(int[] weld)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // Edge table: 3 directed half-edges per triangle, sorted by welded key so matching
        // pairs - and the non-manifold edges - land next to each other. Storing the canonical
        // (low, high) direction makes both halves of an edge compare equal, so the sort pairs
        // them without recording which way round each half-edge was directed.
        int halfEdges = triangleCount * 3;
        long[] edgeKeys = new long[halfEdges];
        int[]  edgeTri  = new int[halfEdges];

        for (int t = 0; t < triangleCount; t++)
        {
            int b = t * 3;
            int wa = weld[triangles[b]];
            int wb = weld[triangles[b + 1]];
            int wc = weld[triangles[b + 2]];

            edgeKeys[b]     = EdgeKey(wa, wb);
            edgeTri[b]      = t;
            edgeKeys[b + 1] = EdgeKey(wb, wc);
            edgeTri[b + 1]  = t;
            edgeKeys[b + 2] = EdgeKey(wc, wa);
            edgeTri[b + 2]  = t;
        }

        progress = 0.45f;
        // Sorts the triangle ids together with their keys so each half-edge keeps its triangle.
        Array.Sort(edgeKeys, edgeTri);
        progress = 0.80f;

        // Pass 1: record every adjacency as one pair. No per-triangle container is
        // touched here.
        List<int> adjA = new List<int>(triangleCount * 3 / 2 + 1);
        List<int> adjB = new List<int>(triangleCount * 3 / 2 + 1);

        openEdgeCount = 0;
        nonManifoldEdgeCount = 0;

        int i = 0;
        while (i < halfEdges)
        {
            int j = i + 1;
            while (j < halfEdges && edgeKeys[j] == edgeKeys[i]) j++;
            int count = j - i;

            if (count == 1)
            {
                // An open edge - a hole or the border of the surface.
                openEdgeCount++;
            }
            else
            {
                // Two or more faces share this edge. Link only the two lowest-indexed
                // triangles; any further faces stay unlinked across it.
                int ta = int.MaxValue, tb = int.MaxValue;
                // Picks the two smallest triangle ids, so linking does not depend on sort order
                // among equal keys.
                for (int k = i; k < j; k++)
                {
                    int t = edgeTri[k];
                    // A triangle with two welded-equal corners can match itself, so ta and tb may
                    // be the same triangle.
                    if (t < ta) { tb = ta; ta = t; }
                    else if (t < tb) tb = t;
                }

                adjA.Add(ta);
                adjB.Add(tb);
                nonManifoldEdgeCount += count - 2;
            }

            i = j;
        }

        msEdges = (float)sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        progress = 0.85f;

        buildStage = "Linking neighbors";

        // Pass 2: a counting sort into one pure index array. neighbors[start[t] .. +count[t]]
        // is triangle t's list - no per-triangle containers.
        neighborCount = new int[triangleCount];
        for (int k = 0; k < adjA.Count; k++)
        {
            neighborCount[adjA[k]]++;
            neighborCount[adjB[k]]++;
        }

        neighborStart = new int[triangleCount];
        int total = 0;
        for (int t = 0; t < triangleCount; t++)
        {
            neighborStart[t] = total;
            total += neighborCount[t];
        }

        neighbors = new int[total];
        int[] fill = new int[triangleCount];
        for (int k = 0; k < adjA.Count; k++)
        {
            int ta = adjA[k];
            int tb = adjB[k];
            // fill tracks how many slots of each triangle's range are already written.
            neighbors[neighborStart[ta] + fill[ta]++] = tb;
            neighbors[neighborStart[tb] + fill[tb]++] = ta;
        }
        msNeighbors = (float)sw.Elapsed.TotalMilliseconds;
    }

    static long EdgeKey(int wa, int wb)
    {
        // Ordering by welded id makes both directions of an edge give the same key.
        long lo = wa < wb ? wa : wb;
        long hi = wa < wb ? wb : wa;
        // The cast to uint keeps the high half clear when combining the two ids.
        return (lo << 32) | (uint)hi;
    }

    public int GetNeighbor(int t, int i)
    {
        // i must be below neighborCount[t]; indices past that read the next triangle's neighbors.
        return neighbors[neighborStart[t] + i];
    }

    /// <summary>
    /// Volatile because the worker thread writes it while the main thread reads it for display.
    /// </summary>
    public volatile string buildStage = "";
}
