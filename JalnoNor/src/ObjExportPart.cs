// One part of a multi-material OBJ export: a submesh, its pose under the root and its blank material.

using UnityEngine;

/// <summary>
/// One submesh of a mesh written as its own object and material by ObjMultiMaterialWriter.
/// </summary>
public class ObjExportPart
{
    public Mesh mesh;
    public int submeshIndex;
    public Matrix4x4 toRootLocal;
    public string materialName;
    public int resolution;
    public int[] polygonSizes;

    public ObjExportPart(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, string materialName, int resolution)
    {
        this.mesh = mesh;
        this.submeshIndex = submeshIndex;
        this.toRootLocal = toRootLocal;
        this.materialName = materialName;
        this.resolution = resolution;
    }
}
