// Stand-in for UnityEngine.Animator and RuntimeAnimatorController (Unity engine, not available here): the controller's clips are kept;
// there is no state machine to run.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public bool applyRootMotion { get; set; }

        public float speed { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
