/*
 * Gives a model's visible meshes temporary MeshColliders so that rays can hit them, then removes
 * only the colliders it created. Setup first clears colliders left from an earlier call. It then
 * walks MeshFilters and SkinnedMeshRenderers, reuses any collider a part already had, and records
 * each one it adds in `added`. Cleanup, which OnDestroy also runs, destroys exactly that list.
 */
using UnityEngine;
using System.Collections.Generic;

public class MaskGenColliders : MonoBehaviour
{
    /// <summary>
    /// Holds only colliders this component created; colliders that were already on the model are
    /// never listed here, so they are never destroyed.
    /// </summary>
    public List<MeshCollider> added = new List<MeshCollider>();

    public void Setup(GameObject model)
    {
        // Snapshot taken before Cleanup empties the list. Destroy is deferred to the end of the
        // frame, so GetComponent can still return those colliders, and the Contains checks below
        // treat them as missing.
        List<MeshCollider> previous = new List<MeshCollider>(added);
        Cleanup();
        if (model == null) return;

        foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!mf.gameObject.activeInHierarchy) continue;
            if (!MeshBakeRasterizer.MeshHasTriangles(mf.sharedMesh)) continue;
            MeshCollider mc = mf.GetComponent<MeshCollider>();
            // A pre-existing collider is reused, and its mesh is reassigned below.
            if (mc == null || previous.Contains(mc))
            {
                mc = mf.gameObject.AddComponent<MeshCollider>();
                added.Add(mc);
            }
            mc.sharedMesh = mf.sharedMesh;
        }

        foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!smr.gameObject.activeInHierarchy) continue;
            if (!MeshBakeRasterizer.MeshHasTriangles(smr.sharedMesh)) continue;
            MeshCollider mc = smr.GetComponent<MeshCollider>();
            if (mc == null || previous.Contains(mc))
            {
                mc = smr.gameObject.AddComponent<MeshCollider>();
                added.Add(mc);
            }
            SkinnedMeshSnapshot.PointColliderAtPosed(smr, mc);
        }
    }

    public void Cleanup()
    {
        for (int i = 0; i < added.Count; i++)
        {
            // The null check skips colliders that were already destroyed elsewhere.
            if (added[i] != null) Destroy(added[i]);
        }
        added.Clear();
    }

    void OnDestroy()
    {
        Cleanup();
    }
}
