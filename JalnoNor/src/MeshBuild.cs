using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Procedural meshes: grass cards (crossed quads, a blade fan, a scattered billboard field and
/// the master quad they sample) and the inward-facing UV sphere the panorama painter paints
/// inside. Every quad is 4 vertices and 6 indices; a double-sided quad adds a second,
/// back-facing copy, so the 2:3 vertex-to-index ratio holds.
/// </summary>
public static class MeshBuild
{
    class Builder
    {
        public readonly List<Vector3> v = new List<Vector3>();
        public readonly List<Vector3> n = new List<Vector3>();
        public readonly List<Vector2> uv = new List<Vector2>();
        public readonly List<int> tri = new List<int>();

        // Corners bl, br, tr, tl; uv rectangle uv0..uv1; front faces along normal.
        public void Quad(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector2 uv0, Vector2 uv1, bool doubleSided)
        {
            Vector3 normal = Vector3.Cross(tl - bl, br - bl).normalized;
            Add(bl, br, tr, tl, uv0, uv1, normal, false);
            if (doubleSided) Add(bl, br, tr, tl, uv0, uv1, -normal, true);
        }

        void Add(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector2 uv0, Vector2 uv1, Vector3 normal, bool back)
        {
            int b = v.Count;
            v.Add(bl); v.Add(br); v.Add(tr); v.Add(tl);
            for (int i = 0; i < 4; i++) n.Add(normal);
            uv.Add(new Vector2(uv0.x, uv0.y)); uv.Add(new Vector2(uv1.x, uv0.y));
            uv.Add(new Vector2(uv1.x, uv1.y)); uv.Add(new Vector2(uv0.x, uv1.y));
            if (!back) { tri.Add(b); tri.Add(b + 3); tri.Add(b + 2); tri.Add(b); tri.Add(b + 2); tri.Add(b + 1); }
            else { tri.Add(b); tri.Add(b + 2); tri.Add(b + 3); tri.Add(b); tri.Add(b + 1); tri.Add(b + 2); }
        }

        public Mesh ToMesh(string name)
        {
            var m = new Mesh();
            m.name = name;
            if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>planeCount vertical quads crossing at the origin, evenly turned, base at y = 0.</summary>
    public static Mesh MakeCrossedQuads(int planeCount, float width, float height, bool doubleSided)
    {
        var b = new Builder();
        int count = Mathf.Max(1, planeCount);
        for (int i = 0; i < count; i++)
        {
            Quaternion rot = Quaternion.Euler(0f, 180f * i / count, 0f);
            Vector3 half = rot * new Vector3(width * 0.5f, 0f, 0f);
            Vector3 up = new Vector3(0f, height, 0f);
            b.Quad(-half, half, half + up, -half + up, Vector2.zero, Vector2.one, doubleSided);
        }
        return b.ToMesh("Grass Crossed Quads");
    }

    /// <summary>Blades spread round the origin like spokes, each tilted outward by lean degrees
    /// at its top and curved out by bend (two segments per blade); seed jitters their turn.</summary>
    public static Mesh MakeBladeFan(int bladeCount, float width, float height, float lean, float bend, int seed, bool doubleSided)
    {
        var b = new Builder();
        var rnd = new System.Random(seed);
        int count = Mathf.Max(1, bladeCount);
        float tilt = Mathf.Tan(lean * Mathf.Deg2Rad);
        for (int i = 0; i < count; i++)
        {
            float yaw = 360f * i / count + (float)(rnd.NextDouble() - 0.5) * (180f / count);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 side = rot * Vector3.right * (width * 0.5f);
            Vector3 outward = rot * Vector3.forward;
            // Offset outward at height fraction t: straight lean plus a curve that grows with t^2.
            Vector3 Mid(float t) { return outward * (height * t * (tilt + bend * 2f * t)) + Vector3.up * (height * t); }
            Vector3 m0 = Mid(0f), m1 = Mid(0.5f), m2 = Mid(1f);
            b.Quad(m0 - side, m0 + side, m1 + side, m1 - side, new Vector2(0f, 0f), new Vector2(1f, 0.5f), doubleSided);
            b.Quad(m1 - side, m1 + side, m2 + side, m2 - side, new Vector2(0f, 0.5f), new Vector2(1f, 1f), doubleSided);
        }
        return b.ToMesh("Grass Blade Fan");
    }

    /// <summary>The master quad the blades sample: facing -Z at depth z, centred on centerX,
    /// from baseY up by height.</summary>
    public static Mesh MakeZFacingQuad(float centerX, float z, float baseY, float width, float height, bool doubleSided)
    {
        var b = new Builder();
        float x0 = centerX - width * 0.5f, x1 = centerX + width * 0.5f;
        b.Quad(new Vector3(x0, baseY, z), new Vector3(x1, baseY, z), new Vector3(x1, baseY + height, z), new Vector3(x0, baseY + height, z),
            Vector2.zero, Vector2.one, doubleSided);
        return b.ToMesh("Grass Master Quad");
    }

    public static Mesh MakeScatteredBillboardField(int clumpCount, int planesMin, int planesMax, float fieldRadius, float clumpRadius,
        float bladeMinWidth, float bladeMaxWidth, float bladeMinHeight, float bladeMaxHeight,
        float masterWidth, float masterHeight, float masterBaseY, float masterZ, int seed, bool doubleSided, bool includeMaster)
    {
        int[] ends;
        return MakeScatteredBillboardField(clumpCount, planesMin, planesMax, fieldRadius, clumpRadius, bladeMinWidth, bladeMaxWidth,
            bladeMinHeight, bladeMaxHeight, masterWidth, masterHeight, masterBaseY, masterZ, seed, doubleSided, includeMaster, out ends);
    }

    /// <summary>
    /// Clumps of vertical planes planted at seeded spots inside a disc of fieldRadius, each plane
    /// within clumpRadius of its clump, of seeded width and height and turned at random; every
    /// plane samples the whole master (UV 0..1). clumpIndexEnds holds each clump's cumulative
    /// index end, so a submesh cut at ends[n-1] shows the first n clumps. The master quad, when
    /// included, comes after the clumps.
    /// </summary>
    public static Mesh MakeScatteredBillboardField(int clumpCount, int planesMin, int planesMax, float fieldRadius, float clumpRadius,
        float bladeMinWidth, float bladeMaxWidth, float bladeMinHeight, float bladeMaxHeight,
        float masterWidth, float masterHeight, float masterBaseY, float masterZ, int seed, bool doubleSided, bool includeMaster,
        out int[] clumpIndexEnds)
    {
        var b = new Builder();
        var rnd = new System.Random(seed);
        int clumps = Mathf.Max(0, clumpCount);
        int lo = Mathf.Max(1, Mathf.Min(planesMin, planesMax)), hi = Mathf.Max(lo, Mathf.Max(planesMin, planesMax));
        clumpIndexEnds = new int[clumps];
        for (int c = 0; c < clumps; c++)
        {
            float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
            float rad = fieldRadius * Mathf.Sqrt((float)rnd.NextDouble());
            Vector3 centre = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
            int planes = rnd.Next(lo, hi + 1);
            for (int p = 0; p < planes; p++)
            {
                float oa = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float or = clumpRadius * (float)rnd.NextDouble();
                Vector3 at = centre + new Vector3(Mathf.Cos(oa) * or, 0f, Mathf.Sin(oa) * or);
                float w = Mathf.Lerp(bladeMinWidth, bladeMaxWidth, (float)rnd.NextDouble());
                float h = Mathf.Lerp(bladeMinHeight, bladeMaxHeight, (float)rnd.NextDouble());
                Vector3 half = Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f) * new Vector3(w * 0.5f, 0f, 0f);
                Vector3 up = new Vector3(0f, h, 0f);
                b.Quad(at - half, at + half, at + half + up, at - half + up, Vector2.zero, Vector2.one, doubleSided);
            }
            clumpIndexEnds[c] = b.tri.Count;
        }
        if (includeMaster)
        {
            float x0 = -masterWidth * 0.5f, x1 = masterWidth * 0.5f;
            b.Quad(new Vector3(x0, masterBaseY, masterZ), new Vector3(x1, masterBaseY, masterZ),
                new Vector3(x1, masterBaseY + masterHeight, masterZ), new Vector3(x0, masterBaseY + masterHeight, masterZ),
                Vector2.zero, Vector2.one, doubleSided);
        }
        return b.ToMesh("Grass Field");
    }

    /// <summary>
    /// A UV sphere seen from inside: normals point to the centre, triangles face inward, u runs
    /// once round (the seam column duplicated), v from the south pole (0) to the north (1).
    /// (stacks + 1) x (slices + 1) vertices.
    /// </summary>
    public static Mesh MakeInwardUvSphere(float radius, int stacks, int slices)
    {
        return MakeInwardGrid("Inward UV Sphere", radius, 0f, Mathf.Max(2, stacks), slices, (theta, v) =>
        {
            float phi = Mathf.PI * v - Mathf.PI * 0.5f;
            return new Vector3(Mathf.Cos(phi) * Mathf.Sin(theta), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Cos(theta));
        });
    }

    /// <summary>An inward-facing (stacks + 1) x (slices + 1) grid: u = theta / 2 pi once round with the
    /// seam column duplicated, v up the stacks; each point is direction(theta, v) * radius raised by
    /// (v - 0.5) * height, its normal -direction.</summary>
    public static Mesh MakeInwardGrid(string name, float radius, float height, int stacks, int slices, System.Func<float, float, Vector3> direction)
    {
        stacks = Mathf.Max(1, stacks);
        slices = Mathf.Max(3, slices);
        int cols = slices + 1;
        var verts = new Vector3[(stacks + 1) * cols];
        var normals = new Vector3[verts.Length];
        var uvs = new Vector2[verts.Length];
        for (int s = 0; s <= stacks; s++)
        {
            float v = (float)s / stacks;
            float y = (v - 0.5f) * height;
            for (int i = 0; i <= slices; i++)
            {
                float u = (float)i / slices;
                Vector3 dir = direction(u * Mathf.PI * 2f, v);
                int k = s * cols + i;
                verts[k] = dir * radius + new Vector3(0f, y, 0f);
                normals[k] = -dir;
                uvs[k] = new Vector2(u, v);
            }
        }
        var tris = new List<int>(stacks * slices * 6);
        for (int s = 0; s < stacks; s++)
        {
            for (int i = 0; i < slices; i++)
            {
                int a = s * cols + i, b = a + 1, c = a + cols, d = c + 1;
                tris.Add(a); tris.Add(d); tris.Add(b);
                tris.Add(a); tris.Add(c); tris.Add(d);
            }
        }
        var mesh = new Mesh();
        mesh.name = name;
        if (verts.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Checks a sphere from MakeInwardUvSphere: vertex count, normals and winding
    /// inward, UVs within 0..1, seam duplicated. why says what failed.</summary>
    public static bool ValidateInwardUvSphere(Mesh mesh, float radius, int stacks, int slices, out string why)
    {
        why = "";
        if (mesh == null) { why = "no mesh"; return false; }
        stacks = Mathf.Max(2, stacks);
        slices = Mathf.Max(3, slices);
        int cols = slices + 1;
        Vector3[] v = mesh.vertices;
        Vector3[] n = mesh.normals;
        Vector2[] uv = mesh.uv;
        if (v.Length != (stacks + 1) * cols) { why = "expected " + ((stacks + 1) * cols) + " vertices, found " + v.Length; return false; }
        if (n == null || n.Length != v.Length) { why = "normals missing"; return false; }
        if (uv == null || uv.Length != v.Length) { why = "UVs missing"; return false; }
        for (int i = 0; i < v.Length; i++)
        {
            if (Mathf.Abs(v[i].magnitude - radius) > radius * 1e-3f + 1e-5f) { why = "vertex " + i + " is off the sphere"; return false; }
            if (v[i].sqrMagnitude > 1e-10f && Vector3.Dot(n[i], v[i]) >= 0f) { why = "normal " + i + " points outward"; return false; }
            if (uv[i].x < 0f || uv[i].x > 1f || uv[i].y < 0f || uv[i].y > 1f) { why = "UV " + i + " is outside 0..1"; return false; }
        }
        return SeamDuplicated(v, uv, stacks, slices, "seam column ", out why) && WindingInward(mesh, v, out why);
    }

    /// <summary>True when each row's first and last vertex coincide with u 0 and 1.</summary>
    public static bool SeamDuplicated(Vector3[] v, Vector2[] uv, int stacks, int slices, string label, out string why)
    {
        why = "";
        int cols = slices + 1;
        for (int s = 0; s <= stacks; s++)
        {
            int a = s * cols, b = s * cols + slices;
            if ((v[a] - v[b]).sqrMagnitude > 1e-8f || uv[a].x != 0f || uv[b].x != 1f) { why = label + s + " is not duplicated"; return false; }
        }
        return true;
    }

    /// <summary>True when every non-degenerate triangle's face normal points toward the origin
    /// (toward the y axis when aroundAxis).</summary>
    public static bool WindingInward(Mesh mesh, Vector3[] v, out string why, bool aroundAxis = false)
    {
        why = "";
        int[] t = mesh.triangles;
        for (int i = 0; i + 2 < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            Vector3 face = Vector3.Cross(b - a, c - a);
            if (face.sqrMagnitude < 1e-14f) continue;
            Vector3 centre = (a + b + c) / 3f;
            if (aroundAxis) centre.y = 0f;
            if (Vector3.Dot(face, centre) >= 0f) { why = "triangle " + (i / 3) + " faces outward"; return false; }
        }
        return true;
    }
}
