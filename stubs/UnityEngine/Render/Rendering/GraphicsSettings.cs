// Stand-in for UnityEngine.Rendering.GraphicsSettings and RenderPipelineAsset (Unity engine, not available here): no pipeline asset is set up, as in the built-in pipeline.
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }
}
