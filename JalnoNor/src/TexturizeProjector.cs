using UnityEngine;

public static class TexturizeProjector {
            /// <summary>World-space height at a world position, from the job's projection.</summary>
            public static float Height(TexturizeJob job, Vector3 p, Vector3 n) {
                Vector3 local = p - job.origin;
                // Guards against division by zero when tile is 0.
                float inv = 1f / Mathf.Max(1e-12f, job.tile);
                switch(job.projection) {
                    case TexturizeProjection.PlanarTop: return Planar(job, local.x * inv, local.z * inv);
                    case TexturizeProjection.PlanarFront: return Planar(job, local.x * inv, local.y * inv);
                    case TexturizeProjection.PlanarSide: return Planar(job, local.z * inv, local.y * inv);
                    case TexturizeProjection.Box: return Triplanar(job, local * inv, n, 24f); // near-hard switch at 45 deg
                    case TexturizeProjection.Cylinder: return Cylinder(job, p, n, inv);
                    case TexturizeProjection.Sphere: return Sphere(job, p, inv);
                    default: return Triplanar(job, local * inv, n, job.blendPower);
                }
            }

            /// <summary>One flat projection: (u,v) in repeat-units already applied by the caller.</summary>
            public static float Planar(TexturizeJob job, float a, float b) {
                float u, v;
                MapUv(job, a, b, out u, out v);
                return job.map.Sample(u, v);
            }

            /// <summary>Rotate then slide.</summary>
            public static void MapUv(TexturizeJob job, float a, float b, out float u, out float v) {
                u = a * job.rotCos - b * job.rotSin + job.offsetU;
                v = a * job.rotSin + b * job.rotCos + job.offsetV;
            }

            static float Triplanar(TexturizeJob job, Vector3 q, Vector3 n, float power) {
                float wx = Mathf.Pow(Mathf.Abs(n.x), power);
                float wy = Mathf.Pow(Mathf.Abs(n.y), power);
                float wz = Mathf.Pow(Mathf.Abs(n.z), power);
                float sum = wx + wy + wz;
                // A zero normal falls back to the top projection instead of dividing by zero.
                if(sum < 1e-20f) { wy = 1f; sum = 1f; }
                float h = 0f;
                // Skipping negligible weights saves map samples without changing the result
                // visibly.
                if(wx > 1e-6f * sum) h += wx * Planar(job, q.z, q.y); // project from +-x: uv = (z, y)
                if(wy > 1e-6f * sum) h += wy * Planar(job, q.x, q.z); // project from +-y: uv = (x, z)
                if(wz > 1e-6f * sum) h += wz * Planar(job, q.x, q.y); // project from +-z: uv = (x, y)
                return h / sum;
            }

            static float Cylinder(TexturizeJob job, Vector3 p, Vector3 n, float inv) {
                Vector3 d = p - job.center;
                float R = Mathf.Max(1e-9f, job.radius);
                // The repeat count around the circumference is rounded to a whole number so the
                // wrap closes without a seam; it is at least 1.
                float cu = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * R * inv)); // Repeats across the circumference
                float theta = Mathf.Atan2(d.z, d.x) / (2f * Mathf.PI) + 0.5f;
                float hWrap = Planar(job, theta * cu, (p.y - job.origin.y) * inv);
                // Faces tipped toward straight up / down past the cap angle blend into a flat
                // top projection over a short ramp around the cap angle.
                float ny = Mathf.Abs(n.y);
                float capCos = Mathf.Cos(job.capAngleDeg * Mathf.Deg2Rad);
                // The ramp spans 0.16 in |n.y|, centred on the cosine of the cap angle: with a 45
                // deg cap it goes from 0.627 to 0.787.
                float blend = Mathf.Clamp01((ny - (capCos - 0.08f)) / 0.16f);
                if(blend <= 0f) return hWrap;
                Vector3 d0 = p - job.origin; // one repeat across the cap, from the object origin
                float hCap = Planar(job, d0.x * inv, d0.z * inv);
                return hWrap + (hCap - hWrap) * blend;
            }

            static float Sphere(TexturizeJob job, Vector3 p, float inv) {
                Vector3 d = p - job.center;
                float r0 = d.magnitude;
                // At the centre the direction is undefined, so a fixed sample is returned.
                if(r0 < 1e-12f) return job.map.Sample(0f, 0f);
                float R = Mathf.Max(1e-9f, job.radius);
                float cu = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * R * inv)); // Across the equator
                // Half the equator count: for R*inv = 1, cu = 6 and cv = 3.
                float cv = Mathf.Max(1f, Mathf.Round(Mathf.PI * R * inv)); // Pole to pole
                float theta = Mathf.Atan2(d.z, d.x) / (2f * Mathf.PI) + 0.5f;
                float phi = Mathf.Acos(Mathf.Clamp(d.y / r0, -1f, 1f)) / Mathf.PI;
                return Planar(job, theta * cu, phi * cv);
            }
}
