// Builds the Trim Sheet room: an open-topped box of floor and four walls, one quad per cell, facing inward.

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The room is cellsWide x cellsDeep x cellsHigh cells of cellSize units, centred on the origin with the floor
/// at y = 0. Every cell is its own quad of four vertices (quad i uses vertices 4i..4i+3 and triangles
/// 6i..6i+5), so each can take its own piece of the sheet. Result lists the surfaces and, per quad, its
/// surface and cell.
/// </summary>
public static class TrimRoomBuilder
{
    public class Result
    {
        public Mesh mesh;
        public float cellSize;
        public List<TrimSurface> surfaces = new List<TrimSurface>();
        public List<int> quadSurface = new List<int>();
        public List<int> quadCellX = new List<int>();
        public List<int> quadCellY = new List<int>();

        public int QuadCount
        {
            get { return quadSurface.Count; }
        }
    }

    public static Result Build(int cellsWide, int cellsDeep, int cellsHigh, float cellSize)
    {
        int w = Mathf.Max(1, cellsWide), d = Mathf.Max(1, cellsDeep), h = Mathf.Max(1, cellsHigh);
        float c = Mathf.Max(1e-4f, cellSize);
        float hx = w * c * 0.5f, hz = d * c * 0.5f, top = h * c;
        var result = new Result { cellSize = c };

        AddSurface(result, "Floor", new Vector3(-hx, 0f, -hz), Vector3.right, Vector3.forward, Vector3.up, w, d, c);
        AddSurface(result, "Back wall", new Vector3(-hx, 0f, hz), Vector3.right, Vector3.up, Vector3.back, w, h, c);
        AddSurface(result, "Front wall", new Vector3(hx, 0f, -hz), Vector3.left, Vector3.up, Vector3.forward, w, h, c);
        AddSurface(result, "Left wall", new Vector3(-hx, 0f, -hz), Vector3.forward, Vector3.up, Vector3.right, d, h, c);
        AddSurface(result, "Right wall", new Vector3(hx, 0f, hz), Vector3.back, Vector3.up, Vector3.left, d, h, c);

        int quads = result.QuadCount;
        var verts = new Vector3[quads * 4];
        var normals = new Vector3[quads * 4];
        var uvs = new Vector2[quads * 4];
        var tris = new int[quads * 6];
        var corner = new Vector3[4];
        for (int q = 0; q < quads; q++)
        {
            TrimSurface s = result.surfaces[result.quadSurface[q]];
            int x = result.quadCellX[q], y = result.quadCellY[q];
            corner[0] = s.At(x, y);
            corner[1] = s.At(x + 1, y);
            corner[2] = s.At(x + 1, y + 1);
            corner[3] = s.At(x, y + 1);
            for (int k = 0; k < 4; k++)
            {
                verts[q * 4 + k] = corner[k];
                normals[q * 4 + k] = s.normal;
            }
            uvs[q * 4] = new Vector2(0f, 0f);
            uvs[q * 4 + 1] = new Vector2(1f, 0f);
            uvs[q * 4 + 2] = new Vector2(1f, 1f);
            uvs[q * 4 + 3] = new Vector2(0f, 1f);
            WriteTriangles(tris, q * 6, q * 4, corner, s.normal);
        }

        var mesh = new Mesh();
        mesh.name = "TrimRoom";
        if (verts.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        result.mesh = mesh;
        return result;
    }

    /// <summary>
    /// Writes the two triangles of the quad corners (in order round the quad) into tris at triOffset, as
    /// indices from vertexOffset, wound so that they face along normal.
    /// </summary>
    public static void WriteTriangles(int[] tris, int triOffset, int vertexOffset, Vector3[] corners, Vector3 normal)
    {
        Vector3 facing = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0])
                       + Vector3.Cross(corners[2] - corners[0], corners[3] - corners[0]);
        int v = vertexOffset;
        if (Vector3.Dot(facing, normal) >= 0f)
        {
            tris[triOffset] = v; tris[triOffset + 1] = v + 1; tris[triOffset + 2] = v + 2;
            tris[triOffset + 3] = v; tris[triOffset + 4] = v + 2; tris[triOffset + 5] = v + 3;
        }
        else
        {
            tris[triOffset] = v; tris[triOffset + 1] = v + 2; tris[triOffset + 2] = v + 1;
            tris[triOffset + 3] = v; tris[triOffset + 4] = v + 3; tris[triOffset + 5] = v + 2;
        }
    }

    private static void AddSurface(Result result, string name, Vector3 origin, Vector3 axisU, Vector3 axisV, Vector3 normal,
                                   int cellsU, int cellsV, float cellSize)
    {
        var s = new TrimSurface
        {
            id = result.surfaces.Count,
            name = name,
            origin = origin,
            axisU = axisU,
            axisV = axisV,
            normal = normal,
            cellsU = cellsU,
            cellsV = cellsV,
            cellSize = cellSize
        };
        result.surfaces.Add(s);
        for (int y = 0; y < cellsV; y++)
        {
            for (int x = 0; x < cellsU; x++)
            {
                result.quadSurface.Add(s.id);
                result.quadCellX.Add(x);
                result.quadCellY.Add(y);
            }
        }
    }
}
