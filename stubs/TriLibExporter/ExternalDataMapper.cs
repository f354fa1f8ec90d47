// Stand-in for TriLibExporter.ExternalDataMapper (TriLib's exporter, not available here).
using System.IO;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>Gives the stream a file written beside the model goes to; null writes the file itself.</summary>
    public class ExternalDataMapper : ScriptableObject
    {
        public virtual Stream Map(AssetWriterContext assetWriterContext, string path)
        {
            return null;
        }
    }
}
