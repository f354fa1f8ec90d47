using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-part "original", kept from the first PolyShave stroke on a part until ClearAll. Snapshot
/// freezes a copy of a part's mesh the first time a stroke touches it. Everything is dropped when
/// the current model changes or goes away, unless holdForFinish is set.
/// </summary>
public class DecimateOriginalStore : MonoBehaviour
{
    public ModelImporter modelImporter;
    public List<DecimateOriginal> originals = new List<DecimateOriginal>();
    public GameObject trackedModel;
    public bool holdForFinish;

    /// <summary>
    /// Prunes first, so originals destroyed by other code are not counted.
    /// </summary>
    public int Count { get { Prune(); return originals.Count; } }

    /// <summary>
    /// Call just before a stroke on a part. Keeps an existing original for the part, rebinding it
    /// to the live object; otherwise freezes a new one.
    /// </summary>
    public bool Snapshot(MeshFilter mf)
    {
        // The copy is made with Instantiate and needs a readable mesh, so a non-readable one gets
        // no original.
        if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return false;
        // Runs before the lookup, so an original left from a previous model is dropped rather than
        // reused.
        CheckModel();
        var existing = For(mf.gameObject);
        if (existing != null)
        {
            // Rebinds an original found by name after a re-import to the new live object.
            existing.sourceObject = mf.gameObject;
            return true;
        }
        var go = new GameObject("DecimateOriginal_" + mf.gameObject.name);
        var orig = go.AddComponent<DecimateOriginal>();
        orig.Build(mf);
        originals.Add(orig);
        // The first snapshot of a model records which model the originals belong to.
        if (modelImporter != null) trackedModel = modelImporter.currentModel;
        return true;
    }

    /// <summary>
    /// The original recorded for this part: one whose sourceObject is the part, or else one whose
    /// object was since destroyed and whose name matches the part's (a re-import).
    /// </summary>
    public DecimateOriginal For(GameObject part)
    {
        if (part == null) return null;
        for (int i = 0; i < originals.Count; i++)
            if (originals[i] != null && originals[i].sourceObject == part) return originals[i];
        // The second pass is only a fallback; an exact object match always wins over a name match.
        for (int i = 0; i < originals.Count; i++)
            if (originals[i] != null && originals[i].sourceObject == null && originals[i].sourceName == part.name)
                return originals[i];
        return null;
    }

    /// <summary>Call after a fresh or swapped-in model is built.</summary>
    public void AdoptCurrentModel()
    {
        if (modelImporter != null) trackedModel = modelImporter.currentModel;
    }

    public void ClearAll()
    {
        for (int i = 0; i < originals.Count; i++)
            if (originals[i] != null) Destroy(originals[i].gameObject);
        originals.Clear();
        trackedModel = null;
    }

    private void Prune()
    {
        for (int i = originals.Count - 1; i >= 0; i--)
            if (originals[i] == null) originals.RemoveAt(i);
    }

    private void CheckModel()
    {
        if (holdForFinish || modelImporter == null) return;
        GameObject cur = modelImporter.currentModel;
        // Only clears once a model has been tracked; while trackedModel is null a model swap is
        // not noticed.
        if (originals.Count > 0 && trackedModel != null && cur != trackedModel) ClearAll();
        // The model went away, so the originals can never be matched again.
        if (originals.Count > 0 && cur == null) ClearAll();
    }

    /// <summary>
    /// Skips the check when the store is empty.
    /// </summary>
    void Update() { if (originals.Count > 0) CheckModel(); }
    void OnDestroy() { ClearAll(); }
}
