// Stand-in for XDPaint.Tools.Raycast.RaycastMeshData (XDPaint package, not available here): the mesh data kept for raycasting one painted object.
using UnityEngine;

namespace XDPaint.Tools.Raycast
{
    public class RaycastMeshData
    {
        public PaintManager Owner;
        public Transform Transform;
        public Mesh Mesh;
        public Vector3[] Vertices;
        public Vector2[] UVs;
        public int[] Triangles;

        public void SetVertices(Mesh mesh)
        {
            Mesh = mesh;
            Vertices = mesh.vertices;
            Triangles = mesh.triangles;
        }

        public void SetUVs(Mesh mesh)
        {
            Mesh = mesh;
            UVs = mesh.uv;
        }
    }
}
