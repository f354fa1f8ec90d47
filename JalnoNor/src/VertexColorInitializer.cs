using UnityEngine;

/// <summary>
/// Paints every imported model's vertex colors to a configurable color the moment it loads, so
/// decal shading that reads the vertex alpha works on models imported without vertex colors.
/// Existing vertex colors are overwritten. Wired to the ModelImporter.OnModelLoaded event through Initialize.
/// </summary>
public class VertexColorInitializer : MonoBehaviour
{
    /// <summary>
    /// The default is white, opaque.
    /// </summary>
    [Tooltip("Vertex color written to imported models.")]
    public Color vertexColor = Color.white;
    [Tooltip("Log which meshes were colored.")]
    public bool debugLogging = false;

    private ModelImporter modelImporter;

    /// <summary>Subscribes to the given importer's OnModelLoaded event (and unsubscribes from the previous one).</summary>
    public void Initialize(ModelImporter importer)
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
        modelImporter = importer;
        if (modelImporter != null) modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    private void OnDestroy()
    {
        // Unsubscribes so the importer does not hold this component after it is destroyed.
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    private void HandleModelLoaded(GameObject model)
    {
        WriteVertexColors(model, vertexColor);
    }

    /// <summary>Writes the color onto every MeshFilter + SkinnedMeshRenderer mesh under 'model'.</summary>
    public void WriteVertexColors(GameObject model, Color color)
    {
        if (model == null) return;
        int colored = 0;

        // Inactive children are included, so meshes hidden at load time are colored too.
        MeshFilter[] meshFilters = model.GetComponentsInChildren<MeshFilter>(true);
        foreach (MeshFilter mf in meshFilters)
        {
            // Writing to sharedMesh changes the mesh asset itself, so every renderer that shares
            // it is affected.
            if (mf != null && mf.sharedMesh != null && FillMeshColors(mf.sharedMesh, color)) colored++;
        }

        SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (SkinnedMeshRenderer smr in skinned)
        {
            if (smr != null && smr.sharedMesh != null && FillMeshColors(smr.sharedMesh, color)) colored++;
        }

        if (debugLogging)
            Debug.Log("[VertexColorInitializer] Set vertex colors to #" + ColorUtility.ToHtmlStringRGB(color) + " on " + colored + " mesh(es) of '" + model.name + "'.");
    }

    private bool FillMeshColors(Mesh mesh, Color color)
    {
        // Meshes without Read/Write cannot take colors; they are skipped with a warning and not
        // counted.
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[VertexColorInitializer] Mesh '" + mesh.name + "' is not readable; cannot write vertex colors. Enable Read/Write on the imported mesh.");
            return false;
        }
        int n = mesh.vertexCount;
        // Every vertex gets the same color, and any vertex colors the mesh already had are
        // replaced.
        Color[] cols = new Color[n];
        for (int i = 0; i < n; i++) cols[i] = color;
        mesh.colors = cols;
        return true;
    }
}
