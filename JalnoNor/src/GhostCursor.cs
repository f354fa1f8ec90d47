using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The screen-facing ring cursor for <see cref="GhostToolController"/>: a
/// billboarded quad that sits under the pointer and sizes itself from the
/// active brush's radius. The de-ghost mode tints the ring green so the two
/// brush kinds are immediately distinguishable.
/// </summary>
[DisallowMultipleComponent]
public class GhostCursor : MonoBehaviour
{
    public Camera viewCamera;
    public GhostToolController ghostTool;
    /// <summary>The brush settings whose radius drives the ring.</summary>
    public DecalSettings brushSettings;

    public float fallbackRadius = 0.25f;
    public Color ringColor = new Color(0.18f, 0.90f, 0.79f, 1.00f);
    /// <summary>Green used when the cursor is a de-ghost brush.</summary>
    public Color deGhostColor = new Color(0.635f, 1.00f, 0.00f, 1.00f);
    public float ringCenterFraction = 0.86f;
    public float ringThicknessFraction = 0.13f;
    public int ringTextureSize = 128;

    private GameObject quad;
    private MeshRenderer quadRenderer;
    private Material quadMaterial;
    private Texture2D ringTexture;

    private void OnDisable()
    {
        if (quad != null) quad.SetActive(false);
    }

    private void OnDestroy()
    {
        // The material, texture and quad are created at runtime, so they are destroyed here to
        // avoid leaking them.
        if (quadMaterial != null) Destroy(quadMaterial);
        if (ringTexture != null) Destroy(ringTexture);
        if (quad != null) Destroy(quad);
    }

    private void Update()
    {
        // Every exit hides the ring rather than leaving it at the last hit point.
        if (ghostTool == null || !ghostTool.ghostActive)
        {
            Hide();
            return;
        }

        // Late-bind the camera: the viewport camera isn't guaranteed to exist when
        // the tool's components initialize.
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null)
        {
            Hide();
            return;
        }

        if (!PointerInput.HasDevice())
        {
            Hide();
            return;
        }

        // Pointing at a UI control (radius slider, color button) must not show
        // the ring.
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            Hide();
            return;
        }

        Vector2 pointerPos = PointerInput.Position();
        // Hover preview: the ring appears wherever the pointer hits a paintable surface.
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(pointerPos), out RaycastHit hit,
                Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            Hide();
            return;
        }

        EnsureQuad();

        float radius = brushSettings != null ? brushSettings.radius : fallbackRadius;
        quad.transform.position = hit.point;

        // Face the camera (billboard).
        quad.transform.rotation = Quaternion.LookRotation(viewCamera.transform.forward, viewCamera.transform.up);
        // A Unity quad is one unit across, so a scale of twice the radius makes the ring's outer
        // circle match the brush diameter.
        quad.transform.localScale = Vector3.one * (radius * 2.0f);

        bool deGhost = ghostTool != null && ghostTool.IsDeGhostCursor();
        if (quadMaterial != null) quadMaterial.color = deGhost ? deGhostColor : ringColor;

        quad.SetActive(true);
    }

    private void Hide()
    {
        if (quad != null && quad.activeSelf) quad.SetActive(false);
    }

    private void EnsureQuad()
    {
        if (quad != null) return;

        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "GhostCursorRing";
        quad.transform.SetParent(transform, false);
        Collider collider = quad.GetComponent<Collider>();
        // The cursor quad must not take a collider, or the paint raycast would hit the ring
        // itself.
        if (collider != null) Destroy(collider);

        quadRenderer = quad.GetComponent<MeshRenderer>();
        quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        quadRenderer.receiveShadows = false;

        // Cursor overlay shader, falling back to the built-in transparent unlit one.
        Shader shader = Shader.Find("Hidden/SMP/CursorOverlay");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        quadMaterial = new Material(shader);
        quadMaterial.color = ringColor;
        quadMaterial.mainTexture = BuildRingTexture();
        quadRenderer.material = quadMaterial;

        // Starts hidden; Update shows it only after it has been placed and coloured.
        quad.SetActive(false);
    }

    /// <summary>A radial gradient ring (doughnut) — per-pixel alpha so the area
    /// around the circle is transparent, not an opaque quad.</summary>
    private Texture2D BuildRingTexture()
    {
        // The texture is built once and reused; changing the fraction fields afterwards has no
        // effect.
        if (ringTexture != null) return ringTexture;

        // At least 16 pixels, so the ring still resolves when the setting is small or negative.
        int size = Mathf.Max(16, ringTextureSize);
        ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        ringTexture.wrapMode = TextureWrapMode.Clamp;
        ringTexture.filterMode = FilterMode.Bilinear;

        float center = Mathf.Clamp01(ringCenterFraction);
        // The floor of 0.01 keeps the division below from reaching zero or going negative.
        float thickness = Mathf.Max(0.01f, ringThicknessFraction);

        Color[] pixels = new Color[size * size];
        float fullCenter = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centres to -1..1 across the quad, so dist 1 is the quad's inscribed
                // circle.
                float nx = (x - fullCenter) / fullCenter;
                float ny = (y - fullCenter) / fullCenter;
                float dist = Mathf.Sqrt(nx * nx + ny * ny);
                // Alpha falls linearly from 1 on the ring centre line to 0 at one thickness away;
                // e.g. with center 0.86 and thickness 0.13, dist 0.93 gives 1 - 0.07/0.13 ≈ 0.46.
                float d = 1.0f - Mathf.Clamp01(Mathf.Abs(dist - center) / thickness);
                // Smoothstep turns the linear falloff into a soft edge; 0.46 becomes about 0.44,
                // while 0 and 1 stay fixed.
                d = d * d * (3.0f - 2.0f * d);
                // Corner pixels beyond the inscribed circle are forced clear so the ring never
                // reaches past the quad's circle.
                if (dist > 1.0f) d = 0.0f;
                pixels[y * size + x] = new Color(1.0f, 1.0f, 1.0f, d);
            }
        }
        ringTexture.SetPixels(pixels);
        ringTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return ringTexture;
    }
}
