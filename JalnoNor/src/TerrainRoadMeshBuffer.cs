/*
 * Collects a Unity mesh in parallel lists and copies it into a Mesh with ToMesh. Every builder
 * appends vertex positions, normals and UVs in step and then adds their indices to the triangle
 * list. AddTri and AddQuad make flat faces with their own unshared vertices, skip degenerate
 * input, and flip winding so the normal agrees with a caller-given outward hint. Sweeps, prisms,
 * caps and boxes all reduce to those two, while the cylinder side writes shared radial normals
 * directly. None of these methods fill colors, uvs1 or uvs2; Clear empties every list for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class TerrainRoadMeshBuffer
{
    public List<Vector3> verts = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<Vector2> uvs = new List<Vector2>();
    public List<int> tris = new List<int>();
    public List<Color> colors = new List<Color>();
    public List<Vector2> uvs1 = new List<Vector2>();
    public List<Vector2> uvs2 = new List<Vector2>();
    public float uvScale = 0.25f;
    /// <summary>
    /// Counts complete index triples; every builder adds indices three at a time.
    /// </summary>
    public int TriangleCount { get { return tris.Count / 3; } }

    public void Clear()
    {
        verts.Clear(); normals.Clear(); uvs.Clear(); tris.Clear(); colors.Clear(); uvs1.Clear(); uvs2.Clear();
    }

    // Box-projected UV from the vertex position along the dominant normal axis, scaled by uvScale.
    Vector2 BoxUv(Vector3 p, Vector3 n)
    {
        // Projects onto the plane facing the largest normal component, with ties going to z and
        // then x. For example, n=(0,1,0) fails both tests and maps p=(4,0,8) to (1,2) at uvScale
        // 0.25.
        float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
        if (az >= ax && az >= ay) return new Vector2(p.x, p.y) * uvScale;
        if (ax >= ay) return new Vector2(p.y, p.z) * uvScale;
        return new Vector2(p.x, p.z) * uvScale;
    }

    public void AddTri(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        // The squared cross length is zero for coincident or collinear points, so such a triangle
        // is dropped before anything is appended and the lists stay the same length.
        if (n.sqrMagnitude < 1e-14f) return;
        // Swapping b and c reverses the winding and negates the normal; a hint exactly
        // perpendicular to the face gives a dot of zero and no swap.
        if (Vector3.Dot(n, outward) < 0f) { Vector3 t = b; b = c; c = t; n = -n; }
        n.Normalize();
        int i = verts.Count;
        verts.Add(a); verts.Add(b); verts.Add(c);
        normals.Add(n); normals.Add(n); normals.Add(n);
        uvs.Add(BoxUv(a, n)); uvs.Add(BoxUv(b, n)); uvs.Add(BoxUv(c, n));
        tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
    }

    public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
    {
        // Sums the cross products of fan triangles a-b-c and a-c-d, giving an averaged normal even
        // when the four points are not coplanar.
        Vector3 n = Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a);
        if (n.sqrMagnitude < 1e-14f) return;
        // Swapping b and d walks the loop as a-d-c-b; c stays opposite a, so the split diagonal
        // a-c is unchanged.
        if (Vector3.Dot(n, outward) < 0f) { Vector3 t = b; b = d; d = t; n = -n; }
        n.Normalize();
        int i = verts.Count;
        verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
        for (int k = 0; k < 4; k++) normals.Add(n);
        uvs.Add(BoxUv(a, n)); uvs.Add(BoxUv(b, n)); uvs.Add(BoxUv(c, n)); uvs.Add(BoxUv(d, n));
        tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
        // Both triangles share diagonal a-c and all four vertices carry one normal, so the quad
        // shades flat.
        tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
    }

    // Sweeps a closed 2D profile (frame plane coords) along frames, with optional end caps.
    public void AddSweep(Vector2[] profile, List<TerrainRoadFrame> frames, bool capStart, bool capEnd)
    {
        if (profile == null || profile.Length < 3 || frames == null || frames.Count < 2) return;
        // The walked profile also feeds both caps, so sides and caps use the same vertex order.
        Vector2[] p = TerrainRoadPolygon.Ccw(profile);
        int n = p.Length;
        for (int k = 0; k < n; k++)
        {
            Vector2 a = p[k], b = p[(k + 1) % n];
            Vector2 e = b - a;
            // Rotates the edge a quarter turn clockwise, which for a counter-clockwise loop points
            // away from the interior. For example, edge (0,0)->(1,0) gives (0,-1).
            Vector2 outward2 = new Vector2(e.y, -e.x);
            for (int i = 0; i + 1 < frames.Count; i++)
            {
                TerrainRoadFrame f0 = frames[i], f1 = frames[i + 1];
                // Adds both frames' axes rather than averaging them; only the direction of the
                // hint matters to AddQuad.
                Vector3 outward = (f0.right + f1.right) * outward2.x + (f0.up + f1.up) * outward2.y;
                // Joins edge a-b on frame i to the same edge on frame i+1.
                AddQuad(f0.At(a.x, a.y), f0.At(b.x, b.y), f1.At(b.x, b.y), f1.At(a.x, a.y), outward);
            }
        }
        // The start cap faces back along the first frame's fwd, and the end cap faces forward
        // along the last frame's fwd.
        if (capStart) AddCap(p, frames[0], -frames[0].fwd);
        if (capEnd) AddCap(p, frames[frames.Count - 1], frames[frames.Count - 1].fwd);
    }

    // Same sweep but with a different profile per frame.
    // All profiles must have the same vertex count; the winding of the first profile decides the walk order.
    public void AddSweepVarying(List<Vector2[]> profiles, List<TerrainRoadFrame> frames, bool capStart, bool capEnd)
    {
        if (profiles == null || frames == null || profiles.Count != frames.Count || frames.Count < 2) return;
        int m = profiles[0].Length;
        if (m < 3) return;
        bool reverse = TerrainRoadPolygon.SignedArea(profiles[0]) < 0f;
        for (int k = 0; k < m; k++)
        {
            // With m=4, the forward walk gives edges (0,1),(1,2),(2,3),(3,0), and the reversed
            // walk gives (0,3),(3,2),(2,1),(1,0).
            int aIdx = reverse ? (m - k) % m : k;
            int bIdx = reverse ? (m - k - 1 + m) % m : (k + 1) % m;
            for (int i = 0; i + 1 < frames.Count; i++)
            {
                Vector2 a0 = profiles[i][aIdx], b0 = profiles[i][bIdx];
                Vector2 a1 = profiles[i + 1][aIdx], b1 = profiles[i + 1][bIdx];
                // Sums the edge at both ends so the hint follows the mean direction when the two
                // profiles differ.
                Vector2 span = (b0 - a0) + (b1 - a1);
                Vector2 outward2 = new Vector2(span.y, -span.x);
                TerrainRoadFrame fa = frames[i], fb = frames[i + 1];
                Vector3 outward = (fa.right + fb.right) * outward2.x + (fa.up + fb.up) * outward2.y;
                AddQuad(fa.At(a0.x, a0.y), fa.At(b0.x, b0.y), fb.At(b1.x, b1.y), fb.At(a1.x, a1.y), outward);
            }
        }
        // Each end profile is passed through Ccw on its own, separately from the side walk.
        if (capStart) AddCap(TerrainRoadPolygon.Ccw(profiles[0]), frames[0], -frames[0].fwd);
        if (capEnd) AddCap(TerrainRoadPolygon.Ccw(profiles[profiles.Count - 1]), frames[frames.Count - 1], frames[frames.Count - 1].fwd);
    }

    // Triangulated cross-section cap at a frame.
    public void AddCap(Vector2[] ccwProfile, TerrainRoadFrame f, Vector3 outward)
    {
        // The loop reads whole triples only; AddTri reorients each triangle by the hint, so the
        // triangulator's winding does not matter.
        List<int> idx = TerrainRoadPolygon.Triangulate(ccwProfile);
        for (int i = 0; i + 2 < idx.Count; i += 3)
            AddTri(f.At(ccwProfile[idx[i]].x, ccwProfile[idx[i]].y),
                   f.At(ccwProfile[idx[i + 1]].x, ccwProfile[idx[i + 1]].y),
                   f.At(ccwProfile[idx[i + 2]].x, ccwProfile[idx[i + 2]].y), outward);
    }

    // Closed cross-section extruded along one frame direction, centred on the frame.
    public void AddPrism(Vector2[] profile, TerrainRoadFrame f, float thickness)
    {
        List<TerrainRoadFrame> two = new List<TerrainRoadFrame>(2);
        // Offsets two copies of the frame by half the thickness back and forward along fwd, so the
        // prism is centred on f.origin and capped at both ends.
        TerrainRoadFrame a = new TerrainRoadFrame(); a.origin = f.origin - f.fwd * (thickness * 0.5f); a.right = f.right; a.up = f.up; a.fwd = f.fwd;
        TerrainRoadFrame b = new TerrainRoadFrame(); b.origin = f.origin + f.fwd * (thickness * 0.5f); b.right = f.right; b.up = f.up; b.fwd = f.fwd;
        two.Add(a); two.Add(b);
        AddSweep(profile, two, true, true);
    }

    public void AddBox(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz)
    {
        // Defaults to including the bottom face.
        AddBox(c, hx, hy, hz, true);
    }

    public void AddBox(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz, bool bottom)
    {
        // 8 corners, local axes
        Vector3 p000 = c - hx - hy - hz, p100 = c + hx - hy - hz, p010 = c - hx + hy - hz, p110 = c + hx + hy - hz;
        Vector3 p001 = c - hx - hy + hz, p101 = c + hx - hy + hz, p011 = c - hx + hy + hz, p111 = c + hx + hy + hz;
        // hx, hy and hz are half-extent vectors; each face uses its own half-axis as the outward
        // hint.
        AddQuad(p100, p110, p111, p101, hx);
        AddQuad(p000, p001, p011, p010, -hx);
        AddQuad(p010, p011, p111, p110, hy);
        AddQuad(p000, p100, p101, p001, -hy);
        AddQuad(p001, p101, p111, p011, hz);
        // When bottom is false, the -hz face is omitted and that side stays open.
        if (bottom) AddQuad(p000, p010, p110, p100, -hz);
    }

    // Capped cylinder between two points
    public void AddCylinder(Vector3 bottom, Vector3 top, float radius, int segments)
    {
        Vector3 axis = top - bottom;
        if (axis.sqrMagnitude < 1e-8f || radius <= 0f) return;
        // Out-of-range counts are clamped, so 3 becomes 6 and 100 becomes 64.
        segments = Mathf.Clamp(segments, 6, 64);
        Vector3 a = axis.normalized;
        // Crosses with right, or with up when the axis is nearly along x, so t and t2 form a
        // perpendicular basis around the axis.
        Vector3 t = Vector3.Cross(a, Mathf.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 t2 = Vector3.Cross(a, t).normalized;
        float circumference = Mathf.PI * 2f * radius;
        int start = verts.Count;
        // Runs to segments inclusive, so the seam column is duplicated: its u ends at
        // circumference*uvScale rather than 0. For radius 1 and uvScale 0.25, that is about 1.571.
        for (int k = 0; k <= segments; k++)
        {
            float ang = k * Mathf.PI * 2f / segments;
            Vector3 rad = t * Mathf.Cos(ang) + t2 * Mathf.Sin(ang);
            Vector3 pB = bottom + rad * radius;
            Vector3 pT = top + rad * radius;
            float u = (k / (float)segments) * circumference * uvScale;
            // Bottom and top vertices are interleaved, so column k sits at start+2k and
            // start+2k+1, and the shared radial normals give smooth shading.
            verts.Add(pB); normals.Add(rad); uvs.Add(new Vector2(u, 0));
            verts.Add(pT); normals.Add(rad); uvs.Add(new Vector2(u, axis.magnitude * uvScale));
        }
        for (int k = 0; k < segments; k++)
        {
            int iB = start + k * 2, iT = iB + 1, jB = iB + 2, jT = iB + 3;
            Vector3 faceN = (normals[iB] + normals[jB]).normalized;
            Vector3 fn = Vector3.Cross(verts[iT] - verts[iB], verts[jB] - verts[iB]);
            // Checks the winding of iB-iT-jB against the radial direction and picks the index
            // order that points the side faces outward.
            if (Vector3.Dot(fn, faceN) >= 0f) { tris.Add(iB); tris.Add(iT); tris.Add(jB); tris.Add(jB); tris.Add(iT); tris.Add(jT); }
            else { tris.Add(iB); tris.Add(jB); tris.Add(iT); tris.Add(jB); tris.Add(jT); tris.Add(iT); }
        }
        // caps
        for (int k = 0; k < segments; k++)
        {
            float a0 = k * Mathf.PI * 2f / segments, a1 = (k + 1) * Mathf.PI * 2f / segments;
            Vector3 r0 = (t * Mathf.Cos(a0) + t2 * Mathf.Sin(a0)) * radius;
            Vector3 r1 = (t * Mathf.Cos(a1) + t2 * Mathf.Sin(a1)) * radius;
            // Caps go through AddTri, so they get separate flat vertices with normals along the
            // axis.
            AddTri(top, top + r0, top + r1, a);       // top
            AddTri(bottom, bottom + r1, bottom + r0, -a); // bottom
        }
    }

    // ---- misc ----
    public bool AnyNaN()
    {
        // Only positions are checked, and both NaN and infinity return true.
        for (int i = 0; i < verts.Count; i++)
        {
            Vector3 v = verts[i];
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return true;
        }
        return false;
    }

    public void ToMesh(Mesh m)
    {
        if (m == null) return;
        // Clearing first keeps old triangles from referencing vertices beyond the new count while
        // the vertices are being replaced.
        m.Clear();
        // Switches to 32-bit indices above 65000 vertices, since 16-bit indices stop at 65535.
        m.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        m.SetVertices(verts);
        m.SetNormals(normals);
        m.SetUVs(0, uvs);
        // Optional channels are sent only when they are non-empty and match the vertex count
        // exactly; otherwise they are skipped.
        if (colors.Count == verts.Count && colors.Count > 0) m.SetColors(colors);
        if (uvs1.Count == verts.Count && uvs1.Count > 0) m.SetUVs(1, uvs1);
        if (uvs2.Count == verts.Count && uvs2.Count > 0) m.SetUVs(2, uvs2);
        m.SetTriangles(tris, 0, true);
        m.RecalculateBounds();
    }
}
