// Recovers a skinned model's true bind pose from its meshes' bind-pose matrices, and puts the bones back into it.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mesh's bindposes[i] is bone i's world-to-local matrix times the renderer's local-to-world at bind time,
/// so the bone's bind-time world matrix is renderer.localToWorld * bindposes[i].inverse. Capture solves that
/// for every bone of every SkinnedMeshRenderer under the model (the first renderer naming a bone wins) and
/// keeps it relative to the model root; Apply sets each bone's local position, rotation and scale so that
/// it lands there again, parents first.
/// </summary>
public class SkinBindPoseSolver
{
    public int boneCount;
    public int rendererCount;

    private readonly List<Transform> bones = new List<Transform>();
    private readonly List<Matrix4x4> rootRelative = new List<Matrix4x4>();

    public bool IsSolved()
    {
        return boneCount > 0;
    }

    public void Capture(GameObject model)
    {
        bones.Clear();
        rootRelative.Clear();
        boneCount = 0;
        rendererCount = 0;
        if (model == null) return;
        Matrix4x4 worldToRoot = model.transform.worldToLocalMatrix;
        var seen = new HashSet<Transform>();
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            SkinnedMeshRenderer smr = renderers[r];
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            Transform[] rendererBones = smr != null ? smr.bones : null;
            if (mesh == null || rendererBones == null) continue;
            Matrix4x4[] bindposes = mesh.bindposes;
            if (bindposes == null || bindposes.Length == 0) continue;
            Matrix4x4 rendererToWorld = smr.transform.localToWorldMatrix;
            int used = 0;
            int count = Mathf.Min(rendererBones.Length, bindposes.Length);
            for (int i = 0; i < count; i++)
            {
                Transform bone = rendererBones[i];
                if (bone == null || !seen.Add(bone)) continue;
                bones.Add(bone);
                rootRelative.Add(worldToRoot * rendererToWorld * bindposes[i].inverse);
                used++;
            }
            if (used > 0) rendererCount++;
        }
        boneCount = bones.Count;
    }

    public void Apply(GameObject model)
    {
        if (model == null || boneCount == 0) return;
        Matrix4x4 rootToWorld = model.transform.localToWorldMatrix;
        var order = new List<int>(bones.Count);
        for (int i = 0; i < bones.Count; i++) if (bones[i] != null) order.Add(i);
        order.Sort((a, b) => Depth(bones[a]).CompareTo(Depth(bones[b])));
        for (int k = 0; k < order.Count; k++)
        {
            int i = order[k];
            Transform bone = bones[i];
            Matrix4x4 world = rootToWorld * rootRelative[i];
            Matrix4x4 local = bone.parent != null ? bone.parent.worldToLocalMatrix * world : world;
            Vector4 t = local.GetColumn(3);
            bone.localPosition = new Vector3(t.x, t.y, t.z);
            bone.localRotation = local.rotation;
            bone.localScale = local.lossyScale;
        }
    }

    private static int Depth(Transform t)
    {
        int depth = 0;
        for (Transform p = t.parent; p != null; p = p.parent) depth++;
        return depth;
    }
}
