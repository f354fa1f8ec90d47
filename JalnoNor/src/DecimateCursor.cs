using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 3D cursor for the decimate tool: a small unlit ring-and-dot quad hovering at the surface point
/// the pointer ray hits, with the brush's world radius — the sphere <see cref="DecimateCollapser.Dab"/>
/// works over. The quad has no collider, so it never intercepts the surface hits.
/// </summary>
public class DecimateCursor : MonoBehaviour
{
    public Camera viewCamera;
    public DecimateBrushTool tool;
    /// <summary>Optional — lets the cursor hide while the tools are dormant.</summary>
    public PaintInputBlocker paintInputBlocker;

    /// <summary>Ring colour; <see cref="frontColor"/> is used instead while the tool works on front faces only.</summary>
    public Color ringColor = new Color(0.1f, 0.65f, 0.75f, 1f);
    public Color frontColor = new Color(0.3f, 0.95f, 1f, 1f);

    /// <summary>Where the ring's band is centred in the texture's unit disc. Near 1 = a thin band at the rim.</summary>
    public float ringCenterFraction = 0.97f;
    /// <summary>Band width as a fraction of the quad's radius.</summary>
    public float ringThicknessFraction = 0.05f;
    public float dotFraction = 0.08f;
    public int textureSize = 128;

    GameObject quad;
    Material quadMaterial;
    Texture2D ringTexture;

    void OnDisable()
    {
        // The quad is a child, so it could stay visible after the component turns off. It is
        // hidden explicitly here.
        if (quad != null) quad.SetActive(false);
    }

    // The material, texture and quad are created at runtime and are not freed with the component.
    void OnDestroy()
    {
        if (quadMaterial != null) Destroy(quadMaterial);
        if (ringTexture != null) Destroy(ringTexture);
        if (quad != null) Destroy(quad);
    }

    void Update()
    {
        if (tool == null || !tool.active) { Hide(); return; }
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) { Hide(); return; }
        // Without an active pointer device the tool does nothing, so the cursor must not claim a point.
        if (!PointerInput.HasDevice()) { Hide(); return; }
        // Over a UI control the ray still passes through the mesh beneath it, so hide there.
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) { Hide(); return; }

        RaycastHit hit;
        Ray ray = viewCamera.ScreenPointToRay(PointerInput.Position());
        // Pick only among things painting can land on — the same universe the cursor must hover.
        if (!Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            Hide();
            return;
        }

        EnsureQuad();

        float radius = tool.WorldRadius();
        // Hover at the hit point, facing the camera, sized to the brush diameter.
        quad.transform.position = hit.point;
        // Looking along the camera's forward direction, not towards the camera, keeps the quad
        // parallel to the view plane. The ring therefore stays round anywhere on screen.
        quad.transform.rotation = Quaternion.LookRotation(viewCamera.transform.forward, viewCamera.transform.up);
        // The primitive quad measures one unit across, so scaling by twice the radius matches the
        // brush diameter.
        quad.transform.localScale = Vector3.one * (2f * radius);
        quadMaterial.color = tool.frontOnly ? frontColor : ringColor;
        quad.SetActive(true);
    }

    void Hide()
    {
        if (quad != null && quad.activeSelf) quad.SetActive(false);
    }

    void EnsureQuad()
    {
        if (quad != null) return;

        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "DecimateCursorRing";
        quad.transform.SetParent(transform, false);

        // No collider — it must never intercept the surface hits the tool is built on.
        Collider c = quad.GetComponent<Collider>();
        if (c != null) Destroy(c);

        MeshRenderer r = quad.GetComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        Shader shader = Shader.Find("Hidden/SMP/CursorOverlay");
        // This falls back to a built-in transparent shader when the overlay shader is not included
        // in the build.
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        quadMaterial = new Material(shader);
        quadMaterial.color = ringColor;
        quadMaterial.mainTexture = BuildTexture();
        r.material = quadMaterial;

        quad.SetActive(false);
    }

    /// <summary>Bright annulus at the quad's rim, solid dot at its centre, against clear.</summary>
    Texture2D BuildTexture()
    {
        if (ringTexture != null) return ringTexture;

        // The texture is at least 32 pixels, so the thin band still covers some pixels.
        int size = Mathf.Max(32, textureSize);
        ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        ringTexture.wrapMode = TextureWrapMode.Clamp;
        ringTexture.filterMode = FilterMode.Bilinear;

        float half = (size - 1) * 0.5f;
        // Floors of 0.01 keep the band and dot widths nonzero, which also keeps the divisions
        // below from dividing by zero.
        float r = Mathf.Max(0.01f, ringThicknessFraction);
        float dr = Mathf.Max(0.01f, dotFraction);

        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float u = (x - half) / half;   // -1..1 across the quad
                float v = (y - half) / half;
                float d = Mathf.Sqrt(u * u + v * v);

                // Soft-edged band (smoothstep) so the rim is not hard and aliased.
                float band = 1f - Mathf.Clamp01(Mathf.Abs(d - ringCenterFraction) / r);
                // The dot fades from radius dr to dr + 0.75·r. For example, with the defaults 0.08
                // and 0.05, it goes fully transparent at d ≈ 0.1175.
                float dot = 1f - Mathf.Clamp01((d - dr) / (r * 0.75f));
                float a = Mathf.Max(band, dot);
                // This is the smoothstep curve applied to the combined alpha. The linear ramps
                // above are what get softened.
                a = a * a * (3f - 2f * a);
                if (d > 1f) a = 0f;            // never bleed past the quad edge

                pixels[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }

        ringTexture.SetPixels(pixels);
        // The texture stays CPU-readable and no mipmaps are built. A single level is enough
        // because the texture has no mipmaps.
        ringTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return ringTexture;
    }
}
