// Stand-in for UnityEngine.GUILayoutOption (Unity engine, not available here).
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }

        internal readonly string kind;
        internal readonly float value;
    }
}
