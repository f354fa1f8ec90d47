using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Where the program looks for something to turn a DWG into DXF.
///
/// There is no local way to read DWG: the format is a closed Autodesk
/// specification. What a Windows, Mac or Linux artist already has free
/// is the ODA File Converter, or LibreDWG behind it: a command that takes a
/// .dwg and writes a .dxf. JalnoNor finds one and lets it do that job, then
/// reads the DXF the ordinary way.
///
/// None are bundled, so this is looking for software the artist has installed,
/// which is why the search is a list of places to look rather than one address.
/// The preference is stored with PlayerPrefs.
///
/// Nothing here paints. It stats files and runs no process; making the process
/// is in DwgImporter.
/// </summary>
public static class DwgConverterLocator
{
    /// <summary>
    /// PlayerPrefs key for the converter path the artist set by hand.
    /// </summary>
    public const string PrefKey = "smp.dwg.converter";

    public enum Kind { None, OdaFileConverter, LibreDwg }

    /// <summary>Where the last search looked and what it found, for the little
    /// dialog that explains itself.</summary>
    public static string lastSearchReport = "";

    /// <summary>The first converter found, or null.</summary>
    public static Converter Find()
    {
        // The list puts the artist's setting first, then sorts by kind, so ODA comes ahead of
        // LibreDWG after that.
        List<Converter> all = FindAll();
        return all.Count > 0 ? all[0] : null;
    }

    public static List<Converter> FindAll()
    {
        List<Converter> found = new List<Converter>();
        System.Text.StringBuilder why = new System.Text.StringBuilder();

        // 1. The artist's own setting wins: a machine where a newer converter
        //    is installed somewhere an installer does not look.
        string remembered = PlayerPrefs.GetString(PrefKey, "");
        if (!string.IsNullOrEmpty(remembered))
        {
            if (File.Exists(remembered))
            {
                found.Add(new Converter
                {
                    kind = KindOf(remembered),
                    exe = remembered,
                    foundBy = "your DWG converter setting",
                });
            }
            else why.Append("DWG converter setting points at a missing file: ").Append(remembered).Append('\n');
        }
        // The artist's setting, when found, is the only entry so far and stays ahead of the sort.
        int fromSetting = found.Count;

        // 2. Where each OS puts new software.
        bool windows = Path.DirectorySeparatorChar == '\\';
        // Any non-Windows machine with both folders is treated as a Mac. Anything else falls to
        // the Linux paths.
        bool mac = !windows && Directory.Exists("/Applications") && Directory.Exists("/System/Library");

        if (windows)
        {
            // ProgramFiles and ProgramW6432 often name the same folder. AddIf drops the second
            // hit.
            foreach (string root in new[] { Env("ProgramFiles"), Env("ProgramW6432"), Env("ProgramFiles(x86)"), Env("LOCALAPPDATA") })
            {
                if (string.IsNullOrEmpty(root)) continue;
                // The ODA installer puts each release in its own folder.
                string odaRoot = Path.Combine(root, "ODA");
                if (Directory.Exists(odaRoot))
                {
                    foreach (string dir in Directory.GetDirectories(odaRoot, "ODAFileConverter*"))
                        AddIf(found, Path.Combine(dir, "ODAFileConverter.exe"), Kind.OdaFileConverter, "Program Files");
                }
                AddIf(found, Path.Combine(root, "LibreDWG", "dwg2dxf.exe"), Kind.LibreDwg, "Program Files");
            }
            AddOnPath(found, "ODAFileConverter.exe", Kind.OdaFileConverter);
            AddOnPath(found, "dwg2dxf.exe", Kind.LibreDwg);
        }
        else if (mac)
        {
            AddIf(found, "/Applications/ODAFileConverter.app/Contents/MacOS/ODAFileConverter", Kind.OdaFileConverter, "Applications");
            string home = Env("HOME");
            if (!string.IsNullOrEmpty(home))
                AddIf(found, Path.Combine(home, "Applications", "ODAFileConverter.app", "Contents", "MacOS", "ODAFileConverter"),
                    Kind.OdaFileConverter, "user Applications");
            AddIf(found, "/opt/homebrew/bin/dwg2dxf", Kind.LibreDwg, "Homebrew");
            AddIf(found, "/usr/local/bin/dwg2dxf", Kind.LibreDwg, "usr/local");
            AddOnPath(found, "dwg2dxf", Kind.LibreDwg);
        }
        else
        {
            AddIf(found, "/usr/bin/ODAFileConverter", Kind.OdaFileConverter, "usr/bin");
            AddIf(found, "/opt/ODAFileConverter/ODAFileConverter", Kind.OdaFileConverter, "opt");
            AddIf(found, "/usr/bin/dwg2dxf", Kind.LibreDwg, "usr/bin");
            AddIf(found, "/usr/local/bin/dwg2dxf", Kind.LibreDwg, "usr/local");
            AddOnPath(found, "ODAFileConverter", Kind.OdaFileConverter);
            AddOnPath(found, "dwg2dxf", Kind.LibreDwg);
        }

        // The artist's setting first, then ODA; LibreDWG is the fallback.
        found.Sort(fromSetting, found.Count - fromSetting, Comparer<Converter>.Create((a, b) => a.kind.CompareTo(b.kind)));
        for (int i = 0; i < found.Count; i++)
            why.Append(found[i].Label).Append(" at ").Append(found[i].exe).Append(" (").Append(found[i].foundBy).Append(")\n");
        if (found.Count == 0) why.Append("No DWG converter found.\n");

        lastSearchReport = why.ToString();
        return found;
    }

    /// <summary>
    /// Any file name containing "dwg2dxf" counts as LibreDWG. Every other name is taken to be ODA.
    /// </summary>
    private static Kind KindOf(string exe)
    {
        return Path.GetFileNameWithoutExtension(exe).ToLowerInvariant().Contains("dwg2dxf")
            ? Kind.LibreDwg : Kind.OdaFileConverter;
    }

    private static void AddIf(List<Converter> list, string exe, Kind kind, string foundBy)
    {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        // Same file reached two ways is not two choices.
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(Path.GetFullPath(list[i].exe), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) return;
        list.Add(new Converter { kind = kind, exe = exe, foundBy = foundBy });
    }

    private static void AddOnPath(List<Converter> list, string fileName, Kind kind)
    {
        string path = Env("PATH");
        if (string.IsNullOrEmpty(path)) return;
        // Entries are split with the platform's own separator: ';' on Windows, ':' elsewhere.
        foreach (string folder in path.Split(Path.PathSeparator))
        {
            if (string.IsNullOrEmpty(folder)) continue;
            try { AddIf(list, Path.Combine(folder, fileName), kind, "PATH"); }
            catch (Exception) { /* a PATH entry that cannot be normalised is not a reason to stop */ }
        }
    }

    // Environment variables can be absent, so every read goes through here.
    private static string Env(string name)
    {
        try { return Environment.GetEnvironmentVariable(name); }
        catch (Exception) { return null; }
    }

    /// <summary>One way of getting a DXF out of a DWG.</summary>
    public class Converter
    {
        public Kind kind;
        public string exe;
        public string foundBy;

        public string Label { get { return kind == Kind.OdaFileConverter ? "ODA File Converter" : "LibreDWG dwg2dxf"; } }
    }
}
