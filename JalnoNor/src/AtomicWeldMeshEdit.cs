using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Live edit of one mesh during an Atomic Weld stroke. Collect finds the vertices inside a dab
/// sphere, MoveTo pulls them onto one world point, Upload writes the working arrays back to the
/// mesh, and BuildRecord gives the undo record of every vertex the stroke moved.
/// </summary>
public class AtomicWeldMeshEdit
{
    public readonly MeshFilter filter;
    public readonly Mesh mesh;
    public readonly bool Valid;

    private readonly Vector3[] vertices;
    private readonly Vector3[] normals;
    private readonly Dictionary<int, Vector3> originalPos = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Vector3> originalNrm = new Dictionary<int, Vector3>();
    private readonly List<int> collected = new List<int>();
    private bool dirty;

    public AtomicWeldMeshEdit(MeshFilter mf)
    {
        filter = mf;
        mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null || !mesh.isReadable) return;
        vertices = mesh.vertices;
        Vector3[] n = mesh.normals;
        normals = n != null && n.Length == vertices.Length ? n : null;
        Valid = vertices != null && vertices.Length > 0;
    }

    /// <summary>Vertices moved so far this stroke.</summary>
    public int MovedCount { get { return originalPos.Count; } }

    /// <summary>
    /// Gathers the vertices within radius of center (world). With contactDepth above zero, only
    /// those no farther than contactDepth from origin count. Their distinct world positions go
    /// into worldDistinct; returns how many vertices were gathered.
    /// </summary>
    public int Collect(Vector3 center, float radius, Vector3 origin, float contactDepth, HashSet<Vector3> worldDistinct)
    {
        collected.Clear();
        if (!Valid) return 0;
        Transform t = filter.transform;
        float r2 = radius * radius;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 w = t.TransformPoint(vertices[i]);
            if ((w - center).sqrMagnitude > r2) continue;
            if (contactDepth > 0f && Vector3.Distance(origin, w) > contactDepth) continue;
            collected.Add(i);
            worldDistinct.Add(w);
        }
        return collected.Count;
    }

    /// <summary>Moves the last collected vertices onto worldPoint.</summary>
    public void MoveTo(Vector3 worldPoint)
    {
        if (!Valid || collected.Count == 0) return;
        Vector3 local = filter.transform.InverseTransformPoint(worldPoint);
        foreach (int i in collected)
        {
            if (!originalPos.ContainsKey(i))
            {
                originalPos[i] = vertices[i];
                if (normals != null) originalNrm[i] = normals[i];
            }
            vertices[i] = local;
        }
        dirty = true;
    }

    public void Upload()
    {
        if (!Valid || !dirty) return;
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        dirty = false;
    }

    public AtomicWeldRecord BuildRecord()
    {
        AtomicWeldRecord rec = new AtomicWeldRecord();
        rec.filter = filter;
        rec.mesh = mesh;
        int n = originalPos.Count;
        rec.indices = new int[n];
        rec.beforePos = new Vector3[n];
        rec.afterPos = new Vector3[n];
        if (normals != null)
        {
            rec.beforeNrm = new Vector3[n];
            rec.afterNrm = new Vector3[n];
        }
        int k = 0;
        foreach (KeyValuePair<int, Vector3> kv in originalPos)
        {
            rec.indices[k] = kv.Key;
            rec.beforePos[k] = kv.Value;
            rec.afterPos[k] = vertices[kv.Key];
            if (normals != null)
            {
                rec.beforeNrm[k] = originalNrm[kv.Key];
                rec.afterNrm[k] = normals[kv.Key];
            }
            k++;
        }
        return rec;
    }
}
