// Stand-in for UnityEngine.GeometryUtility (Unity engine, not available here).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            return CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        }

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0);
            Vector4 r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2);
            Vector4 r3 = worldToProjectionMatrix.GetRow(3);
            return new[]
            {
                ToPlane(r3 + r0),
                ToPlane(r3 - r0),
                ToPlane(r3 + r1),
                ToPlane(r3 - r1),
                ToPlane(r3 + r2),
                ToPlane(r3 - r2)
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                Vector3 v = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
                if (Vector3.Dot(n, v) + p.distance < 0f)
                {
                    return false;
                }
            }
            return true;
        }

        private static Plane ToPlane(Vector4 v)
        {
            Vector3 n = new Vector3(v.x, v.y, v.z);
            float mag = n.magnitude;
            return new Plane(n / mag, v.w / mag);
        }
    }
}
