// Stand-in for UnityEngine.Rendering.AmbientMode and DefaultReflectionMode (Unity engine, not available here).
namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }

    public enum DefaultReflectionMode
    {
        Skybox,
        Custom
    }
}
