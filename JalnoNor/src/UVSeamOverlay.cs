using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows the UV seams of the painted model: every edge where the two faces that share it in
/// space use different UV coordinates, plus the open edges, as a line mesh laid over each
/// painted renderer. Rebuilt when turned on, when the painted meshes change and when a pose
/// or edit changes the geometry (HandlePoseRebuilt). Hidden for screenshots.
/// </summary>
public class UVSeamOverlay : MonoBehaviour
{
    public PaintEngine paintEngine;
    public Color seamColor = new Color(1f, 0.35f, 0.1f, 1f);
    /// <summary>Lines lifted along the normal by this share of the mesh size, against z-fighting.</summary>
    public float normalOffsetFraction = 0.001f;
    /// <summary>Seam edges in the last build.</summary>
    public int lastSeamEdges;

    public event Action<bool> OnEnabledChanged;

    bool seamsOn;
    bool captureHidden;
    Material lineMaterial;
    readonly List<GameObject> lineObjects = new List<GameObject>();
    readonly List<Mesh> builtFrom = new List<Mesh>();

    public bool IsEnabled()
    {
        return seamsOn;
    }

    public void SetEnabled(bool on)
    {
        if (seamsOn == on) return;
        seamsOn = on;
        if (on) Rebuild();
        else Clear();
        if (OnEnabledChanged != null) OnEnabledChanged(on);
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        foreach (GameObject go in lineObjects)
            if (go != null) go.SetActive(!hidden);
    }

    /// <summary>The geometry moved (pose, weld, smooth, decimate): the lines are rebuilt.</summary>
    public void HandlePoseRebuilt()
    {
        if (seamsOn) Rebuild();
    }

    void LateUpdate()
    {
        if (!seamsOn) return;
        List<Renderer> rs = Targets();
        bool changed = rs.Count != builtFrom.Count;
        for (int i = 0; !changed && i < rs.Count; i++) changed = SkinnedMeshSnapshot.MeshFor(rs[i]) != builtFrom[i];
        if (changed) Rebuild();
    }

    void OnDestroy()
    {
        Clear();
        if (lineMaterial != null) Destroy(lineMaterial);
    }

    List<Renderer> Targets()
    {
        var list = new List<Renderer>();
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintEngine == null) return list;
        foreach (XDPaint.PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r != null && !list.Contains(r)) list.Add(r);
        }
        return list;
    }

    void Clear()
    {
        foreach (GameObject go in lineObjects)
        {
            if (go == null) continue;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }
        lineObjects.Clear();
        builtFrom.Clear();
        lastSeamEdges = 0;
    }

    void Rebuild()
    {
        Clear();
        if (lineMaterial == null)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            lineMaterial = new Material(sh);
            lineMaterial.color = seamColor;
        }
        foreach (Renderer r in Targets())
        {
            Mesh src = SkinnedMeshSnapshot.MeshFor(r);
            builtFrom.Add(src);
            if (src == null || !src.isReadable) continue;
            Mesh lines = SeamLines(src);
            if (lines == null) continue;
            var go = new GameObject("UV Seams");
            go.transform.SetParent(r.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = lines;
            go.AddComponent<MeshRenderer>().sharedMaterial = lineMaterial;
            go.SetActive(!captureHidden);
            lineObjects.Add(go);
        }
    }

    /// <summary>The seam edges of src as a line mesh, or null when it has none.</summary>
    Mesh SeamLines(Mesh src)
    {
        Vector3[] v = src.vertices;
        Vector2[] uv = src.uv;
        Vector3[] n = src.normals;
        if (v.Length == 0 || uv == null || uv.Length != v.Length) return null;

        // Vertices at one position share an id, so split UV copies meet as one spatial edge.
        var posId = new Dictionary<Vector3, int>();
        var id = new int[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            int k;
            if (!posId.TryGetValue(v[i], out k)) { k = posId.Count; posId[v[i]] = k; }
            id[i] = k;
        }

        // Per spatial edge: the corners of the first face seen, how many faces share it, and
        // whether any of them gives it other UVs. One face (an open edge) or differing UVs make a seam.
        var first = new Dictionary<long, int[]>();
        var faces = new Dictionary<long, int>();
        var split = new HashSet<long>();
        for (int sm = 0; sm < src.subMeshCount; sm++)
        {
            if (src.GetTopology(sm) != MeshTopology.Triangles) continue;
            int[] t = src.GetTriangles(sm);
            for (int f = 0; f + 2 < t.Length; f += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = t[f + e], b = t[f + (e + 1) % 3];
                    if (id[a] > id[b]) { int x = a; a = b; b = x; }
                    long key = ((long)id[a] << 32) | (uint)id[b];
                    int[] seen;
                    if (!first.TryGetValue(key, out seen))
                    {
                        first[key] = new[] { a, b };
                        faces[key] = 1;
                        continue;
                    }
                    faces[key]++;
                    if (uv[seen[0]] != uv[a] || uv[seen[1]] != uv[b]) split.Add(key);
                }
        }

        float lift = src.bounds.size.magnitude * normalOffsetFraction;
        var verts = new List<Vector3>();
        var idx = new List<int>();
        foreach (var kv in first)
        {
            if (faces[kv.Key] > 1 && !split.Contains(kv.Key)) continue;
            int[] ab = kv.Value;
            for (int j = 0; j < 2; j++)
            {
                int vi = ab[j];
                Vector3 off = n != null && n.Length == v.Length ? n[vi] * lift : Vector3.zero;
                idx.Add(verts.Count);
                verts.Add(v[vi] + off);
            }
        }
        lastSeamEdges += idx.Count / 2;
        if (idx.Count == 0) return null;
        var m = new Mesh();
        m.name = src.name + " UV seams";
        m.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        m.SetVertices(verts);
        m.SetIndices(idx.ToArray(), MeshTopology.Lines, 0);
        return m;
    }
}
