// Stand-in for UnityEngine.Networking.MultipartFormFileSection (Unity engine, not available here).
namespace UnityEngine.Networking
{
    public class MultipartFormFileSection : IMultipartFormSection
    {
        /// <summary>
        /// Null or empty data is accepted here, while Unity throws ArgumentException for it.
        /// </summary>
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = string.IsNullOrEmpty(name) ? "file" : name;
            sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
