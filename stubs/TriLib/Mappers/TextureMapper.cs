// Stand-in for TriLibCore.Mappers.TextureMapper (TriLib, not available here).
using UnityEngine;

namespace TriLibCore.Mappers
{
    /// <summary>Finds the data of a texture the model names; the loader asks each mapper in turn.</summary>
    public class TextureMapper : ScriptableObject
    {
        /// <summary>Mappers with a lower order are asked first.</summary>
        public int CheckingOrder;

        public virtual void Map(TextureLoadingContext textureLoadingContext)
        {
        }
    }
}
