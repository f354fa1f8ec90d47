using UnityEngine;

/// <summary>
/// Holds the PBR decal pieces together: the library, the placement store, the baker and the tool,
/// found in the scene by Wire. It answers the model root, the view camera and the raycast the
/// tool and the bake self-test use, and it forgets the placed decals when another model replaces
/// the one they were placed on (lastModel).
/// </summary>
public class PbrDecalInstaller : MonoBehaviour
{
    public PbrDecalLibrary library;
    public PbrDecalStore store;
    public PbrDecalBaker baker;
    public PbrDecalTool tool;
    public ModelImporter modelImporter;
    public Camera viewCamera;

    /// <summary>The model the stored decals belong to.</summary>
    public GameObject lastModel;
    public bool wired;

    void Start()
    {
        if (!wired) Wire();
    }

    /// <summary>Finds every piece not set already and points the tool back at this installer.</summary>
    public void Wire()
    {
        if (library == null) library = FindObjectOfType<PbrDecalLibrary>(true);
        if (store == null) store = FindObjectOfType<PbrDecalStore>(true);
        if (baker == null) baker = FindObjectOfType<PbrDecalBaker>(true);
        if (tool == null) tool = FindObjectOfType<PbrDecalTool>(true);
        if (modelImporter == null) modelImporter = FindObjectOfType<ModelImporter>(true);
        if (tool != null) tool.installer = this;
        if (tool != null && tool.library == null) tool.library = library;
        lastModel = modelImporter != null ? modelImporter.currentModel : null;
        wired = store != null && baker != null;
    }

    void Update()
    {
        if (!wired || modelImporter == null) return;
        GameObject current = modelImporter.currentModel;
        if (current == lastModel) return;
        // A new model: the placements and their baked layers were made for the old one.
        if (store != null) store.Clear();
        if (baker != null) baker.ForgetAll();
        if (tool != null) tool.selected = null;
        lastModel = current;
    }

    public Transform ModelRoot()
    {
        if (modelImporter != null && modelImporter.currentModel != null) return modelImporter.currentModel.transform;
        return null;
    }

    public Camera ResolveCamera()
    {
        if (viewCamera == null && tool != null) viewCamera = tool.viewCamera;
        if (viewCamera == null) viewCamera = Camera.main;
        return viewCamera;
    }

    /// <summary>The nearest paintable hit under the screen point that lies on the current model.</summary>
    public bool Raycast(Camera cam, Vector2 screen, out Vector3 world, out Vector3 normal)
    {
        world = Vector3.zero;
        normal = Vector3.up;
        if (cam == null) return false;
        Transform root = ModelRoot();
        RaycastHit[] hits = Physics.RaycastAll(cam.ScreenPointToRay(screen), Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        float best = float.MaxValue;
        bool found = false;
        foreach (RaycastHit hit in hits)
        {
            if (hit.distance >= best) continue;
            if (root != null && (hit.collider == null || !hit.collider.transform.IsChildOf(root))) continue;
            best = hit.distance;
            world = hit.point;
            normal = hit.normal;
            found = true;
        }
        return found;
    }
}
