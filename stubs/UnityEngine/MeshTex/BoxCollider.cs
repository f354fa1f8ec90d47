// Stand-in for UnityEngine.BoxCollider (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public BoxCollider()
        {
            size = Vector3.one;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public override Bounds bounds
        {
            get { return WorldBounds(center - size * 0.5f, center + size * 0.5f); }
        }

        // The ray is taken into the box's space with its direction unnormalised, so the ray parameter stays the world distance.
        internal override bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-20f)
                {
                    if (o[a] < min[a] || o[a] > max[a])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[a] - o[a]) / d[a], t2 = (max[a] - o[a]) / d[a];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tNear)
                {
                    tNear = t1;
                    axis = a;
                    sign = s;
                }
                tFar = Math.Min(tFar, t2);
            }
            if (axis < 0 || tNear > tFar || tNear < 0f || tNear > maxDistance)
            {
                return false;
            }
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            Vector3 worldNormal = toLocal.transpose.MultiplyVector(n).normalized;
            hit = MakeHit(ray.origin + ray.direction * tNear, worldNormal, tNear);
            return true;
        }
    }
}
