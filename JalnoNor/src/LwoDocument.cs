using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One read-back of an LWO file: tags, layers, surfaces and clips.
/// </summary>
public class LwoDocument
{
    public bool isLwo2;
    public string name = "";
    public List<string> tags = new List<string>();
    public List<LwoLayer> layers = new List<LwoLayer>();
    public List<LwoSurface> surfaces = new List<LwoSurface>();
    public List<LwoClip> clips = new List<LwoClip>();

    public LwoSurface FindSurface(string surfaceName)
    {
        for (int i = 0; i < surfaces.Count; i++)
            if (surfaces[i].name == surfaceName) return surfaces[i];
        return null;
    }

    public LwoClip FindClip(int index)
    {
        for (int i = 0; i < clips.Count; i++)
            if (clips[i].index == index) return clips[i];
        return null;
    }
}

public class LwoLayer
{
    public int number;
    public string name = "";
    public bool hidden;
    /// <summary>The layer's pivot point.</summary>
    public Vector3 pivot;
    public List<Vector3> points = new List<Vector3>();
    /// <summary>Polygons as lists of point indices.</summary>
    public List<int[]> polygons = new List<int[]>();
    public List<int> polygonSurfaceTag = new List<int>();
    /// <summary>Per-polygon SubPatch flags, parallel to polygonSurfaceTag.</summary>
    public List<bool> polygonIsSubpatch = new List<bool>();
    public bool IsSubpatch(int polyIndex)
    {
        return polyIndex >= 0 && polyIndex < polygonIsSubpatch.Count && polygonIsSubpatch[polyIndex];
    }

    public List<LwoUvMap> uvMaps = new List<LwoUvMap>();

    // VMAP WGHT and MORF maps by name: weights as per-point floats, morphs as
    // per-point offsets.
    public List<string> weightMapNames = new List<string>();
    public List<Dictionary<int, float>> weightMapValues = new List<Dictionary<int, float>>();
    public List<string> morphMapNames = new List<string>();
    public List<Dictionary<int, Vector3>> morphMapValues = new List<Dictionary<int, Vector3>>();

    /// <summary>The named weight map's point-value dictionary, created on
    /// first use, so a second WGHT under one name extends rather than
    /// replaces.</summary>
    public Dictionary<int, float> GetOrAddWeightMap(string mapName)
    {
        int i = weightMapNames.IndexOf(mapName);
        if (i >= 0) return weightMapValues[i];
        weightMapNames.Add(mapName);
        Dictionary<int, float> d = new Dictionary<int, float>();
        weightMapValues.Add(d);
        return d;
    }

    /// <summary>The named morph map's offset dictionary, created on first use
    /// like the weight maps.</summary>
    public Dictionary<int, Vector3> GetOrAddMorphMap(string mapName)
    {
        int i = morphMapNames.IndexOf(mapName);
        if (i >= 0) return morphMapValues[i];
        morphMapNames.Add(mapName);
        Dictionary<int, Vector3> d = new Dictionary<int, Vector3>();
        morphMapValues.Add(d);
        return d;
    }

    public LwoUvMap FindUvMap(string mapName)
    {
        for (int i = 0; i < uvMaps.Count; i++)
            if (uvMaps[i].name == mapName) return uvMaps[i];
        return null;
    }

    public LwoUvMap FirstUvMap()
    {
        return uvMaps.Count > 0 ? uvMaps[0] : null;
    }
}

public class LwoUvMap
{
    public string name = "";
    public Dictionary<int, Vector2> perPoint = new Dictionary<int, Vector2>();
    public Dictionary<ulong, Vector2> perCorner = new Dictionary<ulong, Vector2>();

    public static ulong CornerKey(int pointIndex, int polyIndex)
    {
        return ((ulong)(uint)polyIndex << 32) | (uint)pointIndex;
    }

    public bool TryGetCorner(int pointIndex, int polyIndex, out Vector2 uv)
    {
        if (perCorner.TryGetValue(CornerKey(pointIndex, polyIndex), out uv)) return true;
        return perPoint.TryGetValue(pointIndex, out uv);
    }
}

public class LwoSurface
{
    public string name = "";
    public bool normalInvertY;
    /// <summary>True when read from a node graph.</summary>
    public bool fromNodeGraph;
    public bool hasColor;
    public string sourceName = "";
    public int clipIndex = -1;
    public string uvMapName = "";
    public int projectionMode = -1;

    public int roughnessClipIndex = -1;
    public int metallicClipIndex = -1;
    public int normalClipIndex = -1;
    public int heightClipIndex = -1;

    public string roughnessOutput = "";
    public string metallicOutput = "";
    public Color color = Color.white;
}

public class LwoClip
{
    public int index;
    public string fileName = "";
    public string resolvedPath = "";
}
