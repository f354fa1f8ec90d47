// Stand-in for UnityEngine.HorizontalWrapMode and VerticalWrapMode (Unity engine, not available here).
namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }
}
