using System.Collections.Generic;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Turns the built road meshes (pavement, bridges, median walls, rail parts, water) into
/// export parts, read from each geometry's own mesh, with a roughness fitting its material
/// and, when asked, a copy of its material's main texture.
/// </summary>
public static class TerrainRoadExport
{
    public static List<GlbExportPart> Parts(TerrainRoadNetwork network, Transform root, Matrix4x4 prefix, bool withTexture)
    {
        var result = new List<GlbExportPart>();
        if (network == null || root == null) return result;
        foreach (TerrainRoadGeometry g in network.ShowingGeometry())
        {
            // Relative to root, so the export does not depend on where root sits in the scene.
            Matrix4x4 m = root.worldToLocalMatrix * g.transform.localToWorldMatrix;
            if (prefix != Matrix4x4.identity) m = prefix * m;
            Texture2D tex = null;
            if (withTexture && g.meshRenderer != null && g.meshRenderer.sharedMaterial != null)
            {
                Texture2D main = g.meshRenderer.sharedMaterial.mainTexture as Texture2D;
                if (main != null) tex = Object.Instantiate(main);
            }
            GlbExportPart part = GlbExportPart.FromSubmesh(g.gameObject.name, g.mesh, 0, m, tex);
            part.positional = -1;
            part.roughnessFactor = Roughness(g.kind);
            result.Add(part);
        }
        return result;
    }

    public static int TriangleCount(TerrainRoadNetwork network)
    {
        int n = 0;
        if (network != null)
            foreach (TerrainRoadGeometry g in network.ShowingGeometry()) n += g.triangleCount;
        return n;
    }

    static float Roughness(int kind)
    {
        switch (kind)
        {
            case TerrainRoadGeometry.KindRails: return 0.35f;
            case TerrainRoadGeometry.KindWater: return 0.05f;
            case TerrainRoadGeometry.KindTies: return 0.8f;
            case TerrainRoadGeometry.KindBallast: return 0.95f;
            case TerrainRoadGeometry.KindPavement: return 0.9f;
            default: return 0.85f;
        }
    }
}
