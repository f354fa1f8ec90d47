/*
 * Keeps a scene-wide list of paintable surfaces as two parallel lists, where owners[i] and
 * submeshes[i] together describe one surface. Refresh fills them from the paint engine's active
 * managers when any exist, and otherwise from every triangle sub-mesh of the importer's current
 * model. Get resolves and wires one shared instance. Each model-load event from the importer bumps
 * a generation counter, and that counter invalidates the cached answer of NoUvModel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

public class ModelSurfaceList : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;

    public List<GameObject> owners = new List<GameObject>();
    public List<int> submeshes = new List<int>();

    public bool fromPaint;

    // Raised on every model load; cached results compare against it.
    public int modelGeneration;

    static ModelSurfaceList instance;
    public static ModelSurfaceList Get(GameObject host)
    {
        // Wire runs only when the instance is resolved here, not on cached returns. A component is
        // added to host only when no instance exists anywhere in the scene, inactive objects
        // included.
        if (instance != null) return instance;
        instance = FindObjectOfType<ModelSurfaceList>(true);
        if (instance == null && host != null) instance = host.AddComponent<ModelSurfaceList>();
        if (instance != null) instance.Wire();
        return instance;
    }
    public void Wire()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        // The load handler is attached only on the branch that looks the importer up, so repeated
        // Wire calls do not attach it twice.
        if (modelImporter == null)
        {
            modelImporter = FindObjectOfType<ModelImporter>(true);
            if (modelImporter != null) modelImporter.OnModelLoaded += HandleModelLoaded;
        }
    }

    void HandleModelLoaded(GameObject model)
    {
        modelGeneration++;
    }

    void OnDestroy()
    {
        if (modelImporter != null) modelImporter.OnModelLoaded -= HandleModelLoaded;
        // Clearing the static makes the next Get search again instead of returning a destroyed
        // component.
        if (instance == this) instance = null;
    }

    /// <summary>
    /// These fields are the cache key for NoUvModel. The counter starts at 0 and only rises, so -1
    /// never matches it and the first call always scans.
    /// </summary>
    private int uvCheckGeneration = -1;
    private GameObject uvCheckModel;
    private bool uvCheckResult;

    public bool NoPaint()
    {
        return paintEngine == null || paintEngine.activePaintManagers == null ||
               paintEngine.activePaintManagers.Count == 0;
    }

    // TRUE when there is no active paint, a model is shown, and none of its meshes has UV0.
    public bool NoUvModel()
    {
        if (!NoPaint()) return false;
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model == null) return false;
        // Both the generation and the model reference must match. A later load bumps the counter,
        // so even reloading into the same GameObject forces a rescan.
        if (uvCheckGeneration == modelGeneration && uvCheckModel == model) return uvCheckResult;
        uvCheckGeneration = modelGeneration;
        uvCheckModel      = model;
        // The result starts as true and flips at the first mesh with UV0, so a model with no
        // renderers or meshes counts as having no UVs.
        uvCheckResult     = true;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        {
            Mesh m = AssetMeshOf(r.gameObject);
            if (m != null && m.HasVertexAttribute(VertexAttribute.TexCoord0)) { uvCheckResult = false; break; }
        }
        return uvCheckResult;
    }

    public int Refresh()
    {
        owners.Clear();
        submeshes.Clear();

        // fromPaint tells callers which of the two sources the lists were built from.
        fromPaint = !NoPaint();
        if (fromPaint)
        {
            List<PaintManager> managers = paintEngine.activePaintManagers;
            for (int i = 0; i < managers.Count; i++)
            {
                PaintManager m = managers[i];
                // A null manager still gets an entry (null owner, sub-mesh 0), so list index i
                // keeps matching activePaintManagers index i.
                owners.Add(m != null ? m.ObjectForPainting : null);
                submeshes.Add(m != null ? m.SubMesh : 0);
            }
            return owners.Count;
        }

        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        // Without a model both lists stay empty and the count is 0.
        if (model == null) return 0;

        // All triangle sub-meshes with vertices on the displayed model.
        Renderer[] rs = model.GetComponentsInChildren<Renderer>(true);
        // Inactive children are included. Example: a mesh with three sub-meshes, one using line
        // topology and one with no indices, adds a single entry.
        for (int i = 0; i < rs.Length; i++)
        {
            Mesh m = AssetMeshOf(rs[i].gameObject);
            if (m == null || m.vertexCount <= 0) continue;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                if (m.GetTopology(s) != MeshTopology.Triangles) continue;
                long nIdx = m.GetIndexCount(s);
                if (nIdx <= 0) continue;
                owners.Add(rs[i].gameObject);
                submeshes.Add(s);
            }
        }
        return owners.Count;
    }

    public static Mesh AssetMeshOf(GameObject owner)
    {
        if (owner == null) return null;

        MeshFilter mf = owner.GetComponent<MeshFilter>();
        // sharedMesh gives the asset mesh without making a per-object copy. When an object has
        // both a MeshFilter and a SkinnedMeshRenderer, the MeshFilter's mesh wins.
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        SkinnedMeshRenderer sr = owner.GetComponent<SkinnedMeshRenderer>();
        if (sr != null && sr.sharedMesh != null) return sr.sharedMesh;

        return null;
    }

    public static Mesh PosedMeshOf(GameObject owner)
    {
        if (owner == null) return null;
        Renderer r = owner.GetComponent<Renderer>();
        if (r == null) return AssetMeshOf(owner);
        // SkinnedMeshSnapshot is asked for the renderer's mesh. When it returns none, or the
        // object has no renderer, the asset mesh is returned instead.
        Mesh m = SkinnedMeshSnapshot.MeshFor(r);
        return m != null ? m : AssetMeshOf(owner);
    }
}
