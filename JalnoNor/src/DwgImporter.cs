using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Opens a .dwg by converting it to .dxf and reading that.
///
/// JalnoNor cannot read DWG itself: the format is a closed Autodesk
/// specification, not an open one. What an artist's machine has is a converter,
/// and that is all this asks for: write a command, wait, read the DXF it wrote.
/// DxfImporter already does everything after that, so a converted drawing
/// arrives with its layers, blocks and tags exactly as one that was exported by
/// hand.
///
/// The process is blocking, so the artist waits for it: there is no per-frame
/// work and no Update in here.
///
/// Converted DXFs are cached by the file's path, size and time, so opening a
/// drawing twice pays the conversion once. Files are handed over by copy into
/// the cache folder under the Unity temp path.
/// </summary>
public static class DwgImporter
{
    private const string LogPrefix = "[DwgImporter]";

    /// <summary>Milliseconds a converter gets before it is killed.</summary>
    public const int TimeoutMs = 120 * 1000;

    /// <summary>Convert a .dwg and build it. Null with <paramref name="error"/>
    /// set when there is no converter, it failed, or the DXF would not read.</summary>
    public static GameObject Load(string filePath, out string error)
    {
        error = null;
        Stopwatch watch = Stopwatch.StartNew();

        DwgConverterLocator.Converter conv = DwgConverterLocator.Find();
        if (conv == null)
        {
            error = NoConverterMessage(filePath);
            UnityEngine.Debug.LogWarning(LogPrefix + " no converter. " + DwgConverterLocator.lastSearchReport.Replace('\n', ' '));
            return null;
        }

        string dxfPath; bool cached; string convError;
        if (!ConvertToDxf(conv, filePath, out dxfPath, out cached, out convError))
        {
            error = "JalnoNor could not convert " + Path.GetFileName(filePath) + " with " + conv.Label + ".\n\n" + convError;
            UnityEngine.Debug.LogError(LogPrefix + " " + error.Replace('\n', ' '));
            return null;
        }
        // Includes the cache check, so a cached drawing shows close to zero here.
        double convertMs = watch.Elapsed.TotalMilliseconds;

        string dxfError;
        GameObject root = DxfImporter.Load(dxfPath, out dxfError);
        if (root == null)
        {
            error = "The DWG converted, but its DXF could not be read.\n\n" + dxfError;
            return null;
        }

        UnityEngine.Debug.Log(LogPrefix + " " + Path.GetFileName(filePath) + " via " + conv.Label
            + (cached ? " (cached DXF)" : "") + " convertMs=" + convertMs.ToString("0")
            + " totalMs=" + watch.Elapsed.TotalMilliseconds.ToString("0") + " dxf=" + dxfPath);
        return root;
    }

    /// <summary>Where a drawing's converted DXF lives. Keyed on path, size and
    /// write time, so a drawing that is re-saved converts again and nothing else
    /// converts twice.</summary>
    public static string CacheFolderFor(string dwgPath)
    {
        FileInfo info = new FileInfo(dwgPath);
        // The path is lowercased, so case differences alone do not change the key. A move, a
        // re-save or a size change gives a new folder.
        string key = dwgPath.ToLowerInvariant() + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        // FNV-1a: a folder name should be short.
        uint h = 2166136261u;
        // uint arithmetic wraps modulo 2^32 when unchecked. The hash prints as exactly 8 hex
        // digits.
        for (int i = 0; i < key.Length; i++) { h = (h ^ key[i]) * 16777619u; }
        return Path.Combine(Application.temporaryCachePath, "DwgBridge", h.ToString("x8"));
    }

    /// <summary>Make sure the drawing has a current DXF next to its cache entry.</summary>
    public static bool ConvertToDxf(DwgConverterLocator.Converter conv, string dwgPath, out string dxfPath, out bool cached, out string error)
    {
        error = null;
        cached = false;

        string cacheRoot = CacheFolderFor(dwgPath);
        string outDir = Path.Combine(cacheRoot, "out");
        string inDir = Path.Combine(cacheRoot, "in");
        string stem = Path.GetFileNameWithoutExtension(dwgPath);
        dxfPath = Path.Combine(outDir, stem + ".dxf");

        // An empty DXF is not counted as cached, so a run that wrote nothing gets a retry.
        if (File.Exists(dxfPath) && new FileInfo(dxfPath).Length > 0)
        {
            cached = true;
            return true;
        }

        try
        {
            Directory.CreateDirectory(inDir);
            Directory.CreateDirectory(outDir);
            string inFile = Path.Combine(inDir, Path.GetFileName(dwgPath));
            // The converter only ever sees the copy, overwritten each time. ODA converts whole
            // folders, and this in folder belongs to this one drawing's key.
            File.Copy(dwgPath, inFile, true);

            string args;
            if (conv.kind == DwgConverterLocator.Kind.OdaFileConverter)
            {
                // ODA works on folders: input folder, output folder, output
                // version, output type, recurse, audit, filter.
                args = Quote(inDir) + " " + Quote(outDir) + " ACAD2018 DXF 0 1 " + Quote(Path.GetFileName(dwgPath));
            }
            else
            {
                // dwg2dxf writes straight to the path that was asked for. -y lets it replace an
                // older output.
                args = "-y -o " + Quote(dxfPath) + " " + Quote(inFile);
            }

            ProcessStartInfo psi = new ProcessStartInfo(conv.exe, args);
            // Has to be false for stdout and stderr to be redirected.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;

            StringBuilder output = new StringBuilder();
            using (Process p = Process.Start(psi))
            {
                // These handlers run off the main thread. Both streams go into one buffer in
                // arrival order.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                if (!p.WaitForExit(TimeoutMs))
                {
                    // Kill can throw if the process exits on its own in the meantime. Either way
                    // the run counts as timed out.
                    try { p.Kill(); p.WaitForExit(TimeoutMs); } catch (Exception) { }
                    // A partial DXF left here would be read as a cached conversion next time.
                    try { foreach (string partial in Directory.GetFiles(outDir, "*.dxf")) File.Delete(partial); } catch (Exception) { }
                    error = conv.Label + " did not finish in " + (TimeoutMs / 1000) + " seconds.";
                    lastConverterOutput = output.ToString();
                    return false;
                }
                // The async reads finish after the process: without this the
                // tail of the output, which is where a failure is, is lost.
                p.WaitForExit();
            }

            lastConverterOutput = output.ToString();

            // ODA sometimes names the output differently; take the DXF that
            // appeared rather than the one that was asked for.
            if (!File.Exists(dxfPath))
            {
                string[] written = Directory.GetFiles(outDir, "*.dxf");
                // With several DXFs in the folder, the first one the file system lists is taken.
                if (written.Length > 0) dxfPath = written[0];
            }

            if (!File.Exists(dxfPath) || new FileInfo(dxfPath).Length == 0)
            {
                string why = lastConverterOutput.Trim();
                // Keeps the last 600 characters, since the end of the output is where a failure
                // shows.
                if (why.Length > 600) why = why.Substring(why.Length - 600);
                error = "No DXF came out." + (why.Length > 0 ? "\n\nThe converter said:\n" + why : "")
                    + (conv.kind == DwgConverterLocator.Kind.OdaFileConverter
                        ? "\n\nODA writes an error file beside the output when a drawing needs recovery: open the DWG in its own program and Save As... to re-write it."
                        : "\n\nLibreDWG cannot read every AutoCAD version. The free ODA File Converter (opendesign.com) reads them all.");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // Any IO or process-start failure comes back as a false result with its message, never
            // as a thrown exception.
            error = e.Message;
            return false;
        }
    }

    /// <summary>What to put in the dialog when there is nothing to convert with.</summary>
    public static string NoConverterMessage(string filePath)
    {
        return "JalnoNor needs a converter to open " + Path.GetFileName(filePath) + ".\n\n"
            + "DWG is a closed Autodesk format. Install the free ODA File Converter from opendesign.com (Windows, Mac and Linux) and open the file again; JalnoNor finds it on its own. "
            + "Or export the drawing as DXF from the program that made it and open that.";
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash. Null becomes "".
    /// </summary>
    private static string Quote(string s) { return "\"" + (s ?? "").Replace("\"", "\\\"") + "\""; }

    /// <summary>The last converter run's output, kept for the log and for the tests.</summary>
    public static string lastConverterOutput = "";
}
