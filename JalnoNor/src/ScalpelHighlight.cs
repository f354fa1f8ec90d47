using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Draws every triangle the brush currently marked, in flat colour, on top
/// of the model. One mesh, one draw call.
/// </summary>
public class ScalpelHighlight : MonoBehaviour
{
    public Color color = new Color(1f, 0.12f, 0.08f, 0.55f);

    /// <summary>
    /// How far the highlight is lifted along the line of sight towards the
    /// camera, as a fraction of the model's size. The model draws with a
    /// depth buffer, so a coplanar overlay loses the depth test to its own
    /// surface and vanishes. Each vertex is pulled this small fraction of the
    /// way toward the camera, never more than half its distance to it.
    /// </summary>
    public float liftFraction = 0.02f;

    /// <summary>Triangles currently drawn.</summary>
    public int trianglesDrawn;

    GameObject go;
    Mesh drawMesh;
    Material mat;

    /// <summary>
    /// Show the triangles the part currently marks.
    /// </summary>
    public void Show(ScalpelPart part, Vector3 camPos, float radius)
    {
        if (part == null || !part.valid || part.MarkedCount == 0)
        {
            Clear();
            return;
        }
        Ensure();

        int n = part.MarkedCount;
        var verts = new Vector3[n * 3];
        var colors = new Color[n * 3];
        var idx = new int[n * 3];

        // Floor keeps the lift positive when the radius is zero, so the overlay still clears the
        // surface; e.g. radius 10 lifts 0.2 units.
        float lift = Mathf.Max(1e-6f, radius * liftFraction);
        for (int m = 0; m < n; m++)
        {
            int t = part.markedList[m];
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = part.world[part.tris[t * 3 + k]];
                Vector3 toCam = camPos - p;
                float dist = toCam.magnitude;
                // Skips a vertex at the camera position, where dividing by zero distance would
                // give NaN.
                if (dist > 1e-9f)
                    p += toCam * (Mathf.Min(lift, dist * 0.5f) / dist);
                verts[m * 3 + k] = p;
                colors[m * 3 + k] = Color.white;   // Sprites/Default multiplies by vertex colour
                // Every triangle gets its own three vertices, unshared, so n marked triangles
                // always take 3n vertices and indices.
                idx[m * 3 + k] = m * 3 + k;
            }
        }

        drawMesh.Clear();
        // The default 16-bit index format tops out at 65535 vertices, about 21845 marked
        // triangles; beyond that indices would wrap.
        if (verts.Length > 65535)
            drawMesh.indexFormat = IndexFormat.UInt32;
        drawMesh.vertices = verts;
        drawMesh.colors = colors;
        // Assigned after vertices so the bounds recompute covers the new positions; stale bounds
        // would cull the overlay.
        drawMesh.SetTriangles(idx, 0, true);
        trianglesDrawn = n;

        if (mat != null) mat.color = color;
        go.SetActive(true);
    }

    public void Clear()
    {
        trianglesDrawn = 0;
        if (drawMesh != null) drawMesh.Clear();
        if (go != null && go.activeSelf) go.SetActive(false);
    }

    void Ensure()
    {
        // Built lazily once; later calls reuse the same object, mesh and material.
        if (go != null) return;
        go = new GameObject("ScalpelHighlight");
        drawMesh = new Mesh();
        drawMesh.name = "ScalpelHighlight";
        drawMesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = drawMesh;

        var r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        // Vertex-coloured alpha mesh. Sprites/Default is Cull Off, so it does
        // not depend on the model's winding being consistent.
        var sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        mat = new Material(sh);
        r.sharedMaterial = mat;
        go.SetActive(false);
    }

    /// <summary>
    /// Disabling hides the overlay so it does not linger over the model while the tool is off.
    /// </summary>
    void OnDisable() { Clear(); }

    void OnDestroy()
    {
        // The material and mesh were created at runtime, so they are not freed with the object and
        // must be destroyed here.
        if (mat != null) Destroy(mat);
        if (drawMesh != null) Destroy(drawMesh);
        if (go != null) Destroy(go);
    }
}
