using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Renders little preview spheres for material sample proxies. Each sample is a small self-contained soft
/// PBR (diffuse + GGX specular + environment) shaded on the CPU and cached as a tiny texture, so
/// the metallic / roughness / color / opacity differences read at a glance in the Sample Lab window.
/// This is deliberately a nice-enough material preview, not a full material conversion.
/// Textures are transient and are never saved.
/// </summary>
public static class SampleLabSphere
{
    static Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    // Fixed key light and softbox directions.
    static readonly Vector3 KeyDir = new Vector3(-0.45f, 0.60f, 0.66f).normalized;
    static readonly Vector3 BoxDir = new Vector3(0.55f, 0.45f, 0.70f).normalized;

    /// <summary>Returns (and caches) a preview sphere texture for a sample entry.</summary>
    public static Texture2D For(SampleLabEntry e, int size)
    {
        if (e == null) return null;
        // Entries sharing a name share a cache slot, so a changed color, metallic, roughness or
        // opacity under the same name keeps showing the old sphere.
        string key = e.name + "|" + size;
        Texture2D t;
        // A destroyed texture compares equal to null in Unity, so a cached entry that was
        // destroyed is re-rendered rather than returned.
        if (cache.TryGetValue(key, out t) && t != null) return t;
        t = Render(e.color, e.metallic, e.rough, e.opacity, size);
        cache[key] = t;
        return t;
    }

    /// <summary>Icon for the dock button: the "Icons/samplelab" resource if present, otherwise a
    /// rendered gold sphere.</summary>
    public static Texture2D DockIcon()
    {
        var loaded = Resources.Load<Texture2D>("Icons/samplelab");
        if (loaded != null) return loaded;
        string key = "dock";
        Texture2D t;
        if (cache.TryGetValue(key, out t) && t != null) return t;
        t = Render(new Color(1.0f, 0.86f, 0.58f, 1f), 1.0f, 0.25f, 1.0f, 64);
        cache[key] = t;
        return t;
    }

    /// <summary>Software-shade a smooth PBR sphere. srgb = base color; metallic/rough 0..1; opacity 0..1.</summary>
    public static Texture2D Render(Color srgb, float metallic, float rough, float opacity, int size)
    {
        // Sizes outside 8..512 are clamped, so the cached texture can differ in size from the
        // requested one; the key still uses the requested size.
        size = Mathf.Clamp(size, 8, 512);
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Color lin = srgb.linear;
        var albedo = new Vector3(lin.r, lin.g, lin.b);
        float metal = Mathf.Clamp01(metallic);
        // Roughness is floored at 0.03 so the squared terms never reach zero; a2 of zero would
        // make D zero everywhere and remove the highlight.
        float r = Mathf.Clamp(rough, 0.03f, 1.0f);
        float a = r * r;
        float a2 = a * a;
        // Fresnel reflectance at normal incidence: dielectric ~0.04, conductors carry the albedo tint.
        var F0 = Vector3.Lerp(new Vector3(0.04f, 0.04f, 0.04f), albedo, metal);
        var diffCol = albedo * (1f - metal);
        var lightN = new Vector3(0f, 0f, 1f);
        var pix = new Color32[size * size];
        float half = size * 0.5f;
        // One pixel smaller than half so the anti-aliased rim fits inside the texture; at size 64,
        // half is 32 and rad is 31.
        float rad = half - 1f;
        for (int j = 0; j < size; j++)
        {
            for (int i = 0; i < size; i++)
            {
                // Pixel centers mapped to -1..1 across the sphere's radius; for size 64, pixel 0
                // gives (0.5 - 32) / 31, about -1.02.
                float fx = (i + 0.5f - half) / rad;
                float fy = (j + 0.5f - half) / rad;
                float rr = fx * fx + fy * fy;
                // Anti-aliased edge coverage supplies the transparency outside the sphere.
                float cov = Mathf.Clamp01((1f - Mathf.Sqrt(rr)) * rad + 0.5f);
                if (cov <= 0f)
                {
                    pix[j * size + i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                // rr can slightly exceed 1 in the anti-aliased rim; the Min and Max keep the
                // square root real there.
                float fz = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Min(1f, rr)));
                var n = new Vector3(fx, fy, fz).normalized;
                // The view direction is straight on; floored so the visibility and specular
                // denominators never hit zero at the silhouette.
                float nl = Mathf.Max(0.001f, Vector3.Dot(n, lightN));
                var l = KeyDir;
                var hvec = (l + lightN).normalized;
                float nlKey = Mathf.Max(0f, Vector3.Dot(n, l));
                float nh = Mathf.Max(0f, Vector3.Dot(n, hvec));
                float vh = Mathf.Max(0f, Vector3.Dot(lightN, hvec));
                // GGX / Trowbridge-Reitz distribution.
                float dden = nh * nh * (a2 - 1f) + 1f;
                float D = a2 / (Mathf.PI * dden * dden);
                // Smith visibility, Schlick-GGX remapped geometry (UE4).
                float kk = (r + 1f) * (r + 1f) / 8f;
                float G = (nlKey / (nlKey * (1f - kk) + kk)) * (nl / (nl * (1f - kk) + kk));
                // Schlick Fresnel.
                var F = F0 + (Vector3.one - F0) * Mathf.Pow(1f - vh, 5f);
                // Floor keeps the specular term finite where the key light grazes the surface.
                float specDen = Mathf.Max(0.0001f, 4f * nlKey * nl);
                var spec = F * (D * G / specDen);
                var diff = Vector3.Scale(Vector3.one - F, diffCol) / Mathf.PI;
                var directCol = (diff + spec) * (nlKey * 2.6f);
                // Cheap environment: a blurred sky-to-ground gradient plus a softbox blob, both tinted by Fresnel.
                var mirror = Vector3.Reflect(-lightN, n);
                var envRadiance = Env(mirror, r);
                var floorCol = new Vector3(0.32f, 0.33f, 0.36f);
                var envSpec = Vector3.Lerp(envRadiance, floorCol, Mathf.Clamp01(r * 1.2f));
                float fPow = Mathf.Pow(1f - nl, 5f);
                float energy = Mathf.Max(1f - r, 0f); // the mirror lobe tightens as roughness drops
                // Each channel's grazing reflectance is raised to at least its F0, so rough
                // surfaces never get a rim darker than their base reflectance.
                var envF = F0 + (new Vector3(Mathf.Max(energy, F0.x), Mathf.Max(energy, F0.y), Mathf.Max(energy, F0.z)) - F0) * fPow;
                var envDiff = diffCol * (0.28f + 0.22f * Mathf.Clamp01(n.y * 0.5f + 0.5f));
                var hdr = directCol + envDiff + Vector3.Scale(envSpec, envF);
                // Reinhard-ish exposure so the bright softbox lobe blooms instead of clipping flat.
                hdr = new Vector3(hdr.x / (1f + hdr.x), hdr.y / (1f + hdr.y), hdr.z / (1f + hdr.z));
                // After the per-channel x / (1 + x) curve the maximum is just under 1; the 1.25
                // boost can push it over, which the Clamp01 below absorbs.
                hdr *= 1.25f;
                // Opacity drives the sphere's alpha; the Fresnel rim keeps the edge visible.
                float kOut = Mathf.Max(Mathf.Clamp01(opacity), Mathf.Clamp01(fPow + (1f - r) * 0.15f));
                float outA = cov * kOut;
                if (opacity < 0.999f) outA = Mathf.Max(outA, 0.25f * cov); // a faint minimum so a see-through sphere stays visible
                pix[j * size + i] = new Color32(ToByte(Mathf.LinearToGammaSpace(Mathf.Clamp01(hdr.x))),
                    ToByte(Mathf.LinearToGammaSpace(Mathf.Clamp01(hdr.y))),
                    ToByte(Mathf.LinearToGammaSpace(Mathf.Clamp01(hdr.z))),
                    ToByte(outA));
            }
        }
        tex.SetPixels32(pix);
        tex.Apply(false, false);
        return tex;
    }

    static Vector3 Env(Vector3 dir, float rough)
    {
        Vector3 sky;
        if (dir.y < 0f)
            sky = new Vector3(0.060f, 0.060f, 0.070f); // grounded floor bounce
        else
        {
            float t = Mathf.Clamp01(dir.y);
            sky = Vector3.Lerp(new Vector3(0.35f, 0.36f, 0.40f), new Vector3(0.75f, 0.80f, 0.90f), t);
        }
        float dot = Vector3.Dot(dir, BoxDir);
        float center = 0.93f - rough * 0.25f; // rough surfaces blur the softbox into the gradient
        // Rougher surfaces get a lower and wider step window, spreading the softbox over more
        // directions.
        float tt = Mathf.SmoothStep(center - 0.02f - rough * 0.20f, center, dot);
        // The softbox adds up to 4 on top of the sky, well above 1, so the tone curve compresses
        // it into a bright highlight.
        return sky + new Vector3(4f, 4f, 4f) * tt;
    }

    static byte ToByte(float f) { return (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255); }
}
