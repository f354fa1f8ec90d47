// Stand-in for UnityEngine.Networking.DownloadHandler (Unity engine, not available here).
using System;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Dispose frees nothing in this stub, unlike Unity, which releases the handler's native
    /// object.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        internal long expectedLength = -1;
        internal long receivedLength;
        internal Encoding encoding;

        internal bool isDone;
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData()
        {
            return null;
        }

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : (encoding ?? Encoding.UTF8).GetString(bytes);
        }

        internal virtual void Begin(long contentLength)
        {
            expectedLength = contentLength;
        }

        internal virtual void Receive(byte[] buffer, int count)
        {
            receivedLength += count;
        }

        internal virtual void Complete(bool aborted)
        {
            isDone = true;
        }

        internal float Progress()
        {
            if (isDone)
            {
                return 1f;
            }
            return expectedLength > 0 ? Math.Min(1f, (float)receivedLength / expectedLength) : 0f;
        }

        public virtual void Dispose()
        {
        }
    }
}
