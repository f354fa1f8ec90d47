using UnityEngine;

/// <summary>
/// A skinned mesh's rig as captured before a rebuild: per-vertex bone weights, bind poses, and
/// the renderer's bones and root bone.
/// </summary>
public class MeshSkinData
{
    public BoneWeight[] boneWeights;
    public Matrix4x4[] bindposes;
    public Transform[] bones;
    public Transform rootBone;

    /// <summary>Weights for some vertices and bind poses to go with them.</summary>
    public bool IsValid()
    {
        return boneWeights != null && boneWeights.Length > 0 && bindposes != null && bindposes.Length > 0;
    }
}
