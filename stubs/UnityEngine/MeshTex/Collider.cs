// Stand-in for UnityEngine.Collider (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool colliderEnabled = true;

        public bool enabled
        {
            get { return colliderEnabled; }
            set { colliderEnabled = value; }
        }

        public bool isTrigger { get; set; }

        public float contactOffset { get; set; }

        public virtual Bounds bounds
        {
            get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = ray.direction;
            if (!IsQueryable || d.sqrMagnitude < 1e-20f)
            {
                return false;
            }
            return RaycastShape(new Ray(ray.origin, d.normalized), maxDistance, out hitInfo);
        }

        internal bool IsQueryable
        {
            get { return colliderEnabled && gameObject != null && gameObject.activeInHierarchy; }
        }

        // The nearest hit of a ray (unit direction) with this collider's shape within maxDistance.
        internal virtual bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        internal override void Attached()
        {
            base.Attached();
            Physics.colliders.Add(this);
        }

        internal override void Detach()
        {
            Physics.colliders.Remove(this);
            base.Detach();
        }

        internal RaycastHit MakeHit(Vector3 point, Vector3 normal, float distance)
        {
            return new RaycastHit
            {
                point = point,
                normal = normal,
                distance = distance,
                triangleIndex = -1,
                collider = this
            };
        }

        // The world box around points given in this collider's local space.
        internal Bounds WorldBounds(Vector3 localMin, Vector3 localMax)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? localMin.x : localMax.x, (i & 2) == 0 ? localMin.y : localMax.y, (i & 4) == 0 ? localMin.z : localMax.z);
                Vector3 w = m.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        // Ray and sphere; a ray starting inside reports no hit, as PhysX does.
        internal static bool RaySphere(Ray ray, Vector3 center, float radius, float maxDistance, out float t)
        {
            t = 0f;
            Vector3 oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction);
            float c = Vector3.Dot(oc, oc) - radius * radius;
            if (c <= 0f)
            {
                return false;
            }
            float disc = b * b - c;
            if (disc < 0f)
            {
                return false;
            }
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f && t <= maxDistance;
        }
    }
}
