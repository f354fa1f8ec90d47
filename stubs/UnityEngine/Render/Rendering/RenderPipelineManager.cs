// Stand-in for UnityEngine.Rendering.RenderPipelineManager and ScriptableRenderContext (Unity engine, not available here): no frame is rendered, so the events are never raised.
using System;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public struct ScriptableRenderContext
    {
    }
}
