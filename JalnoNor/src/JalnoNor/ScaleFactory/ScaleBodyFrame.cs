/*
 * Builds a body frame from a bounds box. The longest extent picks the axis among world x, z and y.
 * up is a world direction made perpendicular to that axis, side is axis × up, and radius is the
 * mean of the two shorter half-extents. Without bounds, the frame keeps its default vectors, valid
 * stays false, and radius equals tileWorld.
 */
using UnityEngine;

namespace JalnoNor.ScaleFactory
{

    public class ScaleBodyFrame
    {
        public bool valid = false;
        public Vector3 center = Vector3.zero;
        public Vector3 axis = Vector3.forward;
        public Vector3 up = Vector3.up;
        public Vector3 side = Vector3.right;
        public float radius = 1f;
        public double tileWorld = 1.0;

        public static ScaleBodyFrame FromBounds(bool haveBounds, Bounds b, double tileWorld)
        {
            var f = new ScaleBodyFrame();
            // A tileWorld of 1e-6 or less is replaced by 1.0.
            f.tileWorld = tileWorld > 1e-6 ? tileWorld : 1.0;
            if (!haveBounds)
            {

                f.radius = (float)f.tileWorld;
                f.side = Vector3.Cross(f.axis, f.up).normalized;
                return f;
            }

            f.valid = true;
            f.center = b.center;
            Vector3 e = b.extents;
            float otherPair;
            // Ties favour x, then z; for example, extents (2, 1, 3) pick the z axis with radius (2
            // + 1) / 2 = 1.5.
            if (e.x >= e.y && e.x >= e.z)
            {

                f.axis = Vector3.right;
                otherPair = 0.5f * (e.y + e.z);
            }
            else if (e.z >= e.y)
            {

                f.axis = Vector3.forward;
                otherPair = 0.5f * (e.x + e.y);
            }
            else
            {

                f.axis = Vector3.up;
                otherPair = 0.5f * (e.x + e.z);
            }

            // Picks a reference direction that is far from parallel to the axis, so removing its
            // axis component below cannot leave a near-zero vector.
            Vector3 world = Mathf.Abs(Vector3.Dot(f.axis, Vector3.up)) > 0.9f
                            ? Vector3.forward : Vector3.up;
            Vector3 u = (world - f.axis * Vector3.Dot(world, f.axis)).normalized;
            f.up = u;
            f.side = Vector3.Cross(f.axis, f.up).normalized;
            // The 1e-4 floor keeps a flat box from giving a zero radius.
            f.radius = Mathf.Max(1e-4f, otherPair);
            return f;
        }
    }
}
