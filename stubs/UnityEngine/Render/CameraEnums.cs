// Stand-in for the Camera enums CameraClearFlags, DepthTextureMode, RenderingPath, TransparencySortMode, OpaqueSortMode (Unity engine, not available here).
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3
    }

    public enum TransparencySortMode
    {
        Default,
        Perspective,
        Orthographic,
        CustomAxis
    }
}
