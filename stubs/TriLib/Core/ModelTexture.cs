// Stand-in part of TriLibCore (TriLib, not available here): a texture a model file refers to.
using System.IO;
using TriLibCore.Interfaces;

namespace TriLibCore
{
    internal class ModelTexture : ITexture
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string ResolvedFilename { get; set; }
        public Stream DataStream { get; set; }
    }
}
