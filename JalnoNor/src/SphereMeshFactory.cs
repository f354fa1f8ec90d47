/*
 * Builds a latitude–longitude sphere of radius 0.5. BuildSphereMesh lays out a grid of
 * (Stacks+1)×(Slices+1) vertices and joins each grid cell with two triangles. Build gives the same
 * mesh to both the MeshFilter and the MeshCollider, so what is rendered and what is hit match.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Builds a UV sphere test object with a mesh, a renderer and a collider.
public static class SphereMeshFactory
{
    public const float Radius = 0.5f;
    public const int Stacks = 24;
    public const int Slices = 48;

    public static GameObject Build()
    {
        GameObject sphere = new GameObject("Sphere");
        Mesh mesh = BuildSphereMesh();
        sphere.AddComponent<MeshFilter>().sharedMesh = mesh;
        sphere.AddComponent<MeshRenderer>().sharedMaterial = QuadMeshFactory.BuildMaterial();
        sphere.AddComponent<MeshCollider>().sharedMesh = mesh;
        return sphere;
    }

    static Mesh BuildSphereMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "TestSphere";
        // 32-bit indices allow meshes beyond 65535 vertices if Stacks or Slices grow.
        mesh.indexFormat = IndexFormat.UInt32;

        // The extra column repeats slice 0 at phi = 2π, so u can run from 0 to 1 across the seam
        // without wrapping. The extra row closes the bottom pole.
        int columns = Slices + 1;
        int rows = Stacks + 1;
        // With the defaults: 25 rows × 49 columns = 1225 vertices.
        int vertexCount = rows * columns;

        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];

        for (int stack = 0; stack < rows; stack++)
        {
            // Theta goes from 0 at the top pole (y = +Radius) to π at the bottom, so each pole is
            // a whole row of coincident vertices.
            float theta = Mathf.PI * stack / Stacks;
            float sinTheta = Mathf.Sin(theta);
            float cosTheta = Mathf.Cos(theta);

            for (int slice = 0; slice < columns; slice++)
            {
                float phi = 2f * Mathf.PI * slice / Slices;
                float sinPhi = Mathf.Sin(phi);
                float cosPhi = Mathf.Cos(phi);

                Vector3 direction = new Vector3(sinTheta * cosPhi, cosTheta, sinTheta * sinPhi);
                int index = stack * columns + slice;
                vertices[index] = direction * Radius;
                // On a sphere centred at the origin, the unit direction is the surface normal.
                normals[index] = direction;
                // v is 1 at the top pole and 0 at the bottom.
                uvs[index] = new Vector2(slice / (float)Slices, 1f - stack / (float)Stacks);
            }
        }

        // Six indices per cell: 24 × 48 × 6 = 6912 indices, which is 2304 triangles.
        int[] triangles = new int[Stacks * Slices * 6];
        int t = 0;
        for (int stack = 0; stack < Stacks; stack++)
        {
            for (int slice = 0; slice < Slices; slice++)
            {
                int topLeft = stack * columns + slice;
                int bottomLeft = topLeft + columns;
                int topRight = topLeft + 1;
                int bottomRight = bottomLeft + 1;

                triangles[t] = topLeft;
                triangles[t + 1] = topRight;
                triangles[t + 2] = bottomLeft;
                triangles[t + 3] = topRight;
                triangles[t + 4] = bottomRight;
                triangles[t + 5] = bottomLeft;
                t += 6;
            }
        }

        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
