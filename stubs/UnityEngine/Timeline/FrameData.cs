// Stand-in for UnityEngine.Playables.FrameData (Unity engine, not available here).
namespace UnityEngine.Playables
{
    public struct FrameData
    {
    }
}
