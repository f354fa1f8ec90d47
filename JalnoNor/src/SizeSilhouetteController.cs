using System.Collections;
using UnityEngine;

/// <summary>
/// Free-floating 3D size indicator beside a freshly imported model: the ladder's reference image, hovering a small gap from the model's side,
/// sized to its true real-world height from the import scale ratio and billboarded to face the viewport camera.
/// Once the countdown is armed (or the arm timeout passes) it holds the image for showSeconds, fades, and removes itself.
/// </summary>
public class SizeSilhouetteController : MonoBehaviour {
    public float showSeconds = 5f;
    public float fadeSeconds = 0.5f;
    public float armTimeoutSeconds = 30f;
    public float gapFraction = 0.15f;

    private GameObject quad;
    private Material material;
    private Coroutine lifeRoutine;
    private Camera viewCamera;
    private bool countdownArmed;

    /// <summary>Shows, sizes and animates the silhouette for the model, or does nothing when the height is unusable.</summary>
    public void Show(GameObject model, float modelHeightMeters) {
        // Clears any earlier silhouette, so repeated calls never stack quads or leak materials.
        Hide();
        if (model == null) return;
        SizeReferenceLadder.Entry entry = SizeReferenceLadder.Pick(modelHeightMeters);
        if (entry == null) return;
        Texture2D tex = Resources.Load<Texture2D>("HeightRefImgs/" + entry.imageName);
        if (tex == null) {
            Debug.LogWarning("[SizeSilhouette] Missing image: HeightRefImgs/" + entry.imageName);
            return;
        }
        Renderer[] rs = model.GetComponentsInChildren<Renderer>();
        if (rs.Length == 0) return;
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        float boundsH = b.size.y;
        if (boundsH <= 0f) return;
        // World units per real metre: a model 2 units tall declared as 1 m gives 2, so a 1.83 m
        // human becomes a 3.66-unit quad.
        float scale = boundsH / modelHeightMeters;
        float silH = entry.heightMeters * scale;
        // Width keeps the image's aspect ratio so the picture is not stretched.
        float silW = silH * ((float)tex.width / tex.height);
        Shader sh = Shader.Find("JalnoNor/SizeSilhouette");
        if (sh == null) {
            Debug.LogWarning("[SizeSilhouette] Shader not found.");
            return;
        }
        material = new Material(sh);
        material.mainTexture = tex;
        material.SetFloat("_Alpha", 1f);
        quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "SizeSilhouette";
        Collider col = quad.GetComponent<Collider>();
        // The quad must not catch raycasts aimed at the model.
        if (col != null) Destroy(col);
        // Only the quad's own renderer is restated here; the materials on the model are untouched.
        MeshRenderer siloRenderer = quad.GetComponent<MeshRenderer>();
        siloRenderer.sharedMaterial = material;
        siloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        siloRenderer.receiveShadows = false;
        float gap = boundsH * gapFraction;
        // The quad's centre sits half its height above y = 0, so its base is at world zero and not
        // at the model's lowest point.
        quad.transform.position = new Vector3(b.max.x + gap + silW * 0.5f, silH * 0.5f, b.center.z);
        quad.transform.localScale = new Vector3(silW, silH, 1f);
        viewCamera = Camera.main;
        FaceCamera();
        // Reset so a new Show waits for its own BeginCountdown.
        countdownArmed = false;
        lifeRoutine = StartCoroutine(LifeCycle());
    }

    /// <summary>Tears the silhouette out of the scene immediately.</summary>
    public void Hide() {
        if (lifeRoutine != null) { StopCoroutine(lifeRoutine); lifeRoutine = null; }
        if (quad != null) Destroy(quad);
        // The material was created here, so it is destroyed here; the texture came from Resources
        // and is left alone.
        if (material != null) Destroy(material);
        quad = null;
        material = null;
    }

    /// <summary>Keeps the quad facing the viewport camera on the horizontal plane every frame, so it always reads as a readable flat figure.</summary>
    void LateUpdate() {
        if (quad != null) FaceCamera();
    }

    private void FaceCamera() {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        Vector3 toCam = viewCamera.transform.position - quad.transform.position;
        toCam.y = 0f;
        // Skipped when the camera is almost straight above or below, where the horizontal
        // direction is undefined.
        if (toCam.sqrMagnitude < 1e-4f) return;
        // -Z points back at the camera.
        quad.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
    }

    /// <summary>Starts the silhouette's hold-then-fade timer.</summary>
    public void BeginCountdown() { countdownArmed = true; }

    private IEnumerator LifeCycle() {
        float waited = 0f;
        // Waits for BeginCountdown, but no longer than armTimeoutSeconds, so the silhouette cannot
        // linger forever if nobody arms it.
        while (!countdownArmed && waited < armTimeoutSeconds) { waited += Time.deltaTime; yield return null; }
        yield return new WaitForSeconds(showSeconds);
        float t = 0f;
        // Stops early if Hide already destroyed the material.
        while (t < fadeSeconds && material != null) {
            t += Time.deltaTime;
            material.SetFloat("_Alpha", Mathf.Clamp01(1f - t / fadeSeconds));
            yield return null;
        }
        // Cleared first so Hide does not stop the coroutine that is calling it.
        lifeRoutine = null;
        Hide();
    }
}
