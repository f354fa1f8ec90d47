// Stand-in for TriLibExporter's math helpers (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter
{
    public static class MathExtensions
    {
        /// <summary>True for a rotation with a NaN or infinite part, or of zero length.</summary>
        public static bool IsInvalid(this Quaternion rotation)
        {
            var parts = new[] { rotation.x, rotation.y, rotation.z, rotation.w };
            foreach (var part in parts)
            {
                if (float.IsNaN(part) || float.IsInfinity(part))
                {
                    return true;
                }
            }
            return rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w < 1e-12f;
        }

        /// <summary>Splits a TRS matrix into its translation, rotation and scale (a negative determinant flips X).</summary>
        public static void Decompose(this Matrix4x4 matrix, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            position = matrix.GetColumn(3);
            Vector3 x = matrix.GetColumn(0);
            Vector3 y = matrix.GetColumn(1);
            Vector3 z = matrix.GetColumn(2);
            scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f)
            {
                scale.x = -scale.x;
            }
            rotation = scale.y > 0f && scale.z > 0f ? Quaternion.LookRotation(z / scale.z, y / scale.y) : Quaternion.identity;
        }
    }
}
