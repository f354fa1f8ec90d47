// Stand-in for XDPaint.Controllers.RaycastController (XDPaint package, not available here): keeps the mesh data of each painted object; the product's refresh calls replace it when a mesh changes.
using System.Collections.Generic;
using UnityEngine;
using XDPaint.Tools.Raycast;
using XDPaint.Utils;

namespace XDPaint.Controllers
{
    /// <summary>
    /// Unlike the XDPaint RaycastController, which casts rays against the registered meshes, this
    /// stub only stores vertex and UV data for each PaintManager and has no raycast method.
    /// </summary>
    public class RaycastController : Singleton<RaycastController>
    {
        private readonly List<RaycastMeshData> meshes = new List<RaycastMeshData>();

        public void AddMesh(PaintManager paintManager, Transform transform, Mesh mesh)
        {
            RemoveMesh(paintManager);
            if (paintManager == null || transform == null || mesh == null)
            {
                return;
            }
            var data = new RaycastMeshData { Owner = paintManager, Transform = transform };
            data.SetVertices(mesh);
            data.SetUVs(mesh);
            meshes.Add(data);
        }

        public void RemoveMesh(PaintManager paintManager)
        {
            meshes.RemoveAll(m => m.Owner == paintManager);
        }

        public int JalnoNorRefreshVertices(Transform transform, Mesh mesh)
        {
            int count = 0;
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].Transform == transform && mesh != null)
                {
                    meshes[i].SetVertices(mesh);
                    count++;
                }
            }
            return count;
        }

        public int JalnoNorRefreshUVs(Transform transform, Mesh mesh)
        {
            int count = 0;
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].Transform == transform && mesh != null)
                {
                    meshes[i].SetUVs(mesh);
                    count++;
                }
            }
            return count;
        }
    }
}
