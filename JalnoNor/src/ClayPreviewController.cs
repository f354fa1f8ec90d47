using System;
using UnityEngine;

/// <summary>
/// Clay preview: shows the model's shape lit in a plain studio, without its paint. The user picks
/// Auto, On or Off; Auto stands aside while a PBR view suspends it. While active the clay owns
/// the environment (ambient light) unless it has yielded it to the PBR studio.
/// </summary>
public class ClayPreviewController : MonoBehaviour
{
    public enum Mode
    {
        Off,
        Auto,
        ForcedOn,
        ForcedOff
    }

    public Mode mode = Mode.Auto;
    public bool active;
    public bool suspendedByPbr;
    public bool environmentYieldedToPbr;
    public bool trueBlack;
    [Range(0f, 1f)] public float aoIntensity = 0.9f;
    [Range(0.01f, 2f)] public float aoRadius = 0.3f;
    [Range(0f, 1f)] public float aoDirectLightingStrength = 0.25f;
    public Color clayAmbient = new Color(0.42f, 0.42f, 0.44f, 1f);

    /// <summary>Raised whenever mode, active state or a setting changes.</summary>
    public event Action OnChanged;
    /// <summary>Raised when the clay yields or reclaims the environment.</summary>
    public event Action OnEnvironmentOwnershipChanged;

    private bool environmentApplied;
    private Color savedAmbient;
    private float savedAmbientIntensity;

    public void SetMode(Mode newMode)
    {
        mode = newMode;
        // Choosing a mode is a fresh decision, so an earlier PBR suspension no longer applies.
        if (newMode != Mode.Auto) suspendedByPbr = false;
        Evaluate();
    }

    /// <summary>A PBR view needs the real materials: Auto clay steps aside until the mode is set again.</summary>
    public void SuspendForPbr()
    {
        if (mode == Mode.Auto) suspendedByPbr = true;
        Evaluate();
    }

    public void Evaluate()
    {
        bool want = mode == Mode.ForcedOn || (mode == Mode.Auto && !suspendedByPbr);
        if (want != active)
        {
            active = want;
            ApplyEnvironment();
        }
        if (OnChanged != null) OnChanged();
    }

    public bool OwnsEnvironment()
    {
        return active && !environmentYieldedToPbr;
    }

    public void YieldEnvironment()
    {
        if (environmentYieldedToPbr) return;
        environmentYieldedToPbr = true;
        ApplyEnvironment();
        if (OnEnvironmentOwnershipChanged != null) OnEnvironmentOwnershipChanged();
    }

    public void ReclaimEnvironment()
    {
        if (!environmentYieldedToPbr) return;
        environmentYieldedToPbr = false;
        ApplyEnvironment();
        if (OnEnvironmentOwnershipChanged != null) OnEnvironmentOwnershipChanged();
    }

    public void SetTrueBlack(bool on)
    {
        trueBlack = on;
        if (environmentApplied) RenderSettings.ambientLight = AmbientColor();
        if (OnChanged != null) OnChanged();
    }

    public void SetAoIntensity(float v)
    {
        aoIntensity = Mathf.Clamp01(v);
        if (OnChanged != null) OnChanged();
    }

    public void SetAoRadius(float v)
    {
        aoRadius = Mathf.Clamp(v, 0.01f, 2f);
        if (OnChanged != null) OnChanged();
    }

    public void SetAoDirectLightingStrength(float v)
    {
        aoDirectLightingStrength = Mathf.Clamp01(v);
        if (OnChanged != null) OnChanged();
    }

    Color AmbientColor()
    {
        return trueBlack ? Color.black : clayAmbient;
    }

    /// <summary>The clay's ambient light is installed while it owns the environment, else the saved one is put back.</summary>
    void ApplyEnvironment()
    {
        bool own = OwnsEnvironment();
        if (own && !environmentApplied)
        {
            savedAmbient = RenderSettings.ambientLight;
            savedAmbientIntensity = RenderSettings.ambientIntensity;
            RenderSettings.ambientLight = AmbientColor();
            RenderSettings.ambientIntensity = 1f;
            environmentApplied = true;
        }
        else if (!own && environmentApplied)
        {
            RenderSettings.ambientLight = savedAmbient;
            RenderSettings.ambientIntensity = savedAmbientIntensity;
            environmentApplied = false;
        }
    }

    /// <summary>
    /// A soft studio: bright overhead, neutral horizon, dark floor, with a gentle key from +X+Z.
    /// </summary>
    public Cubemap BuildStudioCubemap(int size)
    {
        size = Mathf.Clamp(size, 4, 1024);
        Cubemap cube = new Cubemap(size, TextureFormat.RGBAFloat, false);
        Vector3 key = new Vector3(0.6f, 0.5f, 0.6f).normalized;
        for (int face = 0; face < 6; face++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    Vector3 d = FaceDirection((CubemapFace)face, u, v);
                    float sky = Mathf.Lerp(0.08f, 0.9f, Mathf.SmoothStep(0f, 1f, d.y * 0.5f + 0.5f));
                    float k = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(d, key)), 16f) * 2f;
                    float g = sky + k;
                    cube.SetPixel((CubemapFace)face, x, y, new Color(g, g, g * 1.02f, 1f));
                }
            }
        }
        cube.Apply(false);
        return cube;
    }

    static Vector3 FaceDirection(CubemapFace face, float u, float v)
    {
        switch (face)
        {
            case CubemapFace.PositiveX: return new Vector3(1f, -v, -u).normalized;
            case CubemapFace.NegativeX: return new Vector3(-1f, -v, u).normalized;
            case CubemapFace.PositiveY: return new Vector3(u, 1f, v).normalized;
            case CubemapFace.NegativeY: return new Vector3(u, -1f, -v).normalized;
            case CubemapFace.PositiveZ: return new Vector3(u, -v, 1f).normalized;
            default: return new Vector3(-u, -v, -1f).normalized;
        }
    }

    private void OnDestroy()
    {
        environmentYieldedToPbr = true;
        ApplyEnvironment();
    }
}
