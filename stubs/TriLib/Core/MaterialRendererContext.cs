// Stand-in for TriLibCore.MaterialRendererContext (TriLib, not available here).
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>One renderer slot that uses an imported material.</summary>
    public class MaterialRendererContext
    {
        public AssetLoaderContext Context;
        public Renderer Renderer;
        public int GeometryIndex;
        public IMaterial Material;
    }
}
