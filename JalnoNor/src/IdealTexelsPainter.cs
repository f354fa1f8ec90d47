/*
 * For each part in scanner.parts, builds a separate mesh whose triangles share no vertices, so
 * each triangle carries one vertex colour for its density. Each mesh is parented under its part's
 * transform and drawn with one shared transparent material. Show always starts with Hide and scans
 * first if no scan exists. Hide destroys every overlay object along with its mesh, while the
 * material is kept until OnDestroy. ColorFor maps a density through scanner.Classify and its
 * base-2 log distance from the target.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Paints the scanner's reading over the model as a see-through overlay, one flat colour per
/// triangle: green on target, warm (orange to red) too stretched, cool (cyan to blue) too dense.
/// The overlay is its own set of meshes laid over each part; the model's paint is not touched.
/// </summary>
public class IdealTexelsPainter : MonoBehaviour
{
    public StatusBarController statusBar;
    public ModelOpacityController opacity;
    public float overlayAlpha = 0.85f;
    /// <summary>A factor of two off target reaches the strongest warm or cool colour.</summary>
    public float fullScaleOctaves = 1f;

    public static readonly Color OnTarget = new Color(0.25f, 0.85f, 0.35f);
    public static readonly Color Stretched = new Color(1f, 0.25f, 0.1f);
    public static readonly Color Dense = new Color(0.15f, 0.35f, 1f);

    public bool IsShowing { get; private set; }

    readonly List<GameObject> overlays = new List<GameObject>();
    Material material;

    public Color ColorFor(IdealTexelScanner scanner, float density)
    {
        // Grey covers triangles with no density and readings taken without a target.
        if (density <= 0f || scanner == null || scanner.target <= 0f) return new Color(0.5f, 0.5f, 0.5f);
        int c = scanner.Classify(density);
        if (c == 0) return OnTarget;
        // With target 1024, a density of 256 gives |log2(0.25)| = 2, which clamps s to 1 (the
        // strongest colour); about 724 gives 0.5, halfway along the blend.
        float octaves = Mathf.Abs(Mathf.Log(density / scanner.target, 2f));
        // The 0.01 floor avoids dividing by zero when fullScaleOctaves is set to 0.
        float s = Mathf.Clamp01(octaves / Mathf.Max(0.01f, fullScaleOctaves));
        if (c < 0) return Color.Lerp(new Color(1f, 0.7f, 0.2f), Stretched, s);
        return Color.Lerp(new Color(0.3f, 0.85f, 1f), Dense, s);
    }

    public void Show(IdealTexelScanner scanner)
    {
        Hide();
        if (scanner == null) return;
        if (!scanner.HasScan && !scanner.Scan())
        {
            if (statusBar != null) statusBar.SetWarning("Ideal Texels: no paintable model to read.");
            return;
        }
        if (material == null)
        {
            // Sprites/Default draws vertex colours with alpha; a queue of 3100 draws after the
            // default transparent queue of 3000.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            material = new Material(sh) { name = "IdealTexelsOverlay", renderQueue = 3100 };
        }
        foreach (IdealTexelScanner.PartReading part in scanner.parts)
        {
            Mesh mesh = BuildOverlay(scanner, part);
            if (mesh == null) continue;
            var go = new GameObject("Ideal Texels " + part.part);
            // false keeps the local pose, so the mesh's local-space vertices line up with the
            // part.
            go.transform.SetParent(part.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            overlays.Add(go);
        }
        // Stays false when no part produced a mesh.
        IsShowing = overlays.Count > 0;
        if (statusBar != null) statusBar.SetStatus("Ideal Texels: " + scanner.Summary());
    }

    Mesh BuildOverlay(IdealTexelScanner scanner, IdealTexelScanner.PartReading part)
    {
        // Fewer than three indices means there is no triangle to draw.
        if (part.mesh == null || part.triangles == null || part.triangles.Length < 3) return null;
        Vector3[] v = part.mesh.vertices;
        Vector3[] n = part.mesh.normals;
        // Normals are used only when there is exactly one per vertex.
        bool haveNormals = n != null && n.Length == v.Length;
        int triCount = part.triangles.Length / 3;
        var pos = new Vector3[triCount * 3];
        var col = new Color[triCount * 3];
        var idx = new int[triCount * 3];
        // A hair off the surface along the normal so the overlay never fights the model's depth.
        Bounds b = part.mesh.bounds;
        // A bounds diagonal of 2 gives a lift of 0.001 along each normal.
        float lift = b.size.magnitude * 0.0005f;
        for (int t = 0; t < triCount; t++)
        {
            Color c = ColorFor(scanner, part.density[t]);
            c.a = overlayAlpha;
            for (int k = 0; k < 3; k++)
            {
                // Each corner gets its own copy of the vertex, so neighbouring triangles can have
                // different colours; the indices are simply 0 to n-1.
                int vi = part.triangles[t * 3 + k];
                pos[t * 3 + k] = v[vi] + (haveNormals ? n[vi] * lift : Vector3.zero);
                col[t * 3 + k] = c;
                idx[t * 3 + k] = t * 3 + k;
            }
        }
        var mesh = new Mesh { name = "IdealTexelsOverlay" };
        // 16-bit indices stop at 65535, so more than 21845 triangles need 32-bit indices.
        if (pos.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = pos;
        mesh.colors = col;
        mesh.triangles = idx;
        mesh.RecalculateBounds();
        return mesh;
    }

    public void Hide()
    {
        foreach (GameObject go in overlays)
        {
            if (go == null) continue;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            // The meshes were created by BuildOverlay, so they are destroyed together with their
            // objects.
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(go);
        }
        overlays.Clear();
        IsShowing = false;
    }

    void OnDestroy()
    {
        Hide();
        if (material != null) Destroy(material);
    }
}
