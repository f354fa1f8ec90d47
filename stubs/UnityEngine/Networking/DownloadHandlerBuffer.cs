// Stand-in for UnityEngine.Networking.DownloadHandlerBuffer (Unity engine, not available here).
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();

        protected override byte[] GetData()
        {
            lock (buffer)
            {
                return buffer.ToArray();
            }
        }

        internal override void Receive(byte[] chunk, int count)
        {
            lock (buffer)
            {
                buffer.Write(chunk, 0, count);
            }
            base.Receive(chunk, count);
        }
    }
}
