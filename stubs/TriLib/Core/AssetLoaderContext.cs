// Stand-in for TriLibCore.AssetLoaderContext (TriLib, not available here).
using System.Collections.Generic;
using TriLibCore.General;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>Everything one model load knows and produced.</summary>
    public class AssetLoaderContext
    {
        public string Filename;
        public string BasePath;
        public string FileExtension;
        public AssetLoaderOptions Options;
        public object CustomData;
        public GameObject WrapperGameObject;
        public GameObject RootGameObject;
        public IRootModel RootModel;
        public Dictionary<IMaterial, List<MaterialRendererContext>> MaterialRenderers = new Dictionary<IMaterial, List<MaterialRendererContext>>();
        public Dictionary<ITexture, TextureLoadingContext> LoadedTextures = new Dictionary<ITexture, TextureLoadingContext>();
        public Dictionary<CompoundTextureKey, TextureLoadingContext> LoadedCompoundTextures = new Dictionary<CompoundTextureKey, TextureLoadingContext>();
        public Dictionary<CompoundMaterialKey, TextureLoadingContext> MaterialTextures = new Dictionary<CompoundMaterialKey, TextureLoadingContext>();
        public Dictionary<IModel, GameObject> GameObjects = new Dictionary<IModel, GameObject>();

        /// <summary>The texture loaded for a material's slot of this type, if any.</summary>
        public bool TryGetMaterialTexture(IMaterial material, TextureType textureType, out Texture texture)
        {
            texture = null;
            if (material != null && MaterialTextures.TryGetValue(new CompoundMaterialKey(material, textureType), out var loaded))
            {
                texture = loaded.UnityTexture;
            }
            return texture != null;
        }
    }
}
