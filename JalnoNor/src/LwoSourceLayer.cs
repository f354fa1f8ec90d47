using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One layer of an original LWO as read for write-back: its number, pivot and name, its points,
/// each POLS chunk in order, and its UV maps (per point from VMAP, per corner from VMAD).
/// </summary>
public class LwoSourceLayer
{
    public int number;
    public Vector3 pivot;
    public string name = "";
    public List<Vector3> points = new List<Vector3>();
    public List<LwoSourcePols> pols = new List<LwoSourcePols>();
    public int firstPolsChunk = -1;
    public int lastChunk = -1;

    public List<string> uvMapNames = new List<string>();
    public List<Dictionary<int, Vector2>> uvPerPoint = new List<Dictionary<int, Vector2>>();
    public List<Dictionary<long, Vector2>> uvPerCorner = new List<Dictionary<long, Vector2>>();

    /// <summary>Key of polygon <paramref name="poly"/> in the layer's POLS chunk number <paramref name="ord"/>.</summary>
    public static long PolyKey(int ord, int poly)
    {
        return ((long)ord << 32) | (uint)poly;
    }

    /// <summary>Key of one polygon corner (the polygon's point); VX indices stay below 2^24.</summary>
    public static long CornerKey(int ord, int poly, int point)
    {
        return ((long)ord << 48) | ((long)(poly & 0xFFFFFF) << 24) | (long)(point & 0xFFFFFF);
    }

    /// <summary>Index of the UV map with this name; with create, a missing map is added.
    /// -1 when it is missing and not created.</summary>
    public int UvMapIndex(string name, bool create)
    {
        int i = uvMapNames.IndexOf(name ?? "");
        if (i >= 0 || !create) return i;
        uvMapNames.Add(name ?? "");
        uvPerPoint.Add(new Dictionary<int, Vector2>());
        uvPerCorner.Add(new Dictionary<long, Vector2>());
        return uvMapNames.Count - 1;
    }

    /// <summary>Which of this layer's POLS chunks sits at chunk index <paramref name="chunkIndex"/>; -1 for none.</summary>
    public int PolsOrdinalOf(int chunkIndex)
    {
        for (int i = 0; i < pols.Count; i++)
            if (pols[i].chunkIndex == chunkIndex) return i;
        return -1;
    }
}
