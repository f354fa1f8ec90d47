// Stand-in for TriLibCore.Interfaces.ITexture (TriLib, not available here).
using System.IO;

namespace TriLibCore.Interfaces
{
    public interface ITexture : IObject
    {
        /// <summary>The file name as the model names it.</summary>
        string Filename { get; set; }
        /// <summary>The file found for Filename, or null.</summary>
        string ResolvedFilename { get; set; }
        /// <summary>Embedded image bytes, or null.</summary>
        Stream DataStream { get; set; }
    }
}
