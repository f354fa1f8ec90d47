// Stand-in for the Stream.Write(byte[]) form TriLib's exporter calls (not available on .NET Framework).
using System.IO;

namespace TriLibExporter
{
    public static class StreamExtensions
    {
        public static void Write(this Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }
    }
}
