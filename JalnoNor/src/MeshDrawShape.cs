using System.Collections.Generic;
using UnityEngine;

/// <summary>An in-progress Mesh Draw result, as a plain indexed face/vert list rather than
/// a Unity mesh.
///
/// Faces are held as quads where the shape has any, triangles elsewhere.</summary>
public class MeshDrawShape
{
    public List<Vector3> pos = new List<Vector3>();
    public List<Vector3> nrm = new List<Vector3>();

    /// <summary>[4] per quad: a, b, c, d.</summary>
    public List<int> quads = new List<int>();
    public List<int> tris = new List<int>();

    public int PointCount
    {
        get { return pos.Count; }
    }

    public int FaceCount
    {
        // Any trailing indices that do not make up a whole quad or triangle are not counted.
        get { return quads.Count / 4 + tris.Count / 3; }
    }

    public bool Empty
    {
        // Points that no face uses still count as empty, since nothing could be drawn.
        get { return pos.Count == 0 || (quads.Count == 0 && tris.Count == 0); }
    }

    public void Clear()
    {
        pos.Clear();
        nrm.Clear();
        quads.Clear();
        tris.Clear();
    }

    public int Add(Vector3 p, Vector3 n)
    {
        pos.Add(p);
        nrm.Add(n);
        // The returned index is what Quad and Tri expect.
        return pos.Count - 1;
    }

    public void Quad(int a, int b, int c, int d)
    {
        quads.Add(a);
        quads.Add(b);
        quads.Add(c);
        quads.Add(d);
    }

    public void Tri(int a, int b, int c)
    {
        tris.Add(a);
        tris.Add(b);
        tris.Add(c);
    }

    public void Append(MeshDrawShape o)
    {
        if (o == null)
        {
            return;
        }

        // The other shape's indices are shifted by this shape's old point count so they still
        // refer to its own points, now appended after ours.
        int ofs = pos.Count;
        pos.AddRange(o.pos);
        nrm.AddRange(o.nrm);
        for (int i = 0; i < o.quads.Count; i++)
        {
            quads.Add(o.quads[i] + ofs);
        }
        for (int i = 0; i < o.tris.Count; i++)
        {
            tris.Add(o.tris[i] + ofs);
        }
    }

    /// <summary>Flip any face whose flat orientation points against its summed vertex
    /// normals - makes the shape consistently outward without trusting the order the
    /// builder added faces in.</summary>
    public void Orient()
    {
        // The f + 3 bound skips an incomplete quad at the end rather than reading past the list.
        for (int f = 0; f + 3 < quads.Count; f += 4)
        {
            int a = quads[f];
            int b = quads[f + 1];
            int c = quads[f + 2];
            int d = quads[f + 3];
            Vector3 flat = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a])
                + Vector3.Cross(pos[c] - pos[a], pos[d] - pos[a]);
            Vector3 avg = nrm[a] + nrm[b] + nrm[c] + nrm[d];
            // A zero dot, from a degenerate face or normals that cancel out, leaves the face as it
            // is.
            if (Vector3.Dot(flat, avg) < 0f)
            {
                // Reversing the cycle: swap b/d
                int t = quads[f + 1];
                quads[f + 1] = quads[f + 3];
                quads[f + 3] = t;
            }
        }

        for (int f = 0; f + 2 < tris.Count; f += 3)
        {
            int a = tris[f];
            int b = tris[f + 1];
            int c = tris[f + 2];
            Vector3 flat = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
            Vector3 avg = nrm[a] + nrm[b] + nrm[c];
            if (Vector3.Dot(flat, avg) < 0f)
            {
                // Swapping b and c turns the triangle the other way round while keeping a as its
                // first index.
                int t = tris[f + 1];
                tris[f + 1] = tris[f + 2];
                tris[f + 2] = t;
            }
        }
    }
    /// <summary>
    /// Reverses every face whether or not it needs it; running it twice gives back the order it
    /// started with.
    /// </summary>
    public void FlipWinding()
    {
        for (int f = 0; f + 3 < quads.Count; f += 4)
        {
            int t = quads[f + 1];
            quads[f + 1] = quads[f + 3];
            quads[f + 3] = t;
        }
        for (int f = 0; f + 2 < tris.Count; f += 3)
        {
            int t = tris[f + 1];
            tris[f + 1] = tris[f + 2];
            tris[f + 2] = t;
        }
    }

    /// <summary>Redo normals from the winding: each vertex gets the sum of the flat normals
    /// of the faces around it, normalized and turned to agree with its previous normal.
    /// Vertices with no usable face normal keep the one they had.</summary>
    public void RecomputeNormals()
    {
        // Sums are not normalized per face, so larger faces pull the vertex normal further.
        Vector3[] s = new Vector3[pos.Count];

        for (int f = 0; f + 3 < quads.Count; f += 4)
        {
            int a = quads[f];
            int b = quads[f + 1];
            int c = quads[f + 2];
            int d = quads[f + 3];
            Vector3 flat = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a])
                + Vector3.Cross(pos[c] - pos[a], pos[d] - pos[a]);
            s[a] += flat;
            s[b] += flat;
            s[c] += flat;
            s[d] += flat;
        }
        for (int f = 0; f + 2 < tris.Count; f += 3)
        {
            int a = tris[f];
            int b = tris[f + 1];
            int c = tris[f + 2];
            Vector3 flat = Vector3.Cross(pos[b] - pos[a], pos[c] - pos[a]);
            s[a] += flat;
            s[b] += flat;
            s[c] += flat;
        }

        for (int i = 0; i < pos.Count; i++)
        {
            Vector3 n = MeshWinding.Unit(s[i]);
            if (n == Vector3.zero)
            {
                continue;
            }
            // Keeping the normal on the side of the old one means faces wound the wrong way cannot
            // flip a vertex; run Orient first for the winding to count.
            if (Vector3.Dot(n, nrm[i]) < 0f)
            {
                n = -n;
            }
            nrm[i] = n;
        }
    }

    /// <summary>The shape's extents, in the same space as the points.</summary>
    public Bounds WorldBounds()
    {
        if (pos.Count == 0)
        {
            // An empty shape gives zero bounds at the origin.
            return default(Bounds);
        }
        Bounds b = new Bounds(pos[0], Vector3.zero);
        for (int i = 1; i < pos.Count; i++)
        {
            b.Encapsulate(pos[i]);
        }
        return b;
    }

    /// <summary>Fill a Unity mesh so the shape can be shown while it's being drawn - the
    /// same data, with quads triangulated for the renderer only.</summary>
    /// <param name="colors">Per-vertex colors, used only when there is one per point.
    /// Optional.</param>
    public void ToMesh(Mesh m, List<Color32> colors)
    {
        if (m == null)
        {
            return;
        }

        m.Clear();
        // Above 65000 vertices, 16-bit indices can no longer reach every point, so the mesh
        // switches to 32-bit.
        if (pos.Count > 65000)
        {
            m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        m.SetVertices(pos);
        m.SetNormals(nrm);
        if (colors != null && colors.Count == pos.Count)
        {
            m.SetColors(colors);
        }
        // Each quad becomes two triangles, a-b-c and a-c-d, split along the a-c diagonal, so the
        // capacity is 6 indices per quad plus the triangles.
        List<int> t = new List<int>(quads.Count / 4 * 6 + tris.Count);
        for (int f = 0; f + 3 < quads.Count; f += 4)
        {
            t.Add(quads[f]);
            t.Add(quads[f + 1]);
            t.Add(quads[f + 2]);
            t.Add(quads[f]);
            t.Add(quads[f + 2]);
            t.Add(quads[f + 3]);
        }
        t.AddRange(tris);
        // The true flag makes Unity recompute bounds, so culling tracks the shape's new extents.
        m.SetTriangles(t, 0, true);
    }
}
