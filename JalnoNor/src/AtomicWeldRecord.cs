using UnityEngine;

/// <summary>
/// One mesh's part of an Atomic Weld stroke: the moved vertex indices with their positions and
/// normals before and after, so undo and redo put either end back exactly.
/// </summary>
public class AtomicWeldRecord
{
    public MeshFilter filter;
    public Mesh mesh;
    public int[] indices;
    public Vector3[] beforePos;
    public Vector3[] afterPos;
    public Vector3[] beforeNrm;
    public Vector3[] afterNrm;
}
