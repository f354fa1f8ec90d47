using System.Collections.Generic;
using UnityEngine;

// A layer's endomorph (rest-pose relative morph) vmaps, kept apart from its point positions so they can
// be written back out on export. Like vertex maps they key on the mesh-local positions.
public class LwoMorphMaps : MonoBehaviour
{
    /// <summary>
    /// mapNames, mapOffsets and any map index m run in parallel.
    /// </summary>
    public List<string> mapNames = new List<string>();

    public List<Dictionary<Vector3, Vector3>> mapOffsets =
        new List<Dictionary<Vector3, Vector3>>();

    /// <summary>
    /// The total number of keyed offsets across all maps, not a count of distinct points.
    /// </summary>
    public int morphedPointCount;

    public static LwoMorphMaps Attach(GameObject layerObject, LwoLayer layer)
    {
        // Returns null and adds no component when the layer has no morph maps.
        if (layerObject == null || layer == null || layer.morphMapNames.Count == 0)
        {
            return null;
        }

        LwoMorphMaps holder = layerObject.AddComponent<LwoMorphMaps>();
        for (int m = 0; m < layer.morphMapNames.Count; m++)
        {
            // The builder splits corners by UV, so several mesh verts can share one authored point and
            // may disagree on the offset; first wins, like vertex maps.
            Dictionary<Vector3, Vector3> offsets = new Dictionary<Vector3, Vector3>();
            foreach (KeyValuePair<int, Vector3> pair in layer.morphMapValues[m])
            {
                // Offsets for point indices outside the layer are ignored.
                if (pair.Key < 0 || pair.Key >= layer.points.Count)
                {
                    continue;
                }

                // The key is built from the same pivot-shifted position the builder gives mesh
                // vertices, passed through the same key function used on lookup.
                Vector3 key = LwoWeightMaps.Key(layer.points[pair.Key] + layer.pivot);
                if (!offsets.ContainsKey(key))
                {
                    offsets[key] = pair.Value;
                }
            }

            holder.mapNames.Add(layer.morphMapNames[m]);
            holder.mapOffsets.Add(offsets);
            holder.morphedPointCount += offsets.Count;
        }

        Debug.Log("[LwoMorphMaps] '" + layerObject.name + "': " + holder.mapNames.Count +
                  " endomorph(s) (" + string.Join(", ", holder.mapNames) + "), " +
                  holder.morphedPointCount + " point offset(s) kept for export.");
        return holder;
    }

    public bool TryGet(int m, Vector3 meshLocal, out Vector3 offset)
    {
        offset = Vector3.zero;
        // An out-of-range map index answers false with a zero offset.
        if (m < 0 || m >= mapOffsets.Count)
        {
            return false;
        }

        return mapOffsets[m].TryGetValue(LwoWeightMaps.Key(meshLocal), out offset);
    }
}
