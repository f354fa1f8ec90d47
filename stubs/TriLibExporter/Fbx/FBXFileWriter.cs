// Stand-in for TriLibExporter.Fbx.Writer.FBXFileWriter (TriLib's exporter, not available here).
using System;
using System.IO;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>Writes a document of FBXNode to the context's file (or its ExternalDataMapper stream).</summary>
    public abstract class FBXFileWriter
    {
        public const int Version = 7400;

        protected readonly AssetWriterContext Context;
        protected readonly Stream Stream;

        protected FBXFileWriter(AssetWriterContext assetWriterContext)
        {
            Context = assetWriterContext;
            Stream = assetWriterContext.Stream ?? new FileStream(assetWriterContext.FilePath, FileMode.Create, FileAccess.Write);
        }

        public abstract void WriteDocumentHeader();

        protected abstract void WriteDocument(FBXNode document, DateTime dateTime);

        /// <summary>Writes every node of the document and ends the file.</summary>
        public void Close(FBXNode document, DateTime dateTime)
        {
            WriteDocument(document, dateTime);
            Stream.Flush();
            if (Context.Options == null || Context.Options.CloseStream)
            {
                Stream.Dispose();
            }
        }
    }
}
