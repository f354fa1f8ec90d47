// Stand-in for UnityEngine.Networking.UnityWebRequestAsyncOperation (Unity engine, not available here).
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }
}
