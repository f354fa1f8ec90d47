/*
 * Records, for one named list of target surfaces, which UV map number each uses: 0 is a map of its
 * own, 1..MaxMaps are shared maps shown as letters. Bind ties the assignments to a list of names,
 * and the queries and Describe all read the same mapOf array.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Which UV map each target surface uses. Map 0 means the surface has its own map. Maps
/// 1..MaxMaps (A, B, ...) can be shared by several surfaces.
/// </summary>
public class UVMapSharing : MonoBehaviour
{
    public const int MaxMaps = 4;

    /// <summary>
    /// The bound names joined by newlines; order counts, so the same names reordered bind afresh.
    /// </summary>
    public string signature = "";
    public List<string> names = new List<string>();
    public int[] mapOf = new int[0];

    /// <summary>
    /// Binding the same names in the same order keeps the assignments; any other list resets every
    /// target to 0.
    /// </summary>
    public void Bind(List<string> targetNames)
    {
        string sig = Signature(targetNames);
        if (sig == signature && mapOf.Length == (targetNames != null ? targetNames.Count : 0)) return;
        signature = sig;
        names = targetNames != null ? new List<string>(targetNames) : new List<string>();
        mapOf = new int[names.Count];
    }

    public bool Matches(List<string> targetNames)
    {
        return Signature(targetNames) == signature
            && mapOf.Length == (targetNames != null ? targetNames.Count : 0);
    }

    public int MapOf(int target)
    {
        // Out-of-range targets read as 0, their own map.
        if (target < 0 || target >= mapOf.Length) return 0;
        return mapOf[target];
    }

    public void Set(int target, int map)
    {
        if (target < 0 || target >= mapOf.Length) return;
        // Values outside 0..MaxMaps are clamped, so 7 is stored as 4.
        mapOf[target] = Mathf.Clamp(map, 0, MaxMaps);
    }

    public void SetAll(int map)
    {
        for (int i = 0; i < mapOf.Length; i++) mapOf[i] = Mathf.Clamp(map, 0, MaxMaps);
    }

    public int CountOn(int map)
    {
        int n = 0;
        for (int i = 0; i < mapOf.Length; i++) if (mapOf[i] == map) n++;
        return n;
    }

    public bool AnyShared()
    {
        for (int map = 1; map <= MaxMaps; map++) if (CountOn(map) >= 2) return true;
        return false;
    }

    /// <summary>
    /// 1 gives A and 4 gives D; 0 or below reads as Own.
    /// </summary>
    public static string Letter(int map)
    {
        if (map <= 0) return "Own";
        return ((char)('A' + map - 1)).ToString();
    }

    /// <summary>
    /// Example: mapOf {1, 1, 2, 0} makes A a group of two, and B, used once, counts as own, giving
    /// "2 surfaces share map A; 2 surfaces have their own maps."
    /// </summary>
    public string Describe()
    {
        List<string> groups = new List<string>();
        int own = CountOn(0);
        for (int map = 1; map <= MaxMaps; map++)
        {
            int count = CountOn(map);
            if (count == 1) own++; // a map used by one surface is that surface's own
            else if (count >= 2) groups.Add(count + " surfaces share map " + Letter(map));
        }
        if (groups.Count == 0) return "Every surface gets its own UV map.";
        string text = string.Join(", ", groups.ToArray());
        if (own > 0)
            text = text + "; " + own + (own == 1 ? " surface has its own map" : " surfaces have their own maps");
        return text + ".";
    }

    static string Signature(List<string> targetNames)
    {
        if (targetNames == null) return "";
        return string.Join("\n", targetNames.ToArray());
    }
}
