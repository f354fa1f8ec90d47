// Stand-in for UnityEngine.Networking.UploadHandler and UploadHandlerRaw (Unity engine, not available here).
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;

        public byte[] data => payload;
        public string contentType { get; set; } = "application/octet-stream";
        public float progress { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }
}
