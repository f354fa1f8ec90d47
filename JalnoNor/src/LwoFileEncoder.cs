/*
 * Builds an LWO2 file in memory from layer and surface data and returns its bytes. Encode opens
 * the FORM, writes TAGS, then hands each layer to WriteLayer and each surface to WriteSurface,
 * with CLIP chunks in between; every chunk size is back-patched by LwoBinaryWriter when it is
 * closed. The TAGS order fixes the tag numbers that PTAG writes, and the clip numbers 1, 2, …
 * written here are the ones a surface's clipIndex must name. WriteLayer is also called with lwo3
 * set, and then a VMPA chunk goes ahead of each vertex map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// LWO2 assembler for the managed save path: TAGS, one LAYR/PNTS/BBOX/VMAP/
/// POLS/PTAG group per layer, CLIP stills, and one SURF per surface with an
/// image BLOK for the color texture when the model has UVs.
/// </summary>
public static class LwoFileEncoder
{
    /// <summary>
    /// The name written in every TXUV VMAP and VMAD and in the image block's VMAP sub-chunk, so the
    /// texture finds its UVs.
    /// </summary>
    public const string UvMapName = "UVMap";
    /// <summary>
    /// POLS keeps a polygon's corner count in the low 10 bits, so 1023 is the largest count that
    /// survives the 0x3ff mask.
    /// </summary>
    public const int MaxCorners = 1023;

    /// <summary>Polygons over MaxCorners fanned into triangles by the last
    /// Encode, for the save log.</summary>
    public static int LastFannedCount;

    /// <summary>Clips are numbered from 1 in list order.</summary>
    public static byte[] Encode(
        List<LwoLayerData> layers,
        List<LwoSurfaceData> surfaces,
        List<string> clipPaths,
        bool hasUv)
    {
        // Reset here so the count reflects only this file; the LWO3 encoder resets it too before
        // calling WriteLayer.
        LastFannedCount = 0;
        LwoBinaryWriter w = new LwoBinaryWriter();
        w.BeginChunk("FORM");
        w.ID4("LWO2");
        // A surface's position in this list is its tag number, which PTAG writes for each polygon
        // that uses it.
        w.BeginChunk("TAGS");
        for (int i = 0; i < surfaces.Count; i++) w.S0(surfaces[i].name);
        w.EndChunk();
        // Layers are numbered from 0 in list order.
        for (int i = 0; i < layers.Count; i++) WriteLayer(w, i, layers[i], hasUv, false);
        if (clipPaths != null)
        {
            for (int i = 0; i < clipPaths.Count; i++)
            {
                w.BeginChunk("CLIP");
                // The clip number is i + 1, so clip 0 never exists and a clipIndex of 0 or less
                // means no image.
                w.U4((uint)(i + 1));
                w.BeginSub("STIL");
                w.S0(clipPaths[i]);
                w.EndSub();
                w.EndChunk();
            }
        }
        for (int i = 0; i < surfaces.Count; i++) WriteSurface(w, surfaces[i], hasUv);
        w.EndChunk();
        return w.ToArray();
    }

    public static void WriteLayer(LwoBinaryWriter w, int number, LwoLayerData layer, bool hasUv, bool lwo3)
    {
        w.BeginChunk("LAYR");
        w.U2(number);
        // Flags 0 and a zero pivot; the layer's pivot is not taken from the data.
        w.U2(0);
        w.Vec12(Vector3.zero);
        w.S0(layer.name);
        w.EndChunk();

        w.BeginChunk("PNTS");
        // With no points the box stays at the origin; otherwise the first point seeds min and max.
        Vector3 min = Vector3.zero;
        Vector3 max = Vector3.zero;
        for (int pi = 0; pi < layer.points.Count; pi++)
        {
            Vector3 p = layer.points[pi];
            w.Vec12(p);
            if (pi == 0) { min = p; max = p; }
            else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        }
        w.EndChunk();

        w.BeginChunk("BBOX");
        w.Vec12(min);
        w.Vec12(max);
        w.EndChunk();

        // These three lists stay parallel: one entry per output polygon, and PTAG and VMAD index
        // polygons by their position here, not in layer.polygons.
        List<int[]> triPolys = new List<int[]>(layer.polygons.Count);
        List<Vector2[]> triUvs = new List<Vector2[]>(layer.polygons.Count);
        List<int> triTags = new List<int>(layer.polygons.Count);
        // layer.polygonUvs and layer.polygonSurface are read at the same index, so both must be as
        // long as layer.polygons.
        for (int pi = 0; pi < layer.polygons.Count; pi++)
        {
            int[] corners = layer.polygons[pi];
            Vector2[] cUvs = layer.polygonUvs[pi];
            if (corners.Length <= MaxCorners)
            {
                triPolys.Add(corners);
                triUvs.Add(cUvs);
                triTags.Add(layer.polygonSurface[pi]);
                continue;
            }
            LastFannedCount++;
            // Fans around corner 0: a 1030-corner polygon gives triangles (0,1,2) up to
            // (0,1028,1029), 1028 in all, each keeping the polygon's surface tag.
            for (int t = 1; t + 1 < corners.Length; t++)
            {
                triPolys.Add(new int[] { corners[0], corners[t], corners[t + 1] });
                triUvs.Add(cUvs == null ? null : new Vector2[] { cUvs[0], cUvs[t], cUvs[t + 1] });
                triTags.Add(layer.polygonSurface[pi]);
            }
        }

        Vector2[] uvs = null;
        bool[] uvDefined = null;
        // The per-point UV is the first one met over the output polygons in order; later corners
        // that disagree are left to VMAD.
        if (hasUv)
        {
            uvs = new Vector2[layer.points.Count];
            uvDefined = new bool[layer.points.Count];
            for (int ti = 0; ti < triPolys.Count; ti++)
            {
                Vector2[] cUvs = triUvs[ti];
                if (cUvs == null) continue;
                int[] corners = triPolys[ti];
                for (int c = 0; c < corners.Length; c++)
                {
                    // First writer wins, so a shared point keeps the UV of the earliest polygon
                    // that reaches it.
                    if (uvDefined[corners[c]]) continue;
                    uvDefined[corners[c]] = true;
                    uvs[corners[c]] = cUvs[c];
                }
            }
            if (lwo3) WriteVmpa(w);
            w.BeginChunk("VMAP");
            w.ID4("TXUV");
            w.U2(2);
            w.S0(UvMapName);
            // Points no polygon gave a UV are left out of the map rather than written as zero.
            for (int pi = 0; pi < uvs.Length; pi++)
            {
                if (!uvDefined[pi]) continue;
                w.VX(pi);
                w.F4(uvs[pi].x);
                w.F4(uvs[pi].y);
            }
            w.EndChunk();
        }
        // Empty maps are skipped, and keys are sorted so the same data always gives the same
        // bytes.
        for (int wi = 0; wi < layer.weightMapNames.Count; wi++)
        {
            Dictionary<int, float> map = layer.weightMapValues[wi];
            if (map.Count == 0) continue;
            List<int> keys = new List<int>(map.Keys);
            keys.Sort();
            if (lwo3) WriteVmpa(w);
            w.BeginChunk("VMAP");
            w.ID4("WGHT");
            w.U2(1);
            w.S0(layer.weightMapNames[wi]);
            for (int k = 0; k < keys.Count; k++)
            {
                w.VX(keys[k]);
                w.F4(map[keys[k]]);
            }
            w.EndChunk();
        }
        for (int mi = 0; mi < layer.morphMapNames.Count; mi++)
        {
            Dictionary<int, Vector3> map = layer.morphMapValues[mi];
            if (map.Count == 0) continue;
            List<int> keys = new List<int>(map.Keys);
            keys.Sort();
            if (lwo3) WriteVmpa(w);
            w.BeginChunk("VMAP");
            w.ID4("MORF");
            // Dimension 3 carries a per-point offset vector; the WGHT maps above use dimension 1.
            w.U2(3);
            w.S0(layer.morphMapNames[mi]);
            for (int k = 0; k < keys.Count; k++)
            {
                w.VX(keys[k]);
                w.Vec12(map[keys[k]]);
            }
            w.EndChunk();
        }

        w.BeginChunk("POLS");
        w.ID4("FACE");
        for (int pi = 0; pi < triPolys.Count; pi++)
        {
            int[] corners = triPolys[pi];
            // The mask cannot cut a count here, because fanning kept every polygon at MaxCorners
            // or fewer.
            w.U2(corners.Length & 0x3ff);
            for (int c = 0; c < corners.Length; c++) w.VX(corners[c]);
        }
        w.EndChunk();

        w.BeginChunk("PTAG");
        w.ID4("SURF");
        for (int pi = 0; pi < triPolys.Count; pi++)
        {
            // The polygon number counts output polygons, so fanned triangles get their own
            // consecutive numbers.
            w.VX(pi);
            w.U2(triTags[pi]);
        }
        w.EndChunk();

        if (hasUv)
        {
            bool discontinuous = false;
            // Exact comparison: any corner whose UV is not bit-for-bit the per-point value makes
            // the layer need a VMAD.
            for (int ti = 0; ti < triPolys.Count && !discontinuous; ti++)
            {
                Vector2[] cUvs = triUvs[ti];
                if (cUvs == null) continue;
                int[] corners = triPolys[ti];
                for (int c = 0; c < cUvs.Length; c++)
                {
                    if (!cUvs[c].Equals(uvs[corners[c]]))
                    {
                        discontinuous = true;
                        break;
                    }
                }
            }
            if (discontinuous)
            {
                if (lwo3) WriteVmpa(w);
                w.BeginChunk("VMAD");
                w.ID4("TXUV");
                w.U2(2);
                w.S0(UvMapName);
                for (int pi = 0; pi < triPolys.Count; pi++)
                {
                    Vector2[] cUvs = triUvs[pi];
                    if (cUvs == null) continue;
                    int[] corners = triPolys[pi];
                    for (int c = 0; c < cUvs.Length; c++)
                    {
                        // Only corners that differ from the per-point UV are written, each as
                        // point index, polygon index, then u and v.
                        if (cUvs[c].Equals(uvs[corners[c]])) continue;
                        w.VX(corners[c]);
                        w.VX(pi);
                        w.F4(cUvs[c].x);
                        w.F4(cUvs[c].y);
                    }
                }
                w.EndChunk();
            }
        }
    }

    /// <summary>VMPA chunk written ahead of each vertex map in LWO3 output.</summary>
    private static void WriteVmpa(LwoBinaryWriter w)
    {
        // Two U4 values, 0 and 6, written unchanged for every vertex map.
        w.BeginChunk("VMPA");
        w.U4(0);
        w.U4(6);
        w.EndChunk();
    }

    private static void WriteSurface(LwoBinaryWriter w, LwoSurfaceData surf, bool hasUv)
    {
        w.BeginChunk("SURF");
        w.S0(surf.name);
        // Empty source name after the surface name.
        w.S0("");

        // Base color goes to COLR only when no image block carries it.
        JalnoNor.SpaceMetal.SpaceMetalLightwaveLook look = surf.spaceMetal;
        // When a texture block will follow, the base color is white so the image alone sets the
        // color; with no UV or no clip the look's base color is used.
        Color col = (look != null && (!hasUv || surf.clipIndex <= 0)) ? look.baseColor : Color.white;
        w.BeginSub("COLR");
        w.F4(col.r);
        w.F4(col.g);
        w.F4(col.b);
        // Envelope index 0 after each value, as in the DIFF, OPAC and TMAP sub-chunks below.
        w.VX(0);
        w.EndSub();
        w.BeginSub("DIFF");
        w.F4(look != null ? look.diffuse : 1f);
        w.VX(0);
        w.EndSub();
        w.BeginSub("SMAN");
        // The same smoothing angle as LwoFileEncoder3.SmoothingAngle, about 89.5 degrees in
        // radians.
        w.F4(1.5620697f);
        w.EndSub();
        if (look != null) JalnoNor.SpaceMetal.SpaceMetalLightwave.WriteScalars(w, look);
        // Written only when a UV map exists and clipIndex names a clip numbered by Encode.
        if (hasUv && surf.clipIndex > 0)
        {
            // BLOK is U2-sized, so the whole nested block must stay under 65535 bytes; each EndSub
            // closes the most recent BeginSub, so the calls must pair in strict nesting order.
            w.BeginSub("BLOK");

            w.BeginSub("IMAP");
            w.S0(""); // ordinal string

            w.BeginSub("CHAN");
            w.ID4("COLR");
            w.EndSub();

            w.BeginSub("ENAB");
            w.U2(1);
            w.EndSub();

            w.BeginSub("OPAC");
            w.U2(0); // opacity type normal
            w.F4(1f);
            w.VX(0);
            w.EndSub();

            w.BeginSub("AXIS");
            w.U2(0); // displacement axis x
            w.EndSub();
            w.EndSub(); // IMAP

            w.BeginSub("TMAP");
            w.BeginSub("CNTR");
            w.Vec12(Vector3.zero);
            w.VX(0);
            w.EndSub();
            w.BeginSub("SIZE");
            w.Vec12(Vector3.one);
            w.VX(0);
            w.EndSub();
            w.BeginSub("ROTA");
            w.Vec12(Vector3.zero);
            w.VX(0);
            w.EndSub();
            w.BeginSub("FALL");
            w.U2(0); // falloff none
            w.Vec12(Vector3.zero);
            w.VX(0);
            w.EndSub();
            w.BeginSub("OREF");
            w.S0("(none)");
            w.EndSub();
            w.BeginSub("CSYS");
            w.U2(0); // object coordinates
            w.EndSub();
            w.EndSub();

            w.BeginSub("PROJ");
            w.U2(5); // UV projection
            w.EndSub();
            w.BeginSub("AXIS");
            w.U2(2); // projection axis z
            w.EndSub();
            w.BeginSub("IMAG");
            // Points the block at the CLIP written with this number in Encode.
            w.VX(surf.clipIndex);
            w.EndSub();
            w.BeginSub("WRAP");
            w.U2(1); // wrap width repeat
            w.U2(1); // wrap height repeat
            w.EndSub();
            w.BeginSub("WRPW");
            w.F4(1f);
            w.VX(0);
            w.EndSub();
            w.BeginSub("WRPH");
            w.F4(1f);
            w.VX(0);
            w.EndSub();
            w.BeginSub("VMAP");
            // Must match the name of the layer's TXUV VMAP for the image to use those UVs.
            w.S0(UvMapName);
            w.EndSub();
            w.BeginSub("AAST");
            w.U2(1); // antialiasing enabled
            w.F4(1f);
            w.EndSub();
            w.BeginSub("PIXB");
            w.U2(1); // pixel blending enabled
            w.EndSub();
            w.EndSub(); // BLOK
        }

        // The gradient block is written last in the surface.
        if (look != null) JalnoNor.SpaceMetal.SpaceMetalLightwave.WriteGradientBlock(w, look);

        // Closing SURF back-patches its size and pads an odd body to even length.
        w.EndChunk();
    }
}
