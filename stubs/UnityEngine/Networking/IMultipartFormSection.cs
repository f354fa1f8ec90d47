// Stand-in for UnityEngine.Networking.IMultipartFormSection (Unity engine, not available here).
namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }
}
