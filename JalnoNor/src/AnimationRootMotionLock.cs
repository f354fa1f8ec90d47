using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps an animated model walking in place: after each sample the clip's motion bone (the
/// highest transform the clip moves between its first and last frame) is put back to its
/// first-frame position across the ground (X and Z), keeping its height so bobbing stays.
/// Roots carrying AnimationRootMotionLockSkip are left alone.
/// </summary>
public class AnimationRootMotionLock : MonoBehaviour
{
    public bool lockEnabled = true;
    public bool keepHeight = true;

    private struct Resolution
    {
        public Transform bone;
        public Vector3 startLocal;
    }

    private readonly Dictionary<int, Resolution> resolved = new Dictionary<int, Resolution>();
    private GameObject resolvedRoot;

    public void ClearResolution()
    {
        resolved.Clear();
        resolvedRoot = null;
    }

    public void ApplyAfterSample(AnimationClip clip, GameObject root, int clipIndex, float time)
    {
        if (!lockEnabled || clip == null || root == null) return;
        if (root.GetComponent<AnimationRootMotionLockSkip>() != null) return;
        if (root != resolvedRoot)
        {
            resolved.Clear();
            resolvedRoot = root;
        }
        Resolution r;
        if (!resolved.TryGetValue(clipIndex, out r))
        {
            r = Resolve(clip, root, time);
            resolved[clipIndex] = r;
        }
        if (r.bone == null) return;
        Vector3 p = r.bone.localPosition;
        r.bone.localPosition = new Vector3(r.startLocal.x, keepHeight ? p.y : r.startLocal.y, r.startLocal.z);
    }

    /// <summary>Samples the first and last frames to find the bone that travels; restores the pose at time.</summary>
    static Resolution Resolve(AnimationClip clip, GameObject root, float time)
    {
        Resolution r = new Resolution();
        List<Transform> order = new List<Transform>();
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(root.transform);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            order.Add(t);
            for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
        }
        clip.SampleAnimation(root, 0f);
        Vector3[] first = new Vector3[order.Count];
        for (int i = 0; i < order.Count; i++) first[i] = order[i].localPosition;
        clip.SampleAnimation(root, clip.length);
        for (int i = 1; i < order.Count; i++)
        {
            Vector3 d = order[i].localPosition - first[i];
            if (new Vector2(d.x, d.z).sqrMagnitude > 1e-8f)
            {
                r.bone = order[i];
                r.startLocal = first[i];
                break;
            }
        }
        clip.SampleAnimation(root, time);
        return r;
    }
}
