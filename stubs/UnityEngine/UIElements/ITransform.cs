// Stand-in for UnityEngine.UIElements.ITransform (Unity UI Toolkit, not available here).
namespace UnityEngine.UIElements
{
    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }
}
