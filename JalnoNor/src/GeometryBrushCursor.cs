/*
 * Draws a flat ring-and-dot cursor on the surface under the pointer and hides it whenever it
 * should not show. Each LateUpdate runs a chain of checks: the visible flag, dormant tools,
 * camera, pointer device, UI hover and a raycast hit. If any check fails, it calls Hide. Otherwise
 * EnsureQuad builds a quad the first time it is needed, and the quad is moved to the hit point,
 * turned to face the camera and sized to the brush. The texture is generated once and cached, and
 * OnDestroy releases the material, texture and quad.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GeometryBrushCursor : MonoBehaviour
{
    public Camera viewCamera;
    public PaintInputBlocker paintInputBlocker;
    /// <summary>
    /// World-space radius: the quad's side is twice this, so 0.05 gives a 0.1-unit quad.
    /// </summary>
    public float radius = 0.05f;
    public Color color = new Color(0.3f, 0.85f, 1f, 1f);
    public bool visible;
    public string objectName = "GeometryBrushCursorRing";
    /// <summary>
    /// These fractions are measured from the texture centre, where 1 is the edge.
    /// </summary>
    public float ringCenterFraction = 0.97f;
    public float ringThicknessFraction = 0.05f;
    public float dotFraction = 0.05f;
    public int textureSize = 128;

    GameObject quad;
    Material quadMaterial;
    Texture2D ringTexture;

    /// <summary>
    /// Only hides the quad, so it is reused when re-enabled.
    /// </summary>
    void OnDisable()
    {
        if (quad != null)
        {
            quad.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (quadMaterial != null)
        {
            Destroy(quadMaterial);
        }
        if (ringTexture != null)
        {
            Destroy(ringTexture);
        }
        if (quad != null)
        {
            Destroy(quad);
        }
    }

    void LateUpdate()
    {
        if (!visible)
        {
            Hide();
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            Hide();
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null || !PointerInput.HasDevice())
        {
            Hide();
            return;
        }

        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            Hide();
            return;
        }

        var ray = viewCamera.ScreenPointToRay(PointerInput.Position());
        if (!Physics.Raycast(ray, out var hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask()))
        {
            Hide();
            return;
        }

        EnsureQuad();
        quad.transform.position = hit.point;
        // Aligning with the camera's forward and up keeps the quad parallel to the screen, facing
        // the viewer.
        quad.transform.rotation = Quaternion.LookRotation(viewCamera.transform.forward, viewCamera.transform.up);
        // Max keeps a zero or negative radius from producing a zero or flipped scale.
        quad.transform.localScale = Vector3.one * (2f * Mathf.Max(1e-6f, radius));

        quadMaterial.color = color;
        quad.SetActive(true);
    }

    public void Hide()
    {
        if (quad != null && quad.activeSelf)
        {
            quad.SetActive(false);
        }
    }

    void EnsureQuad()
    {
        if (quad != null)
        {
            return;
        }

        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = objectName;
        quad.transform.SetParent(transform, false);

        // Without its collider, the cursor quad cannot be hit by the next frame's paint raycast.
        var collider = quad.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }

        var r = quad.GetComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        var shader = Shader.Find("Hidden/SMP/CursorOverlay");
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Transparent");
        }

        quadMaterial = new Material(shader);
        quadMaterial.color = color;
        quadMaterial.mainTexture = BuildTexture();
        r.material = quadMaterial;
        quad.SetActive(false);
    }

    Texture2D BuildTexture()
    {
        if (ringTexture != null)
        {
            return ringTexture;
        }

        // Sizes below 32 are raised to 32.
        var size = Mathf.Max(32, textureSize);
        ringTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        ringTexture.wrapMode = TextureWrapMode.Clamp;
        ringTexture.filterMode = FilterMode.Bilinear;
        // Normalising by mid puts the edge midpoints at ±1: size 128 gives mid 63.5.
        var mid = (size - 1) * 0.5f;
        var thick = Mathf.Max(0.01f, ringThicknessFraction);
        var dot = Mathf.Max(0.01f, dotFraction);
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = (x - mid) / mid;
                var dy = (y - mid) / mid;
                var radius = Mathf.Sqrt(dx * dx + dy * dy);

                // This is 1 at radius 0.97 and falls linearly to 0 at 0.92 and 1.02 with the
                // default thickness.
                var ringMask = 1f - Mathf.Clamp01(Mathf.Abs(radius - ringCenterFraction) / thick);
                // Full inside radius dot and fading out over 0.75 of the ring thickness beyond it.
                var dotMask = 1f - Mathf.Clamp01((radius - dot) / (thick * 0.75f));
                var alpha = Mathf.Max(ringMask, dotMask);
                // The smoothstep curve softens both fades.
                alpha = alpha * alpha * (3f - 2f * alpha);
                // Corners outside the unit circle stay transparent.
                if (radius > 1f)
                {
                    alpha = 0f;
                }

                // White pixels let the material colour tint the cursor.
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }

        ringTexture.SetPixels(pixels);
        ringTexture.Apply(false, false);
        return ringTexture;
    }
}
