// Stand-in part of TriLibCore (TriLib, not available here): a material read from a model file.
using TriLibCore.Interfaces;

namespace TriLibCore
{
    internal class ModelMaterial : IMaterial
    {
        public string Name { get; set; }
        public bool UsesRoughnessSetup { get; set; }
    }
}
