// Stand-in for TriLibExporter.RightHandToLeftHandConverter (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>Mirrors on X between Unity's left-handed axes and FBX's right-handed ones (its own inverse).</summary>
    public static class RightHandToLeftHandConverter
    {
        public static Vector3 ConvertVector(Vector3 vector)
        {
            return new Vector3(-vector.x, vector.y, vector.z);
        }

        public static Quaternion ConvertRotation(Quaternion rotation)
        {
            return new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
        }
    }
}
