// Stand-in for UnityEngine.Networking.DownloadHandlerFile (Unity engine, not available here): writes the body straight to a file.
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>
    /// data and text fall back to the base here and give null, whereas Unity's DownloadHandlerFile
    /// throws NotSupportedException on raw data access.
    /// </summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream stream;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
        }

        public DownloadHandlerFile(string path, bool append) : this(path)
        {
            this.append = append;
        }

        readonly bool append;

        public bool removeFileOnAbort { get; set; }

        internal override void Begin(long contentLength)
        {
            base.Begin(contentLength);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        internal override void Receive(byte[] buffer, int count)
        {
            stream.Write(buffer, 0, count);
            base.Receive(buffer, count);
        }

        internal override void Complete(bool aborted)
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
            if (aborted && removeFileOnAbort && File.Exists(path))
            {
                File.Delete(path);
            }
            base.Complete(aborted);
        }

        public override void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
