using UnityEngine;

/// <summary>
/// One part of an FBX parts export: a mesh (or one submesh of it), its transform under the export
/// root and its material (null gets a plain fallback material).
/// </summary>
public class FbxExportPart
{
    public string name = "Part";
    public Mesh mesh;
    /// <summary>The submesh written; -1 writes the whole mesh.</summary>
    public int submeshIndex = -1;
    public Matrix4x4 localMatrix = Matrix4x4.identity;
    public Material material;

    public static FbxExportPart FromMesh(string name, Mesh mesh, Material material)
    {
        return new FbxExportPart { name = name, mesh = mesh, submeshIndex = -1, material = material };
    }

    public static FbxExportPart FromSubmesh(string name, Mesh mesh, int submeshIndex, Matrix4x4 localMatrix, Material material)
    {
        return new FbxExportPart { name = name, mesh = mesh, submeshIndex = submeshIndex, localMatrix = localMatrix, material = material };
    }
}
