/*
 * Copies PBR maps captured at import into the paint engine's channel layers when the engine
 * signals that paint is ready. Start hooks Seed to OnPaintReady. Seed walks each captured map set,
 * finds the albedo PaintManager for its renderer and submesh, turns each readable map into a new
 * texture and hands it to EnsureChannelManager. A per-manager bit mask of written channels is
 * rebuilt on each Seed; it answers SeededMaskFor and ScalarBaseIsCovered. Packed metal-roughness
 * maps come first, and separate maps fill only channels still empty.
 */
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// When painting starts on a model that brought its own PBR maps, writes them into the paint
/// channels as their starting content: metal and roughness (unpacked from a glTF
/// metallic-roughness map, Unity metallic-smoothness map or separate maps, with the file's
/// factors applied), occlusion, normal and emission. Raises OnSeeded when anything was written.
/// </summary>
public class ImportedPbrChannelSeeder : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ImportedPbrMapCapture capture;
    /// <summary>
    /// Replaced in Start by the stored preference; this value is the default when none is stored.
    /// </summary>
    public bool seedEnabled = true;

    /// <summary>How many distinct channels the last seeding wrote.</summary>
    public int lastSeededChannels;

    public event Action OnSeeded;

    /// <summary>
    /// Keyed by each part's albedo manager; values are OR-ed masks of 1 &lt;&lt; PaintChannel.
    /// </summary>
    readonly Dictionary<PaintManager, int> seededMask = new Dictionary<PaintManager, int>();

    void Start()
    {
        seedEnabled = UserPreferences.GetImportPbrMaps(seedEnabled);
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (capture == null) capture = FindObjectOfType<ImportedPbrMapCapture>(true);
        // Seed runs on every OnPaintReady, not only the first.
        if (paintEngine != null) paintEngine.OnPaintReady += Seed;
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintReady -= Seed;
    }

    public void SetSeedEnabled(bool on)
    {
        seedEnabled = on;
        // Changing the setting does not reseed; it takes effect at the next Seed.
        UserPreferences.SaveImportPbrMaps(on);
    }

    /// <summary>Channel bits (1 &lt;&lt; PaintChannel) seeded for this part; 0 when none.</summary>
    public int SeededMaskFor(PaintManager albedoPm)
    {
        int mask;
        return albedoPm != null && seededMask.TryGetValue(albedoPm, out mask) ? mask : 0;
    }

    /// <summary>Whether the part's metal and roughness both came from maps, so the base
    /// material's scalar values are hidden under them.</summary>
    public bool ScalarBaseIsCovered(PaintManager albedoPm)
    {
        // Both bits are needed, so a part with only the metal bit set gives false.
        int bits = (1 << (int)PaintChannel.Metallic) | (1 << (int)PaintChannel.Rough);
        return (SeededMaskFor(albedoPm) & bits) == bits;
    }

    public void Seed()
    {
        // Cleared first so an early return below leaves no masks from an earlier model.
        seededMask.Clear();
        lastSeededChannels = 0;
        if (!seedEnabled || paintEngine == null || capture == null || capture.captured == null) return;
        int channelsSeen = 0;
        foreach (ImportedPbrMapSet s in capture.captured)
        {
            PaintManager pm = FindAlbedoPm(s);
            // Parts with no matching manager, or where painting is blocked, are skipped.
            if (pm == null || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            int mask = 0;
            bool gltf = s.layout == PbrMapLayout.Gltf;
            Texture2D packed = Readable(s.metallicRoughnessMap);
            if (packed != null)
            {
                // glTF packs metal in B and roughness in G. The other layout keeps metal in R and
                // smoothness in A, which is inverted into roughness with factor 1.
                mask |= Write(pm, PaintChannel.Metallic, Channel(packed, gltf ? 2 : 0, false, s.metallicFactor));
                mask |= Write(pm, PaintChannel.Rough, gltf ? Channel(packed, 1, false, s.roughnessFactor) : Channel(packed, 3, true, 1f));
            }
            Texture2D metal = Readable(s.metallicMap);
            // Used only when the packed map has not already filled metal; roughness below follows
            // the same rule.
            if (metal != null && (mask & (1 << (int)PaintChannel.Metallic)) == 0)
                mask |= Write(pm, PaintChannel.Metallic, Channel(metal, 0, false, s.metallicFactor));
            Texture2D rough = Readable(s.roughnessMap);
            if (rough != null && (mask & (1 << (int)PaintChannel.Rough)) == 0)
                mask |= Write(pm, PaintChannel.Rough, Channel(rough, 0, s.roughnessMapIsGloss, s.roughnessFactor));
            Texture2D ao = Readable(s.occlusionMap);
            // glTF occlusion is read from R; other layouts read it from G.
            if (ao != null) mask |= Write(pm, PaintChannel.AO, Channel(ao, gltf ? 0 : 1, false, 1f));
            Texture2D normal = Readable(s.normalMap);
            // Normal and emissive keep all four channels through Copy.
            if (normal != null) mask |= Write(pm, PaintChannel.Normal, Copy(normal));
            Texture2D emissive = Readable(s.emissiveMap);
            if (emissive != null) mask |= Write(pm, PaintChannel.Emissive, Copy(emissive));
            // A set that wrote nothing adds no mask entry.
            if (mask == 0) continue;
            int before;
            seededMask.TryGetValue(pm, out before);
            // Sets for the same part combine: metal from one and AO from another give both bits. A
            // part not yet in the map starts from 0.
            seededMask[pm] = before | mask;
            channelsSeen |= mask;
        }
        // Counts the set bits of channelsSeen. Metal, roughness and AO written across any parts
        // give 3.
        for (int b = 0; b < 32; b++) if ((channelsSeen & (1 << b)) != 0) lastSeededChannels++;
        if (channelsSeen != 0 && OnSeeded != null) OnSeeded();
    }

    PaintManager FindAlbedoPm(ImportedPbrMapSet s)
    {
        if (s == null || s.renderer == null) return null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (pm.ObjectForPainting.GetComponent<Renderer>() == s.renderer && pm.SubMesh == s.subMesh) return pm;
        }
        return null;
    }

    int Write(PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        if (seed == null) return 0;
        PaintManager dest = paintEngine.EnsureChannelManager(albedoPm, ch, seed);
        // When no channel manager comes back, the new seed texture is destroyed here and the
        // channel is not counted.
        if (dest == null) { Destroy(seed); return 0; }
        return 1 << (int)ch;
    }

    static Texture2D Readable(Texture t)
    {
        var t2 = t as Texture2D;
        // Passes only a CPU-readable Texture2D that NormalMapLayoutProbe does not flag as a
        // placeholder, so GetPixels32 can be called on the result.
        if (t2 == null || !t2.isReadable || NormalMapLayoutProbe.IsPlaceholder(t2)) return null;
        return t2;
    }

    /// <summary>One channel (0 r .. 3 a) as a linear grey map, optionally inverted, times factor.</summary>
    static Texture2D Channel(Texture2D src, int channel, bool invert, float factor)
    {
        Color32[] px = src.GetPixels32();
        var outPx = new Color32[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            byte v = channel == 0 ? px[i].r : channel == 1 ? px[i].g : channel == 2 ? px[i].b : px[i].a;
            float f = v / 255f;
            if (invert) f = 1f - f;
            // v = 200 with invert gives 1 - 0.784 = 0.216, which times factor 1 is 55. Without
            // invert and with factor 0.5 it gives 100. Factors above 1 are clamped at 255.
            byte o = (byte)Mathf.Clamp(Mathf.RoundToInt(f * factor * 255f), 0, 255);
            outPx[i] = new Color32(o, o, o, 255);
        }
        // The last constructor argument makes the texture linear, so grey values are not read as
        // sRGB; the texture has no mipmaps.
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, true);
        tex.name = src.name + "_ch" + channel;
        tex.SetPixels32(outPx);
        tex.Apply(false);
        return tex;
    }

    static Texture2D Copy(Texture2D src)
    {
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, true);
        tex.name = src.name;
        tex.SetPixels32(src.GetPixels32());
        tex.Apply(false);
        return tex;
    }
}
