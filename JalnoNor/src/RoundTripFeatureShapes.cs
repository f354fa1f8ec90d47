using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Feature meshes for the round-trip test:
///
///  - <see cref="QuadPanel"/> — a planar strip of six quads with a triangular notch
///    sticking out of one side;
///  - <see cref="SeamPair"/> — two panels, once welded along x = 0 and once as two
///    separate islands moved up by <see cref="OpenSeamOffsetY"/>;
///  - <see cref="CheckerQuad"/> — one quad whose texture is a four-colour checkerboard;
///  - <see cref="OffsetBox"/> — a unit cube placed at <see cref="OffsetBoxPosition"/>;
///  - <see cref="WarpedPolys"/> — a non-planar quad and a non-planar pentagon.
/// </summary>
public static class RoundTripFeatureShapes
{
    /// <summary>How far the open seam pair is moved up on y.</summary>
    public const float OpenSeamOffsetY = 5f;

    /// <summary>y (3D units) above which a part counts as the detached one, cleanly between the two layouts.</summary>
    public const float SeamClassifyY = 2.5f;

    /// <summary>Edge length of the checker texture, in texels.</summary>
    public const int CheckerSize = 64;

    /// <summary>The checker texture's asset name.</summary>
    public const string CheckerName = "RT_Checker";

    // ==================================================================================================================

    /// <summary>
    /// Six quads (12 triangles) in a three-wide, two-tall strip plus a small triangular
    /// notch sticking out of its right edge.
    /// </summary>
    public static RoundTripTestPart QuadPanel()
    {
        // Each row has four vertices (columns 0..3), so the vertex directly above index a is a +
        // pitch.
        const int pitch = 4;

        var v = new List<Vector3>();

        for (int row = 0; row <= 2; row++)
        {
            for (int col = 0; col <= 3; col++)
            {
                v.Add(new Vector3(col - 1.5f, row - 1f, 0f));
            }
        }

        // The notch tip sits at (2.5, -0.5), one unit right of the strip's right edge at x = 1.5.
        // Its x reuses SeamClassifyY's value, so changing that constant also moves the tip and
        // widens or narrows the panel's UV range.
        int tip = v.Count; v.Add(new Vector3(SeamClassifyY, -0.5f, 0f));

        var tris = new List<int>();
        var poly = new List<int>();

        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                int a = row * pitch + col;
                int b = a + 1, c = a + pitch, d = c + 1;
                // Each quad is written as two triangles, a-c-b then b-c-d. That gives two
                // triangles per entry in poly, which is what lets the poly counts line up with the
                // triangle list.
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
                poly.Add(4);
            }
        }

        // Vertices 3 (1.5, -1) and 7 (1.5, 0) are the right-hand ends of the bottom two rows, so
        // the notch hangs off the lower half of the right edge.
        tris.Add(3); tris.Add(pitch + 3); tris.Add(tip);
        poly.Add(3);

        Mesh mesh = Finish("RT_QuadPanel", v, tris, true);
        return RoundTripTestPart.Make("RT_QuadPanel", mesh, Matrix4x4.identity, poly.ToArray(), null);
    }

    /// <summary>
    /// Two panels of one quad each; welded along x = 0, or as separate copies moved up by
    /// <see cref="OpenSeamOffsetY"/>.
    /// </summary>
    public static List<RoundTripTestPart> SeamPair()
    {
        var parts = new List<RoundTripTestPart>();

        // --- joined: one strip, the seam's vertices shared -------------------------

        var joined = new List<Vector3>();

        for (int row = 0; row <= 1; row++)
        {
            for (int col = 0; col <= 2; col++)
            {
                joined.Add(new Vector3(col - 1f, row * 2f - 1f, 0f));
            }
        }

        var jt = new List<int>();

        for (int row = 0; row < 2; row++)
        {
            // The loop variable counts panels, not rows. A row holds three vertices, so c = a + 3.
            // Panel 0 uses vertices 0, 1, 3 and 4, and panel 1 uses 1, 2, 4 and 5. Vertices 1 and
            // 4 lie on x = 0 and are shared, which is what welds the seam.
            int a = row, b = row + 1, c = row + 3, d = row + 4;
            jt.Add(a); jt.Add(c); jt.Add(b);
            jt.Add(b); jt.Add(c); jt.Add(d);
        }

        parts.Add(RoundTripTestPart.Make("RT_JoinedSeam", Finish("RT_JoinedSeam", joined, jt, true),
                                         Matrix4x4.identity, new[] { 4, 4 }, null));

        // --- open: the same two panels as two islands ------------------------------

        var open = new List<Vector3>();
        var ot = new List<int>();

        for (int panel = 0; panel < 2; panel++)
        {
            // Panel 0 spans [-1, 0] on x, panel 1 [0, 1]; the strip still covers the
            // same domain, just as two islands.
            float x0 = panel == 0 ? -1f : 0f;

            // Each panel appends its own four vertices and indexes from this base. The x = 0 edge
            // is therefore duplicated, giving eight vertices and two islands.
            int i = open.Count;
            open.Add(new Vector3(x0, -1f, 0f)); open.Add(new Vector3(x0 + 1f, -1f, 0f));
            open.Add(new Vector3(x0, 1f, 0f));  open.Add(new Vector3(x0 + 1f, 1f, 0f));

            int a = i, b = i + 1, c = i + 2, d = i + 3;
            ot.Add(a); ot.Add(c); ot.Add(b);
            ot.Add(b); ot.Add(c); ot.Add(d);
        }

        parts.Add(RoundTripTestPart.Make("RT_OpenSeam", Finish("RT_OpenSeam", open, ot, true),
                                         Matrix4x4.Translate(new Vector3(0f, OpenSeamOffsetY, 0f)), new[] { 4, 4 }, null));

        return parts;
    }

    /// <summary>
    /// One quad carrying the given texture.
    /// </summary>
    public static RoundTripTestPart CheckerQuad(Texture2D texture)
    {
        var v = new List<Vector3>
        {
            new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
            new Vector3(-1f, 1f, 0f),  new Vector3(1f, 1f, 0f),
        };

        var t = new List<int> { 0, 2, 1, 1, 2, 3 };

        return RoundTripTestPart.Make("RT_TexturedQuad", Finish("RT_TexturedQuad", v, t, true),
                                      Matrix4x4.identity, new[] { 4 }, texture);
    }

    /// <summary>
    /// The checker texture's four flat colours, in UV space origin at bottom-left:
    /// red bottom-left, green bottom-right, blue top-left, yellow top-right.
    /// </summary>
    public static Color32[] CheckerColors() => new[]
    {
        new Color32(255, 0, 0, 255),   // bottom-left
        new Color32(0, 255, 0, 255),   // bottom-right
        new Color32(0, 0, 255, 255),   // top-left
        new Color32(255, 255, 0, 255), // top-right
    };

    /// <summary>The name used for a quadrant's colour.</summary>
    public static string CheckerColorName(int quadrant)
    {
        // Any value other than 0, 1 or 2, including negative or out-of-range ones, is reported as
        // top-right yellow.
        switch (quadrant)
        {
            case 0:  return "bottom-left red";
            case 1:  return "bottom-right green";
            case 2:  return "top-left blue";
            default: return "top-right yellow";
        }
    }

    /// <summary>
    /// Builds the checkerboard in memory as an RGBA32 texture without mipmaps. Point
    /// filtering and clamping keep every checker edge sharp at UV.x = 0.5 and UV.y = 0.5.
    /// </summary>
    public static Texture2D CheckerTexture()
    {
        int size = CheckerSize;
        int half = size / 2;
        Color32[] colors = CheckerColors();

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
        texture.name = CheckerName;
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;

        // SetPixels32 reads row 0 as the texture's BOTTOM row, so image row y, column x
        // is pixels32[y * size + x].
        var pixels = new Color32[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Quadrant index = 2 for the top half plus 1 for the right half, matching
                // CheckerColors' order. With size 64, texels 0..31 fall in the low half and 32..63
                // in the high half.
                pixels[y * size + x] = colors[(y >= half ? 2 : 0) + (x >= half ? 1 : 0)];
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps are generated, and the pixel data stays readable on the CPU.
        texture.Apply(false, false);

        return texture;
    }

    // ==================================================================================================================

    /// <summary>
    /// The box mesh from <see cref="RoundTripShape.BuildBox"/> under a transform with a
    /// non-zero position.
    /// </summary>
    public static RoundTripTestPart OffsetBox()
    {
        Mesh mesh = RoundTripShape.BuildBox();
        // The mesh is renamed so the offset cube is told apart from other box parts.
        mesh.name = "RT_OffsetBox";

        return RoundTripTestPart.Make("RT_OffsetBox", mesh, Matrix4x4.TRS(
                                          OffsetBoxPosition, Quaternion.identity, Vector3.one), null, null);
    }

    /// <summary>
    /// Two faces over nine vertices: a quad with one corner lifted off its plane and a
    /// pentagon whose corners are lifted by different amounts. The quad is split into two
    /// triangles, the pentagon into three.
    /// </summary>
    public static RoundTripTestPart WarpedPolys()
    {
        var v = new List<Vector3>
        {
            new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
            new Vector3(1f, 1f, .5f),  new Vector3(-1f, 1f, 0f),       // quad; one corner off the quad's plane
        };

        // Pentagon, its vertices at polar angles 90° + 72°i on a circle of radius 1.2 around (4, 0).
        var lift = new[] { 0f, .45f, -.35f, .5f, -.25f };

        for (int i = 0; i < 5; i++)
        {
            // i = 0 lands at 90°, so the first pentagon vertex is (4, 1.2, 0). The others follow
            // counter-clockwise in 72° steps.
            float a = (90f + 72f * i) * Mathf.Deg2Rad;
            v.Add(new Vector3(4f + Mathf.Cos(a) * 1.2f, Mathf.Sin(a) * 1.2f, lift[i]));
        }

        // The quad uses vertices 0..3 and the pentagon uses 4..8. The pentagon is split as
        // (4,5,6), (6,7,8) and (4,6,8), so triangles 0–1 belong to the quad and 2–4 to the
        // pentagon.
        var fan = new List<int>
        {
            0, 1, 3, 1, 2, 3,
            4, 5, 6, 6, 7, 8, 4, 6, 8
        };

        // Normals are recalculated rather than flat because neither face is planar.
        Mesh mesh = Finish("RT_Warped", v, fan, false);
        return RoundTripTestPart.Make("RT_Warped", mesh, Matrix4x4.identity, new[] { 4, 5 }, null);
    }

    /// <summary>Which warped face a triangle of the warped mesh belongs to (quad first).</summary>
    public static string WarpedFaceOf(int triangle) => triangle >= 2 ? "warped pentagon" : "warped quad";

    // ==================================================================================================================

    /// <summary>
    /// Builds the mesh with planar UVs over the x/y bounds, then either flat -z normals or
    /// recalculated ones, and recalculated bounds.
    /// </summary>
    private static Mesh Finish(string name, List<Vector3> verts, List<int> tris, bool flatBackNormals)
    {
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);

        // The bounds are taken over x and y only, because UVs are projected straight down the z
        // axis.
        for (int i = 0; i < verts.Count; i++) { min = Vector2.Min(min, new Vector2(verts[i].x, verts[i].y)); max = Vector2.Max(max, new Vector2(verts[i].x, verts[i].y)); }

        Vector2 size = max - min;

        // If the vertices are collinear along an axis, that axis's extent would be zero and the
        // division below would fail. Using 1 instead maps every vertex to 0 on that axis.
        if (size.x < 1e-6f) size.x = 1f;
        if (size.y < 1e-6f) size.y = 1f;

        var uv = new List<Vector2>(verts.Count);

        // For example, QuadPanel spans x -1.5..2.5 and y -1..1, so vertex (-0.5, 0) gets UV (0.25,
        // 0.5).
        for (int i = 0; i < verts.Count; i++) uv.Add(new Vector2((verts[i].x - min.x) / size.x, (verts[i].y - min.y) / size.y));

        var mesh = new Mesh();
        mesh.name = name;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(tris, 0);

        if (flatBackNormals)
        {
            var normals = new List<Vector3>(verts.Count);

            // Every vertex gets (0, 0, -1), which is correct only for meshes lying flat in z = 0.
            for (int i = 0; i < verts.Count; i++) normals.Add(Vector3.back);

            mesh.SetNormals(normals);
        }
        else mesh.RecalculateNormals();

        // Run last, after vertices are final, so the bounds match them.
        mesh.RecalculateBounds();

        return mesh;
    }

    /// <summary>Where <see cref="OffsetBox"/> places its cube.</summary>
    public static readonly Vector3 OffsetBoxPosition = new Vector3(7.25f, 3.5f, -4.75f);
}
