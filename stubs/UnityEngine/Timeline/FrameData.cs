// Stand-in for UnityEngine.Playables.FrameData (Unity engine, not available here).
namespace UnityEngine.Playables
{
    public struct FrameData
    {
        public ulong frameId { get; internal set; }
        public float deltaTime { get; internal set; }
        public float weight { get; internal set; }
        public float effectiveSpeed { get; internal set; }
    }
}
