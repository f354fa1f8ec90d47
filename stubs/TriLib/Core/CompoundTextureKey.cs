// Stand-in for TriLibCore.CompoundTextureKey (TriLib, not available here).
using TriLibCore.General;
using TriLibCore.Interfaces;

namespace TriLibCore
{
    public struct CompoundTextureKey
    {
        public ITexture Texture;
        public TextureType TextureType;

        public CompoundTextureKey(ITexture texture, TextureType textureType)
        {
            Texture = texture;
            TextureType = textureType;
        }
    }
}
