using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The Ribbon brush list: the built-in strips made in code, plus the user's own read at
/// first use from persistentDataPath/RibbonBrushes, one folder per brush.
/// Drop a folder in and it appears in the Track menu the next time the list is read,
/// new ones are added without replacing anything already there.</summary>
public class RibbonBrushLibrary : MonoBehaviour
{
    public List<RibbonBrush> brushes = new List<RibbonBrush>();
    public bool builtInsMade;
    public int userBrushesLoaded;
    public string lastProblem = "";
    /// <summary>
    /// A listener can compare against this count to see that the list changed.
    /// </summary>
    public int revision; // bumped whenever a brush is added or changed

    // ---------- reading the user's folders ----------

    public static string UserFolder()
    {
        return Path.Combine(Application.persistentDataPath, "RibbonBrushes");
    }

    /// <summary>Builds the list once, on first use.</summary>
    public void EnsureLoaded()
    {
        if (builtInsMade) return;
        // Set before building, so any call back into EnsureLoaded from loading does not build
        // twice.
        builtInsMade = true;
        RibbonBrushFactory.BuildAll(this);
        LoadUserFolder();
        revision++;
    }

    public void Reload()
    {
        EnsureLoaded();
        // Drop the brushes the folders hold (built and session ones stay), then read the folders again.
        for (int i = brushes.Count - 1; i >= 0; i--)
        {
            RibbonBrush b = brushes[i];
            if (b == null) { brushes.RemoveAt(i); continue; }
            if (!b.builtIn && InFolders(b))
            {
                brushes.RemoveAt(i);
                Destroy(b.gameObject);
            }
        }
        LoadUserFolder();
        revision++;
    }

    /// <summary>Whether reading the folders brings the brush back: it was read from a folder in
    /// the user brushes folder or in the PBR decal folder.</summary>
    static bool InFolders(RibbonBrush b)
    {
        string f = b.sourceFolder ?? "";
        return f.StartsWith(UserFolder() + Path.DirectorySeparatorChar)
            || f.StartsWith(PbrDecalLibrary.UserFolder() + Path.DirectorySeparatorChar);
    }

    /// <summary>Load one brush folder and keep it for this session. Returns it, or null.</summary>
    public RibbonBrush LoadOneFolder(string folder)
    {
        EnsureLoaded();
        RibbonBrush b = RibbonBrushLoader.LoadFolder(folder, transform);
        if (b == null) return null;
        // Duplicate names get a numeric suffix, so Find by name stays unambiguous.
        b.brushName = UniqueName(b.brushName);
        b.gameObject.name = "RibbonBrush " + b.brushName;
        brushes.Add(b);
        RibbonKitIO.LoadParts(folder, b, this);
        revision++;
        return b;
    }

    private void LoadUserFolder()
    {
        userBrushesLoaded = 0;
        kitsLoaded = 0;
        lastProblem = "";
        string dir = UserFolder();
        try
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string[] subs = Directory.GetDirectories(dir);
            // Sorting without regard to case gives a stable order, so which duplicate gets the
            // suffix is the same each run.
            System.Array.Sort(subs, System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < subs.Length; i++)
            {
                RibbonBrush b = RibbonBrushLoader.LoadFolder(subs[i], transform);
                if (b == null) continue;
                b.brushName = UniqueName(b.brushName);
                b.gameObject.name = "RibbonBrush " + b.brushName;
                brushes.Add(b);
                userBrushesLoaded++;
                if (RibbonKitIO.LoadParts(subs[i], b, this)) kitsLoaded++;
            }
        }
        catch (System.Exception e)
        {
            // A bad drive or a locked file must never cost the whole track's brush list.
            lastProblem = e.Message;
            Debug.LogWarning("[RibbonPath] Could not read the track brush folder " + dir + ": " + e.Message);
        }
        // Runs outside the try, so the decal folders load even when the ribbon folder failed.
        LoadPbrDecalFolders();
    }

    public int kitsLoaded;
    public int decalBrushesLoaded;

    /// <summary>The PBR decal folders in persistentDataPath, the same folders the decal drag tool
    /// reads, each listed by the track as one ribbon.</summary>
    private void LoadPbrDecalFolders()
    {
        decalBrushesLoaded = 0;
        string dir = PbrDecalLibrary.UserFolder();
        try
        {
            // This folder is only read, never created.
            if (!Directory.Exists(dir)) return;
            string[] subs = Directory.GetDirectories(dir);
            System.Array.Sort(subs, System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < subs.Length; i++)
            {
                RibbonBrush b = RibbonBrushSetLoader.LoadSetFolder(subs[i], transform);
                if (b == null) continue;
                b.brushName = UniqueName(b.brushName);
                b.gameObject.name = "RibbonBrush " + b.brushName;
                brushes.Add(b);
                decalBrushesLoaded++;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[RibbonPath] Could not read the PBR decal folder " + dir + ": " + e.Message);
        }
    }

    /// <summary>Take the brush's fresh maps in and make it pickable, the way a swatch is added in
    /// On Paint. The caller supplies a brush that is on no list yet.</summary>
    public RibbonBrush Register(RibbonBrush b)
    {
        if (b == null) return null;
        b.brushName = UniqueName(b.brushName);
        b.gameObject.name = "RibbonBrush " + b.brushName;
        brushes.Add(b);
        revision++;
        return b;
    }

    // ---------- lookup ----------

    /// <summary>The given name, or the same name with a number added until it is free.</summary>
    public string UniqueName(string wanted)
    {
        if (string.IsNullOrEmpty(wanted)) wanted = "Ribbon";
        if (Find(wanted) == null) return wanted;
        // Tries "Name 2" up to "Name 998"; if all are taken the wanted name is returned and a
        // duplicate is allowed.
        for (int n = 2; n < 999; n++)
        {
            string test = wanted + " " + n;
            if (Find(test) == null) return test;
        }
        return wanted;
    }

    public RibbonBrush Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        for (int i = 0; i < brushes.Count; i++)
            if (brushes[i] != null && brushes[i].brushName == name) return brushes[i];
        return null;
    }

    /// <summary>The brush a fresh track starts on.</summary>
    public RibbonBrush First()
    {
        EnsureLoaded();
        for (int i = 0; i < brushes.Count; i++)
            if (brushes[i] != null && brushes[i].IsUsable()) return brushes[i];
        return null;
    }

    public List<string> Names()
    {
        EnsureLoaded();
        List<string> n = new List<string>();
        for (int i = 0; i < brushes.Count; i++)
            if (brushes[i] != null) n.Add(brushes[i].brushName);
        return n;
    }
}
