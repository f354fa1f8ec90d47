// Stand-in for UnityEngine.AnimationState (Unity engine, not available here): one clip's playback state in an Animation.
namespace UnityEngine
{
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
            wrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; private set; }

        public string name { get; set; }

        public bool enabled { get; set; }

        public float time { get; set; }

        public float speed { get; set; } = 1f;

        public float weight { get; set; } = 1f;

        public WrapMode wrapMode { get; set; }

        public float length
        {
            get { return clip.length; }
        }
    }
}
