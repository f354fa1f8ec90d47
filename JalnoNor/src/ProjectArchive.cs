using System;
using System.IO;
using System.IO.Compression;
using Debug = UnityEngine.Debug;

// The .mpaintz container: one zip per save, holding the manifest, the images and the
// other project files. Writing stages the content into a real temp folder first and
// then zips it.
public static class ProjectArchive {
    // True for a single-file project (.mpaintz or .mpaint).
    public static bool IsArchivePath(string path) {
        if (string.IsNullOrEmpty(path)) return false;
        string ext = Path.GetExtension(path);
        return string.Equals(ext, ".mpaintz", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".mpaint", StringComparison.OrdinalIgnoreCase);
    }

    // Zips everything under stageDir into filePath as a .mpaintz. Images are stored
    // uncompressed (the codecs already compress them), everything else deflated. Builds the
    // archive beside the destination and installs it through SaveSwap only once it is
    // complete, so an export to an arbitrary user-chosen path gets the same crash safety
    // as a save into the managed projects folder.
    public static bool Pack(string stageDir, string filePath, out string error) {
        error = "";
        // The temp file sits beside the destination, so the installer works within one folder; a
        // destination of "a.mpaintz" stages as "a.mpaintz.saving".
        string tempPath = filePath + ".saving";

        // Set once the new archive is complete in tempPath.
        bool built = false;
        try {
            // A crashed earlier Pack can leave its temp behind - leftovers are cleared,
            // they were never project data.
            FileOpRetry.Run(() => {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }, "clear the previous temp file");

            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so creation is skipped and the working
            // directory is used.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write)) {
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true)) {
                    // Only top-level files are packed; subfolders of stageDir are never included.
                    foreach (var path in Directory.GetFiles(stageDir)) {
                        string name = Path.GetFileName(path);
                        // Only ".png" is stored uncompressed; other image extensions fall through
                        // to Fastest deflate.
                        var level = string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)
                            ? CompressionLevel.NoCompression
                            : CompressionLevel.Fastest;
                        // Entries use the bare file name, matching Unpack, which flattens every
                        // entry to its file name.
                        using (var src = zip.CreateEntry(name, level).Open())
                        using (var file = File.OpenRead(path)) file.CopyTo(src);
                    }
                }
                // Flush the bytes to disk before the installer moves the file into place.
                fs.Flush(true);
            }
            built = true;

            // SaveSwap replaces the destination with the complete temp file.
            SaveSwap.Install(tempPath, filePath);
            return true;
        } catch (Exception ex) {
            error = "JalnoNor could not write the project file. Check that the location is writable and has free space. Details: " + ex.Message;
            // Once built is true, the temp file is left in place so a failed install never
            // discards a finished archive.
            if (built) {
                Debug.LogWarning("[ProjectArchive] The packed archive was complete but could not be installed. It is kept at '"
                    + tempPath + "' and will be offered as a recovery on the next launch.");
            } else {
                // Only a complete archive survives - a partial one is removed.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception cleanupEx) { Debug.LogWarning("[ProjectArchive] Could not remove temp file '" + tempPath + "': " + cleanupEx.Message); }
            }
            return false;
        }
    }

    // Extracts a .mpaintz into destDir (wiping it first - load targets a clean stage).
    // Entry names are reduced with GetFileName, which strips any directory parts.
    public static bool Unpack(string filePath, string destDir, out string error) {
        error = "";
        try {
            // Any files already in destDir are lost here, even if the archive then fails to open.
            if (Directory.Exists(destDir)) Directory.Delete(destDir, true);
            Directory.CreateDirectory(destDir);
            using (var fs = File.OpenRead(filePath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {
                foreach (var entry in zip.Entries) {
                    // Two entries with the same file name in different folders land on the same
                    // path, and the later one wins.
                    string name = Path.GetFileName(entry.FullName);
                    // Directory entries end in a separator and yield an empty name, so they are
                    // skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    string outPath = Path.Combine(destDir, name);
                    using (var src = entry.Open())
                    using (var file = new FileStream(outPath, FileMode.Create, FileAccess.Write))
                        src.CopyTo(file);
                }
            }
            return true;
        } catch (Exception ex) {
            error = "JalnoNor could not read this project file. It may be damaged or not a JalnoNor project. Details: " + ex.Message;
            return false;
        }
    }

    // The manifest's text straight out of a .mpaintz, without unpacking to disk.
    // Null when the file cannot be read or holds no project.smp.
    public static string ReadManifestText(string filePath) {
        try {
            if (!File.Exists(filePath)) return null;
            using (var fs = File.OpenRead(filePath))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {
                // The lookup is by exact entry name at the archive root, so a manifest stored
                // under a folder is not found.
                var entry = zip.GetEntry("project.smp");
                if (entry == null) return null;
                using (var src = entry.Open())
                using (var reader = new StreamReader(src)) return reader.ReadToEnd();
            }
        } catch (Exception ex) {
            Debug.LogWarning("[ProjectArchive] Could not read manifest from '" + filePath + "': " + ex.Message);
            return null;
        }
    }
}
