// Stand-in for UnityEngine.MeshRenderer (Unity engine, not available here): the renderer of the mesh in the MeshFilter beside it.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
            }
        }
    }
}
