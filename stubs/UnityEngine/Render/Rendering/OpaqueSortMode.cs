// Stand-in for UnityEngine.Rendering.OpaqueSortMode (Unity engine, not available here).
namespace UnityEngine.Rendering
{
    public enum OpaqueSortMode
    {
        Default,
        FrontToBack,
        NoDistanceSort
    }
}
