// Stand-in for TriLibExporter.Objects.BlendShape (TriLib's exporter, not available here).
namespace TriLibExporter.Objects
{
    /// <summary>A mesh blend shape and its frames.</summary>
    public class BlendShape : ObjectBase
    {
        public BlendShapeKey[] Keys;

        public BlendShape(AssetWriterContext assetWriterContext, string name, int frameCount) : base(assetWriterContext, name)
        {
            Keys = new BlendShapeKey[frameCount];
        }
    }
}
