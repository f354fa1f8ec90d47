// Stand-in for UnityEngine.CanvasRenderer (Unity engine, not available here): draws nothing.
namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
    }
}
