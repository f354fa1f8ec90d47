/*
 * Draws a blurred glass pass over every model that the opacity controller reports as transparent,
 * using the main camera and the paint engine's meshes. Each LateUpdate it sets the main camera to
 * need URP's opaque colour texture, loads its material once, writes the blur, haze and bend
 * settings onto that material, then submits one extra mesh draw per visible transparent object.
 * Each draw gets a per-object property block that copies that object's roughness and normal
 * inputs. The camera's earlier colour option is stored and put back when blur is turned off, when
 * the camera changes or when the component is destroyed.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using XDPaint;

public class GlassBlurShell : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelOpacityController modelOpacity;

    public bool blurOn;
    public float amount = 0.5f;
    public bool followRough = true;
    public float haze = 0.3f;
    public Color hazeColor = new Color(0.62f, 0.7f, 0.76f, 1f);
    public float bend = 0.5f;

    /// <summary>
    /// Number of meshes submitted in the latest LateUpdate; it is reset before any early return, so
    /// it reads 0 whenever nothing was drawn.
    /// </summary>
    public int drawnLastFrame;
    /// <summary>
    /// True while forcedCam has had its colour option overridden and savedColorOption holds the
    /// value to put back.
    /// </summary>
    public bool cameraOpaqueForced;
    public string lastProblem = "";

    /// <summary>
    /// One property block per paint-manager index, kept across frames so that no new block is
    /// allocated each frame.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, MaterialPropertyBlock> blocks =
        new System.Collections.Generic.Dictionary<int, MaterialPropertyBlock>();
    private Material mat;
    private Camera forcedCam;
    /// <summary>
    /// The camera's requiresColorOption from before the override, restored by ReleaseCamera.
    /// </summary>
    private UnityEngine.Rendering.Universal.CameraOverrideOption savedColorOption;

    private static readonly int RoughTexId = Shader.PropertyToID("_RoughTex");
    private static readonly int BumpTexId = Shader.PropertyToID("_BumpMapTex");
    private static readonly int RoughBaseId = Shader.PropertyToID("_RoughBase");
    private static readonly int HasRoughId = Shader.PropertyToID("_HasRough");
    private static readonly int HasNormalId = Shader.PropertyToID("_HasNormal");
    private static readonly int NormalScaleId = Shader.PropertyToID("_NormalScale");
    private static readonly int CullId = Shader.PropertyToID("_Cull");
    private static readonly int BlurPxId = Shader.PropertyToID("_BlurPx");
    private static readonly int FollowId = Shader.PropertyToID("_FollowRough");
    private static readonly int HazeId = Shader.PropertyToID("_Haze");
    private static readonly int HazeColorId = Shader.PropertyToID("_HazeColor");
    private static readonly int BendId = Shader.PropertyToID("_Bend");

    // ---------------- PREFS ----------------

    public void LoadPrefs()
    {
        // The fallback values are the same as the field initialisers, so a first run with no saved
        // prefs behaves like a fresh component.
        blurOn = UserPreferences.GetGlassBool("blurOn", false);
        amount = UserPreferences.GetGlassFloat("blurAmount", 0.5f);
        followRough = UserPreferences.GetGlassBool("blurFollowRough", true);
        haze = UserPreferences.GetGlassFloat("blurHaze", 0.3f);
        bend = UserPreferences.GetGlassFloat("blurBend", 0.5f);
    }

    public void SavePrefs()
    {
        UserPreferences.SaveGlassBool("blurOn", blurOn);
        UserPreferences.SaveGlassFloat("blurAmount", amount);
        UserPreferences.SaveGlassBool("blurFollowRough", followRough);
        UserPreferences.SaveGlassFloat("blurHaze", haze);
        UserPreferences.SaveGlassFloat("blurBend", bend);
    }

    public void SetOn(bool on)
    {
        blurOn = on;
        // Turning blur off hands the camera's colour option back at once; turning it on waits for
        // the next LateUpdate to force it.
        if (!on) ReleaseCamera();
    }

    public bool EnsureMaterial()
    {
        // The material is built once and reused; OnDestroy destroys it.
        if (mat != null) return true;
        Shader s = Shader.Find("Hidden/SMP/GlassBlurShell");
        // Shader.Find is tried first, with a load from a Resources folder as a fallback.
        if (s == null) s = Resources.Load<Shader>("Shaders/GlassBlurShell");
        if (s == null)
        {
            lastProblem = "Shader Hidden/SMP/GlassBlurShell not found";
            Debug.LogError("[GlassBlurShell] " + lastProblem);
            return false;
        }
        // HideAndDontSave keeps the runtime material out of the hierarchy and out of saved scenes.
        mat = new Material(s) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 2990 };
        return true;
    }

    public int TransparentCount()
    {
        if (modelOpacity == null) return 0;
        var t = modelOpacity.TransparentIndices();
        return t == null ? 0 : t.Count;
    }

    // ---------------- DRAW ----------------

    void LateUpdate()
    {
        drawnLastFrame = 0;
        if (!blurOn || paintEngine == null || modelOpacity == null) return;

        var transparent = modelOpacity.TransparentIndices();
        if (transparent == null || transparent.Count == 0) return;

        Camera cam = Camera.main;
        if (cam == null) return;

        // The camera is forced before the material check, so its opaque texture is requested even
        // in a frame where the shader turns out to be missing.
        ForceOpaqueTexture(cam);
        if (!EnsureMaterial()) return;

        // Blur radius in pixels, scaled to the camera height relative to 1080p.
        float radius = Mathf.Clamp01(amount) * 24f * (cam.pixelHeight / 1080f);
        // Worked radius: amount 0.5 on a 1440 px tall camera gives 0.5 * 24 * 1.333 = 16 px, and
        // the same amount at 1080 px gives 12 px.
        mat.SetFloat(BlurPxId, radius);
        // The shader takes the toggle as a float, 1 or 0.
        mat.SetFloat(FollowId, followRough ? 1f : 0f);
        mat.SetFloat(HazeId, Mathf.Clamp01(haze));
        mat.SetColor(HazeColorId, hazeColor);
        mat.SetFloat(BendId, Mathf.Clamp01(bend));

        for (int t = 0; t < transparent.Count; t++)
        {
            int i = transparent[t];
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null) continue;
            Renderer rend = pm.ObjectForPainting.GetComponent<Renderer>();
            // Disabled renderers and inactive objects are skipped, so the blur shell disappears
            // together with the model.
            if (rend == null || !rend.enabled || !rend.gameObject.activeInHierarchy) continue;

            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            // A submesh index outside the mesh is clamped into range for the draw; for example,
            // SubMesh -1 draws submesh 0.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

            Material[] mats = rend.sharedMaterials;
            // The source material is looked up with the unclamped SubMesh, so an index outside the
            // material array yields null, and FillBlock then uses its fallbacks.
            Material src = (pm.SubMesh >= 0 && pm.SubMesh < mats.Length) ? mats[pm.SubMesh] : null;

            MaterialPropertyBlock mpb;
            if (!blocks.TryGetValue(i, out mpb) || mpb == null)
            {
                mpb = new MaterialPropertyBlock();
                blocks[i] = mpb;
            }
            FillBlock(mpb, src);

            // The draw keeps the object's layer and world bounds for culling, and casts and
            // receives no shadows.
            var rp = new RenderParams(mat)
            {
                matProps = mpb,
                camera = cam,
                layer = rend.gameObject.layer,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
                worldBounds = rend.bounds,
            };
            // Graphics.RenderMesh submits the draw for the current frame only, so it has to be
            // repeated every LateUpdate to stay visible.
            Graphics.RenderMesh(ref rp, mesh, sub, pm.ObjectForPainting.transform.localToWorldMatrix);
            drawnLastFrame++;
        }
    }

    // ---------------- HELPERS ----------------

    // Copy the source material's roughness and normal inputs (or fallbacks) into the block.
    private static void FillBlock(MaterialPropertyBlock mpb, Material src)
    {
        Texture rough = null, bump = null;
        // These are the fallbacks for a null source or a missing property: roughness 0.5, no
        // roughness or normal map, normal scale 1, cull 2 (Unity's CullMode.Back).
        float rb = 0.5f, hr = 0f, hn = 0f, ns = 1f, cull = 2f;
        if (src != null)
        {
            if (src.HasProperty(RoughTexId)) rough = src.GetTexture(RoughTexId);
            if (src.HasProperty(BumpTexId)) bump = src.GetTexture(BumpTexId);
            if (src.HasProperty(RoughBaseId)) rb = src.GetFloat(RoughBaseId);
            else if (src.HasProperty("_Smoothness")) rb = 1f - src.GetFloat("_Smoothness");
            if (src.HasProperty(HasRoughId)) hr = src.GetFloat(HasRoughId);
            if (src.HasProperty(HasNormalId)) hn = src.GetFloat(HasNormalId);
            if (src.HasProperty(NormalScaleId)) ns = src.GetFloat(NormalScaleId);
            if (src.HasProperty(CullId)) cull = src.GetFloat(CullId);
        }
        // A "has map" flag that the material sets is cleared when the texture itself is null, so
        // the shader never samples a placeholder as real data.
        if (rough == null) hr = 0f;
        if (bump == null) hn = 0f;

        // The built-in black and flat-normal textures fill any empty slot, so every block always
        // has both textures bound.
        mpb.SetTexture(RoughTexId, rough != null ? rough : Texture2D.blackTexture);
        mpb.SetTexture(BumpTexId, bump != null ? bump : Texture2D.normalTexture);
        mpb.SetFloat(RoughBaseId, rb);
        mpb.SetFloat(HasRoughId, hr);
        mpb.SetFloat(HasNormalId, hn);
        mpb.SetFloat(NormalScaleId, ns);
        mpb.SetFloat(CullId, cull);
    }

    private void ForceOpaqueTexture(Camera cam)
    {
        // This returns at once while the same camera is already forced, so the saved option is
        // captured only one time per camera.
        if (forcedCam == cam && cameraOpaqueForced) return;
        ReleaseCamera();

        var data = cam.GetUniversalAdditionalCameraData();
        // With no URP camera data nothing is overridden and cameraOpaqueForced stays false, so the
        // next frame tries again.
        if (data == null) { lastProblem = "main camera has no URP camera data"; return; }

        savedColorOption = data.requiresColorOption;
        // The On override makes URP produce the camera's opaque colour texture whatever the
        // pipeline asset's default is.
        data.requiresColorOption = UnityEngine.Rendering.Universal.CameraOverrideOption.On;
        forcedCam = cam;
        cameraOpaqueForced = true;
    }

    private void ReleaseCamera()
    {
        if (forcedCam != null && cameraOpaqueForced)
        {
            var data = forcedCam.GetUniversalAdditionalCameraData();
            // The old value is written back only while the camera still has URP data; the fields
            // are reset in either case.
            if (data != null) data.requiresColorOption = savedColorOption;
        }
        forcedCam = null;
        cameraOpaqueForced = false;
    }

    void OnDestroy()
    {
        // The camera override is undone before the material is freed.
        ReleaseCamera();
        if (mat != null) Destroy(mat);
    }
}
