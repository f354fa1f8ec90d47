/*
 * Picks objects under a world ray on the CPU, without colliders. PickClosest and CollectHits walk
 * the renderers, skipping null, disabled, inactive or layer-masked ones; renderers carrying a
 * GaussianSplatRenderer go to IntersectRaySplat, the rest pass a world-bounds prefilter and then
 * IntersectRayRenderer. That runs per-triangle Möller–Trumbore tests in mesh local space, or falls
 * back to the bounds entry point for non-readable or statically batched meshes. Splat hits are
 * approximate: they land on the nearest chunk box or the asset bounds, with a normal facing back
 * along the ray. An optional separate splat array is tested the same way afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using GaussianSplattingTorsavan.Runtime;

namespace GameViewEditor
{
    /// <summary>
    /// CPU ray → triangle tests for Game View scene picking. Intersects world rays against mesh
    /// triangles (or uses the renderer bounds as a fallback when a mesh is not readable).
    /// </summary>
    public static class MeshRaycast
    {
        /// <summary>
        /// Result of a pick; distance is measured along the world ray from its origin.
        /// </summary>
        public struct Hit
        {
            public GameObject gameObject;
            public Renderer renderer;
            public Vector3 point;
            public Vector3 normal;
            public float distance;
        }

        /// <summary>
        /// Tests every triangle in local space and keeps the nearest positive hit; returns false
        /// for null, empty or non-readable meshes and when the transformed bounds are missed.
        /// </summary>
        public static bool IntersectRayMesh(Ray ray, Mesh mesh, Matrix4x4 localToWorld, out RaycastHit hit)
        {
            hit = default;
            if (mesh == null || mesh.vertexCount == 0 || !mesh.isReadable) return false;

            var wb = TransformBounds(mesh.bounds, localToWorld);
            if (!wb.IntersectRay(ray)) return false;

            // These property reads copy the vertex and index arrays on every call, so cost grows
            // with mesh size even for a single ray.
            var vertices = mesh.vertices;
            var indices = mesh.triangles;
            if (indices == null || indices.Length == 0) return false;

            // Moving the ray into local space avoids transforming each vertex; since the local
            // direction is renormalized, t is a local distance and cannot be compared with world
            // distances.
            var worldToLocal = localToWorld.inverse;
            Vector3 rayOrigin = worldToLocal.MultiplyPoint3x4(ray.origin);
            Vector3 rayDir = worldToLocal.MultiplyVector(ray.direction).normalized;

            float bestT = float.PositiveInfinity;
            Vector3 bestNormal = Vector3.up;
            Vector3 bestLocal = Vector3.zero;
            bool any = false;

            for (int i = 0; i < indices.Length; i += 3)
            {
                var v0 = vertices[indices[i]];
                var v1 = vertices[indices[i + 1]];
                var v2 = vertices[indices[i + 2]];
                if (MollerTrumbore(rayOrigin, rayDir, v0, v1, v2, out float t, out var n))
                {
                    if (t > 0f && t < bestT)
                    {
                        bestT = t;
                        bestNormal = n;
                        bestLocal = rayOrigin + rayDir * t;
                        any = true;
                    }
                }
            }

            if (!any) return false;

            var worldPoint = localToWorld.MultiplyPoint3x4(bestLocal);
            hit.point = worldPoint;
            hit.normal = localToWorld.MultiplyVector(bestNormal).normalized;
            // World distance is recomputed by projecting the hit point onto the world direction,
            // so scaled transforms still yield comparable distances.
            hit.distance = Vector3.Dot(worldPoint - ray.origin, ray.direction.normalized);
            if (hit.distance < 0f) return false;
            return true;
        }

        /// <summary>
        /// For statically batched or non-readable meshes it always returns true, reporting the
        /// point where the ray enters the renderer's world bounds (boundsDist) with a normal facing
        /// back toward the ray origin.
        /// </summary>
        public static bool IntersectRayRenderer(Ray ray, Renderer r, Mesh mesh, float boundsDist, out RaycastHit hit)
        {
            if (!r.isPartOfStaticBatch && mesh.isReadable)
            {
                return IntersectRayMesh(ray, mesh, r.localToWorldMatrix, out hit);
            }

            hit = default;
            hit.distance = boundsDist;
            hit.point = ray.GetPoint(boundsDist);
            hit.normal = -ray.direction.normalized;
            return true;
        }

        /// <summary>
        /// Approximate splat pick done in the asset's local space: it finds where the ray first
        /// enters a chunk's box, or the overall bounds, rather than a splat surface.
        /// </summary>
        public static bool IntersectRaySplat(Ray ray, GaussianSplatRenderer gs, out RaycastHit hit)
        {
            hit = default;
            if (gs == null || !gs.isActiveAndEnabled || !gs.gameObject.activeInHierarchy) return false;
            if (gs.asset == null || !gs.asset.hasValidData) return false;

            var localToWorld = gs.transform.localToWorldMatrix;
            var worldToLocal = localToWorld.inverse;

            // Transform ray into object local space
            var localOrigin = worldToLocal.MultiplyPoint3x4(ray.origin);
            var localDir = worldToLocal.MultiplyVector(ray.direction);
            // A near-zero local direction means a degenerate transform; otherwise the direction is
            // normalized and distances below are local units.
            float scale = localDir.magnitude;
            if (scale < 1e-7f) return false;
            localDir /= scale;

            var localRay = new Ray(localOrigin, localDir);

            var boundsMin = gs.asset.boundsMin;
            var boundsMax = gs.asset.boundsMax;
            var boundsLocal = new Bounds();
            boundsLocal.SetMinMax(boundsMin, boundsMax);

            // An origin outside the bounds must hit them in front of it; an origin inside skips
            // this early rejection.
            if (!boundsLocal.Contains(localOrigin))
            {
                if (!boundsLocal.IntersectRay(localRay, out float boundsDist) || boundsDist < 0f)
                    return false;
            }

            float bestDist = float.PositiveInfinity;
            bool anyHit = false;

            // Try chunk-level intersection first
            var chunkBytes = gs.asset.chunkData != null ? gs.asset.chunkData.bytes : gs.asset.rawChunkData;
            // Bytes are read as 64-byte records; any trailing partial record is dropped by the
            // integer division, and six floats starting at byte 16 of each record give the min and
            // max on X, Y and Z in turn.
            if (chunkBytes != null && chunkBytes.Length >= 64)
            {
                int chunkCount = chunkBytes.Length / 64;
                for (int ci = 0; ci < chunkCount; ci++)
                {
                    int off = ci * 64 + 16;
                    float cMinX = System.BitConverter.ToSingle(chunkBytes, off);
                    float cMaxX = System.BitConverter.ToSingle(chunkBytes, off + 4);
                    float cMinY = System.BitConverter.ToSingle(chunkBytes, off + 8);
                    float cMaxY = System.BitConverter.ToSingle(chunkBytes, off + 12);
                    float cMinZ = System.BitConverter.ToSingle(chunkBytes, off + 16);
                    float cMaxZ = System.BitConverter.ToSingle(chunkBytes, off + 20);

                    float maxRange = Mathf.Max(cMaxX - cMinX, Mathf.Max(cMaxY - cMinY, cMaxZ - cMinZ));
                    // Chunks wider than 30 units on any axis are ignored and take no part in the
                    // hit.
                    if (maxRange > 30f) continue;

                    var cb = new Bounds();
                    cb.SetMinMax(new Vector3(cMinX, cMinY, cMinZ), new Vector3(cMaxX, cMaxY, cMaxZ));
                    // Expand grows each axis' size by 0.05, so borderline rays still register.
                    cb.Expand(0.05f);

                    // Near-zero or negative entry distances are skipped, so boxes at or behind the
                    // ray origin are not chosen.
                    if (!cb.IntersectRay(localRay, out float cDist) || cDist <= 0.001f) continue;
                    if (cDist < bestDist)
                    {
                        bestDist = cDist;
                        anyHit = true;
                    }
                }
            }

            // With no usable chunk, the asset bounds give the hit distance instead.
            if (!anyHit)
            {
                // Fallback: use overall bounds for the hit distance
                if (boundsLocal.IntersectRay(localRay, out float bDist) && bDist > 0.001f)
                {
                    bestDist = bDist;
                    anyHit = true;
                }
            }

            if (!anyHit) return false;

            // Ray hit point on bounds (local space)
            var localHit = localRay.GetPoint(bestDist);

            // Transform back to world space
            var worldPoint = localToWorld.MultiplyPoint3x4(localHit);
            // Converts to a world distance along the original ray, comparable with mesh hits.
            var worldDist = Vector3.Dot(worldPoint - ray.origin, ray.direction.normalized);
            if (worldDist <= 0f) return false;

            hit.point = worldPoint;
            hit.normal = -ray.direction.normalized;
            hit.distance = worldDist;
            return true;
        }

        /// <summary>Closest hit among mesh renderers and splats.</summary>
        public static bool PickClosest(Ray ray, Renderer[] renderers, float maxDistance, LayerMask mask, out Hit hit)
        {
            return PickClosest(ray, renderers, null, maxDistance, mask, out hit);
        }

        /// <summary>
        /// best starts at maxDistance and shrinks with each accepted hit, so later candidates must
        /// be strictly nearer to replace the current one.
        /// </summary>
        public static bool PickClosest(Ray ray, Renderer[] renderers, GaussianSplatRenderer[] splats, float maxDistance,
            LayerMask mask, out Hit hit)
        {
            hit = default;
            float best = maxDistance;
            bool found = false;

            if (renderers != null)
            {
                for (int k = 0; k < renderers.Length; k++)
                {
                    var r = renderers[k];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    // Layer filter: the renderer's layer bit must be set in the mask, e.g. layer 8
                    // needs bit value 256.
                    if ((mask.value & (1 << r.gameObject.layer)) == 0) continue;
                    // Renderers with a splat component are tested only as splats and never by
                    // mesh.
                    var gs = r.GetComponent<GaussianSplatRenderer>();
                    if (gs != null)
                    {
                        if (IntersectRaySplat(ray, gs, out var rh) && rh.distance < best)
                        {
                            best = rh.distance;
                            hit = new Hit { gameObject = gs.gameObject, renderer = r, point = rh.point, normal = rh.normal, distance = rh.distance };
                            found = true;
                        }
                        continue;
                    }

                    // The bounds entry distance cheaply skips renderers that cannot beat the
                    // current best, and it becomes the fallback distance for non-readable meshes.
                    if (!r.bounds.IntersectRay(ray, out float bd) || bd > best) continue;
                    var mesh = GetSharedMesh(r);
                    if (mesh == null) continue;
                    if (IntersectRayRenderer(ray, r, mesh, bd, out var mh) && mh.distance < best)
                    {
                        best = mh.distance;
                        hit = new Hit { gameObject = r.gameObject, renderer = r, point = mh.point, normal = mh.normal, distance = mh.distance };
                        found = true;
                    }
                }
            }

            // Splats passed separately are tested after the renderers and win only when strictly
            // closer.
            if (splats != null)
            {
                for (int k = 0; k < splats.Length; k++)
                {
                    var gs = splats[k];
                    if (gs == null || !gs.isActiveAndEnabled || !gs.gameObject.activeInHierarchy) continue;
                    if ((mask.value & (1 << gs.gameObject.layer)) == 0) continue;
                    if (!IntersectRaySplat(ray, gs, out var sh) || sh.distance >= best) continue;
                    best = sh.distance;
                    hit = new Hit
                    {
                        gameObject = gs.gameObject,
                        renderer = gs.GetComponent<Renderer>(),
                        point = sh.point,
                        normal = sh.normal,
                        distance = sh.distance,
                    };
                    found = true;
                }
            }

            return found;
        }

        /// <summary>All mesh and splat hits within range.</summary>
        public static void CollectHits(Ray ray, Renderer[] renderers, GaussianSplatRenderer[] splats, float maxDistance,
            LayerMask mask, List<Hit> results)
        {
            // Appends every hit closer than maxDistance without sorting or clearing results, using
            // the same filters as PickClosest.
            if (results == null) return;

            if (renderers != null)
            {
                for (int k = 0; k < renderers.Length; k++)
                {
                    var r = renderers[k];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if ((mask.value & (1 << r.gameObject.layer)) == 0) continue;
                    var gs = r.GetComponent<GaussianSplatRenderer>();
                    if (gs != null)
                    {
                        if (IntersectRaySplat(ray, gs, out var sh) && sh.distance < maxDistance)
                            results.Add(new Hit
                            {
                                gameObject = gs.gameObject,
                                renderer = r,
                                point = sh.point,
                                normal = sh.normal,
                                distance = sh.distance,
                            });
                        continue;
                    }

                    if (!r.bounds.IntersectRay(ray, out float bd) || bd > maxDistance) continue;
                    var mesh = GetSharedMesh(r);
                    if (mesh == null) continue;
                    if (IntersectRayRenderer(ray, r, mesh, bd, out var mh) && mh.distance < maxDistance)
                        results.Add(new Hit
                        {
                            gameObject = r.gameObject,
                            renderer = r,
                            point = mh.point,
                            normal = mh.normal,
                            distance = mh.distance,
                        });
                }
            }

            if (splats != null)
            {
                for (int k = 0; k < splats.Length; k++)
                {
                    var gs = splats[k];
                    if (gs == null || !gs.isActiveAndEnabled || !gs.gameObject.activeInHierarchy) continue;
                    if ((mask.value & (1 << gs.gameObject.layer)) == 0) continue;
                    if (!IntersectRaySplat(ray, gs, out var sh) || sh.distance >= maxDistance) continue;
                    results.Add(new Hit
                    {
                        gameObject = gs.gameObject,
                        renderer = gs.GetComponent<Renderer>(),
                        point = sh.point,
                        normal = sh.normal,
                        distance = sh.distance,
                    });
                }
            }
        }

        /// <summary>
        /// Only MeshRenderer, through its MeshFilter, and SkinnedMeshRenderer yield a mesh; any
        /// other renderer type gives null and is skipped by callers.
        /// </summary>
        public static Mesh GetSharedMesh(Renderer r)
        {
            switch (r)
            {
                case MeshRenderer _:
                    var mf = r.GetComponent<MeshFilter>();
                    return mf != null ? mf.sharedMesh : null;
                case SkinnedMeshRenderer smr:
                    return smr.sharedMesh;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Box enclosing the transformed local box: each world half-extent is the sum of the
        /// absolute components of the three transformed half-axes. Extents (1,1,1) rotated 45°
        /// about Y give an X half-extent of 0.707 + 0.707 ≈ 1.414.
        /// </summary>
        public static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            var center = m.MultiplyPoint3x4(local.center);
            var ext = local.extents;
            var ax = m.MultiplyVector(new Vector3(ext.x, 0, 0));
            var ay = m.MultiplyVector(new Vector3(0, ext.y, 0));
            var az = m.MultiplyVector(new Vector3(0, 0, ext.z));
            var size = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(center, size * 2f);
        }

        /// <summary>
        /// Möller–Trumbore test. det near zero means the ray runs parallel to the triangle plane;
        /// its sign is not checked, so both faces are hit. u and v are barycentric coordinates that
        /// must lie within the triangle. n is the unnormalized face normal, oriented by the winding
        /// of v0, v1, v2.
        /// </summary>
        private static bool MollerTrumbore(Vector3 orig, Vector3 dir, Vector3 v0, Vector3 v1, Vector3 v2,
            out float t, out Vector3 n)
        {
            t = 0f;
            var e1 = v1 - v0;
            var e2 = v2 - v0;
            n = Vector3.Cross(e1, e2);
            var p = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, p);
            if (det > -1e-7f && det < 1e-7f) return false;
            float invDet = 1f / det;
            var tvec = orig - v0;
            float u = Vector3.Dot(tvec, p) * invDet;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(tvec, e1);
            float v = Vector3.Dot(dir, q) * invDet;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * invDet;
            return t > 1e-7f;
        }
    }
}
