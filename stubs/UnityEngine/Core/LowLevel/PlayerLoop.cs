// Stand-in for UnityEngine.LowLevel.PlayerLoop (Unity engine, not available here): the project names the namespace only;
// the loop itself is PlayerLoopHost.
namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
    }
}
