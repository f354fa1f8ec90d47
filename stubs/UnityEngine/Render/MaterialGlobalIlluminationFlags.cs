// Stand-in for UnityEngine.MaterialGlobalIlluminationFlags (Unity engine, not available here).
namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = 3,
        EmissiveIsBlack = 4
    }
}
