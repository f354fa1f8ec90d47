/*
 * Turns a failed export into one plain sentence the artist can act on, plus a longer detail block
 * for reports. Explain checks in a fixed order and returns the first hit: the given reason text,
 * then each captured log line, then live tests of the destination folder, then the first raw error
 * line. FromText matches lowercased message fragments against known causes. FromFolder checks that
 * the folder exists, then path length on Windows, then a real write of a probe file, then free
 * space. An empty string means no cause could be found.
 */
using System.Collections.Generic;
using System.IO;

namespace JalnoNor.Export
{
    /// <summary>
    /// Turns a writer failure into a sentence the artist can act on.
    /// </summary>
    /// <remarks>
    /// The cause of a failed export is usually something the artist can fix: a
    /// locked file, a full drive, a folder they may not write to, or a path the
    /// OS rejects. Every failure path says so plainly and, where useful, names
    /// the folder. This is pure string and file-system logic.
    /// </remarks>
    public static class ExportFailureExplainer
    {
        /// <summary>Name of the probe file written to shake out permission problems.</summary>
        public const string probeName = "~jalnonor_write_test.tmp";

        /// <summary>Below this many free bytes we warn about a full drive.</summary>
        public const long lowSpaceBytes = 50L * 1024 * 1024;

        /// <summary>Longest full path accepted on Windows without extended-length syntax.</summary>
        public const int windowsPathLimit = 259;

        /// <summary>
        /// A single line explaining a failure, or empty if nothing can be said.
        /// </summary>
        public static string Explain(string reason, string folder, List<string> files, List<string> logLines)
        {
            // The caller's own reason wins over anything logged, so it is matched first.
            string fromReason = FromText(reason);
            if (string.IsNullOrEmpty(fromReason) && logLines != null)
            {
                // Log lines are tried in capture order and the loop stops at the first that
                // FromText recognises, so an earlier warning can win over a later error.
                for (int i = 0; i < logLines.Count && string.IsNullOrEmpty(fromReason); i++)
                {
                    fromReason = FromText(logLines[i]);
                }
            }
            if (!string.IsNullOrEmpty(fromReason)) return fromReason;

            // The folder is only probed when no text matched, since probing touches the disk and
            // text matches are more specific.
            string fromFolder = FromFolder(folder, files);
            if (!string.IsNullOrEmpty(fromFolder)) return fromFolder;

            if (logLines != null)
            {
                for (int i = 0; i < logLines.Count; i++)
                {
                    string line = logLines[i];
                    // The StartsWith check picks up lines in the "Type: message" shape that
                    // ExportLogCapture builds, so warnings are passed over and only Error or
                    // Exception lines are quoted.
                    if (line.StartsWith("Error") || line.StartsWith("Exception"))
                    {
                        // A raw line is quoted only when nothing better was found; it is cut to
                        // 300 characters plus "..." so the sentence stays readable.
                        return "The writer reported: " + Shorten(line, 300);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The longer detail block: exactly what was attempted, so a report is
        /// actionable. Optional fields may be null.
        /// </summary>
        public static string Details(string summary, List<string> files, List<string> missing, List<string> logLines)
        {
            // Each section is written only when its list is non-empty, and every entry sits on its
            // own line indented two spaces; with all inputs null or empty the result is "".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(summary)) sb.Append("Summary: ").Append(summary).Append('\n');
            if (files != null && files.Count > 0)
            {
                sb.Append("Planned files (").Append(files.Count).Append("):\n");
                for (int i = 0; i < files.Count; i++) sb.Append("  ").Append(files[i]).Append('\n');
            }
            if (missing != null && missing.Count > 0)
            {
                sb.Append("Not found after export (").Append(missing.Count).Append("):\n");
                for (int i = 0; i < missing.Count; i++) sb.Append("  ").Append(missing[i]).Append('\n');
            }
            if (logLines != null && logLines.Count > 0)
            {
                sb.Append("Logged during export (").Append(logLines.Count).Append("):\n");
                for (int i = 0; i < logLines.Count; i++) sb.Append("  ").Append(logLines[i]).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matching is by substring on the invariant-lowercased text and the first group that
        /// matches wins. For example "IOException: Sharing violation on path C:\a.png" becomes
        /// "...sharing violation..." and gets the locked-file sentence, even if it also mentioned
        /// access. Null or empty input gives "".
        /// </summary>
        static string FromText(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            string s = t.ToLowerInvariant();

            if (s.Contains("being used by another process") || s.Contains("sharing violation")
                || s.Contains("locked a portion of the file"))
            {
                return "A file JalnoNor needed to overwrite is open in another program "
                    + "(an image editor, a game engine, a 3D app, or an Explorer preview). "
                    + "Close it there and export again.";
            }
            // "unauthorizedaccess" and the other fragments without spaces match .NET exception
            // type names such as UnauthorizedAccessException when they appear in the text.
            if (s.Contains("unauthorizedaccess") || s.Contains("access to the path")
                || s.Contains("access is denied") || s.Contains("permission denied"))
            {
                return "JalnoNor is not allowed to write to this folder. Pick a folder you "
                    + "own, such as one inside Documents or Desktop. On Windows, Controlled "
                    + "Folder Access or a read-only file can also cause this.";
            }
            if (s.Contains("disk full") || s.Contains("not enough space")
                || s.Contains("no space left") || s.Contains("there is not enough space"))
            {
                return "The drive is full. Free some space or export to a different drive.";
            }
            if (s.Contains("path too long") || s.Contains("pathtoolong")
                || s.Contains("filename or extension is too long"))
            {
                return "The full file path is too long for the operating system. Export to a "
                    + "shorter folder path or use a shorter file name.";
            }
            if (s.Contains("could not find a part of the path") || s.Contains("directorynotfound"))
            {
                return "The destination folder no longer exists, or the drive it was on is not connected.";
            }
            if (s.Contains("read-only file system") || s.Contains("write protected")
                || s.Contains("write-protected"))
            {
                return "The destination drive is read-only. Export to a different drive.";
            }
            if (s.Contains("outofmemory") || s.Contains("out of memory"))
            {
                return "JalnoNor ran out of memory while building the files. Try a smaller "
                    + "texture size, fewer submeshes at once, or close other programs and export again.";
            }
            if (s.Contains("cannot create folder"))
            {
                return "JalnoNor could not create the destination folder. Check the folder "
                    + "name and that you are allowed to create folders there.";
            }
            if (s.Contains("nothing to export") || s.Contains("nothing selected"))
            {
                return "Nothing is selected to write. Pick a mesh format or tick Export textures.";
            }
            if (s.Contains("load a model first"))
            {
                return "There is no model loaded to export.";
            }
            if (s.Contains("already running"))
            {
                return "Another export is still writing. Wait for it to finish, then press Export again.";
            }
            if (s.Contains("every submesh is hidden or empty"))
            {
                return "Every submesh is hidden. Show at least one in the Meshes panel and export again.";
            }
            // "" tells Explain and FromFolder to try the next source.
            return "";
        }

        /// <summary>
        /// Returns the first problem found, or "" when the folder exists, accepts a write and has
        /// room.
        /// </summary>
        static string FromFolder(string folder, List<string> files)
        {
            if (string.IsNullOrEmpty(folder)) return "No destination folder was chosen.";

            // If Directory.Exists throws, the folder is not reported missing; the probe write
            // below gives a truer answer.
            try
            {
                if (!Directory.Exists(folder))
                {
                    return "The destination folder does not exist: " + folder;
                }
            }
            catch (System.Exception) { /* fall through to the write test */ }

            // The Windows path limit: a full path of exactly windowsPathLimit
            // characters is the last one accepted.
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor
                || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer)
            {
                if (files != null)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        // The length counts the folder, one separator and the file name. For
                        // example a 250-character folder and "Model_BaseColor.png" (19) give 270,
                        // which is over 259. A null entry counts as zero characters.
                        int len = folder.Length + 1 + (files[i] != null ? files[i].Length : 0);
                        if (len > windowsPathLimit)
                        {
                            return "The full path of " + files[i] + " is " + len
                                + " characters, over the Windows limit of " + windowsPathLimit
                                + ". Export to a shorter folder path.";
                        }
                    }
                }
            }

            // A blocked or read-only folder exists fine; only the write is denied.
            string probe = Path.Combine(folder, probeName);
            try
            {
                // A real write is the only reliable test, because a folder can exist and still
                // refuse writes. The probe is deleted at once so the folder is left as it was.
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (System.UnauthorizedAccessException)
            {
                return "JalnoNor is not allowed to write to this folder. Pick a folder you "
                    + "own, such as one inside Documents or Desktop. On Windows, Controlled "
                    + "Folder Access can also cause this.";
            }
            catch (System.Exception e)
            {
                // Other write failures are run through FromText so a full drive or a long path
                // still gets its specific sentence; otherwise the message is quoted, cut to 200
                // characters.
                string fromText = FromText(e.Message);
                return string.IsNullOrEmpty(fromText)
                    ? "JalnoNor could not write a test file in this folder: " + Shorten(e.Message, 200)
                    : fromText;
            }

            try
            {
                // GetFullPath makes a relative folder absolute so GetPathRoot can find the drive
                // root to pass to DriveInfo.
                string root = Path.GetPathRoot(Path.GetFullPath(folder));
                if (!string.IsNullOrEmpty(root))
                {
                    DriveInfo drive = new DriveInfo(root);
                    // lowSpaceBytes is 50 × 1024 × 1024 = 52,428,800 bytes. A drive that is not
                    // ready is skipped rather than reported.
                    if (drive.IsReady && drive.AvailableFreeSpace < lowSpaceBytes)
                    {
                        // Integer division rounds down to whole megabytes, so 30,000,000 free
                        // bytes shows as 28 MB left.
                        return "The drive is almost full (" + (drive.AvailableFreeSpace / (1024 * 1024))
                            + " MB left). Free some space or export to a different drive.";
                    }
                }
            }
            catch (System.Exception) { /* free space is advisory; the write test already passed */ }

            return "";
        }

        /// <summary>
        /// Returns s unchanged when it fits, "" for null, otherwise the first max characters plus
        /// "...", so the result can be up to max + 3 long.
        /// </summary>
        static string Shorten(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
            return s.Substring(0, max) + "...";
        }
    }
}
