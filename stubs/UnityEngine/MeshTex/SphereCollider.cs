// Stand-in for UnityEngine.SphereCollider (Unity engine, not available here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// The sphere's radius is scaled by the largest absolute lossyScale axis, as in Unity, and rays
    /// are tested against it through RaySphere.
    /// </summary>
    public class SphereCollider : Collider
    {
        public SphereCollider()
        {
            radius = 0.5f;
        }

        public Vector3 center { get; set; }

        public float radius { get; set; }

        public override Bounds bounds
        {
            get { return new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius)); }
        }

        Vector3 WorldCenter
        {
            get { return transform.TransformPoint(center); }
        }

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 c = WorldCenter;
            if (!RaySphere(ray, c, WorldRadius, maxDistance, out float t))
            {
                return false;
            }
            Vector3 p = ray.origin + ray.direction * t;
            hit = MakeHit(p, (p - c).normalized, t);
            return true;
        }
    }
}
