using UnityEngine;

// Hover highlight: exactly the quad under the pointer, drawn over the model in the ink colour.
// One quad, one lazily built mesh; OnDestroy releases it.

public class TrimSheetHighlight : MonoBehaviour
{
    public TrimQuadMesh quadMesh;
    public Color color = new Color(1f, 0.62f, 0.15f, 0.38f); // ink tint/alpha
    public float lift = 0.004f;                              // along the quad normal, so it never z-fights the wall
    public bool  showing;
    public int   quadIndex = -1;

    GameObject _go;
    MeshFilter _mf;
    MeshRenderer _mr;
    Mesh _mesh;
    Material _mat;
    readonly Vector3[] corners = new Vector3[4];
    readonly Vector3[] verts = new Vector3[4];
    readonly int[] tris = new int[6];

    public void Show(TrimQuad q)
    {
        // With no quad or no attached quad mesh, the highlight hides rather than showing a stale
        // quad.
        if (q == null || quadMesh == null || !quadMesh.IsAttached()) { Hide(); return; }
        Ensure();
        quadMesh.WorldCorners(q, corners);
        var n = quadMesh.WorldNormal(q);
        // Lift along the normal by 'lift' cells, the cell scaled by the filter's x scale.
        float cell_world = quadMesh.cellSize;
        var tf = quadMesh.filter != null ? quadMesh.filter.transform : null;
        float cell_local = tf != null ? cell_world * tf.lossyScale.x : cell_world;
        Vector3 nl = n * (cell_local * lift);
        for (int i = 0; i < 4; i++) verts[i] = corners[i] + nl;
        TrimRoomBuilder.WriteTriangles(tris, 0, 0, verts, n);
        // Cleared before the arrays are reassigned, so the new vertices never meet the old
        // triangle indices.
        _mesh.Clear();
        _mesh.vertices = verts;
        _mesh.triangles = tris;
        _mesh.RecalculateBounds();
        _go.SetActive(true);
        showing = true;
        quadIndex = q.index;
    }

    public void Hide()
    {
        if (_go != null) _go.SetActive(false);
        showing = false;
        quadIndex = -1;
    }

    // Re-tint when the palette ink changes, without rebuilding the mesh.
    public void SetColor(Color c)
    {
        color = c;
        if (_mat == null) return;
        if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", color);
        if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", color);
    }

    void Ensure()
    {
        // Built once and then reused; Show only rewrites the four vertices.
        if (_go != null) return;
        _go = new GameObject("TrimSheetHighlight");
        // DontSave keeps the helper object out of saved scenes.
        _go.hideFlags = HideFlags.DontSave;
        _mf = _go.AddComponent<MeshFilter>();
        _mr = _go.AddComponent<MeshRenderer>();
        _mesh = new Mesh { name = "TrimSheetHighlight" };
        // Marked dynamic because its vertices are rewritten on each Show.
        _mesh.MarkDynamic();
        _mf.sharedMesh = _mesh;
        _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _mr.receiveShadows = false;
        _mr.sharedMaterial = MakeMaterial();
    }

    /// <summary>
    /// Falls back from the Resources shader, to a find by name, to the URP unlit shader, to the
    /// built-in unlit colour shader.
    /// </summary>
    Material MakeMaterial()
    {
        // Resources first, then by name, then the stock unlit shaders.
        Shader sh = Resources.Load<Shader>("Shaders/FaceWash");
        if (sh == null) sh = Shader.Find("SMP/FaceWash");
        if (sh == null) sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        _mat = new Material(sh);
        // Each property is set only if the chosen shader has it, since the fallbacks expose
        // different properties.
        if (_mat.HasProperty("_Surface")) _mat.SetFloat("_Surface", 1f);
        if (_mat.HasProperty("_Blend")) _mat.SetFloat("_Blend", 0f);
        // 5 and 10 are the BlendMode values SrcAlpha and OneMinusSrcAlpha, which gives standard
        // alpha blending.
        if (_mat.HasProperty("_SrcBlend")) _mat.SetFloat("_SrcBlend", 5f);
        if (_mat.HasProperty("_DstBlend")) _mat.SetFloat("_DstBlend", 10f);
        if (_mat.HasProperty("_ZWrite")) _mat.SetFloat("_ZWrite", 0f);
        if (_mat.HasProperty("_Cull")) _mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        // Drawn in the transparent queue with depth writes off, so the wash sits over the wall
        // without hiding it.
        _mat.renderQueue = 3000;
        SetColor(color);
        return _mat;
    }

    /// <summary>
    /// The object, mesh and material are created at runtime, so they are destroyed here to keep
    /// them from outliving the component.
    /// </summary>
    void OnDestroy()
    {
        if (_go != null) Object.Destroy(_go);
        if (_mesh != null) Object.Destroy(_mesh);
        if (_mat != null) Object.Destroy(_mat);
    }
}
