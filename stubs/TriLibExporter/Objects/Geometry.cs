// Stand-in for TriLibExporter.Objects.Geometry (TriLib's exporter, not available here).
namespace TriLibExporter.Objects
{
    /// <summary>One submesh: triangle indices, or polygons with PolygonSizes giving each one's corner count.</summary>
    public class Geometry : ObjectBase
    {
        public int[] Triangles;
        public int[] PolygonSizes;
        /// <summary>True once the winding was reversed for a mirrored parent.</summary>
        public bool Reversed;

        public Geometry(AssetWriterContext assetWriterContext) : base(assetWriterContext, null)
        {
        }
    }
}
