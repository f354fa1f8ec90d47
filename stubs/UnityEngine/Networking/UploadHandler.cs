// Stand-in for UnityEngine.Networking.UploadHandler and UploadHandlerRaw (Unity engine, not available here).
namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] payload;

        public string contentType { get; set; } = "application/octet-stream";
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }
}
