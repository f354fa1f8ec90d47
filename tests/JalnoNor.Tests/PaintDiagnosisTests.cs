/*
 * Checks the paint diagnosis scanners on tiny hand-built inputs whose correct answer per triangle
 * or texel is known. PaintIssueScanner gives each triangle one colour for its first fault.
 * PaintUnpaintedScanner uses a rasterizer's texel coverage to mark triangles that no layer
 * touched. The normal-map bakers flag single texels that are not unit normals or face inward, and
 * they measure how far each texel disagrees with its neighbours.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class PaintDiagnosisTests
{
    /// <summary>
    /// The object initializer assigns vertices before triangles, which Unity needs because it
    /// checks triangle indices against the vertex count.
    /// </summary>
    static Mesh MakeMesh(Vector3[] v, Vector2[] uv, Vector3[] n, int[] tris)
    {
        var mesh = new Mesh { vertices = v, uv = uv, normals = n, triangles = tris };
        mesh.RecalculateBounds();
        return mesh;
    }

    [Fact]
    public void IssueScanColoursEachTriangleByItsFirstFault()
    {
        Vector3 f = Vector3.forward;
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>();
        // 0: fine UVs, open edges; 1: zero area; 2,3: the same UVs; 4: normals against winding; 5: UVs on one point.
        void Tri(Vector3 o, Vector2 u0, Vector2 u1, Vector2 u2, Vector3 normal, bool flat = false)
        {
            // Every triangle gets three vertices of its own, so no edge is shared and every edge
            // is open. With flat set, the third vertex lies on the line through the first two,
            // giving zero area.
            v.Add(o); v.Add(o + Vector3.right); v.Add(flat ? o + Vector3.right * 2f : o + Vector3.up);
            uv.Add(u0); uv.Add(u1); uv.Add(u2);
            n.Add(normal); n.Add(normal); n.Add(normal);
        }
        // All six triangles have open edges, yet only this one is expected to show OpenEdge. The
        // expected colours therefore show that zero area, overlapping UVs, flipped normals and
        // missing UVs each win over an open edge.
        Tri(new Vector3(0, 0, 0), new Vector2(0.0f, 0.0f), new Vector2(0.2f, 0.0f), new Vector2(0.0f, 0.2f), f);
        Tri(new Vector3(3, 0, 0), new Vector2(0.3f, 0.0f), new Vector2(0.5f, 0.0f), new Vector2(0.3f, 0.2f), f, true);
        Tri(new Vector3(6, 0, 0), new Vector2(0.6f, 0.6f), new Vector2(0.9f, 0.6f), new Vector2(0.6f, 0.9f), f);
        Tri(new Vector3(9, 0, 0), new Vector2(0.6f, 0.6f), new Vector2(0.9f, 0.6f), new Vector2(0.6f, 0.9f), f);
        Tri(new Vector3(12, 0, 0), new Vector2(0.0f, 0.6f), new Vector2(0.2f, 0.6f), new Vector2(0.0f, 0.8f), -f);
        // All three UVs are the same point, so the triangle covers no UV area.
        Tri(new Vector3(15, 0, 0), new Vector2(0.9f, 0.1f), new Vector2(0.9f, 0.1f), new Vector2(0.9f, 0.1f), f);
        var tris = new int[18];
        for (int i = 0; i < 18; i++) tris[i] = i;
        Mesh mesh = MakeMesh(v.ToArray(), uv.ToArray(), n.ToArray(), tris);
        var scanner = new GameObject("issues").AddComponent<PaintIssueScanner>();

        // The result has one colour per triangle, six here.
        Color[] c = scanner.Classify(mesh, 0, 64);

        Assert.Equal(new[] { PaintIssueScanner.OpenEdge, PaintIssueScanner.BadGeometry, PaintIssueScanner.UvOverlap,
            PaintIssueScanner.UvOverlap, PaintIssueScanner.Flipped, PaintIssueScanner.MissingUv }, c);
        Assert.Equal(1, scanner.openEdged);
        // Both triangles 2 and 3 count as overlapping, since they share the same UV triangle.
        Assert.Equal(2, scanner.overlapping);
    }

    [Fact]
    public void UnpaintedScanMarksOnlyTheQuadNoLayerWroteOn()
    {
        // Two quads side by side in UV space: x < 0.5 and x > 0.5.
        var v = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0),
                        new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(3, 1, 0), new Vector3(2, 1, 0) };
        // The left quad spans u 0.05 to 0.45 and the right quad spans u 0.55 to 0.95, so they
        // never share a texel.
        var uv = new[] { new Vector2(0.05f, 0.1f), new Vector2(0.45f, 0.1f), new Vector2(0.45f, 0.9f), new Vector2(0.05f, 0.9f),
                         new Vector2(0.55f, 0.1f), new Vector2(0.95f, 0.1f), new Vector2(0.95f, 0.9f), new Vector2(0.55f, 0.9f) };
        var n = new Vector3[8];
        for (int i = 0; i < 8; i++) n[i] = Vector3.back;
        // Each quad is split along its diagonal into triangles (0, 2, 1) and (0, 3, 2), giving
        // four triangles in all.
        Mesh mesh = MakeMesh(v, uv, n, new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 });
        var go = new GameObject("unpainted");
        var rasterizer = go.AddComponent<MeshBakeRasterizer>();
        rasterizer.resolution = 32;
        Assert.True(rasterizer.Rasterize(mesh, null, 0));
        // A faint dab on each triangle of the left quad, in an otherwise empty layer.
        var layer = new Color32[32 * 32];
        // With row-major texels, index 24 * 32 + 4 is texel (4, 24), whose centre is at about UV
        // (0.14, 0.77) and lies in the left quad's triangle (0, 3, 2). Index 6 * 32 + 12 is texel
        // (12, 6), at about (0.39, 0.20) in triangle (0, 2, 1).
        layer[24 * 32 + 4] = new Color32(255, 0, 0, 40);
        layer[6 * 32 + 12] = new Color32(255, 0, 0, 40);
        var scanner = go.AddComponent<PaintUnpaintedScanner>();

        // An alpha of 40 out of 255 must still count as painted.
        Color[] c = scanner.Classify(rasterizer, 4, new List<Color32[]> { layer });

        // Alpha 0 means the triangle is not marked; only the two right-quad triangles carry
        // UnpaintedColor.
        Assert.Equal(0f, c[0].a);
        Assert.Equal(0f, c[1].a);
        Assert.Equal(PaintUnpaintedScanner.UnpaintedColor, c[2]);
        Assert.Equal(PaintUnpaintedScanner.UnpaintedColor, c[3]);
        Assert.Equal(2, scanner.unpaintedTriangles);
    }

    [Fact]
    public void NormalChecksFindBrokenInwardAndGrainyTexels()
    {
        var faults = new GameObject("faults").AddComponent<NormalMapDiagnosisBaker>();
        // Decoding each channel as c * 2 - 1, (0.5, 0.5, 1) becomes (0, 0, 1), a unit normal
        // facing out, so the result is Clean. (1, 0, 0) becomes (1, -1, -1), with length about
        // 1.73, so it is NotNormal. (0.5, 0.5, 0) becomes (0, 0, -1), a unit normal facing in, so
        // it is Inward.
        Assert.Equal(PaintDiagnosisController.Clean, faults.Fault(new Color(0.5f, 0.5f, 1f)));
        Assert.Equal(NormalMapDiagnosisBaker.NotNormal, faults.Fault(new Color(1f, 0f, 0f)));
        Assert.Equal(NormalMapDiagnosisBaker.Inward, faults.Fault(new Color(0.5f, 0.5f, 0f)));

        // A flat 8x8 map with one texel tilted 20 degrees: it and its four neighbours disagree by 20.
        const int res = 8;
        var map = new Color[res * res];
        var mapped = new bool[res * res];
        for (int i = 0; i < map.Length; i++) { map[i] = new Color(0.5f, 0.5f, 1f); mapped[i] = true; }
        float a = 20f * Mathf.Deg2Rad;
        // Encodes the normal (sin 20°, 0, cos 20°) with c * 0.5 + 0.5, so it stays a unit vector
        // tilted 20 degrees about the y axis.
        map[3 * res + 3] = new Color(Mathf.Sin(a) * 0.5f + 0.5f, 0.5f, Mathf.Cos(a) * 0.5f + 0.5f);
        var noise = new GameObject("noise").AddComponent<NormalNoiseDiagnosisBaker>();

        // Disagreement is static; marking every texel as mapped lets each texel compare itself
        // with all its neighbours.
        float[] deg = NormalNoiseDiagnosisBaker.Disagreement(map, mapped, res);

        Assert.InRange(deg[3 * res + 3], 19f, 21f);
        // Texel (4, 3) is a flat neighbour of the tilted one and sees the same 20 degrees, while
        // texel (6, 6), away from it, sees about 0.
        Assert.InRange(deg[3 * res + 4], 19f, 21f);
        Assert.Equal(0f, deg[6 * res + 6], 2);
        // The 20 degrees read at neighbour (2, 3) falls in the Sparkle band, and 0 degrees in the
        // Smooth band.
        Assert.Equal(NormalNoiseDiagnosisBaker.Sparkle, noise.ColorFor(deg[3 * res + 2]));
        Assert.Equal(NormalNoiseDiagnosisBaker.Smooth, noise.ColorFor(deg[0]));
    }
}
