/*
 * Turns the selected part's albedo into a tangent-space normal layer by high-pass filtering its
 * luminance and taking its slopes. BeginPreview checks the part, reads the albedo once into the
 * cached luma array with its width and height, and adds the first result as an undoable layer.
 * UpdatePreview reruns only the blur and slope steps from that cache into the same layer index. A
 * session must end with CommitPreview or CancelPreview, and the latter also removes the layer;
 * failures return false and leave the reason in lastFailure.
 */
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Normal map from albedo: the selected part's colour is read as a height field (luminance, with
/// its broad shading removed by subtracting a blur of radiusTexels), and its slopes become a
/// tangent-space normal map at strength. A preview layer on the part's Normal channel shows the
/// result while the sliders move (UpdatePreview); CommitPreview keeps it, CancelPreview removes it.
/// </summary>
public class DetailNormalExtractor : MonoBehaviour
{
    public const string LayerName = "Detail from Albedo";

    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;
    public SubmeshSelectionController selection;
    public SubmeshVisibilityController visibility;

    public float radiusTexels = 8f;
    public float strength = 1f;

    /// <summary>
    /// True between a successful BeginPreview and CommitPreview or CancelPreview; UpdatePreview
    /// refuses to run otherwise.
    /// </summary>
    public bool previewing;
    public string lastFailure = "";
    /// <summary>A note on the tangents the map relies on; empty when the mesh has its own.</summary>
    public string lastTangentNote = "";

    /// <summary>
    /// Part and layer index of the live preview, -1 when there is none; UpdatePreview and
    /// CancelPreview address the layer through these.
    /// </summary>
    int previewPart = -1;
    int previewLayer = -1;
    /// <summary>
    /// Luminance of the albedo, row-major, width by height, cached so slider changes skip the
    /// texture readback.
    /// </summary>
    float[] luma;
    int width, height;

    public bool BeginPreview()
    {
        // Starting again while a preview is up throws the old layer away first.
        if (previewing) CancelPreview();
        lastFailure = "";
        // Without a selection controller, part 0 is used.
        int smi = selection != null ? selection.SelectedIndex : 0;
        if (paintEngine == null || channelLayers == null || smi < 0 || smi >= paintEngine.activePaintManagers.Count)
            return Fail("Select a model part first.");
        if (visibility != null && (visibility.IsSubmeshHidden(smi) || visibility.IsSubmeshLocked(smi)))
            return Fail("Show and unlock the selected part first.");
        PaintManager am = channelLayers.AlbedoManagerFor(smi);
        RenderTexture albedo = am != null && am.Initialized ? am.GetResultRenderTexture() : null;
        if (albedo == null) return Fail("The selected part has no colour to read.");
        PaintManager nm = channelLayers.ManagerFor(smi, PaintChannel.Normal);
        if (nm == null || !nm.Initialized) return Fail("The selected part has no Normal channel - turn PBR on first.");

        Mesh mesh = PaintEngine.GetPaintManagerMesh(am);
        Vector4[] tangents = mesh != null ? mesh.tangents : null;
        // Only a full per-vertex tangent array counts as the mesh's own; a missing or short array
        // produces the note.
        lastTangentNote = tangents == null || tangents.Length != mesh.vertexCount
            ? "This part has no tangents of its own, so the normals follow the UV layout as the viewer computes it."
            : "";

        width = albedo.width;
        height = albedo.height;
        Color[] px = ReadPixels(albedo);
        luma = new float[px.Length];
        // Rec. 709 luma weights; a pure green texel gives 0.7152.
        for (int i = 0; i < px.Length; i++) luma[i] = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;

        Texture2D first = Build();
        previewLayer = channelLayers.AddImageLayerUndoable(smi, PaintChannel.Normal, LayerName, first);
        // The temporary texture is destroyed once it has been handed to the layer call.
        Destroy(first);
        // On failure the cached luma is dropped, and previewPart and previewing are only set after
        // the layer exists.
        if (previewLayer < 0) { luma = null; return Fail("Could not add a layer to the Normal channel."); }
        previewPart = smi;
        previewing = true;
        return true;
    }

    /// <summary>Re-runs the estimate with the current radius and strength into the preview layer.</summary>
    public bool UpdatePreview()
    {
        if (!previewing || luma == null) return Fail("Nothing is being previewed.");
        Texture2D tex = Build();
        bool ok = channelLayers.SetLayerTexture(previewPart, PaintChannel.Normal, previewLayer, tex);
        Destroy(tex);
        if (!ok) return Fail("The preview layer is gone.");
        // Recompositing makes the Normal channel show the replaced layer contents.
        channelLayers.Recomposite(previewPart, PaintChannel.Normal);
        return true;
    }

    public void CommitPreview()
    {
        // Keeping the result only means forgetting the session; the layer stays in the Normal
        // channel.
        previewing = false;
        previewPart = -1;
        previewLayer = -1;
        luma = null;
    }

    public void CancelPreview()
    {
        if (previewing && channelLayers != null && previewLayer >= 0)
        {
            channelLayers.RemoveLayer(previewPart, PaintChannel.Normal, previewLayer);
            channelLayers.Recomposite(previewPart, PaintChannel.Normal);
        }
        CommitPreview();
    }

    Texture2D Build()
    {
        // The radius is rounded and held at least 1, so 0.3 becomes 1.
        float[] blur = BoxBlur(luma, width, height, Mathf.Max(1, Mathf.RoundToInt(radiusTexels)));
        float[] detail = new float[luma.Length];
        // Subtracting the blur leaves only detail finer than the radius, so broad light-to-dark
        // shading does not tilt the normals.
        for (int i = 0; i < detail.Length; i++) detail[i] = luma[i] - blur[i];
        float k = strength * 8f;
        Color[] outPx = new Color[detail.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Clamped central difference: at x = 0 the left sample is the texel itself, which
                // gives a one-sided half difference.
                float dx = (detail[y * width + Mathf.Min(width - 1, x + 1)] - detail[y * width + Mathf.Max(0, x - 1)]) * 0.5f;
                float dy = (detail[Mathf.Min(height - 1, y + 1) * width + x] - detail[Mathf.Max(0, y - 1) * width + x]) * 0.5f;
                // Worked example: strength 1 makes k equal 8; dx 0.05 and dy 0 give (-0.4, 0, 1),
                // normalized to (-0.371, 0, 0.928) and stored as (0.314, 0.5, 0.964).
                Vector3 n = new Vector3(-dx * k, -dy * k, 1f).normalized;
                outPx[y * width + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
            }
        }
        // The last argument marks the texture linear, so the encoded vectors are not
        // colour-converted.
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
        tex.SetPixels(outPx);
        tex.Apply(false);
        return tex;
    }

    /// <summary>Separable box blur of the given radius, edges clamped.</summary>
    static float[] BoxBlur(float[] src, int w, int h, int r)
    {
        float[] tmp = new float[src.Length], dst = new float[src.Length];
        // A radius of 8 averages 17 samples, each weighted 1/17.
        float inv = 1f / (2 * r + 1);
        for (int y = 0; y < h; y++)
        {
            float sum = 0f;
            // Seeds the running sum for the window around x = 0, clamping indices below zero to
            // the first texel.
            for (int i = -r; i <= r; i++) sum += src[y * w + Mathf.Clamp(i, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                tmp[y * w + x] = sum * inv;
                // Slides the window: adds the texel entering at x + r + 1 and drops the one
                // leaving at x - r, both clamped, so each output costs two lookups whatever the
                // radius.
                sum += src[y * w + Mathf.Min(w - 1, x + r + 1)] - src[y * w + Mathf.Max(0, x - r)];
            }
        }
        // The same pass runs down each column of the horizontal result, which completes the
        // separable blur.
        for (int x = 0; x < w; x++)
        {
            float sum = 0f;
            for (int i = -r; i <= r; i++) sum += tmp[Mathf.Clamp(i, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                dst[y * w + x] = sum * inv;
                sum += tmp[Mathf.Min(h - 1, y + r + 1) * w + x] - tmp[Mathf.Max(0, y - r) * w + x];
            }
        }
        return dst;
    }

    static Color[] ReadPixels(RenderTexture rt)
    {
        // ReadPixels copies from the active render texture, so the previous active one is saved
        // here and restored afterwards.
        RenderTexture saved = RenderTexture.active;
        Texture2D t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        RenderTexture.active = rt;
        t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
        t.Apply(false);
        RenderTexture.active = saved;
        Color[] px = t.GetPixels();
        Destroy(t);
        return px;
    }

    bool Fail(string why)
    {
        lastFailure = why;
        return false;
    }
}
