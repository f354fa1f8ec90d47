using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bakes an ID map: one flat, clearly different colour per mesh element (a connected piece of
/// the surface, pieces joined where they share a vertex position) or, with bySubmesh, per
/// submesh (material). Meant for selecting parts by colour in other tools. A marks texels that
/// hold an ID. Colours step round the hue circle by the golden ratio, so neighbouring IDs never
/// look alike and the same model always bakes the same colours.
/// </summary>
public class IdMapBaker : MeshMapBaker
{
    public bool bySubmesh;
    public float saturation = 0.7f;
    public float value = 0.95f;

    public int lastElementCount;

    public override string MapName { get { return "ID"; } }

    public static Color IdColor(int id, float saturation, float value)
    {
        float hue = Mathf.Repeat(id * 0.61803398875f, 1f);
        Color c = Color.HSVToRGB(hue, saturation, value);
        c.a = 1f;
        return c;
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, System.Action<float, string> onProgress, System.Action<bool> result)
    {
        bool[] mapped = rasterizer.texelMapped;
        int[] texelTri = rasterizer.texelTriangle;
        int[] elementOfTri = bySubmesh || texelTri == null ? null : Elements(target.mesh, target.submesh, out lastElementCount);
        Color submeshColor = IdColor(target.positional, saturation, value);
        int count = res * res;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                pixels[i] = new Color(0f, 0f, 0f, 0f);
                continue;
            }
            Color c = submeshColor;
            if (elementOfTri != null)
            {
                int t = texelTri[i];
                // Element numbers continue across submeshes so two submeshes never share a colour.
                if (t >= 0 && t < elementOfTri.Length) c = IdColor(elementOfTri[t] + target.positional * 7919, saturation, value);
            }
            pixels[i] = c;
            written[i] = true;
            if ((i & 4095) == 0 && sw.ElapsedMilliseconds >= frameBudgetMs)
            {
                onProgress((float)i / count, "writing IDs");
                yield return null;
                if (Canceled()) { result(false); yield break; }
                sw.Restart();
            }
        }
        result(true);
    }

    /// <summary>Element number per triangle of the submesh, joining triangles that share a vertex position.</summary>
    public static int[] Elements(Mesh mesh, int submesh, out int elementCount)
    {
        elementCount = 0;
        if (mesh == null || !mesh.isReadable) return null;
        Vector3[] v = mesh.vertices;
        int[] tris = mesh.GetTriangles(submesh);
        int triCount = tris.Length / 3;
        // Vertices split for UVs or normals are welded by position first.
        var weld = new Dictionary<Vector3, int>();
        var parent = new int[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            int first;
            if (!weld.TryGetValue(v[i], out first)) { weld[v[i]] = i; first = i; }
            parent[i] = first;
        }
        for (int t = 0; t < triCount; t++)
        {
            int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
            Union(parent, a, b);
            Union(parent, a, c);
        }
        var numberOf = new Dictionary<int, int>();
        var result = new int[triCount];
        for (int t = 0; t < triCount; t++)
        {
            int root = Find(parent, tris[t * 3]);
            int n;
            if (!numberOf.TryGetValue(root, out n)) { n = numberOf.Count; numberOf[root] = n; }
            result[t] = n;
        }
        elementCount = numberOf.Count;
        return result;
    }

    static int Find(int[] parent, int i)
    {
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }

    static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a), rb = Find(parent, b);
        if (ra != rb) parent[rb] = ra;
    }
}
