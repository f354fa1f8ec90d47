using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.Skybox
{
    /// <summary>
    /// Cube-face and equirectangular (lat-long) panorama mapping. Faces are seen from inside the
    /// cube: Front looks along +Z, Right +X, Back -Z, Left -X, Up +Y, Down -Y; face u runs to the
    /// viewer's right and v upward. Panorama u is longitude (0.5 at +Z, increasing towards +X),
    /// v is latitude (0 straight down, 1 straight up).
    /// </summary>
    public static class CubePano
    {
        public static Vector3 FaceUVToDirection(CubeFace face, float u, float v)
        {
            float a = u * 2f - 1f;
            float b = v * 2f - 1f;
            Vector3 forward, right, up;
            switch (face)
            {
                case CubeFace.Back: forward = Vector3.back; right = Vector3.left; up = Vector3.up; break;
                case CubeFace.Right: forward = Vector3.right; right = Vector3.back; up = Vector3.up; break;
                case CubeFace.Left: forward = Vector3.left; right = Vector3.forward; up = Vector3.up; break;
                case CubeFace.Up: forward = Vector3.up; right = Vector3.right; up = Vector3.back; break;
                case CubeFace.Down: forward = Vector3.down; right = Vector3.right; up = Vector3.forward; break;
                default: forward = Vector3.forward; right = Vector3.right; up = Vector3.up; break;
            }
            return (forward + right * a + up * b).normalized;
        }

        public static Vector2 DirectionToPanoUV(Vector3 dir)
        {
            dir.Normalize();
            float lon = Mathf.Atan2(dir.x, dir.z);
            float lat = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f));
            return new Vector2(0.5f + lon / (2f * Mathf.PI), 0.5f + lat / Mathf.PI);
        }

        public static Vector3 PanoUVToDirection(Vector2 uv)
        {
            float lon = (uv.x - 0.5f) * 2f * Mathf.PI;
            float lat = (uv.y - 0.5f) * Mathf.PI;
            float c = Mathf.Cos(lat);
            return new Vector3(Mathf.Sin(lon) * c, Mathf.Sin(lat), Mathf.Cos(lon) * c);
        }
    }
}
