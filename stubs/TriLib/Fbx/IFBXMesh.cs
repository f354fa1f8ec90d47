// Stand-in for TriLibCore.Fbx.IFBXMesh (TriLib FBX reader, not available here).
using TriLibCore.Interfaces;

namespace TriLibCore.Fbx
{
    public interface IFBXMesh : IGeometryGroup
    {
    }
}
