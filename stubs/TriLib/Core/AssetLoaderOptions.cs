// Stand-in for TriLibCore.AssetLoaderOptions (TriLib, not available here).
using TriLibCore.General;
using TriLibCore.Mappers;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>How a model is loaded.</summary>
    public class AssetLoaderOptions : ScriptableObject
    {
        public bool ImportMeshes = true;
        public bool ImportMaterials = true;
        public bool ImportTextures = true;
        public bool LoadDisplacementTextures;
        public bool LoadTexturesAtOnce = true;
        public bool SearchTexturesRecursively = true;
        public bool GenerateColliders;
        public bool ConvexColliders;
        public bool ReadEnabled;
        /// <summary>Keeps the file's own points apart when faces are merged into one mesh.</summary>
        public bool MergeKeepsSourcePoints;
        public float ScaleFactor = 1f;
        public AlphaMaterialMode AlphaMaterialMode = AlphaMaterialMode.CutoutAndTransparent;
        public AnimationType AnimationType = AnimationType.Generic;
        public TextureMapper[] TextureMappers;
    }
}
