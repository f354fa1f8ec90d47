// Stand-in for TriLibExporter.AxisUtils (TriLib's exporter, not available here).
using UnityEngine;

namespace TriLibExporter
{
    public static class AxisUtils
    {
        /// <summary>Mirrors a left-handed (Unity) pose on X into a right-handed one, and back.</summary>
        public static void ConvertHandiness(ref Vector3 position, ref Quaternion rotation)
        {
            position = new Vector3(-position.x, position.y, position.z);
            rotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
        }

        /// <summary>The Z byte of a unit normal from its X and Y bytes (0..255 meaning -1..1).</summary>
        public static byte ReconstructZ(byte x, byte y)
        {
            var nx = x / 255f * 2f - 1f;
            var ny = y / 255f * 2f - 1f;
            var nz = Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny));
            return (byte)Mathf.Clamp(Mathf.RoundToInt((nz + 1f) * 0.5f * 255f), 0, 255);
        }
    }
}
