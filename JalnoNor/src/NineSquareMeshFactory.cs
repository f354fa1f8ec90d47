using UnityEngine;

/// <summary>
/// Builds the 9-Square starter: a 3 x 3 grid of unit squares in one plane, every square mapped
/// to the whole 0..1 UV space, so the nine share one canvas and a stroke on any square shows on
/// all of them. Laid out, normals and winding as the Square starter (QuadMeshFactory).
/// </summary>
public static class NineSquareMeshFactory
{
    private const int Cells = 3;
    private const float Gap = 0.04f;

    public static GameObject Build()
    {
        GameObject go = new GameObject("NineSquare");
        Mesh mesh = BuildMesh();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = QuadMeshFactory.BuildMaterial();
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    private static Mesh BuildMesh()
    {
        Mesh mesh = new Mesh();
        mesh.name = "NineSquare";
        int count = Cells * Cells;
        Vector3[] vertices = new Vector3[count * 4];
        Vector3[] normals = new Vector3[count * 4];
        Vector2[] uv = new Vector2[count * 4];
        int[] triangles = new int[count * 6];

        // Each cell is 1 unit wide with a small gap between cells, the grid centred on the origin.
        float pitch = 1f + Gap;
        float offset = (Cells - 1) * pitch * 0.5f;
        int v = 0, t = 0;
        for (int row = 0; row < Cells; row++)
        {
            for (int col = 0; col < Cells; col++)
            {
                float cx = col * pitch - offset;
                float cy = row * pitch - offset;
                vertices[v] = new Vector3(cx - 0.5f, cy - 0.5f, 0f);
                vertices[v + 1] = new Vector3(cx + 0.5f, cy - 0.5f, 0f);
                vertices[v + 2] = new Vector3(cx + 0.5f, cy + 0.5f, 0f);
                vertices[v + 3] = new Vector3(cx - 0.5f, cy + 0.5f, 0f);
                uv[v] = new Vector2(1f, 0f);
                uv[v + 1] = new Vector2(0f, 0f);
                uv[v + 2] = new Vector2(0f, 1f);
                uv[v + 3] = new Vector2(1f, 1f);
                for (int k = 0; k < 4; k++) normals[v + k] = Vector3.forward;
                triangles[t++] = v;
                triangles[t++] = v + 1;
                triangles[t++] = v + 2;
                triangles[t++] = v;
                triangles[t++] = v + 2;
                triangles[t++] = v + 3;
                v += 4;
            }
        }
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
