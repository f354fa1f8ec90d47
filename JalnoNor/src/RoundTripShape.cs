/*
 * Builds three fixed test meshes, a quad, a box and a grid, each spanning -1 to 1 on the axes it
 * uses. Every call creates new Mesh objects with identical data, and destroying them is left to
 * the caller. BuildAll and AllNames list the shapes in the same order, and each mesh's name
 * matches its string, so index i pairs a mesh with its name. PlacementFor turns that same index
 * into a position offset along X.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Deterministic source shapes for the round-trip matrix.</summary>
public static class RoundTripShape
{
    /// <summary>Millimetres per unit for the test geometry.</summary>
    public const float TestMmPerUnit = 37.5f;

    /// <summary>
    /// The order here must stay in step with AllNames.
    /// </summary>
    public static List<Mesh> BuildAll()
    {
        List<Mesh> list = new List<Mesh>();
        list.Add(BuildQuad());
        list.Add(BuildBox());
        list.Add(BuildGrid(4));
        return list;
    }

    public static List<string> AllNames()
    {
        List<string> names = new List<string> { "RT_Quad", "RT_Box", "RT_Grid" };
        return names;
    }

    /// <summary>XY quad spanning 2 x 2, normals facing -Z.</summary>
    public static Mesh BuildQuad()
    {
        Mesh m = new Mesh();
        m.name = "RT_Quad";
        m.vertices = new Vector3[]
        {
            new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
        };
        m.uv = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        m.normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        // The order 0, 2, 1 runs clockwise when viewed from the -Z side. Unity treats clockwise as
        // front-facing, which agrees with the -Z normals.
        m.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>2 x 2 x 2 box: 24 vertices (4 per face) so every face keeps a hard crease,
    /// outward-facing winding.</summary>
    public static Mesh BuildBox()
    {
        Mesh m = new Mesh();
        m.name = "RT_Box";
        Vector3[] n = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down };
        List<Vector3> vs = new List<Vector3>(24);
        List<Vector3> nm = new List<Vector3>(24);
        List<Vector2> uv = new List<Vector2>(24);
        List<int> tris = new List<int>(36);
        for (int f = 0; f < n.Length; f++)
        {
            Vector3 d = n[f];
            // Rotating d's components gives an axis perpendicular to d, and the cross product
            // gives the third axis. For d = forward: a = (0,1,0), b = (-1,0,0), and the first
            // corner d - a - b is (1,-1,1).
            Vector3 a = new Vector3(d.y, d.z, d.x);
            Vector3 b = Vector3.Cross(d, a);
            int start = vs.Count;
            vs.Add(d - a - b);
            vs.Add(d + a - b);
            vs.Add(d + a + b);
            vs.Add(d - a + b);
            for (int i = 0; i < 4; i++) nm.Add(d);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
            tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
        }
        m.SetVertices(vs);
        m.SetNormals(nm);
        m.SetUVs(0, uv);
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Flat n x n grid of quads over 2 x 2 in XY, normals facing -Z.</summary>
    public static Mesh BuildGrid(int n)
    {
        // Clamping to 1 keeps u = x / n from dividing by zero and gives at least one quad.
        if (n < 1) n = 1;
        Mesh m = new Mesh();
        m.name = "RT_Grid";
        // There are n + 1 vertices per row. With n = 4 that makes 25 vertices, 16 quads and 96
        // triangle indices.
        int dim = n + 1;
        Vector3[] vs = new Vector3[dim * dim];
        Vector2[] uv = new Vector2[dim * dim];
        Vector3[] nm = new Vector3[dim * dim];
        // Texture coordinates follow the vertex position, one entry per vertex.
        for (int y = 0; y < dim; y++)
        {
            for (int x = 0; x < dim; x++)
            {
                int i = y * dim + x;
                float u = (float)x / n;
                float v = (float)y / n;
                // Maps u and v from 0..1 onto -1..1, the same span as the quad.
                vs[i] = new Vector3(u * 2f - 1f, v * 2f - 1f, 0f);
                uv[i] = new Vector2(u, v);
                nm[i] = Vector3.back;
            }
        }
        int[] tris = new int[n * n * 6];
        int ti = 0;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // Indices are row-major: b is the vertex to the right of a, c is the one above a,
                // and d is diagonal to a.
                int a = y * dim + x;
                int b = a + 1;
                int c = a + dim;
                int d = c + 1;
                tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
            }
        }
        m.vertices = vs;
        m.uv = uv;
        m.normals = nm;
        m.triangles = tris;
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Spread parts along +X, 5 units apart, so they cannot overlap in the
    /// viewport.</summary>
    public static Matrix4x4 PlacementFor(int index)
    {
        // Index 2 lands at x = 10. A 5-unit step leaves a 3-unit gap between parts that are 2
        // units wide.
        return Matrix4x4.TRS(new Vector3(index * 5f, 0f, 0f), Quaternion.identity, Vector3.one);
    }
}
