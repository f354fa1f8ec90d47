/*
 * Turns a spin result into one dynamic three-submesh Mesh on a child object: threads are swept
 * into tubes, each bead becomes a 32-triangle sphere, each sheet triangle a pair of facing
 * triangles, and WebCoatBuilder adds the coat to the same buffer. Create makes the object, its
 * components and materials, and leaves it inactive. Build fills a fresh TubeMeshBuffer, copies it
 * into the mesh, replaces the materials and activates the object only when showMesh is on and
 * triangles exist. World-space points are brought into local space, and sizes are divided by the
 * mean absolute lossy scale.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A web's mesh, a child of the model: submesh 0 the silk (every thread swept into a thin tube,
/// dew beads as small spheres), 1 the sheet triangles (both faces), 2 the coat WebCoatBuilder
/// lays over the threads. Built from a spin, whose points are in world space.
/// </summary>
public class WebMeshBuilder : MonoBehaviour
{
    public const int SubSilk = 0;
    public const int SubSheets = 1;
    public const int SubCoat = 2;

    public SpiderWebData data;
    public WebLook look;
    public Mesh mesh;
    public MeshRenderer meshRenderer;
    public bool showMesh = true;

    /// <summary>
    /// Statistics of the last Build; triangleCount also decides whether the object may be shown.
    /// </summary>
    public int vertexCount;
    public int triangleCount;
    public int silkTriangles;
    public int sheetTriangles;
    public int coatTriangles;
    public int threadsBuilt;
    public int beadsBuilt;
    public int sheetsBuilt;
    public int buildMs;

    /// <summary>
    /// Scratch lists, static and so shared by all builders, cleared and refilled for every thread.
    /// </summary>
    static readonly List<Vector3> axis = new List<Vector3>();
    static readonly List<float> radii = new List<float>();

    /// <summary>Creates the web's mesh object under root, hidden until a build gives it triangles.</summary>
    public static WebMeshBuilder Create(Transform root, SpiderWebData d, WebLook look, string name)
    {
        if (root == null || d == null) return null;
        var go = new GameObject(string.IsNullOrEmpty(name) ? "Web" : name);
        go.transform.SetParent(root, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        go.AddComponent<WebMeshTag>().data = d;
        go.AddComponent<PaintSurfaceExclude>();
        var b = go.AddComponent<WebMeshBuilder>();
        b.data = d;
        b.look = look;
        b.mesh = new Mesh { name = go.name };
        // Marked dynamic because Build rewrites the mesh on each rebuild.
        b.mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = b.mesh;
        b.meshRenderer = go.AddComponent<MeshRenderer>();
        b.meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        b.ApplyMaterials();
        // Stays inactive until a Build produces triangles.
        go.SetActive(false);
        return b;
    }

    void ApplyMaterials()
    {
        if (look == null || meshRenderer == null) return;
        // The renderer owns its materials: the old set is destroyed whenever a new set from look
        // is assigned, and OnDestroy destroys the last one.
        foreach (Material old in meshRenderer.sharedMaterials)
            if (old != null) Destroy(old);
        meshRenderer.sharedMaterials = new[] { look.SilkMaterial(data), look.SheetMaterial(data), look.CoatMaterial() };
    }

    public bool HasGeometry()
    {
        // Needs triangles and an active object, so a hidden web counts as having no geometry.
        return mesh != null && triangleCount > 0 && gameObject.activeSelf;
    }

    public void SetShow(bool on)
    {
        showMesh = on;
        // Even when turned on, a web with no triangles stays inactive.
        gameObject.SetActive(on && triangleCount > 0);
    }

    public void Rename(string name)
    {
        if (string.IsNullOrEmpty(name) || gameObject.name == name) return;
        gameObject.name = name;
        if (mesh != null) mesh.name = name;
    }

    public void Build(WebSpinResult spin, SpiderWebData d, Transform root)
    {
        var sw = Stopwatch.StartNew();
        data = d;
        threadsBuilt = beadsBuilt = sheetsBuilt = 0;
        silkTriangles = sheetTriangles = coatTriangles = 0;
        var buf = new TubeMeshBuffer(3);
        Matrix4x4 w2l = transform.worldToLocalMatrix;
        Vector3 ls = transform.lossyScale;
        // Example: a lossy scale of (2, 2, -2) averages to 2, so a world radius of 0.01 becomes
        // 0.005 locally; the floor keeps a zero scale from dividing by zero.
        float scale = Mathf.Max(1e-9f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);

        // A spin that reports a problem builds no geometry, so triangleCount ends at 0 and the
        // object is hidden.
        if (spin != null && string.IsNullOrEmpty(spin.problem))
        {
            foreach (WebThread th in spin.threads)
            {
                // A tube needs at least two axis points, so shorter threads are skipped.
                if (th == null || th.Count < 2) continue;
                axis.Clear();
                radii.Clear();
                // One radius for the whole thread, floored so a zero radius still gives a tube.
                float r = Mathf.Max(1e-7f, th.radius / scale);
                for (int i = 0; i < th.Count; i++)
                {
                    axis.Add(w2l.MultiplyPoint3x4(th.pos[i]));
                    radii.Add(r);
                }
                int added = TubeSweep.Sweep(buf, SubSilk, axis, radii, null, 3, r * 40f, true, null);
                // Only threads that produced triangles count toward threadsBuilt.
                if (added > 0) { silkTriangles += added; threadsBuilt++; }
            }
            foreach (WebBead bead in spin.beads)
            {
                if (bead == null) continue;
                // Each bead adds 32 triangles, its radius scaled and floored like a thread's.
                silkTriangles += Sphere(buf, w2l.MultiplyPoint3x4(bead.pos), Mathf.Max(1e-7f, bead.radius / scale));
                beadsBuilt++;
            }
            foreach (WebSheet s in spin.sheets)
            {
                if (s == null) continue;
                // The spin's thickness, scaled like the radii, becomes the gap between the two
                // faces; a degenerate triangle adds none but still counts in sheetsBuilt.
                sheetTriangles += Sheet(buf, w2l.MultiplyPoint3x4(s.a), w2l.MultiplyPoint3x4(s.b), w2l.MultiplyPoint3x4(s.c), spin.thickness / scale);
                sheetsBuilt++;
            }
            Color silk = look != null ? look.SilkColor(d) : Color.white;
            // The coat goes into submesh 2 of the same buffer, tinted with the silk colour, or
            // white without a look.
            coatTriangles = WebCoatBuilder.Build(buf, SubCoat, spin, d, w2l, scale, silk);
        }

        // Made again if the mesh is missing, as when the component was added without Create.
        if (mesh == null) { mesh = new Mesh { name = gameObject.name }; mesh.MarkDynamic(); }
        buf.ToMesh(mesh);
        vertexCount = buf.VertexCount;
        triangleCount = buf.TriangleCount();
        // The material set is replaced on each build, passing the data just assigned.
        ApplyMaterials();
        gameObject.SetActive(showMesh && triangleCount > 0);
        buildMs = (int)sw.ElapsedMilliseconds;
    }

    // an octahedron pushed out to a sphere, subdivided once: 32 faces
    static int Sphere(TubeMeshBuffer buf, Vector3 c, float r)
    {
        Vector3[] o = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        // Six unit axis points and eight faces of three indices; each face is split into four at
        // its edge midpoints, which normalizing pushes onto the unit sphere, giving 8 × 4 = 32
        // triangles.
        int[] f = { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
        int tris = 0;
        for (int i = 0; i < f.Length; i += 3)
        {
            Vector3 a = o[f[i]], b = o[f[i + 1]], d = o[f[i + 2]];
            Vector3 ab = (a + b).normalized, bd = (b + d).normalized, da = (d + a).normalized;
            // The fourth triangle joins the three midpoints to fill the centre.
            tris += Face(buf, c, r, a, ab, da) + Face(buf, c, r, ab, b, bd) + Face(buf, c, r, da, bd, d) + Face(buf, c, r, ab, bd, da);
        }
        return tris;
    }

    static int Face(TubeMeshBuffer buf, Vector3 c, float r, Vector3 a, Vector3 b, Vector3 d)
    {
        // Three new vertices per triangle, none shared; the unit direction is both the offset and
        // the normal, so shading stays smooth across the duplicates.
        int ia = buf.Add(c + a * r, a, Vector2.zero);
        int ib = buf.Add(c + b * r, b, Vector2.zero);
        int id = buf.Add(c + d * r, d, Vector2.zero);
        buf.Tri(SubSilk, ia, ib, id);
        return 1;
    }

    // both faces of a sheet triangle, a hair apart so they do not fight; UVs from the plane
    static int Sheet(TubeMeshBuffer buf, Vector3 a, Vector3 b, Vector3 c, float gap)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        // Collinear or coincident corners give a near-zero cross product, and such a sheet adds
        // nothing.
        if (n.sqrMagnitude < 1e-20f) return 0;
        n.Normalize();
        Vector3 u = (b - a).normalized, v = Vector3.Cross(n, u);
        // UVs measure distance from a along u and v, divided by the longer edge from a; with ab of
        // length 2 and ac of length 1, b maps to (1, 0).
        float size = Mathf.Max((b - a).magnitude, (c - a).magnitude, 1e-6f);
        Vector2 Uv(Vector3 p) => new Vector2(Vector3.Dot(p - a, u), Vector3.Dot(p - a, v)) / size;
        // Each face sits half the gap out along its own side of the plane.
        Vector3 off = n * (gap * 0.5f);
        int a0 = buf.Add(a + off, n, Uv(a)), b0 = buf.Add(b + off, n, Uv(b)), c0 = buf.Add(c + off, n, Uv(c));
        buf.Tri(SubSheets, a0, b0, c0);
        int a1 = buf.Add(a - off, -n, Uv(a)), b1 = buf.Add(b - off, -n, Uv(b)), c1 = buf.Add(c - off, -n, Uv(c));
        // The back face swaps b and c to reverse the winding, matching its flipped normal.
        buf.Tri(SubSheets, a1, c1, b1);
        return 2;
    }

    void OnDestroy()
    {
        // Destroys the mesh and materials this component made, since Unity does not free them with
        // the GameObject.
        if (mesh != null) Destroy(mesh);
        if (meshRenderer != null)
            foreach (Material m in meshRenderer.sharedMaterials)
                if (m != null) Destroy(m);
    }
}
