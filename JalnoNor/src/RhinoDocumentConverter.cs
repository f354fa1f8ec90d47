// The project's conversion of a read Rhino document into the neutral polygon document the importers build from.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each Rhino object becomes one polygon layer holding all of its meshes; each Rhino layer
/// becomes a surface (coloured by the object's material, else by the layer). Rhino is right handed
/// and Z up like Blender, so points go through <see cref="BlendAxis"/>, are scaled to meters and
/// faces are reversed. Block definitions are left out (their geometry has no placement here).
/// </summary>
public static class RhinoDocumentConverter
{
    public static LwoDocument Convert(RhinoDocument rhino)
    {
        LwoDocument d = new LwoDocument();
        d.isLwo2 = true;
        d.name = rhino.name;
        float scale = (float)rhino.MetersPerUnit();
        Dictionary<string, int> tagByName = new Dictionary<string, int>();

        for (int i = 0; i < rhino.objects.Count; i++)
        {
            RhinoObject obj = rhino.objects[i];
            if (obj.IsBlockDefinition() || obj.meshes.Count == 0) continue;

            LwoLayer layer = new LwoLayer();
            layer.number = d.layers.Count;
            layer.name = string.IsNullOrEmpty(obj.name) ? obj.KindName() + " " + (i + 1) : obj.name;
            RhinoLayer rl = FindLayer(rhino, obj.layerIndex);
            layer.hidden = !obj.visible || obj.mode == 1 || (rl != null && !rl.visible);
            int tag = TagFor(rhino, obj, rl, d, tagByName);

            bool allUvs = true;
            for (int m = 0; m < obj.meshes.Count; m++) allUvs &= obj.meshes[m].HasUvs();
            LwoUvMap uv = null;
            if (allUvs)
            {
                uv = new LwoUvMap { name = "UVMap" };
                layer.uvMaps.Add(uv);
            }

            for (int m = 0; m < obj.meshes.Count; m++)
            {
                RhinoMeshData mesh = obj.meshes[m];
                int baseIndex = layer.points.Count;
                for (int v = 0; v < mesh.vertices.Count; v++)
                {
                    Vector3 p = mesh.vertices[v];
                    layer.points.Add(BlendAxis.ToUnity(p.x, p.y, p.z) * scale);
                    if (uv != null) uv.perPoint[baseIndex + v] = mesh.uvs[v];
                }
                for (int f = 0; f < mesh.faces.Count; f++)
                {
                    int[] face = mesh.faces[f];
                    int corners = mesh.IsTriangle(f) ? 3 : 4;
                    int[] ring = new int[corners];
                    bool ok = true;
                    for (int k = 0; k < corners; k++)
                    {
                        int idx = face[corners - 1 - k];
                        if (idx < 0 || idx >= mesh.vertices.Count) { ok = false; break; }
                        ring[k] = baseIndex + idx;
                    }
                    if (!ok) continue;
                    layer.polygons.Add(ring);
                    layer.polygonSurfaceTag.Add(tag);
                    layer.polygonIsSubpatch.Add(false);
                }
            }
            d.layers.Add(layer);
        }
        return d;
    }

    private static RhinoLayer FindLayer(RhinoDocument rhino, int index)
    {
        if (index < 0) return null;
        for (int i = 0; i < rhino.layers.Count; i++)
        {
            if (rhino.layers[i].index == index) return rhino.layers[i];
        }
        return index < rhino.layers.Count ? rhino.layers[index] : null;
    }

    private static RhinoMaterial FindMaterial(RhinoDocument rhino, int index)
    {
        if (index < 0) return null;
        for (int i = 0; i < rhino.materials.Count; i++)
        {
            if (rhino.materials[i].index == index) return rhino.materials[i];
        }
        return null;
    }

    /// <summary>One surface per Rhino layer (or object material, when the object names its own), created on first use.</summary>
    private static int TagFor(RhinoDocument rhino, RhinoObject obj, RhinoLayer rl, LwoDocument d, Dictionary<string, int> tagByName)
    {
        RhinoMaterial mat = obj.materialSource == 1 ? FindMaterial(rhino, obj.materialIndex) : null;
        if (mat == null && rl != null) mat = FindMaterial(rhino, rl.materialIndex);
        string surfaceName = obj.materialSource == 1 && mat != null && mat.name.Length > 0
            ? mat.name
            : (rl != null && rl.name.Length > 0 ? rl.name : "Default");
        int tag;
        if (tagByName.TryGetValue(surfaceName, out tag)) return tag;
        tag = d.tags.Count;
        d.tags.Add(surfaceName);
        tagByName.Add(surfaceName, tag);
        LwoSurface s = new LwoSurface();
        s.name = surfaceName;
        s.sourceName = surfaceName;
        s.hasColor = true;
        s.color = mat != null ? mat.diffuse : (rl != null ? rl.color : Color.white);
        d.surfaces.Add(s);
        return tag;
    }
}
