using UnityEngine;

/// <summary>
/// Builds the hard-edged test "Box": a 1-unit cube whose six faces have their own vertices
/// (flat normals, sharp edges) and their own cell of a 3 x 2 UV atlas, so paint on one face
/// never shows on another. Same material and collider set-up as the Square.
/// </summary>
public static class BoxMeshFactory
{
    public const float BoxSize = 1f;

    public static GameObject Build()
    {
        GameObject go = new GameObject("Box");
        Mesh mesh = BuildBoxMesh();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = QuadMeshFactory.BuildMaterial();
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    public static Mesh BuildBoxMesh()
    {
        Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down };
        Vector3[] ups = { Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.back, Vector3.forward };
        float h = BoxSize * 0.5f;
        Vector3[] v = new Vector3[24];
        Vector3[] n = new Vector3[24];
        Vector2[] uv = new Vector2[24];
        int[] tris = new int[36];
        // A small gutter inside each atlas cell keeps bilinear lookups from bleeding across faces.
        const float gutter = 0.01f;
        for (int f = 0; f < 6; f++)
        {
            Vector3 normal = normals[f];
            Vector3 up = ups[f];
            // Right as seen from outside the face, so the quad winds clockwise towards the viewer.
            Vector3 right = Vector3.Cross(normal, up);
            Vector3 centre = normal * h;
            int b = f * 4;
            v[b] = centre - right * h - up * h;
            v[b + 1] = centre - right * h + up * h;
            v[b + 2] = centre + right * h + up * h;
            v[b + 3] = centre + right * h - up * h;
            float cx = (f % 3) / 3f, cy = (f / 3) / 2f;
            float w = 1f / 3f - 2f * gutter, hh = 0.5f - 2f * gutter;
            uv[b] = new Vector2(cx + gutter, cy + gutter);
            uv[b + 1] = new Vector2(cx + gutter, cy + gutter + hh);
            uv[b + 2] = new Vector2(cx + gutter + w, cy + gutter + hh);
            uv[b + 3] = new Vector2(cx + gutter + w, cy + gutter);
            for (int k = 0; k < 4; k++) n[b + k] = normal;
            int t = f * 6;
            tris[t] = b;
            tris[t + 1] = b + 1;
            tris[t + 2] = b + 2;
            tris[t + 3] = b;
            tris[t + 4] = b + 2;
            tris[t + 5] = b + 3;
        }
        Mesh mesh = new Mesh();
        mesh.name = "HardBox";
        mesh.vertices = v;
        mesh.normals = n;
        mesh.uv = uv;
        mesh.triangles = tris;
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
