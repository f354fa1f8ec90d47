using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// In-viewport brush circle for the two wire brushes.
///
/// A single world space quad is repositioned and rotated each frame. One primitive, and it
/// behaves like a decal would: it faces the viewer and it sits in front of the surface, which
/// the native UI cannot do because it has no depth.
/// </summary>
public class WireRevealCursor : MonoBehaviour
{
    public Camera viewCamera;
    public WireRevealTool tool;
    public PaintInputBlocker paintInputBlocker;

    public Color ringColor = new Color(1f, 0.78f, 0.15f, 1f);
    public Color hideColor = new Color(0.55f, 0.55f, 0.58f, 1f);

    // Ring band, as a fraction of the brush radius.
    public float ringCenterFraction = 0.97f;
    public float ringThicknessFraction = 0.05f;
    public float dotFraction = 0.08f;
    public int textureSize = 128;
    private GameObject quad;
    private Material quadMaterial;
    private Texture2D ringTexture;

    private void OnDisable()
    {
        if (quad != null) quad.SetActive(false);
    }

    private void OnDestroy()
    {
        if (quadMaterial != null) Destroy(quadMaterial);
        if (ringTexture != null) Destroy(ringTexture);
        if (quad != null) Destroy(quad);
    }

    private void Update()
    {
        // Hidden rather than disabled, so the quad and its texture are kept for the next frame the
        // tool is active.
        if (tool == null || !tool.active) { Hide(); return; }
        // Workspace paint is hidden with its panels, so no ring over a hidden brush.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || !PointerInput.HasDevice()) { Hide(); return; }

        // Pointer over UI hides the ring, so it never shows through a panel.
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            Hide();
            return;
        }

        Ray ray = viewCamera.ScreenPointToRay(PointerInput.Position());
        if (!Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask()))
        {
            Hide();
            return;
        }

        EnsureQuad();

        float r = tool.WorldRadius();
        quad.transform.position = hit.point;
        // Facing the camera's forward and up keeps the ring flat on screen whatever the surface
        // normal.
        quad.transform.rotation = Quaternion.LookRotation(viewCamera.transform.forward, viewCamera.transform.up);
        quad.transform.localScale = Vector3.one * (r * 2f); // quad is 1x1, so scale is the diameter

        // Shift flips the mode, so the tint shows what a click would do right now: hide unless in
        // reveal mode, hide when in reveal mode with Shift.
        bool hide = PointerInput.ShiftHeld() ? tool.revealMode : !tool.revealMode;
        quadMaterial.color = hide ? hideColor : ringColor; // the buttons already say which; tint subtly for hide
        quad.SetActive(true);
    }

    private void Hide()
    {
        if (quad != null && quad.activeSelf) quad.SetActive(false);
    }

    private void EnsureQuad()
    {
        if (quad != null) return;

        // Built on first use only; OnDestroy frees quad, material and texture.
        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "WireRevealCursorRing";
        quad.transform.SetParent(transform, false);
        Collider c = quad.GetComponent<Collider>();
        if (c != null) Destroy(c); // it must never catch the paint raycast

        MeshRenderer mr = quad.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        // Same cursor shader the app's paint tools use; the Unlit fallback keeps the ring
        // visible where it is missing.
        Shader sh = Shader.Find("Hidden/SMP/CursorOverlay");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        quadMaterial = new Material(sh);
        quadMaterial.color = ringColor;
        quadMaterial.mainTexture = BuildTexture();
        mr.material = quadMaterial;
        quad.SetActive(false);
    }

    // Soft band just inside the unit circle. A ring at the brush edge plus a small center dot.
    private Texture2D BuildTexture()
    {
        if (ringTexture != null) return ringTexture;

        // At least 32 pixels, so the band still has a few pixels across at low settings.
        int size = Mathf.Max(32, textureSize);
        ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        ringTexture.wrapMode = TextureWrapMode.Clamp;
        ringTexture.filterMode = FilterMode.Bilinear;

        // Pixel centre; nx and ny run from -1 to 1 across the texture, so dist 1 is the quad edge.
        float c = (size - 1) * 0.5f;
        float thick = Mathf.Max(0.01f, ringThicknessFraction);
        float dot = Mathf.Max(0.01f, dotFraction);
        Color[] px = new Color[size * size];

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = (x - c) / c;
                float ny = (y - c) / c;
                float dist = Mathf.Sqrt(nx * nx + ny * ny);

                // Alpha 1 at ringCenterFraction, falling to 0 one thickness away; with 0.97 and
                // 0.05 the band spans roughly 0.92 to 1.0.
                float ring = 1f - Mathf.Clamp01(Mathf.Abs(dist - ringCenterFraction) / thick);
                // Solid out to the dot radius, then fades over three quarters of the ring
                // thickness.
                float dotAlpha = 1f - Mathf.Clamp01((dist - dot) / (thick * 0.75f));

                float a = Mathf.Max(ring, dotAlpha);
                a = a * a * (3f - 2f * a); // smoothstep
                // Clips the band's outer tail so corners of the quad stay clear.
                if (dist > 1f) a = 0f;     // nothing outside the circle

                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }

        ringTexture.SetPixels(px);
        ringTexture.Apply(false, false);
        return ringTexture;
    }
}
