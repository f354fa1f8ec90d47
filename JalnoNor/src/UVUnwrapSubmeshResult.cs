/*
 * Plain field container with no behaviour: it pairs a new mesh with the source mesh and submesh
 * index it came from, plus counts, atlas sizes, a transform and skin data.
 */
using UnityEngine;

public class UVUnwrapSubmeshResult
{
    public string baseName;
    public Mesh newMesh;
    public Matrix4x4 toRootLocal;
    public Mesh sourceMesh;
    public int sourceSubmeshIndex;
    public int newVertexCount;
    public int triangleCount;
    public int[] polygonSizes;
    public int chartCount;
    public float utilization;
    public int atlasWidth;
    public int atlasHeight;
    public int resolution;
    public int sharedMap;
    public MeshSkinData skin;
}
