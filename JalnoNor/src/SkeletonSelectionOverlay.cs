/*
 * Draws SkeletonSelection's selected triangles as a separate translucent mesh that is rebuilt
 * lazily. Hook subscribes MarkDirty to OnChanged, and LateUpdate rebuilds only while shown and
 * dirty. A rebuild copies CollectWorld's world-space corners into unshared vertices, offsets each
 * triangle along its own normal, and writes them into one GameObject created on demand. That
 * object carries GhostOverlayMarker, which SkeletonSelection skips when building parts. The
 * object, mesh and material all belong to this component and are destroyed with it.
 */
using System.Collections.Generic;
using UnityEngine;

// Tint overlay for the triangles selected in SkeletonSelection: each selected
// triangle is copied and lifted off the surface along its face normal by a fraction
// of the selection's bounds.
public class SkeletonSelectionOverlay : MonoBehaviour
{
    public Color tintColor = new Color(1f, 0.58f, 0.16f, 0.36f);
    public float liftFraction = 0.0015f;   // of the selection bounds — enough to clear the surface

    public SkeletonSelection selection;
    public bool shown;
    /// <summary>
    /// Triangle count from the last rebuild; SetShown uses it to keep the object hidden while
    /// nothing is selected.
    /// </summary>
    public int lastTriangles;

    GameObject go;
    Mesh mesh;
    Material mat;
    /// <summary>
    /// Starts true so the first frame it is shown builds the mesh.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// Guards against subscribing MarkDirty twice.
    /// </summary>
    bool hooked;

    public void Hook()
    {
        if (hooked || selection == null) return;
        hooked = true;
        selection.OnChanged += MarkDirty;
    }

    public void MarkDirty()
    {
        dirty = true;
    }

    public void SetShown(bool on)
    {
        Hook();
        shown = on;
        // Showing forces a rebuild in the next LateUpdate, and hiding takes effect immediately.
        // The activation here uses the previous triangle count until that rebuild runs.
        if (on) dirty = true;
        if (go != null) go.SetActive(on && lastTriangles > 0);
    }

    void LateUpdate()
    {
        // While hidden, changes only set dirty, so a single rebuild follows when the overlay is
        // shown again.
        if (!shown || !dirty) return;
        dirty = false;
        Rebuild();
    }

    void Rebuild()
    {
        // The vertices are world positions; the new GameObject has no parent and an identity
        // transform, so they need no conversion.
        List<Vector3> tris = selection != null ? selection.CollectWorld() : new List<Vector3>();
        lastTriangles = tris.Count / 3;
        if (lastTriangles == 0) { if (go != null) go.SetActive(false); return; }
        EnsureObject();

        // One global lift amount from the selection bounds.
        Bounds b = new Bounds(tris[0], Vector3.zero);
        for (int i = 1; i < tris.Count; i++) b.Encapsulate(tris[i]);
        // For a bounds extent length of 0.5 and liftFraction 0.0015, the lift is 0.00075, with a
        // floor of 1e-5.
        float lift = Mathf.Max(0.00001f, b.extents.magnitude * liftFraction);
        Vector3[] v = new Vector3[tris.Count];
        int[] idx = new int[tris.Count];
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            Vector3 n = Vector3.Cross(tris[t + 1] - tris[t], tris[t + 2] - tris[t]);
            // The offset direction follows each triangle's winding; triangles with near-zero area
            // are not lifted.
            n = n.sqrMagnitude > 1e-24f ? n.normalized * lift : Vector3.zero;
            v[t] = tris[t] + n;
            v[t + 1] = tris[t + 1] + n;
            v[t + 2] = tris[t + 2] + n;
            // Vertices are not shared, so each triangle is lifted along its own normal without
            // bending its neighbours.
            idx[t] = t; idx[t + 1] = t + 1; idx[t + 2] = t + 2;
        }
        mesh.Clear();
        // 16-bit indices cannot address more than 65535 vertices, so larger selections switch to
        // 32-bit. Clear runs first so the format change applies to an empty mesh.
        mesh.indexFormat = v.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = v;
        mesh.SetTriangles(idx, 0);
        mesh.RecalculateBounds();
        go.SetActive(shown);
    }

    void EnsureObject()
    {
        if (go != null) return;
        go = new GameObject("SkeletonSelectionTint");
        go.AddComponent<GhostOverlayMarker>();
        mesh = new Mesh();
        mesh.name = "SkeletonSelectionTint";
        mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Material();
        // The tint neither casts nor receives shadows.
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    // FaceWash shader restyled as a part tint, with a URP/Unlit / Unlit/Color /
    // Sprites/Default fallback set up for alpha blending.
    Material Material()
    {
        // The material is created once. With the FaceWash shader, only its colour and render queue
        // are set. Otherwise the code tries the fallback shaders in order.
        if (mat != null) return mat;
        Shader sh = Resources.Load<Shader>("Shaders/FaceWash");
        if (sh == null) sh = Shader.Find("SMP/FaceWash");
        if (sh != null)
        {
            mat = new Material(sh);
            mat.SetColor("_Color", tintColor);
            mat.renderQueue = 3000;   // transparent, drawn over the skin
            return mat;
        }
        Shader u = Shader.Find("Universal Render Pipeline/Unlit");
        if (u == null) u = Shader.Find("Unlit/Color");
        if (u == null) u = Shader.Find("Sprites/Default");
        mat = new Material(u);
        // Each blend, depth-write and culling property is set only when the chosen fallback shader
        // has it, so the same code works across all three fallbacks.
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
        if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);                   // alpha blend
        if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);            // SrcAlpha
        if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);           // OneMinusSrcAlpha
        if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
        if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);                    // both sides
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.renderQueue = 3000;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tintColor);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", tintColor);
        return mat;
    }

    void OnDestroy()
    {
        // Unsubscribing stops the selection from calling into a destroyed overlay.
        if (selection != null && hooked) selection.OnChanged -= MarkDirty;
        if (go != null) Destroy(go);
        if (mesh != null) Destroy(mesh);
        if (mat != null) Destroy(mat);
    }
}
