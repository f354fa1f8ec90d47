using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Gets a weapon's model file onto disk. A weapon already in the weapons folder is handed back
/// at once. Otherwise the file is fetched from the download source (a setting, empty by default)
/// as source + "/" + file name; with no source set the request fails and says where to put the
/// files instead.
/// </summary>
public class CS2WeaponDownloader : MonoBehaviour
{
    public const string SourceKey = "cs2.weapons.source";

    public bool busy;
    public float progress;
    public string lastError = "";

    public string Source { get { return PlayerPrefs.GetString(SourceKey, ""); } }

    /// <summary>onDone(ok, local model path, error).</summary>
    public void Fetch(CS2WeaponCatalog catalog, CS2WeaponCatalog.Weapon weapon, Action<bool, string, string> onDone)
    {
        if (weapon == null || catalog == null)
        {
            Finish(onDone, false, "", "No weapon chosen.");
            return;
        }
        if (weapon.IsLocal)
        {
            Finish(onDone, true, weapon.modelPath, "");
            return;
        }
        if (string.IsNullOrEmpty(Source) || string.IsNullOrEmpty(weapon.fileName))
        {
            Finish(onDone, false, "", "\"" + weapon.name + "\" is not on this computer and no download source is set. Put its model file in " + catalog.Folder + ".");
            return;
        }
        if (busy)
        {
            Finish(onDone, false, "", "Another weapon is still downloading.");
            return;
        }
        StartCoroutine(Download(catalog, weapon, onDone));
    }

    IEnumerator Download(CS2WeaponCatalog catalog, CS2WeaponCatalog.Weapon weapon, Action<bool, string, string> onDone)
    {
        busy = true;
        progress = 0f;
        string url = Source.TrimEnd('/') + "/" + Uri.EscapeDataString(weapon.fileName);
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                progress = req.downloadProgress;
                yield return null;
            }
            busy = false;
            progress = 1f;
            if (req.result != UnityWebRequest.Result.Success)
            {
                Finish(onDone, false, "", "Could not download \"" + weapon.name + "\": " + req.error);
                yield break;
            }
            string path = Path.Combine(catalog.Folder, weapon.fileName);
            try
            {
                Directory.CreateDirectory(catalog.Folder);
                File.WriteAllBytes(path, req.downloadHandler.data);
            }
            catch (Exception e)
            {
                Finish(onDone, false, "", "Could not save \"" + weapon.name + "\": " + e.Message);
                yield break;
            }
            catalog.Add(weapon.name, weapon.fileName, path);
            Finish(onDone, true, path, "");
        }
    }

    void Finish(Action<bool, string, string> onDone, bool ok, string path, string error)
    {
        lastError = error;
        if (onDone != null) onDone(ok, path, error);
    }
}
