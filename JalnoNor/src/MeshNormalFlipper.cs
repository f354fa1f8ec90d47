using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Flips every mesh of the current model to the OTHER side: vertex normals negated, tangent
/// handedness flipped, triangle winding reversed. On a closed model that reads as turning it
/// inside out.
/// Winding changes backface culling, normals change lighting, tangents change normal-map shading.
/// </summary>
public class MeshNormalFlipper : MonoBehaviour
{
    public ModelImporter modelImporter;
    public AppManager appManager;
    public bool logChanges = true;

    /// <summary>Fired after a flip that changed at least one mesh, so listeners can repaint.</summary>
    public event System.Action OnNormalsChanged;

    [ContextMenu("Flip Current Model Normals")]
    public void FlipCurrentModel()
    {
        GameObject model = CurrentModel();
        if (model == null)
        {
            Debug.LogWarning("[MeshNormalFlipper] No current model to flip.");
            return;
        }

        FlipModel(model);
    }

    /// <summary>
    /// Flip every mesh under the model. Flipping twice returns to the original side.
    /// </summary>
    public void FlipModel(GameObject model)
    {
        if (model == null) return;

        // One set shared by both loops and the collider pass, so a mesh used by several renderers
        // is flipped once; flipping it twice would restore it.
        HashSet<Mesh> flipped = new HashSet<Mesh>();
        int count = 0;

        MeshFilter[] filters = model.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i] == null) continue;
            if (FlipMeshOnce(filters[i].sharedMesh, flipped)) count++;
        }

        SkinnedMeshRenderer[] skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinned.Length; i++)
        {
            if (skinned[i] == null) continue;
            if (FlipMeshOnce(skinned[i].sharedMesh, flipped)) count++;
        }

        // Only colliders whose mesh is in this set are rebuilt.
        RefreshColliders(model, flipped);

        // The event fires only when at least one mesh changed; the log line runs even when the
        // count is zero.
        if (count > 0 && OnNormalsChanged != null) OnNormalsChanged();
        if (logChanges)
            Debug.Log("[MeshNormalFlipper] flipped " + count +
                " mesh(es): winding reversed, normals negated, tangent handedness flipped, colliders refreshed.");
    }

    /// <summary>True when every submesh is a TRIANGLE list. Meshes with other topologies are left untouched.</summary>
    private static bool HasOnlyTriangles(Mesh mesh)
    {
        // A mesh with no submeshes is treated as not triangles and skipped.
        if (mesh == null || mesh.subMeshCount == 0) return false;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            if (mesh.GetTopology(i) != MeshTopology.Triangles) return false;
        }
        return true;
    }

    // Triangle meshes, flipped once (shared meshes appear many times via HashSet).
    private bool FlipMeshOnce(Mesh mesh, HashSet<Mesh> done)
    {
        if (mesh == null) return false;
        // Topology is checked before the set is updated, so a skipped mesh is never recorded as
        // flipped.
        if (!HasOnlyTriangles(mesh)) return false; // do not flip point, line or quad topologies

        // A non-readable mesh still enters the set even though FlipMesh then returns false.
        if (!done.Add(mesh)) return false; // already handled

        return FlipMesh(mesh);
    }

    /// <summary>
    /// Invert a single mesh in place: reverse winding, negate normals, flip tangent handedness.
    /// Returns false (and changes nothing) when the mesh is NOT readable.
    /// </summary>
    public bool FlipMesh(Mesh mesh)
    {
        if (mesh == null) return false;
        if (!mesh.isReadable)
        {
            Debug.LogWarning("[MeshNormalFlipper] '" + mesh.name + "' is not readable; skipped.");
            return false;
        }

        // --- Triangle winding: swap the first and last index of every triangle,
        // per submesh (only triangle submeshes are treated).
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;

            int[] tris = mesh.GetTriangles(s);
            // Swapping the first and last index reverses the order, e.g. (0,1,2) becomes (2,1,0);
            // a trailing partial triangle is left alone.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int t = tris[i];
                tris[i] = tris[i + 2];
                tris[i + 2] = t;
            }
            // Passing false skips a bounds recalculation per submesh; bounds do not change when
            // only the index order changes.
            mesh.SetTriangles(tris, s, false);
        }

        // --- Normals: negate. If the mesh has none, derive fresh normals from the
        // reversed winding.
        Vector3[] n = mesh.normals;
        if (n != null && n.Length > 0)
        {
            for (int i = 0; i < n.Length; i++) n[i] = -n[i];
            mesh.normals = n;
        }
        else
        {
            // Without normals there is nothing to negate; recalculating from the reversed winding
            // yields normals on the new side.
            mesh.RecalculateNormals();
        }

        // --- Tangents: xyz kept, w (handedness sign) negated.
        Vector4[] tan = mesh.tangents;
        if (tan != null && tan.Length > 0)
        {
            for (int i = 0; i < tan.Length; i++)
            {
                Vector4 t = tan[i];
                // w holds the bitangent handedness sign; the direction still follows U, and the
                // sign is negated to match the negated normal so the bitangent still follows V.
                tan[i] = new Vector4(t.x, t.y, t.z, -t.w);
            }
            mesh.tangents = tan;
        }

        return true;
    }

    /// <summary>
    /// Re-assigns each flipped mesh to its MeshCollider (clearing it first), so the physics
    /// shape is rebuilt from the flipped data.
    /// </summary>
    public void RefreshColliders(GameObject model, HashSet<Mesh> flipped)
    {
        if (model == null || flipped == null) return;
        MeshCollider[] colliders = model.GetComponentsInChildren<MeshCollider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            MeshCollider c = colliders[i];
            if (c == null) continue;
            Mesh m = c.sharedMesh;
            if (m == null || !flipped.Contains(m)) continue;
            // Clearing then reassigning the same mesh makes the collider rebuild its physics
            // shape; assigning the unchanged reference alone may not.
            c.sharedMesh = null;
            c.sharedMesh = m;
        }
    }

    private GameObject CurrentModel()
    {
        // The directly wired importer wins; the app manager's importer is used only when the first
        // is missing or has no model.
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel;
        if (appManager != null && appManager.modelImporter != null)
            return appManager.modelImporter.currentModel;
        return null;
    }
}
