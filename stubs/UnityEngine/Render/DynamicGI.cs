// Stand-in for UnityEngine.DynamicGI (Unity engine, not available here): there is no global illumination to update.
namespace UnityEngine
{
    public static class DynamicGI
    {
        public static void UpdateEnvironment()
        {
        }
    }
}
