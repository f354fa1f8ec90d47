using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Repairs the broken tangents of an imported model's meshes in place, leaving the good ones as
/// the file gave them (see MeshTangentSanitizer for what counts as broken).
/// </summary>
public static class ImportedMeshTangentRepair
{
    /// <summary>Returns how many vertex tangents were repaired across the model.</summary>
    public static int RepairModel(GameObject model)
    {
        if (model == null) return 0;
        var seen = new HashSet<Mesh>();
        int total = 0;
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            total += Repair(f.sharedMesh, seen);
        foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            total += Repair(s.sharedMesh, seen);
        return total;
    }

    static int Repair(Mesh mesh, HashSet<Mesh> seen)
    {
        if (mesh == null || !mesh.isReadable || !seen.Add(mesh)) return 0;
        Vector4[] t = mesh.tangents;
        if (t == null || t.Length != mesh.vertexCount || MeshTangentSanitizer.CountBadTangents(mesh) == 0) return 0;
        return MeshTangentSanitizer.RepairBad(mesh);
    }
}
