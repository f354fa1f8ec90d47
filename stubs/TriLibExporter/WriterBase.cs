// Stand-in for TriLibExporter.WriterBase (TriLib's exporter, not available here).
using System.IO;

namespace TriLibExporter
{
    /// <summary>A file format writer: writes the context's scene to its file or stream.</summary>
    public abstract class WriterBase
    {
        public virtual void SaveToStream(AssetWriterContext assetWriterContext)
        {
            if (string.IsNullOrEmpty(assetWriterContext.FileDirectory) && !string.IsNullOrEmpty(assetWriterContext.FilePath))
            {
                assetWriterContext.FileDirectory = Path.GetDirectoryName(assetWriterContext.FilePath);
            }
        }
    }
}
