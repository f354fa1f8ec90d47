using UnityEngine;

/// <summary>
/// Marks an animation root whose clips were built in place (for example a converted rig), so
/// AnimationRootMotionLock leaves its bones where the clip puts them.
/// </summary>
public class AnimationRootMotionLockSkip : MonoBehaviour
{
}
