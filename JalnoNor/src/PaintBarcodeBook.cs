/*
 * Keeps a map from normalized barcode to paint id, plus the date each link was taught, and mirrors
 * it to a tab-separated file under the library root. Lookup, Link and Forget each call
 * EnsureLoaded first, so the file is read once on first use; calling Load again rereads it and
 * drops any links that were never saved. Link and Forget update both dictionaries, refresh count,
 * rewrite the whole file through Save and then raise OnChanged. Read and write errors are caught
 * and reported through lastError and a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Which paint each barcode means, as taught by the user.
/// Kept as a tab-separated text file in the Personal Library folder: code, paint id, date.
/// </summary>
public class PaintBarcodeBook : MonoBehaviour
{
    public const string FileName = "paint_barcodes.txt";

    // barcode -> paint id.
    private readonly Dictionary<string, string> links = new Dictionary<string, string>();
    /// <summary>
    /// Holds dates under the same normalized codes as links; Save writes an empty date column for
    /// any code missing here.
    /// </summary>
    private readonly Dictionary<string, string> dates = new Dictionary<string, string>();

    public StatusBarController statusBar;
    public string path = "";
    public string lastError = "";

    /// <summary>How many barcodes have been taught.</summary>
    public int count;

    public event Action OnChanged;

    private bool loaded;

    public void EnsureLoaded()
    {
        if (!loaded) Load();
    }

    public void Load()
    {
        // Set before anything can fail, so a missing folder or unreadable file is not retried by
        // EnsureLoaded; only an explicit Load reads the file again.
        loaded = true;
        links.Clear();
        dates.Clear();
        lastError = "";
        path = Path.Combine(LibraryPaths.Root(), FileName);

        if (LibraryPaths.RootMissing())
        {
            lastError = "The Personal Library folder " + LibraryPaths.Root()
                      + " is not there, so taught barcodes cannot be read or saved.";
            Debug.LogWarning("[PaintBarcodeBook] " + lastError);
            count = 0;
            return;
        }
        if (!File.Exists(path)) { count = 0; return; }

        try
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Lines starting with # are skipped, which is how the header line Save writes is
                // passed over.
                if (line.Length == 0 || line[0] == '#') continue;

                string[] parts = line.Split('\t');
                if (parts.Length < 2) continue;

                string code = BarcodePatterns.Normalize(parts[0]);
                if (code.Length == 0 || parts[1].Length == 0) continue;

                // When a code appears on more than one line, the last line's paint id and date
                // win. Columns after the third are ignored.
                links[code] = parts[1];
                dates[code] = parts.Length > 2 ? parts[2] : "";
            }
        }
        catch (Exception e)
        {
            lastError = "JalnoNor could not read " + path + ". Details: " + e.Message;
            Debug.LogWarning("[PaintBarcodeBook] " + lastError);
        }

        // After a read error, this counts the entries read before the failure, and those entries
        // stay usable.
        count = links.Count;
    }

    /// <summary>Which paint id this barcode was taught as, or null.</summary>
    public string Lookup(string code)
    {
        EnsureLoaded();
        string c = BarcodePatterns.Normalize(code);
        if (c.Length == 0) return null;
        return links.TryGetValue(c, out var id) ? id : null;
    }

    /// <summary>Remember that this barcode is this paint, and save. Returns false if nothing was taught.</summary>
    public bool Link(string code, string paintId)
    {
        EnsureLoaded();
        string c = BarcodePatterns.Normalize(code);
        if (c.Length == 0 || string.IsNullOrEmpty(paintId)) return false;

        links[c] = paintId;
        dates[c] = DateTime.Now.ToString("yyyy-MM-dd");
        count = links.Count;
        Save();
        // Fires even when Save returned false, because the link is still held in memory.
        OnChanged?.Invoke();
        return true;
    }

    public bool Forget(string code)
    {
        EnsureLoaded();
        string c = BarcodePatterns.Normalize(code);
        // When the code was never taught, nothing is saved and OnChanged does not fire.
        if (!links.Remove(c)) return false;
        dates.Remove(c);
        count = links.Count;
        Save();
        OnChanged?.Invoke();
        return true;
    }

    /// <summary>Write the book now, through a temp file that replaces the old one.</summary>
    public bool Save()
    {
        path = Path.Combine(LibraryPaths.Root(), FileName);

        if (LibraryPaths.RootMissing())
        {
            lastError = "The Personal Library folder " + LibraryPaths.Root()
                      + " is not there. This barcode is remembered until JalnoNor closes, but it was not saved.";
            if (statusBar != null) statusBar.SetWarning(lastError);
            else Debug.LogWarning("[PaintBarcodeBook] " + lastError);
            return false;
        }

        try
        {
            Directory.CreateDirectory(LibraryPaths.Root());

            var sb = new StringBuilder();
            sb.Append("# JalnoNor taught paint barcodes: code TAB paint id TAB date\n");

            var codes = new List<string>(links.Keys);
            // Ordinal sorting writes the lines in the same order on every save, whatever order the
            // dictionary holds them in.
            codes.Sort(StringComparer.Ordinal);
            for (int i = 0; i < codes.Count; i++)
            {
                dates.TryGetValue(codes[i], out string when);
                sb.Append(codes[i]).Append('\t').Append(links[codes[i]]).Append('\t').Append(when ?? "").Append('\n');
            }

            // The write goes to the .tmp file first, so a failure there leaves the old book
            // intact. A failure between Delete and Move leaves only the .tmp file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            lastError = "";
            return true;
        }
        catch (Exception e)
        {
            lastError = "JalnoNor could not save the taught barcodes to " + path + ". Details: " + e.Message;
            if (statusBar != null) statusBar.SetWarning(lastError);
            else Debug.LogWarning("[PaintBarcodeBook] " + lastError);
            return false;
        }
    }
}
