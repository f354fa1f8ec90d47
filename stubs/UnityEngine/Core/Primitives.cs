// Stand-in for UnityEngine.PrimitiveType and the meshes GameObject.CreatePrimitive builds (Unity engine, not available here):
// unit-sized shapes centred on the origin, with normals, UVs and the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject Create(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            // Each primitive gets its own new Material here, whereas Unity gives every primitive
            // the same shared default material.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type);
                    break;
            }
            return go;
        }

        static Mesh MeshFor(PrimitiveType type)
        {
            Mesh mesh;
            if (meshes.TryGetValue(type, out mesh) && mesh)
            {
                return mesh;
            }
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (Vector3 normal in axes)
                    {
                        Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
                        Vector3 w = Vector3.Cross(normal, u);
                        AddQuad(v, n, uv, t, normal * 0.5f, u, w, normal);
                    }
                    break;
                case PrimitiveType.Quad:
                    AddQuad(v, n, uv, t, Vector3.zero, Vector3.right, Vector3.up, Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    Grid(v, n, uv, t, 10, 10);
                    break;
                case PrimitiveType.Sphere:
                    // The sphere and capsule are 24-segment, 16-ring lathes of 425 vertices, not
                    // Unity's built-in meshes, so code that depends on their exact vertex count or
                    // order sees other values.
                    Lathe(v, n, uv, t, 24, 16, a => new Vector2(Mathf.Sin(a * Mathf.PI) * 0.5f, -Mathf.Cos(a * Mathf.PI) * 0.5f));
                    break;
                case PrimitiveType.Capsule:
                    Lathe(v, n, uv, t, 24, 16, a => a < 0.5f
                        ? new Vector2(Mathf.Sin(a * Mathf.PI) * 0.5f, -0.5f - Mathf.Cos(a * Mathf.PI) * 0.5f)
                        : new Vector2(Mathf.Sin(a * Mathf.PI) * 0.5f, 0.5f - Mathf.Cos(a * Mathf.PI) * 0.5f));
                    break;
                default:
                    Lathe(v, n, uv, t, 24, 3, a => a <= 0f ? new Vector2(0f, -1f) : a >= 1f ? new Vector2(0f, 1f) : new Vector2(0.5f, a < 0.5f ? -1f : 1f));
                    break;
            }
            mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.vertices = v.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = t.ToArray();
            if (type == PrimitiveType.Cube || type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                mesh.normals = n.ToArray();
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            meshes[type] = mesh;
            return mesh;
        }

        static void AddQuad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 centre, Vector3 u, Vector3 w, Vector3 normal)
        {
            int b = v.Count;
            v.Add(centre - u * 0.5f - w * 0.5f);
            v.Add(centre + u * 0.5f - w * 0.5f);
            v.Add(centre - u * 0.5f + w * 0.5f);
            v.Add(centre + u * 0.5f + w * 0.5f);
            uv.Add(new Vector2(0f, 0f));
            uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f));
            for (int i = 0; i < 4; i++)
            {
                n.Add(normal);
            }
            bool alongNormal = Vector3.Dot(Vector3.Cross(u, w), normal) > 0f;
            t.AddRange(alongNormal ? new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 } : new[] { b, b + 2, b + 1, b + 2, b + 3, b + 1 });
        }

        static void Grid(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int cellsX, int cellsZ)
        {
            for (int z = 0; z <= cellsZ; z++)
            {
                for (int x = 0; x <= cellsX; x++)
                {
                    v.Add(new Vector3(5f - 10f * x / cellsX, 0f, 5f - 10f * z / cellsZ));
                    n.Add(Vector3.up);
                    uv.Add(new Vector2((float)x / cellsX, (float)z / cellsZ));
                }
            }
            for (int z = 0; z < cellsZ; z++)
            {
                for (int x = 0; x < cellsX; x++)
                {
                    int a = z * (cellsX + 1) + x;
                    int c = a + cellsX + 1;
                    t.AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
                }
            }
        }

        // A surface of revolution about the y axis; profile(a) gives (radius, height) for a from 0 (bottom) to 1 (top).
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int segments, int rings, Func<float, Vector2> profile)
        {
            for (int r = 0; r <= rings; r++)
            {
                float a = (float)r / rings;
                Vector2 p = profile(a);
                for (int s = 0; s <= segments; s++)
                {
                    float angle = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Cos(angle) * p.x, p.y, Mathf.Sin(angle) * p.x));
                    uv.Add(new Vector2((float)s / segments, a));
                }
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s;
                    int c = a + segments + 1;
                    t.AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
                }
            }
        }
    }
}
