using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using XDPaint;

/// <summary>The per channel state behind the brush recipe: a mirror of the active ChannelWriteMask, the per channel values, and the cover
///            channel fan out that duplicates a stroke into the part's maps.</summary>
public class PlainStrokeChannels : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// While this is null FanOutChannels returns an empty list and AnyChannelAllocated answers
    /// false.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>The mask this register follows; SyncFromMask reads its write state.</summary>
    public ChannelWriteMask writeMask;

    /// <summary>The PBR paint mode; while it is on, strokes fan out into the cover channels.</summary>
    public PbrPaintMode pbrMode;

    /// <summary>
    /// Each setter writes its value under its key, but LoadPreferences reads back only
    /// KeyColorOnly.
    /// </summary>
    public const string KeyColorOnly = "smp.plainstroke.coloronly";
    public const string KeyRoughness = "smp.plainstroke.roughness";
    public const string KeyMetallic = "smp.plainstroke.metallic";
    public const string KeyAmbientOcclusion = "smp.plainstroke.ao";
    public const string KeyHeight = "smp.plainstroke.height";
    public const string KeyEmissiveStrength = "smp.plainstroke.emissive2";
    public const string KeyNormalStrength = "smp.plainstroke.normalstrength";

    public float normalRelief = 8.0f;

    public bool colorOnly;
    public float roughness = 0.5f;
    public float metallic = 0.0f;
    public float ambientOcclusion = 1.0f;
    public float height = 0.5f;

    /// <summary>
    /// Passed to WearToolPreset.ChannelWriteColor for every channel ColorFor builds.
    /// </summary>
    public bool compensateColorSpace = true;

    /// <summary>The Emissive maps' authored scalar, a 0 to 1 strength the paint colour is scaled by.</summary>
    public float emissiveStrength = 0.0f;

    /// <summary>The decal settings whose target alpha is the Opacity channel's value.</summary>
    public DecalSettings decalSettings;

    /// <summary>The Normal maps' authored scalar, -1 to 1.</summary>
    public float normalStrength = 0.0f;
    /// <summary>Fires when toggle layout driving state changes; hosts repaint.</summary>
    public event Action OnChanged;

    /// <summary>The channels a cover stroke fans into.</summary>
    public static readonly PaintChannel[] CoverChannels = new PaintChannel[]
    {
        PaintChannel.Normal,
        PaintChannel.Metallic,
        PaintChannel.Rough,
        PaintChannel.AO,
        PaintChannel.Height,
        PaintChannel.Emissive,
    };

    /// <summary>
    /// A null engine keeps the current paintEngine. Preferences load before the mask attaches, so
    /// an attached mask's write state overrides the restored colour only flag.
    /// </summary>
    public void Initialize(PaintEngine engine)
    {
        if (engine != null) paintEngine = engine;
        LoadPreferences();
        AttachMask(writeMask);
    }

    /// <summary>Point the register at the mask it must follow: unsubscribe the old mask, subscribe the new one, and mirror its write
    ///          state; null detaches.</summary>
    public void AttachMask(ChannelWriteMask mask)
    {
        // Unsubscribing before reassigning means re-attaching the same mask, as Initialize does,
        // leaves exactly one subscription.
        if (writeMask != null) writeMask.OnChanged -= SyncFromMask;
        writeMask = mask;
        if (writeMask != null) writeMask.OnChanged += SyncFromMask;
        // Runs even on null, where it returns at once and colorOnly keeps its last value.
        SyncFromMask();
    }

    void OnDestroy()
    {
        // Drops the handler so the mask never calls into a destroyed component.
        if (writeMask != null) writeMask.OnChanged -= SyncFromMask;
    }

    /// <summary>Mirror the active ChannelWriteMask's write state into the register: colorOnly is the inverse of "any channel writing".</summary>
    public void SyncFromMask()
    {
        // Without a mask colorOnly is owned by SetColorOnly and is left untouched.
        if (writeMask == null) return;
        bool was = colorOnly;
        colorOnly = !writeMask.AnyChannelWriting();
        // Fires only on an actual flip. The mirrored flag is not written to PlayerPrefs.
        if (colorOnly != was && OnChanged != null) OnChanged();
    }

    /// <summary>
    /// Any values set before this call are overwritten by the defaults.
    /// </summary>
    public void LoadPreferences()
    {
        // Only the colour only flag is read back; the channel values start at their defaults.
        colorOnly = UnityEngine.PlayerPrefs.GetInt(KeyColorOnly, 0) != 0;
        roughness = 0.5f;
        metallic = 0f;
        ambientOcclusion = 1.0f;
        height = 0.5f;
        emissiveStrength = 0.0f;
        normalStrength = 0.0f;

    }

    public void SetColorOnly(bool on)
    {
        // With a mask attached, the mask owns the flag: the register changes only through
        // SyncFromMask, and this method writes no preference on that path.
        if (writeMask != null) { writeMask.SetColorOnly(on); return; }
        if (colorOnly == on) return;
        colorOnly = on;
        UnityEngine.PlayerPrefs.SetInt(KeyColorOnly, colorOnly ? 1 : 0);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the Rough map value.</summary>
    /// <param name="value">Roughness amount.</param>
    public void SetRoughness(float value)
    {
        // Clamped to 0..1. OnChanged fires on every call, even when the value is unchanged.
        roughness = UnityEngine.Mathf.Clamp01(value);
        UnityEngine.PlayerPrefs.SetFloat(KeyRoughness, roughness);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the Metallic map value.</summary>
    /// <param name="value">Metallic amount.</param>
    public void SetMetallic(float value)
    {
        metallic = UnityEngine.Mathf.Clamp01(value);
        UnityEngine.PlayerPrefs.SetFloat(KeyMetallic, metallic);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the AO map value.</summary>
    /// <param name="value">AO amount.</param>
    public void SetAmbientOcclusion(float value)
    {
        ambientOcclusion = UnityEngine.Mathf.Clamp01(value);
        UnityEngine.PlayerPrefs.SetFloat(KeyAmbientOcclusion, ambientOcclusion);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the decal settings' target alpha, the Opacity channel's value.</summary>
    public void SetTargetOpacity(float value)
    {
        // Without decal settings the request is dropped, and ValueFor then reports Opacity as 1.
        if (decalSettings == null) return;
        float clamped = UnityEngine.Mathf.Clamp01(value);
        // Skips the event when the clamped value already matches. Opacity is not stored in
        // PlayerPrefs.
        if (UnityEngine.Mathf.Approximately(decalSettings.targetAlpha, clamped)) return;
        decalSettings.targetAlpha = clamped;
        Fire();
    }

    /// <summary>Fires when toggle layout driving state changes; hosts repaint.</summary>
    public void Fire()
    {
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the Height map value.</summary>
    /// <param name="value">Height amount.</param>
    public void SetHeight(float value)
    {
        height = UnityEngine.Mathf.Clamp01(value);
        UnityEngine.PlayerPrefs.SetFloat(KeyHeight, height);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the Emissive channel's strength.</summary>
    /// <param name="value">Emission strength, 0 to 1.</param>
    public void SetEmissiveStrength(float value)
    {
        emissiveStrength = UnityEngine.Mathf.Clamp01(value);
        UnityEngine.PlayerPrefs.SetFloat(KeyEmissiveStrength, emissiveStrength);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>Sets the authored Normal amount, clamped to -1 to 1.</summary>
    /// <param name="value">Normal amount.</param>
    public void SetNormalStrength(float value)
    {
        normalStrength = UnityEngine.Mathf.Clamp(value, -1.0f, 1.0f);
        UnityEngine.PlayerPrefs.SetFloat(KeyNormalStrength, normalStrength);
        if (OnChanged != null) OnChanged();
    }

    /// <summary>True while the authored Normal amount is not zero.</summary>
    public bool NormalCarves()
    {
        // Anything within 0.0005 of zero counts as zero, so 0.0004 does not carve.
        return UnityEngine.Mathf.Abs(normalStrength) > 0.0005f;
    }

    /// <summary>Clears and refills a caller owned list with the cover channels a stroke fans into. Returns the list for inline use.</summary>
    public List<PaintChannel> FanOutChannels(PaintManager albedoPm, List<PaintChannel> into)
    {
        // A null list gets a fresh one, so the return value must be used in that case.
        if (into == null) into = new List<PaintChannel>();
        into.Clear();
        if (colorOnly || paintEngine == null || albedoPm == null) return into;
        // Sky surfaces never receive cover channels, whatever the mode or mask.
        if (SkySurfacePart.IsSkySurface(albedoPm)) return into;
        bool stroking = pbrMode != null && pbrMode.on;
        bool albedoSuppressed = writeMask != null && writeMask.AlbedoSuppressed();
        // Fans out only when PBR mode is on, the mask suppresses albedo, or this part has at least
        // one cover map.
        if (!stroking && !albedoSuppressed && !PartCarriesPbr(albedoPm)) return into;
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            PaintChannel ch = CoverChannels[i];
            if (writeMask != null && !writeMask.IsWriting(ch)) continue;
            // With no mask Emissive is left out, so emission is written only when a mask arms it.
            // Output order follows CoverChannels.
            if (ch == PaintChannel.Emissive && writeMask == null) continue;
            into.Add(ch);
        }
        return into;
    }

    /// <summary>True if the part behind a paint manager was allocated cover channel maps.</summary>
    public bool PartCarriesPbr(PaintManager albedoPm)
    {
        if (paintEngine == null || albedoPm == null) return false;
        for (int i = 0; i < CoverChannels.Length; i++)
            if (paintEngine.ChannelManagerFor(albedoPm, CoverChannels[i]) != null) return true;
        return false;
    }

    /// <summary>True if any cover channel a stroke could fan into is armed.</summary>
    public bool AnyChannelLit()
    {
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            // With no mask the first non-Emissive entry answers true, so the result is then always
            // true.
            if (writeMask == null) { if (CoverChannels[i] != PaintChannel.Emissive) return true; continue; }
            if (writeMask.IsWriting(CoverChannels[i])) return true;
        }
        return false;
    }

    /// <summary>True if any cover channel the mask writes has a channel map.</summary>
    public bool AnyChannelAllocated()
    {
        if (colorOnly || paintEngine == null) return false;
        for (int i = 0; i < CoverChannels.Length; i++)
        {
            if (writeMask != null && !writeMask.IsWriting(CoverChannels[i])) continue;
            // Same Emissive exclusion as FanOutChannels, so the two agree on which channels count.
            if (writeMask == null && CoverChannels[i] == PaintChannel.Emissive) continue;
            if (HasAny(CoverChannels[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Predicts a fan out without a specific part: no sky check, and maps on any part count through
    /// HasAny. Albedo suppression alone answers true even when paintEngine is null.
    /// </summary>
    public bool WillFanOut()
    {
        if (colorOnly) return false;
        if (pbrMode != null && pbrMode.on && AnyChannelLit()) return true;
        if (writeMask != null && writeMask.AlbedoSuppressed()) return true;
        return AnyChannelAllocated();
    }

    /// <summary>
    /// Requires paintEngine; AnyChannelAllocated checks it first. Null entries in the list are
    /// skipped.
    /// </summary>
    bool HasAny(PaintChannel ch)
    {
        List<PaintManager> managers = paintEngine.ChannelManagers(ch);
        if (managers == null) return false;
        for (int i = 0; i < managers.Count; i++)
            if (managers[i] != null) return true;
        return false;
    }

    /// <summary>The tool-color fill a channel's stroke rect writes: Normal its flat tangent code, Emissive the brush colour scaled by the strength, scalar channels their value as gray; plus the part's color space compensation.</summary>
    public UnityEngine.Color ColorFor(PaintChannel ch)
    {
        // Normal always writes the flat (0.5, 0.5, 1) code; normalStrength does not enter this
        // fill.
        if (ch == PaintChannel.Normal) return WearToolPreset.ChannelWriteColor(0.5f, 0.5f, 1f, compensateColorSpace);
        if (ch == PaintChannel.Emissive)
        {
            // With no engine the tint is white. Example: brush (1, 0.2, 0) at strength 0.5 writes
            // (0.5, 0.1, 0) before compensation.
            var tint = paintEngine != null ? paintEngine.brushColor : UnityEngine.Color.white;
            return WearToolPreset.ChannelWriteColor(tint.r * emissiveStrength, tint.g * emissiveStrength, tint.b * emissiveStrength, compensateColorSpace);
        }
        // Every channel not named here falls through to roughness.
        float value = ch == PaintChannel.Metallic ? metallic
                    : ch == PaintChannel.AO ? ambientOcclusion
                    : ch == PaintChannel.Height ? height
                    : roughness;
        return WearToolPreset.ChannelWriteColor(value, value, value, compensateColorSpace);
    }

    /// <summary>The channel's scalar.</summary>
    public float ValueFor(PaintChannel ch)
    {
        // Opacity is clamped to 0..1 and reads 1 without decal settings; Albedo and any unlisted
        // channel read 0.
        return ch == PaintChannel.Metallic ? metallic
             : ch == PaintChannel.Rough ? roughness
             : ch == PaintChannel.AO ? ambientOcclusion
             : ch == PaintChannel.Height ? height
             : ch == PaintChannel.Normal ? normalStrength
             : ch == PaintChannel.Emissive ? emissiveStrength
             : ch == PaintChannel.Opacity ? (decalSettings != null ? UnityEngine.Mathf.Clamp01(decalSettings.targetAlpha) : 1f)
             : 0f;
    }

    /// <summary>Only Normal spans negative values.</summary>
    public static float MinFor(PaintChannel ch)
    {
        return ch == PaintChannel.Normal ? -1f : 0f;
    }

    /// <summary>
    /// Together with MinFor this gives -1..1 for Normal and 0..1 for every other channel.
    /// </summary>
    public static float MaxFor(PaintChannel ch)
    {
        return 1f;
    }

    /// <summary>The default value: Height the flat plane, AO and Opacity full, otherwise zero.</summary>
    public static float DefaultFor(PaintChannel ch)
    {
        return ch == PaintChannel.Height ? 0.5f : ch == PaintChannel.AO ? 1f : ch == PaintChannel.Opacity ? 1f : 0f;
    }

    /// <summary>
    /// Each channel goes through its own setter, so clamping, persistence and events apply. Albedo
    /// and unlisted channels are ignored.
    /// </summary>
    public void SetValueFor(PaintChannel ch, float value)
    {
        if (ch == PaintChannel.Metallic) SetMetallic(value);
        else if (ch == PaintChannel.Rough) SetRoughness(value);
        else if (ch == PaintChannel.AO) SetAmbientOcclusion(value);
        else if (ch == PaintChannel.Height) SetHeight(value);
        else if (ch == PaintChannel.Normal) SetNormalStrength(value);
        else if (ch == PaintChannel.Emissive) SetEmissiveStrength(value);
        else if (ch == PaintChannel.Opacity) SetTargetOpacity(value);
    }

    /// <summary>True for every channel but Albedo, whose input is the color picker.</summary>
    public static bool HasScalar(PaintChannel ch)
    {
        return ch != PaintChannel.Albedo;
    }
}

/// <summary>A procedural studio environment map, generated on first use and cached: a sky gradient (zenith, horizon band, floor)
///          plus a few soft rectangular softbox panels. Generation is pure math over the cube faces.
///          The palette and panel layout are inspector fields.</summary>
public class StudioCubemapBuilder : UnityEngine.MonoBehaviour
{
    /// <summary>Zenith color of the sky.</summary>
    public UnityEngine.Color skyTop = new UnityEngine.Color(1.00f, 0.98f, 0.95f);

    /// <summary>Horizon band color: where the sky fades into the floor.</summary>
    public UnityEngine.Color skyHorizon = new UnityEngine.Color(0.60f, 0.60f, 0.62f);

    /// <summary>Nadir color: the floor.</summary>
    public UnityEngine.Color skyFloor = new UnityEngine.Color(0.20f, 0.20f, 0.23f);

    /// <summary>Overall gain on the procedural sky.</summary>
    public float skyGain = 0.5f;

    /// <summary>Master switch for the softboxes: off yields an even studio sky with no bright panels.</summary>
    public bool softboxesEnabled = true;

    /// <summary>Gain applied on top of each panel's intensity.</summary>
    public float softboxGain = 1f;

    /// <summary>Center directions (world space, need not be normalized) of the bright softbox panels.</summary>
    public UnityEngine.Vector3[] softboxDirections = new UnityEngine.Vector3[]
    {
        new UnityEngine.Vector3(-0.55f, 0.70f, 0.45f),
        new UnityEngine.Vector3( 0.80f, 0.10f, 0.35f),
        new UnityEngine.Vector3( 0.15f, 0.55f, -0.85f),
    };

    /// <summary>Panel half extents in degrees of arc along local right and up (radiance decays across the smoothstep band below).</summary>
    public float[] softboxHalfWidths  = { 9f, 11f, 14f };
    /// <summary>
    /// These arrays pair with softboxDirections by index; a missing entry falls back to 25, 18, 7
    /// degrees and intensity 3 in Radiance.
    /// </summary>
    public float[] softboxHalfHeights = { 6f, 7f,  2.5f };
    /// <summary>Outer band (degrees) over which each panel's radiance falls to zero.</summary>
    public float[] softboxSoftness    = { 2.5f, 3f, 1.5f };
    /// <summary>Per panel radiance multiplier.</summary>
    public float[] softboxIntensities = { 20f, 8f, 14f };
    /// <summary>Per panel tint.</summary>
    public UnityEngine.Color[] softboxColors =
    {
        new UnityEngine.Color(1.0f, 0.97f, 0.92f),
        new UnityEngine.Color(0.92f, 0.95f, 1.0f),
        new UnityEngine.Color(1.0f, 1.0f, 1.0f),
    };

    /// <summary>Cube face resolution, rounded to the closest power of two and clamped to 8..512.</summary>
    public int size = 256;

    /// <summary>Log each build.</summary>
    public bool logBuilds = false;

    /// <summary>
    /// Owned here: destroyed on Rebuild and in OnDestroy.
    /// </summary>
    private UnityEngine.Cubemap cached;
    private int cachedSize;

    /// <summary>Returns the cached studio cubemap, building it on first call (and after a size change).</summary>
    public UnityEngine.Cubemap GetCubemap()
    {
        // The cache is keyed only on the clamped size: colour, gain or panel edits need an
        // explicit Rebuild, and a size that rounds to the same power of two reuses the cube.
        if (cached != null && cachedSize == ClampedSize()) return cached;
        return Rebuild();
    }

    /// <summary>Generates the six faces. Always overwrites.</summary>
    public UnityEngine.Cubemap Rebuild()
    {
        if (cached != null)
        {
            // Any caller still holding the previous cubemap loses it once this destroy takes
            // effect.
            UnityEngine.Object.Destroy(cached);
            cached = null;
        }
        int s = ClampedSize();
        cachedSize = s;
        // RGBAHalf: the bright panels go well above 1, which an 8 bit cube would clip.
        cached = new UnityEngine.Cubemap(s, UnityEngine.TextureFormat.RGBAHalf, true);
        // Mipmaps were requested above, so trilinear filtering blends between the mip levels Apply
        // builds.
        cached.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        cached.filterMode = UnityEngine.FilterMode.Trilinear;
        var order = new[]
        {
            UnityEngine.CubemapFace.PositiveX, UnityEngine.CubemapFace.NegativeX,
            UnityEngine.CubemapFace.PositiveY, UnityEngine.CubemapFace.NegativeY,
            UnityEngine.CubemapFace.PositiveZ, UnityEngine.CubemapFace.NegativeZ,
        };
        // One buffer serves all six faces, since SetPixels copies it into the face.
        var pixels = new UnityEngine.Color[s * s];
        for (int f = 0; f < order.Length; f++)
        {
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Samples pixel centres. At s = 256, x = 0 gives u = -0.99609 and x = 255
                    // gives 0.99609, so the edges never reach exactly ±1.
                    float u = ((x + 0.5f) / s) * 2f - 1f;
                    float v = ((y + 0.5f) / s) * 2f - 1f;
                    // SkyRadiance reads dir.y directly, so the direction must be unit length.
                    UnityEngine.Vector3 dir = DirForFace(order[f], u, v).normalized;
                    pixels[y * s + x] = Radiance(dir);
                }
            }
            // Per face SetPixels plus one Apply.
            cached.SetPixels(pixels, order[f]);
        }
        // With default arguments this recomputes the mip chain and uploads all faces once.
        cached.Apply();
        if (logBuilds) UnityEngine.Debug.Log("[StudioCubemapBuilder] built " + s + " cube, softboxes=" + (softboxesEnabled ? "on" : "off") + ".");
        return cached;
    }

    private int ClampedSize()
    {
        // Examples: 300 becomes 256, 400 becomes 512, 1000 rounds to 1024 and clamps to 512, 5
        // rounds to 4 and clamps to 8.
        int s = UnityEngine.Mathf.ClosestPowerOfTwo(size);
        return UnityEngine.Mathf.Clamp(s, 8, 512);
    }

    void OnDestroy()
    {
        if (cached != null) UnityEngine.Object.Destroy(cached);
        cached = null;
    }

    /// <summary>Radiance for a world space direction: vertical gradient with the soft horizon band, plus the panels.</summary>
    public UnityEngine.Color Radiance(UnityEngine.Vector3 dir)
    {
        // The sky is decoded to linear before the gain. A negative gain is treated as 0.
        UnityEngine.Color rad = ToLinear(SkyRadiance(dir)) * UnityEngine.Mathf.Max(0f, skyGain);

        if (softboxesEnabled && softboxDirections != null)
        {
            // A negative softbox gain is treated as 0.
            float gain = UnityEngine.Mathf.Max(0f, softboxGain);
            for (int i = 0; i < softboxDirections.Length; i++)
            {
                float w = StudioSoftboxMath.PanelWeight(dir, softboxDirections[i],
                    ArrayFloat(softboxHalfWidths, i, 25f), ArrayFloat(softboxHalfHeights, i, 18f), ArrayFloat(softboxSoftness, i, 7f));
                if (w <= 0f) continue;
                float intensity = ArrayFloat(softboxIntensities, i, 3f);
                UnityEngine.Color col = (softboxColors != null && i < softboxColors.Length) ? ToLinear(softboxColors[i]) : UnityEngine.Color.white;
                // Additive and unclamped: inside a panel with intensity 20 and gain 1 the tint is
                // scaled twentyfold.
                rad += col * (w * intensity * gain);
            }
        }

        // Color addition also sums alpha, so it is reset after the panels are added.
        rad.a = 1f;
        return rad;
    }

    /// <summary>The procedural sky: zenith, horizon band, floor below.</summary>
    private UnityEngine.Color SkyRadiance(UnityEngine.Vector3 dir)
    {
        float up = UnityEngine.Mathf.Clamp(dir.y, -1f, 1f);
        // Worked values: y = 0.5 sits midway between horizon and zenith, y = 0.25 only 0.156 of
        // the way, because of the smoothstep.
        if (up >= 0f)
        {
            float t = UnityEngine.Mathf.SmoothStep(0f, 1f, up);
            return UnityEngine.Color.Lerp(skyHorizon, skyTop, t);
        }
        else
        {
            float t = UnityEngine.Mathf.SmoothStep(0f, 1f, -up);
            return UnityEngine.Color.Lerp(skyHorizon, skyFloor, t);
        }
    }

    // Colors are authored in sRGB; they are decoded only under a linear color space.
    private static UnityEngine.Color ToLinear(UnityEngine.Color c)
    {
        return UnityEngine.QualitySettings.activeColorSpace == UnityEngine.ColorSpace.Linear ? c.linear : c;
    }
    /// <summary>
    /// A null array or a missing index yields the fallback.
    /// </summary>
    private static float ArrayFloat(float[] a, int i, float fallback) => a == null || i >= a.Length ? fallback : a[i];

    /// <summary>Map a cube face and a normalized (u, v) in [-1, 1] to a world space direction (standard cubemap convention).</summary>
    public static UnityEngine.Vector3 DirForFace(UnityEngine.CubemapFace face, float u, float v)
    {
        switch (face)
        {
            case UnityEngine.CubemapFace.PositiveX: return new UnityEngine.Vector3( 1f, -v, -u);
            case UnityEngine.CubemapFace.NegativeX: return new UnityEngine.Vector3(-1f, -v,  u);
            case UnityEngine.CubemapFace.PositiveY: return new UnityEngine.Vector3( u,  1f,  v);
            case UnityEngine.CubemapFace.NegativeY: return new UnityEngine.Vector3( u, -1f, -v);
            case UnityEngine.CubemapFace.PositiveZ: return new UnityEngine.Vector3( u, -v,  1f);
            // NegativeZ and any other face value land here.
            default:                                return new UnityEngine.Vector3(-u, -v, -1f);
        }
    }
}

/// <summary>Pure soft panel math for the cube.</summary>
public static class StudioSoftboxMath
{
    /// <summary>Soft weight of a rectangular panel defined by (direction, half extent in degrees each local axis, softness band): 1 inside the half extents, easing to 0 over the softness band outside.</summary>
    public static float PanelWeight(UnityEngine.Vector3 dir, UnityEngine.Vector3 center, float halfWidthDeg, float halfHeightDeg, float softnessDeg)
    {
        // A zero length centre direction defines no panel.
        if (center.sqrMagnitude < 1e-8f) return 0f;
        UnityEngine.Vector3 c = center.normalized;
        UnityEngine.Vector3 d = dir.normalized;
        if (UnityEngine.Vector3.Dot(d, c) <= 0f) return 0f;  // back hemisphere of the panel: nothing

        // Build a tangent frame around the center axis.
        UnityEngine.Vector3 right = UnityEngine.Vector3.Normalize(UnityEngine.Vector3.Cross(
            UnityEngine.Mathf.Abs(c.y) > 0.95f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up, c));
        // The helper axis is world up unless the centre lies within about 18° of vertical (|c.y| >
        // 0.95), where a cross with up would collapse toward zero length.
        UnityEngine.Vector3 up = UnityEngine.Vector3.Cross(c, right);
        // Angular offsets come from the projections onto right and up. Example: a direction 10° to
        // the right gives a dot of sin 10° = 0.1736 and angX = 10. The clamp keeps Asin inside its
        // domain against float drift.
        float angX = UnityEngine.Mathf.Asin(UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(d, right), -1f, 1f)) * UnityEngine.Mathf.Rad2Deg;
        float angY = UnityEngine.Mathf.Asin(UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(d, up), -1f, 1f)) * UnityEngine.Mathf.Rad2Deg;

        // Softness has a floor of 0.01° so EdgeFalloff never divides by zero.
        float soft = UnityEngine.Mathf.Max(0.01f, softnessDeg);
        float wx = EdgeFalloff(UnityEngine.Mathf.Abs(angX), UnityEngine.Mathf.Max(0f, halfWidthDeg), soft);
        // The product would be 0 anyway, so the height falloff is skipped.
        if (wx <= 0f) return 0f;
        float wy = EdgeFalloff(UnityEngine.Mathf.Abs(angY), UnityEngine.Mathf.Max(0f, halfHeightDeg), soft);
        return wx * wy;
    }

    /// <summary>
    /// Example: half 9, softness 2.5, angle 10.25 gives (1.25 / 2.5) = 0.5 through the smoothstep
    /// and a weight of 0.5.
    /// </summary>
    private static float EdgeFalloff(float angle, float half, float softness)
    {
        if (angle <= half) return 1f;
        if (angle >= half + softness) return 0f;
        return 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, (angle - half) / softness);
    }
}
