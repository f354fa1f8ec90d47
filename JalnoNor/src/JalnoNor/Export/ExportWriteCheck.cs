using System;
using System.Collections.Generic;
using System.IO;

namespace JalnoNor.Export
{
    /// <summary>
    /// Proves the files an export pass wrote are THERE, as a SET, or says exactly which ones are
    /// not.
    /// </summary>
    /// <remarks>
    /// "EXISTS" IS NOT "WRITTEN". A pre-existing file with the same name would pass an existence
    /// check over a failed write, so the check takes the time the pass started:
    ///
    ///    stale - LastWriteTimeUtc &lt; startedUtc - 5 seconds
    /// </remarks>
    public static class ExportWriteCheck
    {
        /// <summary>Allowance for file timestamps that land just before the pass's start time.</summary>
        public const double slackSeconds = 5.0;

        /// <summary>
        /// The basenames from `files` that are NOT present in `folder` as exports from this pass.
        /// Empty on success. A file counts only if its last write time is at or after
        /// (startedUtc - 5 seconds), and it must not be empty.
        /// </summary>
        public static List<string> Missing(string folder, List<string> files, DateTime startedUtc)
        {
            List<string> missing = new List<string>();
            if (files == null || string.IsNullOrEmpty(folder)) return missing;

            // Example: a pass started at 12:00:10 UTC accepts files written from 12:00:05 on,
            // allowing for timestamp rounding.
            DateTime since = startedUtc.AddSeconds(-slackSeconds);
            for (int i = 0; i < files.Count; i++)
            {
                string name = files[i];
                // Blank names are skipped, not reported as missing.
                if (string.IsNullOrEmpty(name)) continue;

                string path;
                try { path = Path.Combine(folder, name); }
                catch (Exception) { missing.Add(name); continue; }

                try
                {
                    if (!File.Exists(path)) { missing.Add(name); continue; }

                    FileInfo info = new FileInfo(path);
                    // An old copy is reported before size is checked, so a stale empty file reads
                    // as "old copy".
                    if (info.LastWriteTimeUtc < since) missing.Add(name + " (old copy, not rewritten)");
                    else if (info.Length == 0) missing.Add(name + " (empty)");
                }
                catch (Exception) { missing.Add(name); }
            }
            return missing;
        }
    }
}
