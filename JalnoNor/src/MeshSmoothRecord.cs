using UnityEngine;

// One stroke's worth of "Smooth Mesh" edits, with per-vertex position and normal snapshots. beforePos[i] is vertex
// indices[i]'s position before the stroke, afterPos[i] after, and beforeNrm[i]/afterNrm[i] its normals likewise.
public class MeshSmoothRecord
{
    /// <summary>
    /// All four snapshot arrays run parallel to indices and have the same length; entry i always
    /// refers to vertex indices[i].
    /// </summary>
    public MeshFilter filter;
    public Mesh mesh;
    public int[] indices;
    public Vector3[] beforePos, afterPos;
    public Vector3[] beforeNrm, afterNrm;
}
