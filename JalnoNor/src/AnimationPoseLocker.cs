using UnityEngine;

/// <summary>
/// Freezes an animated model in its current pose: every bone's local position, rotation and
/// scale is captured on lock and written back after each frame's animation, so painting on a
/// posed model never sees it move. Unlock lets the animation drive it again.
/// </summary>
public class AnimationPoseLocker : MonoBehaviour
{
    public GameObject model;
    public bool isLocked;

    private Transform[] bones;
    private Vector3[] positions;
    private Quaternion[] rotations;
    private Vector3[] scales;

    /// <summary>Points the locker at a newly loaded model; any lock on the old one is released.</summary>
    public void Bind(GameObject newModel)
    {
        Unlock();
        model = newModel;
    }

    public void LockCurrentPose()
    {
        if (model == null) return;
        bones = model.GetComponentsInChildren<Transform>(true);
        positions = new Vector3[bones.Length];
        rotations = new Quaternion[bones.Length];
        scales = new Vector3[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            positions[i] = bones[i].localPosition;
            rotations[i] = bones[i].localRotation;
            scales[i] = bones[i].localScale;
        }
        isLocked = true;
    }

    public void Unlock()
    {
        isLocked = false;
        bones = null;
        positions = null;
        rotations = null;
        scales = null;
    }

    private void LateUpdate()
    {
        if (!isLocked || bones == null) return;
        if (model == null)
        {
            Unlock();
            return;
        }
        for (int i = 0; i < bones.Length; i++)
        {
            Transform t = bones[i];
            if (t == null) continue;
            t.localPosition = positions[i];
            t.localRotation = rotations[i];
            t.localScale = scales[i];
        }
    }
}
