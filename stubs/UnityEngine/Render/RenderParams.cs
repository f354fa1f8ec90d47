// Stand-in for UnityEngine.RenderParams (Unity engine, not available here): the settings of a Graphics.RenderMesh call.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            matProps = null;
            camera = null;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Bounds worldBounds { get; set; }
    }
}
