// Stand-in for UnityEngine.Playables.PlayableBehaviour (Unity engine, not available here).
namespace UnityEngine.Playables
{
    /// <summary>
    /// Only three of Unity's callbacks exist here.
    /// </summary>
    public abstract class PlayableBehaviour
    {
        public virtual void OnPlayableCreate(Playable playable)
        {
        }

        public virtual void OnPlayableDestroy(Playable playable)
        {
        }

        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
        }
    }
}
