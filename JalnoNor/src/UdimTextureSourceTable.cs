/*
 * Keeps one row per texture object recording where the loader found it. Register first purges rows
 * whose texture is gone, then adds or overwrites the row for that texture, storing null strings as
 * empty. Lookup matches rows by texture. One component acts as Instance, and RegisterStatic does
 * nothing while there is none.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The record the loader kept, per texture object: the reference as the model file wrote it, the path
/// it resolved to, the directory it resolved against, and the route that produced it.
/// </summary>
public class UdimTextureSourceTable : MonoBehaviour
{
    public static UdimTextureSourceTable Instance;

    public bool logRegistrations;

    public List<UdimTextureSource> rows = new List<UdimTextureSource>();

    private void Awake() { Instance = this; }
    /// <summary>
    /// Clears Instance only if it still points at this component, so destroying an older component
    /// leaves a newer one registered.
    /// </summary>
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public void Register(Texture texture, string reference, string resolvedPath, string modelDirectory, string origin)
    {
        if (texture == null) return;
        Purge();
        UdimTextureSource row = null;
        // A texture registered twice keeps a single row, and the later call's values replace the
        // earlier ones.
        for (int i = 0; i < rows.Count; i++) if (rows[i].texture == texture) { row = rows[i]; break; }
        if (row == null) { row = new UdimTextureSource(); row.texture = texture; rows.Add(row); }
        row.reference = reference ?? "";
        row.resolvedPath = resolvedPath ?? "";
        row.modelDirectory = modelDirectory ?? "";
        row.origin = origin ?? "";
        if (logRegistrations) Debug.Log("[UdimTextureSourceTable] " + row.Describe());
    }

    public UdimTextureSource Lookup(Texture texture)
    {
        if (texture == null) return null;
        for (int i = 0; i < rows.Count; i++) if (rows[i].texture == texture) return rows[i];
        return null;
    }

    public void Purge()
    {
        // Walks backward so RemoveAt never skips the row that shifts into the removed index.
        for (int i = rows.Count - 1; i >= 0; i--)
            if (rows[i] == null || rows[i].texture == null) rows.RemoveAt(i);
    }

    public static void RegisterStatic(Texture texture, string reference, string resolvedPath, string modelDirectory, string origin)
    {
        if (Instance != null) Instance.Register(texture, reference, resolvedPath, modelDirectory, origin);
    }
}

public class UdimTextureSource
{
    public Texture texture;
    public string reference = "";
    public string resolvedPath = "";
    public string modelDirectory = "";
    public string origin = "";

    public string Describe()
    {
        // A destroyed texture compares equal to null, so it prints as "(gone)".
        return (texture != null ? texture.name : "(gone)") + " <- '" + reference + "' = " + resolvedPath + " [" + origin + "]";
    }
}
