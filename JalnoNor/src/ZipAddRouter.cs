using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// JalnoNor - imports a .zip without the user naming what is inside it.
///
/// The zip is peeked first and routed by what is in it:
///
///   Empty scene                        -> Material Importer
///   Model in scene, no mesh, paint maps -> Material Importer, onto that model
///   Model in scene, meshes in the zip  -> Add Mesh, once per picked mesh
///   Model in scene, images only        -> each image opens as a reference
///
/// More than one mesh in a zip
/// ---------------------------
/// The same model can come in several formats. One entry is kept per model
/// (the first in the zip, unless a later one has a better format rank), and
/// when a kit of LODs is there only its finest LOD is added - the coarser ones
/// stay behind.
/// </summary>
public class ZipAddRouter : MonoBehaviour
{
    [Header("Wiring")]
    public MaterialFolderImporter materialFolderImporter; // the .zip branch that already exists
    public MeshMergeController meshMerge;                 // drops meshes into the scene, one per call
    public ModelImporter modelImporter;
    public ClipboardStarterController clipboardStarter;   // asked the same question this router asks
    public ReferenceImageController referenceImages;
    public StatusBarController statusBar;

    [Header("Options")]
    public int maxMeshesPerZip = 8;          // a kit is one; more than this is almost certainly several
    public int maxReferenceImagesPerZip = 12;
    /// <summary>
    /// Measured with unscaled time, so a paused or slowed timescale does not stretch the wait.
    /// </summary>
    public float waitForMergeSeconds = 600f; // an add can take a while; never wait forever
    public float referenceCascadePx = 32f;

    // ---------------------------------------------------------------- last result

    public string lastZip = "";
    /// <summary>
    /// Only these five values are ever assigned, and it is cleared at the start of each AddZip.
    /// </summary>
    public string lastRoute = "";           // "material onto model" | "material importer (empty scene)" | "add meshes" | "reference images" | "nothing"
    public string lastMessage = "";
    public string lastExtraction = "";
    public List<string> lastMeshesQueued = new List<string>();
    public bool busy;
    public int lastMeshCount;
    public int lastImageCount;
    public int lastMapCount;

    private const string TempFolderName = "ZipAdd";

    private void Start()
    {
        // Extraction folders from earlier sessions are only removed here, at startup; folders made
        // during this session stay until the next launch.
        CleanOldExtractions();
    }

    public static bool IsZipPath(string path)
    {
        return !string.IsNullOrEmpty(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    // ----------------------------------------------------------------- entry point

    public void AddZip(string zipPath)
    {
        lastZip = zipPath ?? "";
        lastRoute = "";

        if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
        {
            Say("That zip could not be found: " + zipPath);
            return;
        }
        // busy is only set by AddMeshesRoutine, so the image and material routes never block a
        // later zip.
        if (busy)
        {
            // Queueing two meshed zips at once would interleave them in the merge
            // queue and make the status badge unreadable.
            Say("A zip is still being added. Wait for it to finish.");
            return;
        }

        List<string> meshEntries = new List<string>();
        List<string> imageEntries = new List<string>();
        int mapCount;
        if (!Peek(zipPath, meshEntries, imageEntries, out mapCount)) return; // Say()'d already

        lastMeshCount = meshEntries.Count;
        lastImageCount = imageEntries.Count;
        lastMapCount = mapCount;

        string zipName = Path.GetFileName(zipPath);
        // Without a model, every zip goes to the Material Importer, even one that holds meshes.
        bool hasModel = SceneHasModel();
        Debug.Log("[ZipAddRouter] " + zipName
            + ": meshes=" + meshEntries.Count
            + " images=" + imageEntries.Count
            + " maps=" + mapCount
            + " sceneHasModel=" + hasModel);

        // A zip of paint maps for a model someone already has is what the
        // Material Importer exists for. Keep that path; do not reinvent it.
        if (!hasModel || (meshEntries.Count == 0 && mapCount > 0))
        {
            lastRoute = hasModel ? "material onto model" : "material importer (empty scene)";
            MaterialFolderImporter mfi = Get(ref materialFolderImporter);
            if (mfi == null) { Say("Zip files cannot be read in this build."); return; }
            mfi.ImportPath(zipPath);
            return;
        }

        if (meshEntries.Count > 0)
        {
            lastRoute = "add meshes";
            StartCoroutine(AddMeshesRoutine(zipPath, meshEntries));
            return;
        }

        if (imageEntries.Count > 0)
        {
            lastRoute = "reference images";
            OpenImagesAsReferences(zipPath, imageEntries);
            return;
        }

        // Reached with a model present and no meshes or images; a zip whose only images match no
        // suffix still opens them as references.
        lastRoute = "nothing";
        Say(zipName + " has no meshes or images JalnoNor can read, so nothing was added.");
    }

    // -------------------------------------------------------------------- peeking

    /// <summary>
    /// Lists the zip's entries without extracting anything. Returns false and
    /// says why only if the archive itself is unreadable.
    /// </summary>
    private bool Peek(string zipPath, List<string> meshEntries, List<string> imageEntries, out int mapCount)
    {
        mapCount = 0;

        MaterialFolderImporter mfi = Get(ref materialFolderImporter);
        // With no importer the suffix map is null, so mapCount stays 0 and a maps-only zip is
        // treated as plain images.
        MegascansSuffixMap map = mfi != null ? mfi.suffixMap : null;

        try
        {
            using (FileStream fs = File.OpenRead(zipPath))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.Name;
                    if (string.IsNullOrEmpty(name)) continue;  // folder entry
                    if (IsJunkEntry(entry.FullName)) continue;

                    if (ModelFileExtensions.Matches(name))
                    {
                        meshEntries.Add(entry.FullName);
                    }
                    else if (ImageFileExtensions.Matches(name))
                    {
                        imageEntries.Add(entry.FullName);
                        // Maps are counted within the image list, so every map is also an image
                        // entry.
                        if (map != null && map.Match(name).matched) mapCount++;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Say("That zip would not open: " + ex.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Archives carry folder records, Finder's __MACOSX mirror tree and AppleDouble
    /// sidecars. They are never meshes or images.
    /// </summary>
    public static bool IsJunkEntry(string fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return true;
        string n = fullName.Replace('\\', '/');
        // Ordinal StartsWith and Contains, so "__macosx" in another case is not treated as junk.
        if (n.StartsWith("__MACOSX/") || n.Contains("/__MACOSX/")) return true;
        string name = n.Substring(n.LastIndexOf('/') + 1);
        return name.StartsWith("._");
    }

    // --------------------------------------------------------- adding meshes

    private IEnumerator AddMeshesRoutine(string zipPath, List<string> meshEntries)
    {
        busy = true;
        string zipName = Path.GetFileName(zipPath);
        Say("Unzipping " + zipName + "...");
        // Also makes AddZip return before any extraction work starts.
        yield return null; // let the UI draw the status before the archive is read

        string folder = ExtractKeepingFolders(zipPath);
        // ExtractKeepingFolders has already reported the failure; busy is released so the next zip
        // is accepted.
        if (string.IsNullOrEmpty(folder)) { busy = false; yield break; }
        lastExtraction = folder;

        // Picks are entry names from Peek and are joined under the extraction folder, so entries
        // blocked at extraction are skipped by the File.Exists check.
        List<string> picks = PickMeshes(meshEntries);

        int skippedForCap = 0;
        if (picks.Count > maxMeshesPerZip)
        {
            skippedForCap = picks.Count - maxMeshesPerZip;
            // Keeps the first picks in zip order. With 10 picks and a cap of 8, entries 9 and 10
            // are dropped and skippedForCap is 2.
            picks.RemoveRange(maxMeshesPerZip, skippedForCap);
        }

        lastMeshesQueued.Clear();
        MeshMergeController mm = Get(ref meshMerge);
        if (mm == null) { Say("Add Mesh is not available in this build."); busy = false; yield break; }

        int added = 0;
        for (int i = 0; i < picks.Count; i++)
        {
            string full = SafeJoin(folder, picks[i]);
            if (full == null || !File.Exists(full)) continue;

            // Wait for Add Mesh to accept this one before handing it the next,
            // and stop cleanly if it keeps refusing.
            float waited = 0f;
            // If the wait runs out, the check below sees the refusal still there and stops the
            // whole batch, not just this mesh.
            while (mm.RefusalReason(true) != null && waited < waitForMergeSeconds)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            string why = mm.RefusalReason(true);
            if (why != null) { Say("Stopped adding meshes from " + zipName + ": " + why); break; }

            lastMeshesQueued.Add(picks[i]);
            Debug.Log("[ZipAddRouter] Adding mesh " + (i + 1) + "/" + picks.Count
                + " from " + zipName + ": " + picks[i]);
            mm.AddFromPath(full);
            added++;
            // One frame between adds so Add Mesh can register this one before RefusalReason is
            // asked again.
            yield return null;
        }

        busy = false;
        string tail = skippedForCap > 0
            ? " " + skippedForCap + " more mesh(es) in the zip were not added (limit " + maxMeshesPerZip + " per zip)."
            : "";
        Debug.Log("[ZipAddRouter] " + zipName + ": queued " + added + " mesh(es)." + tail);
        // A full success shows no status message here, so the last status is whatever Add Mesh
        // set.
        if (tail.Length > 0) Say(tail.Trim());
    }

    /// <summary>
    /// The pure decision: of the meshes a zip holds, which are added.
    ///
    /// 1. One per model - entries that differ only by extension are the same
    ///    model. The first one in the zip is kept, unless a later one has a
    ///    better format rank.
    /// 2. One per kit - when the zip carries LODs, only the finest is added.
    ///    The coarser ones stay behind.
    /// </summary>
    public static List<string> PickMeshes(List<string> entries)
    {
        // Stem key -> chosen entry with that stem, in zip order.
        Dictionary<string, string> bestByStem = new Dictionary<string, string>();
        List<string> orderedStems = new List<string>();
        for (int i = 0; i < entries.Count; i++)
        {
            string e = entries[i];
            string stem = StemKey(e);
            string existing;
            if (!bestByStem.TryGetValue(stem, out existing))
            {
                // The first entry of a stem takes its place in the order.
                bestByStem[stem] = e;
                orderedStems.Add(stem);
            }
            else if (FormatRank(e) < FormatRank(existing))
            {
                // A later entry with a better format replaces the stored one
                // while keeping its place in the order.
                bestByStem[stem] = e;
            }
        }

        // LOD group -> the finest LOD present.
        Dictionary<string, int> finestLod = new Dictionary<string, int>();
        for (int i = 0; i < orderedStems.Count; i++)
        {
            string entry = bestByStem[orderedStems[i]];
            int lod;
            string group = LodGroup(entry, out lod);
            // Entries with no LOD tag are never filtered by the LOD step.
            if (lod < 0) continue;

            int current;
            if (!finestLod.TryGetValue(group, out current) || lod < current)
                finestLod[group] = lod;
        }

        List<string> keep = new List<string>();
        for (int i = 0; i < orderedStems.Count; i++)
        {
            string entry = bestByStem[orderedStems[i]];
            int lod;
            string group = LodGroup(entry, out lod);
            if (lod >= 0)
            {
                int best;
                // If the same LOD number appears twice in a group, for example LOD0.fbx in two
                // folders that map to one group, both are kept.
                if (finestLod.TryGetValue(group, out best) && lod != best) continue;
            }
            keep.Add(entry);
        }
        return keep;
    }

    /// <summary>
    /// The part of an entry name that identifies the model, without its extension.
    /// FBX/LOD0.FBX and FBX/LOD0.OBJ are the same model; FBX/LOD0.FBX and
    /// FBX/LOD1.FBX are not.
    /// </summary>
    private static string StemKey(string entry)
    {
        string n = entry.Replace('\\', '/').ToLowerInvariant();
        int dot = n.LastIndexOf('.');
        int slash = n.LastIndexOf('/');
        // A dot only in a folder name, such as "v1.2/mesh", is not an extension, so the whole name
        // is the stem.
        if (dot <= slash) return n;
        return n.Substring(0, dot);
    }

    /// <summary>
    /// Where an entry sits in ModelFileExtensions order; lower is better. The
    /// tie-break when two entries share a stem.
    /// </summary>
    private static int FormatRank(string entry)
    {
        // Used here only to take the extension in the form ModelFileExtensions.All holds.
        string ext = ImageFileExtensions.Normalize(entry);
        for (int i = 0; i < ModelFileExtensions.All.Length; i++)
        {
            if (ModelFileExtensions.All[i] == ext) return i;
        }
        return 999; // not a mesh at all; such entries never get here
    }

    /// <summary>
    /// If this entry is one LOD of a kit, returns the group it belongs to and its
    /// level; otherwise returns the entry's own stem and -1. "Weapon/LOD2.fbx" and
    /// "Weapon/LOD0.fbx" are the same kit at different levels of detail.
    /// </summary>
    private static string LodGroup(string entry, out int lod)
    {
        lod = -1;
        string stem = StemKey(entry);

        // The last "lod" is used, so "lodge_lod1" reads level 1. Matching is on the lower-cased
        // stem.
        int at = stem.LastIndexOf("lod");
        if (at < 0) return stem;

        int after = at + 3;
        int len = stem.Length;
        int i = after;
        while (i < len && char.IsDigit(stem[i])) i++;
        if (i == after) return stem; // "LOD" with no number: a name, not an LOD tag

        // A very long digit run would overflow int.Parse and throw out of PickMeshes.
        lod = int.Parse(stem.Substring(after, i - after));
        // Drop the number so LOD0 and LOD1 share a group; keep everything else.
        return stem.Substring(0, after) + "#" + stem.Substring(i);
    }

    // ------------------------------------------------------- images as references

    private void OpenImagesAsReferences(string zipPath, List<string> imageEntries)
    {
        string zipName = Path.GetFileName(zipPath);

        ReferenceImageController ric = Get(ref referenceImages);
        if (ric == null) { Say("Reference images are not available in this build."); return; }

        // Every image goes into the same extraction folder; each one becomes its
        // own reference window.
        string folder = ExtractKeepingFolders(zipPath);
        if (string.IsNullOrEmpty(folder)) return;
        lastExtraction = folder;

        int opened = 0;
        // Images that fail to load do not count toward the cap, so later ones are tried in their
        // place.
        for (int i = 0; i < imageEntries.Count && opened < maxReferenceImagesPerZip; i++)
        {
            string full = SafeJoin(folder, imageEntries[i]);
            if (full == null || !File.Exists(full)) continue;
            if (ric.LoadReferenceFromFile(full) != null) opened++;
        }

        // This counts failures and missing files as well as those past the cap.
        int left = imageEntries.Count - opened;
        Say("Opened " + opened + " image(s) from " + zipName + " as reference windows."
            + (left > 0 ? " " + left + " more were not opened." : ""));
    }

    // -------------------------------------------------------------- extraction

    /// <summary>
    /// Extracts the whole zip under its own folder names, so a mesh lands back
    /// beside the textures that sit next to it. Entries that would escape the
    /// folder are skipped. Returns "" if the zip would not open.
    /// </summary>
    public string ExtractKeepingFolders(string zipPath)
    {
        // Ticks make each extraction folder unique, so adding the same zip twice never writes over
        // the first copy.
        string safeName = MaterialFolderImporter.FlattenedEntryName(Path.GetFileNameWithoutExtension(zipPath));
        string dest = Path.Combine(Path.Combine(Application.temporaryCachePath, TempFolderName),
                                   safeName + "_" + DateTime.UtcNow.Ticks);

        int blocked = 0;
        try
        {
            Directory.CreateDirectory(dest);
            using (FileStream fs = File.OpenRead(zipPath))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (IsJunkEntry(entry.FullName)) continue;
                    string outPath = SafeJoin(dest, entry.FullName);
                    // Counted together with write failures in the warning below.
                    if (outPath == null) { blocked++; continue; }
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        using (Stream inStream = entry.Open())
                        using (FileStream outStream = File.Create(outPath))
                            inStream.CopyTo(outStream);
                    }
                    catch (Exception ex)
                    {
                        blocked++;
                        Debug.LogWarning("[ZipAddRouter] Skipped " + entry.FullName + ": " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Say("That zip would not open: " + ex.Message);
            return "";
        }

        if (blocked > 0) Debug.LogWarning("[ZipAddRouter] " + blocked + " entr(ies) skipped in " + zipPath);
        return dest;
    }

    /// <summary>
    /// Joins a zip entry name under root. Returns null for empty, drive-qualified
    /// or traversing names, and for names the file system rejects.
    /// </summary>
    public static string SafeJoin(string root, string entryFullName)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(entryFullName)) return null;
        try
        {
            string name = entryFullName.Replace('\\', '/').TrimStart('/');
            // Any colon is rejected, which covers drive letters and also NTFS stream names.
            if (name.Length == 0 || name.Contains(":")) return null;
            // The trailing separator stops a sibling like "root2" from passing the prefix test for
            // "root".
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string outFull = Path.GetFullPath(Path.Combine(rootFull, name.Replace('/', Path.DirectorySeparatorChar)));
            // The case-insensitive compare also accepts a case-different root on case-sensitive
            // file systems.
            if (!outFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null; // traversal
            return outFull;
        }
        catch (Exception) { return null; }
    }

    private void CleanOldExtractions()
    {
        try
        {
            string root = Path.Combine(Application.temporaryCachePath, TempFolderName);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ZipAddRouter] Could not clean old zip folders: " + ex.Message);
        }
    }

    // ------------------------------------------------------------- helpers

    private bool SceneHasModel()
    {
        ClipboardStarterController csc = Get(ref clipboardStarter);
        // The clipboard starter wins when present; the model importer is only the fallback.
        if (csc != null) return csc.SceneHasModel();
        ModelImporter mi = Get(ref modelImporter);
        return mi != null && mi.currentModel != null;
    }

    private T Get<T>(ref T field) where T : Component
    {
        // Includes inactive objects. A missing component is looked up again on every call, since
        // the field stays null.
        if (field == null) field = FindObjectOfType<T>(true);
        return field;
    }

    private void Say(string msg)
    {
        lastMessage = msg;
        StatusBarController sbc = Get(ref statusBar);
        if (sbc != null) sbc.SetStatus(msg);
        Debug.Log("[ZipAddRouter] " + msg);
    }
}
