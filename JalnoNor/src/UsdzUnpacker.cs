/*
 * Extracts a .usdz zip package into a folder of its own under the Unity temporary cache and
 * returns the path of the USD layer to load. Unpack names the folder from a hash of the package's
 * full path, size and write time. It reuses the folder when a marker from an earlier unpack still
 * names an existing layer; otherwise it wipes the folder and extracts again under entry-count,
 * size and path checks. The marker is written only after a full extraction, so a folder left by a
 * failed run is deleted by the next call. The public last* fields record the outcome of the latest
 * call.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

// Unpacks .usdz packages into a cached folder and reports the layer to read.
public class UsdzUnpacker : MonoBehaviour
{
    /// <summary>
    /// A package with more entries than this is rejected before anything is written.
    /// </summary>
    public int maxEntries = 20000;

    /// <summary>
    /// Cap on the summed uncompressed sizes of extracted entries, in megabytes.
    /// </summary>
    public int maxTotalMegabytes = 4096;

    public string lastPackage = "";
    public string lastFolder = "";
    public string lastRootLayer = "";
    public int lastEntries;
    public long lastBytes;
    public bool lastFromCache;
    public string lastError = "";

    /// <summary>
    /// Cached by Get and shared by every caller of it.
    /// </summary>
    static UsdzUnpacker instance;

    /// <summary>
    /// Returns the cached instance, else the first UsdzUnpacker in the scene, inactive ones
    /// included, else a new component on host. It returns null only when none exists and host is
    /// null.
    /// </summary>
    public static UsdzUnpacker Get(GameObject host)
    {
        if (instance != null)
        {
            return instance;
        }
        instance = FindObjectOfType<UsdzUnpacker>(true);
        if (instance == null && host != null)
        {
            instance = host.AddComponent<UsdzUnpacker>();
        }
        return instance;
    }

    /// <summary>
    /// The extension check ignores case, so "Model.USDZ" counts.
    /// </summary>
    public static bool IsUsdz(string path)
    {
        return !string.IsNullOrEmpty(path)
            && string.Equals(Path.GetExtension(path), ".usdz", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true with rootLayerPath set to an existing layer file, or false with error set
    /// through Fail. All last* fields are reset first so results from two calls never mix.
    /// </summary>
    public bool Unpack(string packagePath, out string rootLayerPath, out string error)
    {
        rootLayerPath = null;
        error = null;
        lastPackage = packagePath ?? "";
        lastFolder = "";
        lastRootLayer = "";
        lastEntries = 0;
        lastBytes = 0;
        lastFromCache = false;
        lastError = "";

        try
        {
            if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
            {
                return Fail("USDZ file does not exist: " + packagePath, out error);
            }

            // A folder named for the package, its size and its write time keeps
            // two imports from laying one on top of the other.
            FileInfo source = new FileInfo(packagePath);
            // Lowercasing the full path makes the hash ignore case; a changed size or write time
            // gives a new folder, so an edited package is unpacked fresh.
            string serial = Fnv(System.IO.Path.GetFullPath(packagePath).ToLowerInvariant()
                + "|" + source.Length + "|" + source.LastWriteTimeUtc.Ticks);
            string folder = System.IO.Path.Combine(
                Application.temporaryCachePath, "UsdzUnpacked",
                SafeName(System.IO.Path.GetFileNameWithoutExtension(packagePath)) + "_" + serial);
            string marker = System.IO.Path.Combine(folder, ".jalnonor_root");
            lastFolder = folder;

            if (File.Exists(marker))
            {
                // A marker names a file that may since have gone, so the worst a
                // stale copy can do is be unpacked again.
                string rootName = File.ReadAllText(marker).Trim();
                string existing = System.IO.Path.Combine(folder, rootName);
                if (rootName.Length > 0 && File.Exists(existing))
                {
                    rootLayerPath = existing;
                    lastRootLayer = existing;
                    lastFromCache = true;
                    Debug.Log("[Usdz] Using the unpacked copy of "
                        + Path.GetFileName(packagePath) + ": " + existing);
                    return true;
                }
            }
            // Removes any leftover folder without a usable marker, so files from an earlier
            // partial or older unpack cannot mix in.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);

            // The trailing separator makes the prefix test exact; without it, a sibling folder
            // whose name merely starts with this folder's name would pass.
            string root = System.IO.Path.GetFullPath(folder);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }
            string markerPath = System.IO.Path.GetFullPath(marker);

            // The long operands keep this from overflowing int: 4096 gives 4,294,967,296 bytes.
            long byteLimit = maxTotalMegabytes * 1024L * 1024L;
            string bestLayer = null;

            using (FileStream stream = File.OpenRead(packagePath))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > maxEntries)
                {
                    return Fail("The USDZ package has " + archive.Entries.Count
                        + " entries (limit " + maxEntries + ").", out error);
                }

                for (int e = 0; e < archive.Entries.Count; e++)
                {
                    ZipArchiveEntry entry = archive.Entries[e];
                    string name = entry.FullName.Replace('\\', '/');
                    // Directory entries end with a slash and are skipped; their folders are
                    // created when a file inside needs them.
                    if (name.Length == 0 || name.EndsWith("/"))
                    {
                        continue;
                    }

                    // Exporters occasionally store absolute or traversing names.
                    // A usdz does not deserve to reach outside its own folder.
                    string destination = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(folder, name.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                    if (System.IO.Path.IsPathRooted(name)
                        || !destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        return Fail("The USDZ package has an entry that points outside the package ("
                            + name + ").", out error);
                    }
                    // The cache marker is written only by this class, never taken from the package.
                    if (string.Equals(destination, markerPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Adds the size each entry declares before writing it, so the limit stops
                    // extraction before an over-limit entry reaches disk.
                    lastBytes += entry.Length;
                    if (lastBytes > byteLimit)
                    {
                        return Fail("The USDZ package unpacks to more than "
                            + maxTotalMegabytes + " MB.", out error);
                    }

                    string parent = System.IO.Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    using (Stream output = entry.Open())
                    using (FileStream writer = File.Create(destination))
                    {
                        output.CopyTo(writer);
                    }
                    lastEntries++;

                    // The first layer in archive order becomes the root layer, whatever subfolder
                    // it sits in.
                    if (bestLayer == null && IsLayer(name))
                    {
                        bestLayer = name.Replace('/', System.IO.Path.DirectorySeparatorChar);
                    }
                }
            }

            if (bestLayer == null)
            {
                return Fail("The USDZ package holds no .usd, .usda or .usdc layer to read.", out error);
            }

            // Written last, as a path relative to folder, so the cache check above accepts only
            // fully unpacked folders.
            File.WriteAllText(marker, bestLayer);
            rootLayerPath = System.IO.Path.Combine(folder, bestLayer);
            lastRootLayer = rootLayerPath;
            Debug.Log("[Usdz] Unpacked " + Path.GetFileName(packagePath)
                + ": " + lastEntries + " files, " + (lastBytes / 1024L) + " KB, root layer "
                + bestLayer + " -> " + folder);
            return true;
        }
        catch (InvalidDataException)
        {
            return Fail("The file is not a readable USDZ package (not a zip).", out error);
        }
        catch (Exception exception)
        {
            return Fail("USDZ unpack failed: " + exception.Message, out error);
        }
    }

    /// <summary>
    /// Stores the message in both error and lastError, logs it as a warning, and returns false so
    /// callers can return its result directly.
    /// </summary>
    bool Fail(string message, out string error)
    {
        error = message;
        lastError = message;
        Debug.LogWarning("[Usdz] " + message);
        return false;
    }

    /// <summary>
    /// Matches the three layer extensions, ignoring case; a nested .usdz is not treated as a layer.
    /// </summary>
    static bool IsLayer(string name)
    {
        string extension = System.IO.Path.GetExtension(name);
        return string.Equals(extension, ".usd", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".usda", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".usdc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a folder-name part from the package name: characters other than letters, digits, '-'
    /// and '_' become '_', and the result is cut to 40 characters, so "My Model.v2" becomes
    /// "My_Model_v2".
    /// </summary>
    static string SafeName(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "package";
        }
        char[] chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_')
            {
                chars[i] = '_';
            }
        }
        string clean = new string(chars);
        return clean.Length > 40 ? clean.Substring(0, 40) : clean;
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 code units, written as eight lowercase hex digits and
    /// used only to name cache folders.
    /// </summary>
    static string Fnv(string s)
    {
        uint hash = 2166136261u;
        for (int i = 0; i < s.Length; i++)
        {
            hash ^= s[i];
            hash *= 16777619u;
        }
        return hash.ToString("x8");
    }
}
