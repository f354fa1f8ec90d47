using UnityEngine;

/// <summary>
/// Judges whether a built mecha line will read on the model: the thinnest line of the
/// pattern, carried from brush pixels to the model and onto its paint texture, should cover
/// about two texels; thinner lines blur away.
/// </summary>
public class MechaLineReadability : MonoBehaviour
{
    public ModelImporter modelImporter;
    public PaintEngine paintEngine;
    public float goodTexels = 2f;

    public string lastVerdict = "";
    public float lastThinnestTexels;

    /// <summary>Rates the last build of a track; the verdict is kept in lastVerdict.</summary>
    public string Evaluate(MechaLinePattern.Result r, RibbonPathData d, RibbonPathCurve curve)
    {
        if (r == null || r.height == null || d == null || curve == null || !curve.Usable || r.h <= 0)
        {
            lastVerdict = "";
            return lastVerdict;
        }
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        int texture = paintEngine != null && paintEngine.GetSubmeshCount() > 0 ? Mathf.Max(paintEngine.GetSubmeshResolution(0).x, 1) : 2048;
        float worldPerPx = RibbonPathBaker.WidthWorld(d, curve) / r.h;
        float thinnestWorld = r.thinnestPx * worldPerPx;
        // The paint texture is spread over the model, about one texture side across its size.
        float texelsPerWorld = texture / Mathf.Max(1e-6f, curve.modelSize);
        lastThinnestTexels = thinnestWorld * texelsPerWorld;
        string t = lastThinnestTexels.ToString("0.0");
        if (lastThinnestTexels >= goodTexels) lastVerdict = "good - the thinnest line is about " + t + " px on the texture.";
        else if (lastThinnestTexels >= goodTexels * 0.5f) lastVerdict = "thin - the thinnest line is about " + t + " px; widen the track or raise the weight.";
        else lastVerdict = "too fine - the thinnest line is about " + t + " px and will blur; widen the track, use fewer lines or raise the texture size.";
        return lastVerdict;
    }
}
