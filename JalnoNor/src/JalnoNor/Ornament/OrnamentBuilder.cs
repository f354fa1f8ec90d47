// Builds an ornament: the style's outline swept around the vertical axis as a grid, the neck on top,
// and optionally a cap and a hanging loop, each in its own region of the texture page.

using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Ornament
{
    public static class OrnamentBuilder
    {
        /// <summary>
        /// The body and neck as a grid of S columns, one ring per outline point, bottom pole first.
        /// Around the axis the style's lobes, sides and twist shape each ring, and flatten squashes it
        /// in z. closeTop adds the closing point on the axis above the neck. refine inserts that many
        /// extra rings between outline points. UVs fill the body region: u around, v by arc length.
        /// </summary>
        public static OrnamentGrid BodyGrid(OrnamentShape shape, bool closeTop, int S, int refine)
        {
            OrnamentStyle style = OrnamentStyles.Get(shape.style);
            List<Vector2> outline = OrnamentOutline.Build(style.outline, shape.NeckRadiusUnit(), shape.NeckHeightUnit(), closeTop);
            if (refine > 0) outline = Refine(outline, refine);
            int K = outline.Count - 1;
            S = Mathf.Max(3, S);
            OrnamentGrid g = new OrnamentGrid { S = S, K = K };
            g.pos = new Vector3[(K + 1) * (S + 1)];
            g.uv = new Vector2[g.pos.Length];
            g.ringR = new float[K + 1];

            float[] arc = new float[K + 1];
            for (int k = 1; k <= K; k++) arc[k] = arc[k - 1] + Vector2.Distance(outline[k - 1], outline[k]);
            float total = Mathf.Max(1e-6f, arc[K]);
            float bottom = outline[0].y, top = outline[K].y;
            float span = Mathf.Max(1e-6f, top - bottom);
            float size = shape.size;

            for (int k = 0; k <= K; k++)
            {
                Vector2 p = outline[k];
                g.ringR[k] = p.x * size;
                float heightT = (p.y - bottom) / span;
                float v = Mathf.Lerp(OrnamentShape.BodyV0, OrnamentShape.BodyV1, arc[k] / total);
                for (int s = 0; s <= S; s++)
                {
                    float theta = 2f * Mathf.PI * (s % S) / S;
                    float r = p.x * size * RadiusFactor(style, theta + style.twistTurns * 2f * Mathf.PI * heightT);
                    Vector3 pos = new Vector3(r * Mathf.Cos(theta), (p.y - bottom) * size, r * Mathf.Sin(theta) * style.flatten);
                    int i = g.Index(k, s);
                    g.pos[i] = pos;
                    g.uv[i] = new Vector2(Mathf.Lerp(OrnamentShape.BodyU0, OrnamentShape.BodyU1, s / (float)S), v);
                }
            }
            g.ComputeNormals();
            return g;
        }

        // 1 on a plain round body; lobes add cos ripples, sides turn the circle into a polygon.
        static float RadiusFactor(OrnamentStyle style, float theta)
        {
            float f = 1f;
            if (style.lobes > 0 && style.lobeDepth > 0f)
                f *= 1f - style.lobeDepth * 0.5f * (1f - Mathf.Cos(style.lobes * theta));
            if (style.sides >= 3)
            {
                float wedge = 2f * Mathf.PI / style.sides;
                float local = Mathf.Repeat(theta, wedge) - wedge * 0.5f;
                f *= Mathf.Cos(wedge * 0.5f) / Mathf.Cos(local);
            }
            return f;
        }

        static List<Vector2> Refine(List<Vector2> pts, int extra)
        {
            List<Vector2> list = new List<Vector2>();
            for (int i = 0; i < pts.Count - 1; i++)
            {
                for (int j = 0; j <= extra; j++) list.Add(Vector2.Lerp(pts[i], pts[i + 1], j / (float)(extra + 1)));
            }
            list.Add(pts[pts.Count - 1]);
            return list;
        }

        /// <summary>The whole paintable ornament: body and neck, then the cap and loop the shape asks for.</summary>
        public static OrnamentMeshData Build(OrnamentShape shape)
        {
            OrnamentMeshData m = new OrnamentMeshData();
            OrnamentGrid body = BodyGrid(shape, !shape.cap, shape.Segments(), 0);
            m.AddGrid(body, false);
            float neckR = shape.NeckRadiusUnit() * shape.size;
            float neckTop = body.pos[body.Index(body.K, 0)].y;
            int S = shape.Segments();
            if (shape.cap) AddCap(m, neckR * 1.15f, neckTop - shape.neckHeight * 0.5f, neckTop + shape.neckHeight * 0.6f, S);
            if (shape.loop) AddLoop(m, neckR * 0.45f, neckR * 0.12f, neckTop + shape.neckHeight * 0.6f, Mathf.Max(24, S / 4));
            return m;
        }

        // A short cylinder around the neck with a closed top, in the cap region.
        static void AddCap(OrnamentMeshData m, float radius, float y0, float y1, int S)
        {
            int b = m.vertices.Count;
            for (int s = 0; s <= S; s++)
            {
                float a = 2f * Mathf.PI * s / S;
                Vector3 n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float u = Mathf.Lerp(OrnamentShape.CapU0, OrnamentShape.CapU1, s / (float)S);
                m.Add(new Vector3(n.x * radius, y0, n.z * radius), n, new Vector2(u, OrnamentShape.CapV0));
                m.Add(new Vector3(n.x * radius, y1, n.z * radius), n, new Vector2(u, OrnamentShape.CapV1 * 0.7f + OrnamentShape.CapV0 * 0.3f));
            }
            for (int s = 0; s < S; s++)
            {
                int i = b + s * 2;
                m.Tri(i, i + 1, i + 3);
                m.Tri(i, i + 3, i + 2);
            }
            int centre = m.Add(new Vector3(0f, y1, 0f), Vector3.up, new Vector2((OrnamentShape.CapU0 + OrnamentShape.CapU1) * 0.5f, OrnamentShape.CapV1));
            int rim = m.vertices.Count;
            for (int s = 0; s <= S; s++)
            {
                float a = 2f * Mathf.PI * s / S;
                float u = Mathf.Lerp(OrnamentShape.CapU0, OrnamentShape.CapU1, s / (float)S);
                m.Add(new Vector3(Mathf.Cos(a) * radius, y1, Mathf.Sin(a) * radius), Vector3.up, new Vector2(u, OrnamentShape.CapV1 * 0.7f + OrnamentShape.CapV0 * 0.3f));
            }
            for (int s = 0; s < S; s++) m.Tri(centre, rim + s + 1, rim + s);
        }

        // A torus standing upright on top of the cap, in the loop region.
        static void AddLoop(OrnamentMeshData m, float major, float minor, float baseY, int S)
        {
            int T = 12;
            Vector3 centre = new Vector3(0f, baseY + major, 0f);
            int b = m.vertices.Count;
            for (int i = 0; i <= S; i++)
            {
                float a = 2f * Mathf.PI * i / S;
                Vector3 ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                for (int j = 0; j <= T; j++)
                {
                    float c = 2f * Mathf.PI * j / T;
                    Vector3 n = ring * Mathf.Cos(c) + Vector3.forward * Mathf.Sin(c);
                    Vector2 uv = new Vector2(Mathf.Lerp(OrnamentShape.LoopU0, OrnamentShape.LoopU1, i / (float)S),
                                             Mathf.Lerp(OrnamentShape.LoopV0, OrnamentShape.LoopV1, j / (float)T));
                    m.Add(centre + ring * major + n * minor, n, uv);
                }
            }
            for (int i = 0; i < S; i++)
            {
                for (int j = 0; j < T; j++)
                {
                    int a0 = b + i * (T + 1) + j, a1 = a0 + T + 1;
                    m.Tri(a0, a1, a0 + 1);
                    m.Tri(a0 + 1, a1, a1 + 1);
                }
            }
        }

        public static Mesh ToMesh(OrnamentMeshData data, string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            if (data.vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(data.vertices);
            mesh.SetNormals(data.normals);
            mesh.SetUVs(0, data.uv);
            mesh.SetTriangles(data.triangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
