// Stand-in for UnityEngine.Networking.MultipartFormDataSection (Unity engine, not available here).
using System.Text;

namespace UnityEngine.Networking
{
    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data ?? "");
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }
}
