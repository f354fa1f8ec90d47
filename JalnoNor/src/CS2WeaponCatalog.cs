using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The CS2 weapon models the app knows about: the model files in the weapons folder (a setting,
/// by default "CS2Weapons" in the app's data folder), plus any entry added at run time. Each
/// weapon is named after its file; an entry without a local file yet can be fetched by the
/// CS2WeaponDownloader.
/// </summary>
public class CS2WeaponCatalog : MonoBehaviour
{
    public const string FolderKey = "cs2.weapons.folder";
    static readonly string[] ModelExtensions = { ".fbx", ".obj", ".glb", ".gltf" };

    public class Weapon
    {
        public string name;
        public string fileName;
        public string modelPath;   // empty until the file is on disk

        public bool IsLocal { get { return !string.IsNullOrEmpty(modelPath) && File.Exists(modelPath); } }
    }

    public readonly List<Weapon> weapons = new List<Weapon>();
    public event Action OnCatalogChanged;
    public string lastError = "";

    public string Folder
    {
        get
        {
            string folder = PlayerPrefs.GetString(FolderKey, "");
            return string.IsNullOrEmpty(folder) ? Path.Combine(Application.persistentDataPath, "CS2Weapons") : folder;
        }
    }

    /// <summary>Rescans the weapons folder; safe to call on every open.</summary>
    public void Initialize()
    {
        lastError = "";
        try
        {
            string folder = Folder;
            if (Directory.Exists(folder))
            {
                foreach (string path in Directory.GetFiles(folder))
                {
                    if (IsModelFile(path)) Add(Path.GetFileNameWithoutExtension(path), Path.GetFileName(path), path, false);
                }
            }
            for (int i = 0; i < weapons.Count; i++)
            {
                if (!string.IsNullOrEmpty(weapons[i].modelPath) && !File.Exists(weapons[i].modelPath)) weapons[i].modelPath = "";
            }
        }
        catch (Exception e)
        {
            lastError = e.Message;
        }
        weapons.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        if (OnCatalogChanged != null) OnCatalogChanged();
    }

    public static bool IsModelFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.IndexOf(ModelExtensions, ext) >= 0;
    }

    /// <summary>Adds or updates a weapon; a later call with the same name replaces its file.</summary>
    public Weapon Add(string name, string fileName, string modelPath)
    {
        return Add(name, fileName, modelPath, true);
    }

    Weapon Add(string name, string fileName, string modelPath, bool notify)
    {
        if (string.IsNullOrEmpty(name)) return null;
        Weapon w = Find(name);
        if (w == null)
        {
            w = new Weapon { name = name };
            weapons.Add(w);
        }
        if (!string.IsNullOrEmpty(fileName)) w.fileName = fileName;
        if (!string.IsNullOrEmpty(modelPath)) w.modelPath = modelPath;
        if (notify && OnCatalogChanged != null) OnCatalogChanged();
        return w;
    }

    public Weapon Find(string name)
    {
        for (int i = 0; i < weapons.Count; i++)
        {
            if (string.Equals(weapons[i].name, name, StringComparison.OrdinalIgnoreCase)) return weapons[i];
        }
        return null;
    }

    /// <summary>The weapon whose file is the given model file, by path or by file name.</summary>
    public Weapon FindByModelPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string file = Path.GetFileName(path);
        for (int i = 0; i < weapons.Count; i++)
        {
            Weapon w = weapons[i];
            if (string.Equals(w.modelPath, path, StringComparison.OrdinalIgnoreCase)
                || string.Equals(w.fileName, file, StringComparison.OrdinalIgnoreCase)) return w;
        }
        return null;
    }

    public List<Weapon> Search(string query)
    {
        var result = new List<Weapon>();
        for (int i = 0; i < weapons.Count; i++)
        {
            if (string.IsNullOrEmpty(query) || weapons[i].name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) result.Add(weapons[i]);
        }
        return result;
    }
}
