using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A single mesh's before/after snapshot for a decimate pass.
/// </summary>
public class DecimateRecord
{
    public MeshFilter filter;
    public Mesh mesh;
    public int[] indices;
    public Vector3[] beforePos, afterPos;
    public Vector3[] beforeNrm, afterNrm;
    public Vector2[] beforeUv, afterUv;
    public Vector4[] beforeTan, afterTan;
    public Color[] beforeCol, afterCol;
    public int[][] beforeTris, afterTris; // per sub-mesh
    public int beforeTriCount, afterTriCount;

    /// <summary>
    /// Each entry holds loop sizes, and a polygon keeps the same index in the before and after
    /// lists.
    /// </summary>
    public List<int[]> beforeSizes, afterSizes; // per loop, same index = same polygon

    /// <summary>
    /// Ghost arrays are kept apart from the before and after snapshots.
    /// </summary>
    public int[][] ghostTris;
    public int[][] ghostSizes;
    public SourcePolygons polyRecord;
}
