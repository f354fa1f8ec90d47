// Stand-in for UnityEngine.CapsuleCollider (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public CapsuleCollider()
        {
            radius = 0.5f;
            height = 2f;
            direction = 1;
        }

        public Vector3 center { get; set; }

        public float radius { get; set; }

        public float height { get; set; }

        // 0, 1 and 2 are the local X, Y and Z axes.
        public int direction { get; set; }

        public override Bounds bounds
        {
            get
            {
                Shape(out Vector3 a, out Vector3 b, out float r);
                Bounds box = new Bounds();
                box.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
                return box;
            }
        }

        // The capsule in world space: the segment between the cap centres and the radius.
        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            int ax = Math.Max(0, Math.Min(2, direction));
            float radialScale = ax == 0 ? Math.Max(s.y, s.z) : ax == 1 ? Math.Max(s.x, s.z) : Math.Max(s.x, s.y);
            r = radius * radialScale;
            float half = Math.Max(0f, height * 0.5f * s[ax] - r);
            Vector3 axis = Vector3.zero;
            axis[ax] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 worldAxis = transform.TransformDirection(axis).normalized;
            a = c - worldAxis * half;
            b = c + worldAxis * half;
        }

        internal override bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Shape(out Vector3 a, out Vector3 b, out float r);
            Vector3 o = ray.origin, d = ray.direction;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            Vector3 axis = len > 1e-12f ? ab / len : Vector3.up;
            float along = Vector3.Dot(o - a, axis);
            Vector3 nearest = a + axis * Mathf.Clamp(along, 0f, len);
            if ((o - nearest).sqrMagnitude <= r * r)
            {
                return false;
            }
            float best = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            Vector3 oa = o - a;
            Vector3 dp = d - axis * Vector3.Dot(d, axis);
            Vector3 op = oa - axis * Vector3.Dot(oa, axis);
            float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
            float disc = qb * qb - qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float t = (-qb - (float)Math.Sqrt(disc)) / qa;
                float h = Vector3.Dot(oa + d * t, axis);
                if (t >= 0f && h >= 0f && h <= len)
                {
                    best = t;
                    Vector3 p = o + d * t;
                    normal = (p - (a + axis * h)).normalized;
                }
            }
            foreach (Vector3 cap in new[] { a, b })
            {
                if (RaySphere(ray, cap, r, maxDistance, out float t) && t < best)
                {
                    best = t;
                    normal = (o + d * t - cap).normalized;
                }
            }
            if (best > maxDistance)
            {
                return false;
            }
            hit = MakeHit(o + d * best, normal, best);
            return true;
        }
    }
}
