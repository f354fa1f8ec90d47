/*
 * Checks that the weapon catalog lists only model files from the folder stored in PlayerPrefs,
 * matches them by file name ignoring directory and case, and that the downloader returns an
 * existing file's path or, for a missing one, an error naming the folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class WeaponCatalogTests
{
    [Fact]
    public void WeaponCatalogListsModelFilesAndDownloaderSaysWhereToPutMissingOnes()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cs2-weapons-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "AK-47.fbx"), "");
        // The text file must be skipped, leaving one weapon.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        // PlayerPrefs persists between runs, so the key is removed in the finally block.
        PlayerPrefs.SetString(CS2WeaponCatalog.FolderKey, folder);
        try
        {
            GameObject go = new GameObject("cs2");
            CS2WeaponCatalog catalog = go.AddComponent<CS2WeaponCatalog>();
            CS2WeaponDownloader downloader = go.AddComponent<CS2WeaponDownloader>();
            catalog.Initialize();
            Assert.Single(catalog.weapons);
            // Only the file name counts, in any case, not the folder it sits in.
            Assert.Equal("AK-47", catalog.FindByModelPath("/elsewhere/ak-47.FBX").name);

            string got = null;
            downloader.Fetch(catalog, catalog.Find("ak-47"), (ok, path, error) => got = ok ? path : null);
            Assert.Equal(Path.Combine(folder, "AK-47.fbx"), got);

            string failure = null;
            // AWP.fbx is not in the folder, so the fetch fails and the message has to point at
            // where to put it.
            downloader.Fetch(catalog, catalog.Add("AWP", "AWP.fbx", ""), (ok, path, error) => failure = ok ? null : error);
            Assert.Contains(folder, failure);
        }
        finally
        {
            PlayerPrefs.DeleteKey(CS2WeaponCatalog.FolderKey);
            Directory.Delete(folder, true);
        }
    }
}
