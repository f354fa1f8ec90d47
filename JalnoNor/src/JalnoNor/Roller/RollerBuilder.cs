/*
 * Builds a roller mesh lying along X from a RollerShape: an outer barrel, two end caps, and an
 * inner wall when a hole is kept. Every section appends to one RollerMeshData, so each one reads
 * the current vertex count as its base index before adding vertices. The barrel and inner wall
 * duplicate each ring's first column as a UV seam; the caps don't.
 */
using UnityEngine;

namespace JalnoNor.Roller {
    public static class RollerBuilder {
        public static RollerMeshData Build(RollerShape shape) {
            var data = new RollerMeshData();
            // Fewer than 8 segments are raised to 8, and length and radius are floored at 1e-05 so
            // halfLen and r stay positive.
            int segs = Mathf.Max(8, shape.segments);
            int rings = shape.Rings();
            float halfLen = Mathf.Max(1e-05f, shape.length) * 0.5f;
            float r = Mathf.Max(1e-05f, shape.radius);
            // The hole is clamped to [0, 0.9r], and anything under 1% of r gives a solid roller;
            // for example r=1 with holeRadius 0.005 gives hole 0.
            float hole = Mathf.Clamp(shape.holeRadius, 0f, r * 0.9f);
            if (hole < r * 0.01f) hole = 0f;                    // solid roller

            // Angle tables: around angle a -> (sin a, cos a).
            var s = new float[segs + 1];
            var c = new float[segs + 1];
            for (int j = 0; j <= segs; j++) {
                // j % segs makes entry segs equal entry 0, closing the ring. Angles run from -pi
                // upward, so j=0 gives s=0, c=-1.
                float a = (((float)(j % segs) / segs) - 0.5f) * 2f * Mathf.PI;
                s[j] = Mathf.Sin(a);
                c[j] = Mathf.Cos(a);
            }

            // Barrel: U = axial position normalised over [-halfLen, halfLen].
            int firstRing = data.vertices.Count;
            for (int ring = 0; ring <= rings; ring++) {
                float u = ring / (float)rings;
                float x = (u - 0.5f) * halfLen * 2f;
                float v = 0.2f + 0.78f * u;                     // V origin at the -X end
                for (int j = 0; j <= segs; j++)
                    data.Add(new Vector3(x, r * s[j], r * c[j]), new Vector3(0f, s[j], c[j]),
                        new Vector2(j / (float)segs, v));
            }
            for (int ring = 0; ring < rings; ring++) {
                for (int j = 0; j < segs; j++) {
                    // Rings are segs+1 vertices apart, so b0 is the vertex directly after a0 along
                    // the axis.
                    int a0 = firstRing + ring * (segs + 1) + j, a1 = a0 + 1;
                    int b0 = a0 + (segs + 1), b1 = b0 + 1;
                    // The quad's shared normal is the unnormalised sum of its two edge directions,
                    // which bisects them.
                    var n = new Vector3(0f, s[j] + s[j + 1], c[j] + c[j + 1]);
                    data.Tri(a0, a1, b1, n);
                    data.Tri(a0, b1, b0, n);
                }
            }

            // End caps (solid disc, or a washer when hollow); shared centre vertex for the disc.
            for (int side = 0; side < 2; side++) {
                float x = side == 0 ? -halfLen : halfLen;
                var n = new Vector3(side == 0 ? -1f : 1f, 0f, 0f);
                float u = side == 0 ? 0.20f : 0.80f, v = 0.09f;
                int outer = data.vertices.Count;
                for (int j = 0; j < segs; j++)
                    data.Add(new Vector3(x, r * s[j], r * c[j]), n,
                        new Vector2(u + 0.07f * s[j], v + 0.07f * c[j]));
                if (hole > 0f) {
                    // kr scales the hole's UV circle to keep it proportional inside the outer UV
                    // circle.
                    float kr = hole / r;
                    int inner = data.vertices.Count;
                    for (int j = 0; j < segs; j++)
                        data.Add(new Vector3(x, hole * s[j], hole * c[j]), n,
                            new Vector2(u + 0.07f * kr * s[j], v + 0.07f * kr * c[j]));
                    for (int j = 0; j < segs; j++) {
                        // j1 wraps to 0 because cap rings have no duplicated seam vertex.
                        int j1 = (j + 1) % segs;
                        data.Tri(outer + j, outer + j1, inner + j1, n);
                        data.Tri(outer + j, inner + j1, inner + j, n);
                    }
                } else {
                    // Add returns the new vertex index, which every fan triangle on this cap
                    // shares.
                    int centre = data.Add(new Vector3(x, 0f, 0f), n, new Vector2(u, v));
                    for (int j = 0; j < segs; j++)
                        data.Tri(centre, outer + j, outer + (j + 1) % segs, n);
                }
            }

            // Hollow only: inner wall, normals pointing -radial back at the axis.
            if (hole > 0f) {
                int wall = data.vertices.Count;
                for (int ring = 0; ring <= rings; ring++) {
                    float u = ring / (float)rings;
                    float x = (u - 0.5f) * halfLen * 2f;
                    float v = 0.03f + 0.12f * u;
                    for (int j = 0; j <= segs; j++)
                        data.Add(new Vector3(x, hole * s[j], hole * c[j]),
                            new Vector3(0f, -s[j], -c[j]),
                            new Vector2(0.4f + 0.2f * j / segs, v));
                }
                for (int ring = 0; ring < rings; ring++) {
                    for (int j = 0; j < segs; j++) {
                        int a0 = wall + ring * (segs + 1) + j, a1 = a0 + 1;
                        int b0 = a0 + (segs + 1), b1 = b0 + 1;
                        // Normals are negated so the inner wall faces the axis.
                        var n = new Vector3(0f, -(s[j] + s[j + 1]), -(c[j] + c[j + 1]));
                        data.Tri(a0, a1, b1, n);
                        data.Tri(a0, b1, b0, n);
                    }
                }
            }

            return data;
        }
    }
}
