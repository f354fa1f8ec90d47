/*
 * Copies a picked image into a new folder under the user brush folder. Along with it go every
 * image in the same folder that shares its recognized set stem, or else the maps unpacked from an
 * .mpbr pack. It then writes brush.txt with a name line and a load= line naming the lead map.
 * Install returns the folder on success or "" on failure, leaving the reason or progress in the
 * static lastReport, which it resets at the start of each call. LeadFile reads that load= line
 * back, and SafeName and FileStem turn the brush name into folder and file stems.
 */
using System;
using System.IO;
using System.Text;
using JalnoNor.PBR;
using JalnoNor.PBR.Mpbr;

// Installs a picked image, image set or .mpbr material pack as a brush folder in the user's
// brush library, with a brush.txt manifest naming the map that leads the brush.
public static class RibbonStripInstaller
{
    /// <summary>
    /// Written by Install and matched by LeadFile, which compares the key after trimming and
    /// lower-casing it.
    /// </summary>
    public const string LoadKey = "load";

    public static bool IsPack(string path)
    {
        // The extension is lower-cased first, so "Rock.MPBR" also counts as a pack.
        return !string.IsNullOrEmpty(path) && Path.GetExtension(path).ToLowerInvariant() == ".mpbr";
    }

    // The folder written, or "" beside a reason in lastReport.
    public static string Install(string picked)
    {
        lastReport = "";
        if (string.IsNullOrEmpty(picked) || !File.Exists(picked))
        {
            lastReport = "file not found";
            return "";
        }
        bool pack = IsPack(picked);
        if (!pack && !RibbonBrushLoader.IsImage(picked))
        {
            lastReport = "not a PNG, JPG or .mpbr material pack";
            return "";
        }

        string name;
        var files = new System.Collections.Generic.List<string>();
        // Kept open from here so the extraction further down uses the same pack without reopening
        // it.
        MpbrFile pack2 = null;
        if (pack)
        {
            string why;
            pack2 = MpbrFile.Open(picked, out why);
            if (pack2 == null)
            {
                lastReport = "the material pack would not open: " + why;
                return "";
            }
            // The pack's own name metadata wins; an empty or missing value falls back to the file
            // name.
            name = pack2.Meta("name");
            if (string.IsNullOrEmpty(name))
                name = Path.GetFileNameWithoutExtension(picked);
        }
        else
        {
            PbrSetMatch m = PbrSetNaming.Classify(picked);
            string stem = RibbonBrushSetLoader.SetStem(m);
            if (m.Recognized && stem.Length > 0)
            {
                name = RibbonBrushSetLoader.NiceName(Path.GetFileNameWithoutExtension(picked), m);
                // Every image in the folder that belongs to the same set stem.
                string[] all = Directory.GetFiles(Path.GetDirectoryName(picked));
                for (int i = 0; i < all.Length; i++)
                {
                    if (!RibbonBrushLoader.IsImage(all[i])) continue;
                    PbrSetMatch o = PbrSetNaming.Classify(all[i]);
                    if (o.Recognized && RibbonBrushSetLoader.SetStem(o) == stem) files.Add(all[i]);
                }
                // Makes sure the picked file is copied even when the folder scan did not list it
                // under the same path string.
                if (!files.Contains(picked)) files.Add(picked);
            }
            else
            {
                name = Path.GetFileNameWithoutExtension(picked);
                files.Add(picked);
            }
        }

        string userFolder = RibbonBrushLibrary.UserFolder();
        string safe = SafeName(name);
        string dest = Path.Combine(userFolder, safe);
        // Never overwrites an existing brush: with "Brick" taken, this tries "Brick 2", then
        // "Brick 3", until a name is free.
        for (int n = 2; Directory.Exists(dest); n++) dest = Path.Combine(userFolder, safe + " " + n);

        string load = "";
        try
        {
            Directory.CreateDirectory(dest);
            if (pack)
            {
                string why;
                int written = pack2.ExtractToFolder(dest, FileStem(safe), false, out why);
                // Nothing extracted: the extractor's reason replaces the report and the new folder
                // is deleted, so no empty brush remains.
                if (written == 0) { lastReport = why; Directory.Delete(dest, true); return ""; }
                load = PackLead(dest);
                lastReport += "unpacked " + written + " map(s) from "
                    + Path.GetFileName(picked) + "\n";
            }
            else
            {
                for (int i = 0; i < files.Count; i++)
                {
                    string to = Path.Combine(dest, Path.GetFileName(files[i]));
                    File.Copy(files[i], to, true);
                    lastReport += "copied " + Path.GetFileName(files[i]) + "\n";
                }
                // For plain images the picked file leads the brush, even when other maps of its
                // set were copied beside it.
                load = Path.GetFileName(picked);
            }

            // A pack whose unpacked files hold no recognized image leaves load empty, and the
            // folder is removed again.
            if (load.Length == 0)
            {
                lastReport += "no map to lead the brush\n";
                Directory.Delete(dest, true);
                return "";
            }
            // The name line uses the final folder name, so a numbered suffix added above appears
            // there too.
            File.WriteAllLines(Path.Combine(dest, "brush.txt"), new[]
            {
                "# Track brush made from " + Path.GetFileName(picked),
                "name=" + Path.GetFileName(dest),
                LoadKey + "=" + load,
            });
        }
        catch (Exception e)
        {
            lastReport += "could not write the brush folder: " + e.Message + "\n";
            return "";
        }

        lastReport += "written to " + dest + "\n";
        return dest;
    }

    // The first load= line, accepted only when it is a bare file name: anything containing a
    // separator could step outside the folder.
    public static string LeadFile(string[] lines)
    {
        if (lines == null) return "";
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.StartsWith("#")) continue;
            int eq = line.IndexOf('=');
            if (eq <= 0 || line.Substring(0, eq).Trim().ToLowerInvariant() != LoadKey) continue;
            string v = line.Substring(eq + 1).Trim();
            // Only the first load line counts: a value such as "sub/a.png" returns "" instead of
            // falling through to a later line.
            return v.IndexOf('/') < 0 && v.IndexOf('\\') < 0 ? v : "";
        }
        return "";
    }

    // The base colour map when the pack carried one, otherwise the first recognized map.
    private static string PackLead(string folder)
    {
        string[] all = Directory.GetFiles(folder);
        // Sorting makes the fallback "first map" the same whatever order the file system lists
        // files in.
        Array.Sort(all, StringComparer.OrdinalIgnoreCase);
        string firstMap = "";
        for (int i = 0; i < all.Length; i++)
        {
            if (!RibbonBrushLoader.IsImage(all[i])) continue;
            PbrSetMatch m = PbrSetNaming.Classify(all[i]);
            if (!m.Recognized) continue;
            if (m.slot == PbrSetSlot.Color) return Path.GetFileName(all[i]);
            if (firstMap.Length == 0) firstMap = Path.GetFileName(all[i]);
        }
        return firstMap;
    }

    public static string SafeName(string s)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(s))
            for (int i = 0; i < s.Length && sb.Length < 60; i++)
            {
                char c = s[i];
                // Anything but letters, digits, space, '-' and '_' becomes '_'. For example,
                // "Rust: old/2" turns into "Rust_ old_2". At most 60 characters are kept before
                // trimming.
                sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
            }
        string v = sb.ToString().Trim();
        // A name that is empty or all spaces after trimming becomes "Strip".
        return v.Length > 0 ? v : "Strip";
    }

    // The generated file stems, which may not carry a space.
    private static string FileStem(string safe)
    {
        // For example, "Old Brick" becomes "Old_Brick" for the extracted file names.
        string v = safe.Replace(' ', '_');
        return v.Length > 0 ? v : "Strip";
    }

    public static string lastReport = "";
}
