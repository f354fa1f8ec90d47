// The project's thin border drawn around a quad in 3D: four flat strips as one mesh under the given parent.
using UnityEngine;

public static class QuadOutline
{
    /// <summary>
    /// Adds a child named <paramref name="name"/> holding a border of <paramref name="width"/> around
    /// the quad tl-tr-br-bl (local space of <paramref name="parent"/>), coloured by vertex colour, and returns it.
    /// </summary>
    public static GameObject AddBorder(GameObject parent, Vector3 tl, Vector3 tr, Vector3 br, Vector3 bl,
        Color color, float width, string name)
    {
        Vector3[] corners = { tl, tr, br, bl };
        Vector3 normal = Vector3.Cross(tr - tl, bl - tl).normalized;
        Vector3[] verts = new Vector3[16];
        Color[] colors = new Color[16];
        int[] tris = new int[24];
        float half = width * 0.5f;
        for (int e = 0; e < 4; e++)
        {
            Vector3 a = corners[e], b = corners[(e + 1) % 4];
            Vector3 along = (b - a).normalized;
            Vector3 side = Vector3.Cross(normal, along).normalized * half;
            a -= along * half;
            b += along * half;
            int v = e * 4;
            verts[v] = a - side;
            verts[v + 1] = b - side;
            verts[v + 2] = b + side;
            verts[v + 3] = a + side;
            for (int k = 0; k < 4; k++) colors[v + k] = color;
            int t = e * 6;
            tris[t] = v; tris[t + 1] = v + 2; tris[t + 2] = v + 1;
            tris[t + 3] = v; tris[t + 4] = v + 3; tris[t + 5] = v + 2;
        }
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = verts;
        mesh.colors = colors;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        if (sh != null)
        {
            Material m = new Material(sh) { name = name };
            m.color = color;
            mr.sharedMaterial = m;
        }
        return go;
    }
}
