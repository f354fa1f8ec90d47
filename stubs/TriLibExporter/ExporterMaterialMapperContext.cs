// Stand-in for TriLibExporter.ExporterMaterialMapperContext (TriLib's exporter, not available here).
using TriLibExporter.Objects;

namespace TriLibExporter
{
    /// <summary>One material slot of a renderer being handed to a material mapper.</summary>
    public class ExporterMaterialMapperContext
    {
        public AssetWriterContext AssetWriterContext;
        public UnityEngine.Material UnityMaterial;
        public MaterialGroup MaterialGroup;
        public int Index;
    }
}
