using UnityEngine;

/// <summary>
/// Settings every imported skinned renderer gets: full four-bone skinning whatever the quality
/// level, and a root bone when the file left it empty, so bounds follow the skeleton.
/// </summary>
public static class SkinnedRendererDefaults
{
    public static void Apply(GameObject root)
    {
        if (root == null) return;
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            smr.quality = SkinQuality.Bone4;
            if (smr.rootBone == null && smr.bones != null && smr.bones.Length > 0) smr.rootBone = smr.bones[0];
        }
    }
}
