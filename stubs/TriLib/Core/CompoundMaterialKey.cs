// Stand-in for TriLibCore.CompoundMaterialKey (TriLib, not available here).
using TriLibCore.General;
using TriLibCore.Interfaces;

namespace TriLibCore
{
    public struct CompoundMaterialKey
    {
        public IMaterial Material;
        public TextureType TextureType;

        public CompoundMaterialKey(IMaterial material, TextureType textureType)
        {
            Material = material;
            TextureType = textureType;
        }
    }
}
