using JalnoNor.PBR;
using UnityEngine;

// Test preview camera for channel rendering. Renders the scene on demand into
// an HDR target, then tonemaps it into an LDR target (three.js-style ACESFilmic
// via a shader, URP ACES via a volume, or a plain clamp) that is drawn on screen
// and can be read back.
public class PbrChannelTestCamera : MonoBehaviour
{
    public int size = 1024;
    public float fieldOfView = 50f;
    public Vector3 eye = new Vector3(0f, 1f, -2f);

    // 0 = three.js ACESFilmic r150, 1 = URP ACES, 2 = none (clamp).
    // Visual display only.
    public int tonemapMode = 0;
    public float exposure = 1f;

    public string lastNote = "not built";

    [Header("Results (auto-filled for export)")]
    public Camera cam;
    public UnityEngine.Rendering.Universal.UniversalAdditionalCameraData camData;
    public Camera screenCamera;
    public RenderTexture hdrTarget;   // HDR render target of the camera
    public RenderTexture ldrTarget;   // tonemapped LDR target (shown and read back)
    public Material tonemapMaterial;  // Hidden/PbrChannelTest/ThreeTonemap instance
    public UnityEngine.Rendering.Volume urpVolume; // ACES override for the URP path

    public void Build()
    {
        var go = new GameObject("PbrChannelTest Camera");
        go.transform.SetParent(transform, false);
        go.transform.position = eye;
        go.transform.LookAt(Vector3.zero, Vector3.up);
        cam = go.AddComponent<Camera>();
        // Render on demand only (RenderNow); the camera never auto-renders.
        cam.enabled = false;
        cam.fieldOfView = fieldOfView;
        cam.nearClipPlane = 0.1f;
        cam.farClipPlane = 1000f;
        cam.clearFlags = CameraClearFlags.Skybox;
        cam.allowHDR = true;
        cam.allowMSAA = false;

        camData = go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        camData.renderPostProcessing = false;
        camData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
        camData.renderShadows = false;
        camData.requiresColorOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
        camData.requiresDepthOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;

        // A half-float linear target keeps values above 1 so tonemapping has real HDR input; the
        // LDR target is sRGB for display and readback.
        hdrTarget = new RenderTexture(size, size, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        hdrTarget.name = "PbrChannelTest HDR";
        hdrTarget.Create();
        ldrTarget = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        ldrTarget.name = "PbrChannelTest LDR";
        ldrTarget.Create();

        Shader tonemapShader = Shader.Find("Hidden/PbrChannelTest/ThreeTonemap");
        if (tonemapShader != null)
            tonemapMaterial = new Material(tonemapShader);
        else
            Debug.LogError("[PbrChannelTest] Hidden/PbrChannelTest/ThreeTonemap shader NOT FOUND");

        var screenGo = new GameObject("PbrChannelTest Screen Camera");
        screenGo.transform.SetParent(transform, false);
        screenCamera = screenGo.AddComponent<Camera>();
        screenCamera.clearFlags = CameraClearFlags.SolidColor;
        screenCamera.backgroundColor = Color.black;
        // Culling mask 0 renders no objects; this camera only clears to black behind the OnGUI
        // overlay at a low depth.
        screenCamera.cullingMask = 0;
        screenCamera.depth = -10f;

        lastNote = "camera fov=" + fieldOfView + " eye=" + eye + " " + size + "x" + size;
    }

    public void RenderNow()
    {
        if (cam == null) return;
        cam.fieldOfView = fieldOfView;

        // The URP path renders straight into the LDR target with post-processing doing ACES, so no
        // blit is used.
        if (tonemapMode == 1)
        {
            EnsureUrpVolume();
            urpVolume.enabled = true;
            camData.renderPostProcessing = true;
            cam.targetTexture = ldrTarget;
            cam.Render();
            urpVolume.enabled = false;
            return;
        }

        // The volume is global at priority 1000, so it must be disabled outside mode 1 or it would
        // tonemap other cameras too.
        if (urpVolume != null) urpVolume.enabled = false;
        camData.renderPostProcessing = false;
        cam.targetTexture = hdrTarget;
        cam.Render();

        // 0 = three.js ACESFilmic; 2 = clamp. Both LDR.
        if (tonemapMaterial != null)
        {
            tonemapMaterial.SetFloat("_Exposure", exposure);
            // Any mode other than 2 (including out-of-range values) uses the ACESFilmic path in
            // the shader.
            tonemapMaterial.SetFloat("_Mode", tonemapMode == 2 ? 2f : 0f);
            Graphics.Blit(hdrTarget, ldrTarget, tonemapMaterial);
        }
    }

    // Reads the LDR target back into a new Texture2D.
    public Texture2D ReadBack()
    {
        var prev = RenderTexture.active;
        RenderTexture.active = ldrTarget;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
        // Reads from RenderTexture.active, so the LDR target must be active here; the previous
        // target is restored afterwards.
        tex.ReadPixels(new Rect(0, 0, size, size), 0, 0, false);
        tex.Apply(false);
        RenderTexture.active = prev;
        return tex;
    }

    public string ModeName()
    {
        if (tonemapMode == 1) return "URP ACES (app)";
        if (tonemapMode == 2) return "none (clamp)";
        return "three r150 ACESFilmic (PBR.ONE)";
    }

    void EnsureUrpVolume()
    {
        if (urpVolume != null) return;
        var go = new GameObject("PbrChannelTest URP Volume");
        go.transform.SetParent(transform, false);
        urpVolume = go.AddComponent<UnityEngine.Rendering.Volume>();
        urpVolume.isGlobal = true;
        urpVolume.priority = 1000f;
        var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
        // Override() sets both the value and its override state.
        profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(true).mode.Override(
            UnityEngine.Rendering.Universal.TonemappingMode.ACES);
        urpVolume.sharedProfile = profile;
    }

    void OnGUI()
    {
        // Drawing only on Repaint avoids issuing the texture draw for layout and input events.
        if (ldrTarget == null || Event.current.type != EventType.Repaint) return;
        float side = Mathf.Min(Screen.width, Screen.height);
        GUI.DrawTexture(new Rect((Screen.width - side) * 0.5f, (Screen.height - side) * 0.5f, side, side), ldrTarget, ScaleMode.StretchToFill, false);
    }

    void OnDestroy()
    {
        if (hdrTarget != null) hdrTarget.Release();
        if (ldrTarget != null) ldrTarget.Release();
    }
}
