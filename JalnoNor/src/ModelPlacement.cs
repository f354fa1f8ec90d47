using UnityEngine;

/// <summary>
/// Sizing and placing an imported model by the world bounds of its triangle-bearing renderers
/// (empty and point/line-only renderers cannot pull the measure).
/// </summary>
public static class ModelPlacement
{
    /// <summary>The combined world bounds of the model's renderers that carry triangles.</summary>
    public static bool TryRendererBounds(GameObject model, out Bounds bounds)
    {
        bounds = default(Bounds);
        if (model == null) return false;
        bool found = false;
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
        {
            Mesh mesh = null;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter != null) mesh = filter.sharedMesh;
            SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
            if (mesh == null && skinned != null) mesh = skinned.sharedMesh;
            if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
            if (!found) { bounds = r.bounds; found = true; }
            else bounds.Encapsulate(r.bounds);
        }
        return found;
    }

    /// <summary>The model's world height; 0 when it has nothing to measure.</summary>
    public static float MeasuredHeight(GameObject model)
    {
        Bounds b;
        return TryRendererBounds(model, out b) ? b.size.y : 0f;
    }

    /// <summary>Scales the model uniformly so its height (or its largest side) becomes
    /// <paramref name="target"/>. Returns that dimension before scaling; 0 when nothing was
    /// scaled.</summary>
    public static float NormalizeToFit(GameObject model, float target, ModelFitMode mode)
    {
        Bounds b;
        if (target <= 0f || !TryRendererBounds(model, out b)) return 0f;
        float current = mode == ModelFitMode.Height ? b.size.y : Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        if (current <= 1e-8f || float.IsNaN(current) || float.IsInfinity(current)) return 0f;
        model.transform.localScale = model.transform.localScale * (target / current);
        return current;
    }

    /// <summary>Moves the model so its lowest point rests on y = 0 and its bounds are centred
    /// on X and Z.</summary>
    public static void GroundAndCenter(GameObject model)
    {
        Bounds b;
        if (!TryRendererBounds(model, out b)) return;
        Vector3 pos = model.transform.position;
        pos.x -= b.center.x;
        pos.z -= b.center.z;
        pos.y -= b.min.y;
        model.transform.position = pos;
    }
}
