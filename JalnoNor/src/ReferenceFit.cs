// Fits the reference mesh to the painted model.

using UnityEngine;

/// <summary>
/// Places a loaded reference over the painted model. The model was scaled and grounded on import
/// (AppManager's auto-scale, ground and centre), all on its root; the reference takes the same root
/// pose, so a reference made in the same space as the model lands on it. A reference that then does
/// not sit over the model (made at another size or place) is fitted by its bounds instead: scaled to
/// the model's height, stood on the model's base and centred on it.
/// </summary>
public class ReferenceFit : MonoBehaviour
{
    public ReferenceMeshLoader loader;
    public ModelImporter modelImporter;

    /// <summary>How the last fit placed the reference: "import" (the model's own scale and grounding) or "bounds".</summary>
    public string lastFitMode = "";

    void Start()
    {
        if (loader == null) loader = FindObjectOfType<ReferenceMeshLoader>(true);
        if (modelImporter == null && loader != null) modelImporter = loader.modelImporter;
        if (loader != null) loader.OnReferenceChanged += HandleReferenceChanged;
    }

    void OnDestroy()
    {
        if (loader != null) loader.OnReferenceChanged -= HandleReferenceChanged;
    }

    void HandleReferenceChanged()
    {
        if (loader != null && loader.HasReference()) Fit();
    }

    /// <summary>Puts the reference over the model; false when either is missing.</summary>
    public bool Fit()
    {
        GameObject reference = loader != null ? loader.reference : null;
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (reference == null || model == null) return false;

        Transform r = reference.transform;
        Transform m = model.transform;
        Vector3 parentScale = r.parent != null ? r.parent.lossyScale : Vector3.one;
        r.rotation = m.rotation;
        r.localScale = new Vector3(m.lossyScale.x / parentScale.x, m.lossyScale.y / parentScale.y, m.lossyScale.z / parentScale.z);
        r.position = m.position;
        lastFitMode = "import";

        Bounds rb, mb;
        if (!ModelPlacement.TryRendererBounds(reference, out rb) || !ModelPlacement.TryRendererBounds(model, out mb)) return true;
        if (SitsOver(rb, mb)) return true;

        // By its bounds: the model's height (its largest side when either is flat), then its base and centre.
        float have = rb.size.y > 1e-6f && mb.size.y > 1e-6f ? rb.size.y : Mathf.Max(rb.size.x, Mathf.Max(rb.size.y, rb.size.z));
        float want = rb.size.y > 1e-6f && mb.size.y > 1e-6f ? mb.size.y : Mathf.Max(mb.size.x, Mathf.Max(mb.size.y, mb.size.z));
        if (have > 1e-8f) r.localScale = r.localScale * (want / have);
        ModelPlacement.TryRendererBounds(reference, out rb);
        r.position += new Vector3(mb.center.x - rb.center.x, mb.min.y - rb.min.y, mb.center.z - rb.center.z);
        lastFitMode = "bounds";
        return true;
    }

    /// <summary>The reference sits over the model: a size within half to twice the model's and a centre inside its bounds.</summary>
    public static bool SitsOver(Bounds reference, Bounds model)
    {
        float rs = reference.size.magnitude, ms = model.size.magnitude;
        if (ms < 1e-8f || rs < ms * 0.5f || rs > ms * 2f) return false;
        Bounds grown = model;
        grown.Expand(model.size * 0.1f);
        return grown.Contains(reference.center);
    }
}
