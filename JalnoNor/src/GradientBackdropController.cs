using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A soft studio gradient behind the model: a quad just inside the main camera's far plane,
/// filling the view, with a radial gradient lighter in the middle and darker at the edges. On/Off
/// is saved; captures can hide it for one shot without changing the setting.
/// </summary>
public class GradientBackdropController : MonoBehaviour
{
    public Color centerColor = new Color(0.36f, 0.37f, 0.40f, 1f);
    public Color edgeColor = new Color(0.11f, 0.11f, 0.13f, 1f);
    public int textureSize = 256;

    public bool backdropEnabled = true;

    private bool captureHidden;
    private GameObject quad;
    private Material material;
    private Texture2D gradient;

    private void Start()
    {
        backdropEnabled = UserPreferences.GetGradientBackdrop(backdropEnabled);
        Apply();
    }

    public void SetEnabled(bool on)
    {
        backdropEnabled = on;
        UserPreferences.SaveGradientBackdrop(on);
        Apply();
    }

    /// <summary>Hides the backdrop for a capture (true) and brings it back (false).</summary>
    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        Apply();
    }

    private void LateUpdate()
    {
        if (quad == null || !quad.activeSelf) return;
        Fit(Camera.main);
    }

    private void Apply()
    {
        bool show = backdropEnabled && !captureHidden;
        if (show && quad == null) Build();
        if (quad != null)
        {
            quad.SetActive(show);
            if (show) Fit(Camera.main);
        }
    }

    private void Build()
    {
        int n = Mathf.Max(8, textureSize);
        gradient = new Texture2D(n, n, TextureFormat.RGBA32, false);
        gradient.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[n * n];
        float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = (x - c) / c, dy = (y - c) / c;
                float t = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f);
                px[y * n + x] = Color.Lerp(centerColor, edgeColor, t * t * (3f - 2f * t));
            }
        }
        gradient.SetPixels(px);
        gradient.Apply(false);

        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "Gradient Backdrop";
        Collider col = quad.GetComponent<Collider>();
        if (col != null) Destroy(col);
        Shader unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Texture");
        material = new Material(unlit) { name = "Gradient Backdrop" };
        material.mainTexture = gradient;
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", gradient);
        MeshRenderer mr = quad.GetComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>Places the quad square to the camera just inside its far plane, covering the view.</summary>
    private void Fit(Camera cam)
    {
        if (cam == null || quad == null) return;
        float d = cam.farClipPlane * 0.95f;
        float h = cam.orthographic ? cam.orthographicSize * 2f : 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float w = h * Mathf.Max(0.01f, cam.aspect);
        Transform t = quad.transform;
        t.position = cam.transform.position + cam.transform.forward * d;
        t.rotation = cam.transform.rotation;
        t.localScale = new Vector3(w * 1.02f, h * 1.02f, 1f);
    }

    private void OnDestroy()
    {
        if (quad != null) Destroy(quad);
        if (material != null) Destroy(material);
        if (gradient != null) Destroy(gradient);
    }
}
