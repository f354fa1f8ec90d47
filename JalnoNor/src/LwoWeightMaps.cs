using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Weight maps kept alongside an imported LWO/LXO layer, for export.
/// </summary>
public class LwoWeightMaps : MonoBehaviour
{
    /// <summary>Names of the weight maps read off this layer.</summary>
    public List<string> mapNames = new List<string>();

    /// <summary>Per map, the per-point weights keyed by mesh-local
    /// position.</summary>
    public List<Dictionary<Vector3, float>> mapValues = new List<Dictionary<Vector3, float>>();

    /// <summary>Sum of every map's kept point count.</summary>
    public int weightedPointCount;

    /// <summary>Position key used for the per-point lookups.</summary>
    public static Vector3 Key(Vector3 p)
    {
        // Adding 0f turns -0 into +0. Negating a zero coordinate, as the left-handed conversion
        // does, yields -0. -0 and +0 compare equal but can hash differently, which would split one
        // position into two dictionary keys.
        return new Vector3(p.x + 0f, p.y + 0f, p.z + 0f);
    }

    /// <summary>Builds the per-point weights from the layer's weight maps
    /// and attaches the result to layerObject. Returns null if the layer
    /// has no weight maps.</summary>
    public static LwoWeightMaps Attach(GameObject layerObject, LwoLayer layer)
    {
        if (layerObject == null || layer == null || layer.weightMapNames.Count == 0) return null;
        LwoWeightMaps component = layerObject.AddComponent<LwoWeightMaps>();
        for (int m = 0; m < layer.weightMapNames.Count; m++)
        {
            Dictionary<Vector3, float> byPos = new Dictionary<Vector3, float>();
            foreach (KeyValuePair<int, float> kv in layer.weightMapValues[m])
            {
                if (kv.Key < 0 || kv.Key >= layer.points.Count) continue;
                // Keyed by the point offset by the layer pivot; where several points share a
                // position, the first weight seen is kept.
                Vector3 k = Key(layer.points[kv.Key] + layer.pivot);
                if (!byPos.ContainsKey(k)) byPos[k] = kv.Value;
            }
            component.mapNames.Add(layer.weightMapNames[m]);
            component.mapValues.Add(byPos);
            // Counted per map, so a point weighted in two maps counts twice.
            component.weightedPointCount += byPos.Count;
        }
        Debug.Log("[LwoWeightMaps] '" + layerObject.name + "': " + component.mapNames.Count
                  + " weight map(s) (" + string.Join(", ", component.mapNames)
                  + "), " + component.weightedPointCount + " weighted point(s) kept for export.");
        return component;
    }

    public bool AnyAt(Vector3 meshLocal)
    {
        Vector3 k = Key(meshLocal);
        for (int m = 0; m < mapValues.Count; m++)
            if (mapValues[m].ContainsKey(k)) return true;
        return false;
    }

    public bool TryGet(int m, Vector3 meshLocal, out float value)
    {
        value = 0f;
        if (m < 0 || m >= mapValues.Count) return false;
        return mapValues[m].TryGetValue(Key(meshLocal), out value);
    }
}
