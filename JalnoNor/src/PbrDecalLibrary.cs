// The project's PBR decal list: the built-in starters made in code, plus the user's own decal folders read on first use.
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Starters come from <see cref="PbrDecalFactory.BuildAll"/>; the user's decals are read from
/// persistentDataPath/PbrDecals, one folder (or single image) per decal, through
/// <see cref="PbrDecalLoader"/>. Names are kept unique so <see cref="Find"/> is unambiguous;
/// <see cref="revision"/> moves on every change.
/// </summary>
public class PbrDecalLibrary : MonoBehaviour
{
    public List<PbrDecal> decals = new List<PbrDecal>();
    public bool builtInsMade;
    public int userDecalsLoaded;
    public string lastProblem = "";
    /// <summary>What the loader reported for the user's decals, one line per map it met.</summary>
    public string lastLoadReport = "";
    public int revision;

    public static string UserFolder()
    {
        return Path.Combine(Application.persistentDataPath, "PbrDecals");
    }

    public void EnsureLoaded()
    {
        if (builtInsMade) return;
        builtInsMade = true;
        PbrDecalFactory.BuildAll(this);
        LoadUserFolder();
        revision++;
    }

    /// <summary>Drops the user's decals (starters and registered ones stay) and reads the folder again.</summary>
    public void Reload()
    {
        EnsureLoaded();
        for (int i = decals.Count - 1; i >= 0; i--)
        {
            PbrDecal d = decals[i];
            if (d == null) { decals.RemoveAt(i); continue; }
            if (!d.builtIn && !string.IsNullOrEmpty(d.sourceFolder))
            {
                decals.RemoveAt(i);
                Destroy(d.gameObject);
            }
        }
        LoadUserFolder();
        revision++;
    }

    public PbrDecal LoadOneFolder(string folder)
    {
        EnsureLoaded();
        PbrDecal d = Directory.Exists(folder) ? PbrDecalLoader.LoadFolder(folder, transform) : PbrDecalLoader.LoadSingleImage(folder, transform);
        if (d == null) return null;
        return Register(d);
    }

    /// <summary>Makes a decal pickable under a free name; the caller supplies one on no list yet.</summary>
    public PbrDecal Register(PbrDecal d)
    {
        if (d == null) return null;
        d.decalName = UniqueName(d.decalName);
        d.gameObject.name = "PbrDecal " + d.decalName;
        if (d.transform.parent != transform) d.transform.SetParent(transform, false);
        decals.Add(d);
        revision++;
        return d;
    }

    private void LoadUserFolder()
    {
        userDecalsLoaded = 0;
        lastProblem = "";
        lastLoadReport = "";
        string dir = UserFolder();
        try
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            List<string> entries = new List<string>(Directory.GetDirectories(dir));
            foreach (string file in Directory.GetFiles(dir))
            {
                if (PbrSetNaming.IsImageFile(file)) entries.Add(file);
            }
            entries.Sort(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                bool folder = Directory.Exists(entries[i]);
                PbrDecal d = folder ? PbrDecalLoader.LoadFolder(entries[i], transform) : PbrDecalLoader.LoadSingleImage(entries[i], transform);
                if (folder && !string.IsNullOrEmpty(PbrDecalLoader.lastReport)) lastLoadReport += Path.GetFileName(entries[i]) + ": " + PbrDecalLoader.lastReport.TrimEnd('\n').Replace("\n", ", ") + "\n";
                if (d == null) continue;
                d.decalName = UniqueName(d.decalName);
                d.gameObject.name = "PbrDecal " + d.decalName;
                decals.Add(d);
                userDecalsLoaded++;
            }
        }
        catch (System.Exception e)
        {
            lastProblem = "Could not read the decal folder " + dir + ": " + e.Message;
            Debug.LogWarning("[PbrDecalLibrary] " + lastProblem);
        }
    }

    public string UniqueName(string wanted)
    {
        if (string.IsNullOrEmpty(wanted)) wanted = "Decal";
        if (Find(wanted) == null) return wanted;
        for (int n = 2; n < 999; n++)
        {
            string test = wanted + " " + n;
            if (Find(test) == null) return test;
        }
        return wanted;
    }

    public PbrDecal Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        for (int i = 0; i < decals.Count; i++)
            if (decals[i] != null && decals[i].decalName == name) return decals[i];
        return null;
    }
}
