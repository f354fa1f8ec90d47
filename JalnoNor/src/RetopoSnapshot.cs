// The project's undo state of the retopo tool: the whole cage plus the corners being placed.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A deep copy of the cage (points, normals, faces) and of the tool's pending corners, so undo,
/// redo and loading a saved cage can put all of it back at once.
/// </summary>
public class RetopoSnapshot
{
    public string label = "";
    public List<Vector3> positions = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<int[]> faces = new List<int[]>();
    public List<RetopoVertex> pending = new List<RetopoVertex>();
    public List<int> pendingIndex = new List<int>();
    public bool seedFloating;

    public static RetopoSnapshot Capture(RetopoMeshBuilder builder, List<RetopoVertex> pending, List<int> pendingIndex,
        bool seedFloating, string label)
    {
        RetopoSnapshot s = new RetopoSnapshot();
        s.label = label ?? "";
        s.seedFloating = seedFloating;
        if (builder != null)
        {
            for (int i = 0; i < builder.vertices.Count; i++)
            {
                s.positions.Add(builder.vertices[i].basePosition);
                s.normals.Add(builder.vertices[i].normal);
            }
            for (int i = 0; i < builder.faces.Count; i++)
            {
                int[] idx = builder.faces[i].indices;
                s.faces.Add(idx != null ? (int[])idx.Clone() : new int[0]);
            }
        }
        if (pending != null) for (int i = 0; i < pending.Count; i++) s.pending.Add(pending[i].Clone());
        if (pendingIndex != null) s.pendingIndex.AddRange(pendingIndex);
        return s;
    }

    /// <summary>Replaces the cage and the pending corners with this state (the floating flag is the caller's).</summary>
    public void Restore(RetopoMeshBuilder builder, List<RetopoVertex> pendingOut, List<int> pendingIndexOut)
    {
        if (builder != null)
        {
            builder.Clear();
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 n = i < normals.Count ? normals[i] : Vector3.up;
                builder.vertices.Add(new RetopoVertex(positions[i], n));
            }
            for (int i = 0; i < faces.Count; i++) builder.faces.Add(new RetopoFace((int[])faces[i].Clone()));
            builder.revision++;
        }
        if (pendingOut != null)
        {
            pendingOut.Clear();
            for (int i = 0; i < pending.Count; i++) pendingOut.Add(pending[i].Clone());
        }
        if (pendingIndexOut != null)
        {
            pendingIndexOut.Clear();
            pendingIndexOut.AddRange(pendingIndex);
        }
    }

    /// <summary>Same cage and same pending corners (labels are not compared).</summary>
    public bool SameAs(RetopoSnapshot other)
    {
        if (other == null) return false;
        if (other.positions.Count != positions.Count || other.faces.Count != faces.Count) return false;
        if (other.pending.Count != pending.Count || other.seedFloating != seedFloating) return false;
        for (int i = 0; i < positions.Count; i++)
        {
            if (positions[i] != other.positions[i]) return false;
            if (i < normals.Count && i < other.normals.Count && normals[i] != other.normals[i]) return false;
        }
        for (int i = 0; i < faces.Count; i++)
        {
            int[] a = faces[i], b = other.faces[i];
            if (a.Length != b.Length) return false;
            for (int k = 0; k < a.Length; k++) if (a[k] != b[k]) return false;
        }
        for (int i = 0; i < pending.Count; i++)
        {
            if (pending[i].basePosition != other.pending[i].basePosition) return false;
        }
        for (int i = 0; i < pendingIndex.Count && i < other.pendingIndex.Count; i++)
        {
            if (pendingIndex[i] != other.pendingIndex[i]) return false;
        }
        return true;
    }
}
