using UnityEngine;

/// <summary>
/// Carries a skinned mesh's rig through a geometry rebuild: captures the weights and bind
/// poses, maps them onto the rebuilt vertices (each new vertex copies the source vertex it was
/// made from), and puts them on the new mesh so it keeps animating.
/// </summary>
public class MeshSkinRemapper : MonoBehaviour
{
    /// <summary>The skinned renderer on the object or below it, null when there is none.</summary>
    public SkinnedMeshRenderer FindSkinnedRenderer(GameObject owner)
    {
        if (owner == null) return null;
        SkinnedMeshRenderer smr = owner.GetComponent<SkinnedMeshRenderer>();
        return smr != null ? smr : owner.GetComponentInChildren<SkinnedMeshRenderer>(true);
    }

    public MeshSkinData Capture(SkinnedMeshRenderer smr, Mesh mesh)
    {
        if (mesh == null || mesh.bindposes.Length == 0) return null;
        var data = new MeshSkinData
        {
            boneWeights = mesh.boneWeights,
            bindposes = mesh.bindposes,
            bones = smr != null ? smr.bones : null,
            rootBone = smr != null ? smr.rootBone : null
        };
        return data.IsValid() && data.boneWeights.Length == mesh.vertexCount ? data : null;
    }

    /// <summary>The rig for a rebuilt vertex list: vertex i takes the weights of source vertex
    /// xrefs[i]. Null when a reference points outside the source.</summary>
    public MeshSkinData Remap(MeshSkinData source, int[] xrefs)
    {
        if (source == null || !source.IsValid() || xrefs == null) return null;
        var weights = new BoneWeight[xrefs.Length];
        for (int i = 0; i < xrefs.Length; i++)
        {
            int s = xrefs[i];
            if (s < 0 || s >= source.boneWeights.Length) return null;
            weights[i] = source.boneWeights[s];
        }
        return new MeshSkinData
        {
            boneWeights = weights,
            bindposes = (Matrix4x4[])source.bindposes.Clone(),
            bones = source.bones,
            rootBone = source.rootBone
        };
    }

    /// <summary>Puts the rig on the mesh; false when the weights do not match its vertices.</summary>
    public bool ApplyToMesh(Mesh mesh, MeshSkinData skin)
    {
        if (mesh == null || skin == null || !skin.IsValid() || skin.boneWeights.Length != mesh.vertexCount) return false;
        mesh.bindposes = skin.bindposes;
        mesh.boneWeights = skin.boneWeights;
        return true;
    }
}
