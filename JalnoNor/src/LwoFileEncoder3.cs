using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LWO3 (FORM "LWO3") assembler for the managed save. An OTAG "TXUV" opener
/// names the default UV map, layers are written by LwoFileEncoder.WriteLayer
/// with a VMPA ahead of every vertex map, clips come from LwoNodeBlocks, and
/// each SURF is a FORM carrying a node graph and a surface shader.
/// </summary>
public static class LwoFileEncoder3
{
    /// <summary>Smoothing angle in radians, about 89.5 degrees.</summary>
    public const float SmoothingAngle = 1.5620697f;

    /// <summary>Value of each surface's VERS chunk.</summary>
    public const uint SurfaceVersion = 2600;

    public static byte[] Encode(
        List<LwoLayerData> layers,
        List<LwoPrincipledSurface> surfaces,
        List<string> clipPaths,
        bool hasUv)
    {
        LwoFileEncoder.LastFannedCount = 0;
        LwoBinaryWriter w = new LwoBinaryWriter();

        w.BeginChunk("FORM");
        w.ID4("LWO3");

        // The OTAG opener names the surface UV map.
        if (hasUv)
        {
            w.BeginChunk("OTAG");
            w.ID4("TXUV");
            w.S0("UVMap");
            w.EndChunk();
        }

        w.BeginChunk("TAGS");
        for (int i = 0; i < surfaces.Count; i++) w.S0(surfaces[i].name);
        w.EndChunk();

        for (int i = 0; i < layers.Count; i++)
            LwoFileEncoder.WriteLayer(w, i, layers[i], hasUv, true);

        if (clipPaths != null)
        {
            for (int i = 0; i < clipPaths.Count; i++)
                LwoNodeBlocks.Clip(w, i + 1, clipPaths[i]);
        }

        for (int i = 0; i < surfaces.Count; i++)
            WriteSurface(w, surfaces[i], hasUv);

        w.EndChunk();
        return w.ToArray();
    }

    public static void WriteSurface(LwoBinaryWriter w, LwoPrincipledSurface surf, bool hasUv)
    {
        WriteSurface(w, surf, hasUv, "UVMap");
    }

    public static void WriteSurface(LwoBinaryWriter w, LwoPrincipledSurface surf, bool hasUv, string uvMapName)
    {
        LwoNodeBlocks.BeginForm(w, "SURF");

        // Anonymous chunk with the surface name and an empty source name.
        w.BeginChunk("    ");
        w.S0(surf.name);
        w.S0("");
        w.EndChunk();

        w.BeginChunk("SMAN");
        w.F4(SmoothingAngle);
        w.EndChunk();

        LwoNodeBlocks.ChunkU4(w, "VERS", SurfaceVersion);
        LwoNodeBlocks.BeginForm(w, "AOVS");
        LwoNodeBlocks.EndForm(w);

        // Without a UV map the surface's image clips are dropped.
        if (!hasUv) { surf.colorClip = null; surf.roughnessClip = null; surf.metallicClip = null; surf.normalClip = null; }

        LwoNodeGraphWriter.Write(w, surf, string.IsNullOrEmpty(uvMapName) ? "UVMap" : uvMapName);
        LwoSurfaceShaderWriter.Write(w);
        LwoNodeBlocks.EndForm(w);
    }
}
