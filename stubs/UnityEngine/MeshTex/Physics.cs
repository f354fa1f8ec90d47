// Stand-in for UnityEngine.Physics (Unity engine, not available here): scene queries are computed against the colliders' real shapes; there is no simulation.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        internal static readonly List<Collider> colliders = new List<Collider>();

        static Physics()
        {
            queriesHitTriggers = true;
            autoSyncTransforms = true;
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static Vector3 gravity { get; set; }

        // Queries read the transforms directly, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        // Colliders are prepared when their mesh is assigned, so an early bake has nothing left to do.
        public static void BakeMesh(int meshID, bool convex)
        {
        }

        /// <summary>
        /// The cooking options are ignored here as well, while Unity uses them when it cooks the
        /// mesh.
        /// </summary>
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions)
        {
        }

        /// <summary>
        /// The cooking options are ignored here too, while Unity uses them when it cooks the mesh.
        /// </summary>
        public static void BakeMesh(EntityId meshID, bool convex, MeshColliderCookingOptions cookingOptions)
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            if (direction.sqrMagnitude < 1e-20f)
            {
                return false;
            }
            Ray ray = new Ray(origin, direction.normalized);
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.RaycastShape(ray, best, out RaycastHit hit) && hit.distance <= best)
                {
                    best = hit.distance;
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out RaycastHit hit, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        // One hit per collider (its nearest), in no particular order, as Unity documents.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-20f)
            {
                return hits.ToArray();
            }
            Ray ray = new Ray(origin, direction.normalized);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.RaycastShape(ray, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(all.Length, results.Length);
            System.Array.Copy(all, results, n);
            return n;
        }

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> result = new List<Collider>();
            for (int i = colliders.Count - 1; i >= 0; i--)
            {
                Collider c = colliders[i];
                if (c == null)
                {
                    colliders.RemoveAt(i);
                    continue;
                }
                if (!c.IsQueryable || (c.isTrigger && !hitTriggers) || ((1 << c.gameObject.layer) & layerMask) == 0)
                {
                    continue;
                }
                result.Add(c);
            }
            result.Reverse();
            return result;
        }
    }
}
