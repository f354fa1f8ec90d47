using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

/// <summary>
/// Runs Blender without its window and reads back a small text protocol.
///
/// The script prints lines that start with "[MP] ":
///   [MP] step {name} {text}   what it is doing right now
///   [MP] result {json}        its answer
///   [MP] error {text}         an error message (several are joined line by line)
///   [MP] note {text}          a remark kept with the result
/// Everything else Blender prints is kept as the console tail.
///
/// Blender runs as a separate process, so it can be stopped from Cancel and a crash inside it
/// does not take the application down.
///
/// One run at a time, one worker thread.  Callbacks arrive on the Unity main thread.
/// </summary>
public class BlenderHeadlessRunner : MonoBehaviour
{
    public event Action<string, string> OnStep;     // step name, the rest of the line

    public string  currentStep = "";
    public bool    busy;
    public float   startedAt;
    public string  lastCommand = "";                // exactly what was run
    public string  lastConsoleTail = "";            // the last lines Blender printed
    public int     maxConsoleLines = 400;

    public static bool IsSupported { get { return true; } }

    //----------------------------------------------------------------------

    private readonly Queue<string> pendingSteps = new Queue<string>();
    private readonly object gate = new object();
    private BlenderRunResult finished;
    private Action<BlenderRunResult> onDone;
    private Process process;
    private volatile bool cancelRequested;

    /// <summary>
    /// Starts Blender and returns true.  'done' runs on the Unity main thread when it is over.
    /// 'scriptName' is the file name the script is saved under in the temp folder; 'scriptText' is
    /// its source; 'argsJson' is written to a file whose path is the single argument after "--".
    /// </summary>
    public bool Run(string blenderExe, string blendFile, string scriptName, string scriptText, string argsJson, float timeoutSeconds, Action<BlenderRunResult> done)
    {
        if (busy || !IsSupported) { return false; }

        // Each run gets its own temp folder, named with 8 hex digits of a new GUID, so scripts
        // from different runs never share files; the worker deletes the folder when the run ends.
        string folder = Path.Combine(Path.GetTempPath(), "cw_blender_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(folder);
        string scriptPath = Path.Combine(folder, scriptName);
        // The script is written as UTF-8 without a byte-order mark.
        File.WriteAllText(scriptPath, scriptText, new UTF8Encoding(false));
        string argsPath = Path.Combine(folder, "args.json");
        // A null argsJson still produces a valid file containing an empty JSON object, so the
        // script always has an args file to read.
        File.WriteAllText(argsPath, argsJson ?? "{}", new UTF8Encoding(false));

        // --factory-startup = no user add-ons, preferences or autoexec.
        // --python-exit-code is what turns an exception into a non-zero exit status.
        StringBuilder args = new StringBuilder();
        args.Append("--background --factory-startup ");
        if (!string.IsNullOrEmpty(blendFile)) { args.Append(Quote(blendFile)).Append(' '); }
        // Everything after " -- " goes to the script; the args file path is the only thing placed
        // there.
        args.Append("--python-exit-code 1 --python ").Append(Quote(scriptPath)).Append(" -- ").Append(Quote(argsPath));

        // This is kept only for display; Process receives the exe and the argument text
        // separately.
        lastCommand     = Quote(blenderExe) + " " + args;
        busy            = true;
        cancelRequested = false;
        currentStep     = "start";
        startedAt       = Time.realtimeSinceStartup;
        onDone          = done;
        finished        = null;

        // These locals are copied before the thread starts, so a later change to the fields cannot
        // alter what this worker runs.
        string exe = blenderExe, argText = args.ToString();
        // A background thread does not keep the application alive if it quits while Blender is
        // still running.
        new Thread(delegate () { Worker(exe, argText, timeoutSeconds, folder); }) { IsBackground = true }.Start();
        return true;
    }

    public void Cancel()
    {
        cancelRequested = true;
        // The process can exit between the HasExited check and Kill, and Kill then throws; that is
        // ignored because the worker handles the exit either way.
        try { Process p = process; if (p != null && !p.HasExited) { p.Kill(); } } catch { }
    }

    //----------------------------------------------------------------------

    private void Worker(string exe, string argText, float timeoutSeconds, string folder)
    {
        BlenderRunResult r = new BlenderRunResult();
        Stopwatch sw = Stopwatch.StartNew();
        LinkedList<string> tail = new LinkedList<string>();

        try
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, argText);
            si.UseShellExecute        = false;   // needed to redirect
            si.RedirectStandardOutput = true;
            si.RedirectStandardError  = true;
            si.CreateNoWindow         = true;
            si.WorkingDirectory       = folder;
            si.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";   // ignore per-user Python packages
            si.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

            using (Process p = new Process())
            {
                p.StartInfo = si;
                p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) { Line(e.Data, r, tail); } };
                p.ErrorDataReceived  += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) { Line(e.Data, r, tail); } };
                p.Start();
                // The process is published before output is read so that Cancel can kill it while
                // the worker waits.
                process = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // A timeout of zero or less means wait forever. For example, 2.5 s becomes 2500
                // ms.
                int limit = (timeoutSeconds > 0f) ? (int)(timeoutSeconds * 1000f) : -1;
                bool exited = p.WaitForExit(limit);
                if (!exited)
                {
                    // A run that Cancel killed is not reported as a timeout as well.
                    r.timedOut = !cancelRequested;
                    try { p.Kill(); } catch { }
                    // After Kill, the wait is capped at 5 s, so a process that will not die cannot
                    // hang the worker for good.
                    p.WaitForExit(5000);
                }
                else { p.WaitForExit(); }
                // A run that was killed after its timeout reports exit code -1 rather than reading
                // ExitCode.
                r.exitCode = exited ? p.ExitCode : -1;
                process = null;
            }
        }
        catch (Exception e)
        {
            // Setting error here makes ok false below. Cancel and timeout text never overwrites
            // this message.
            r.error = "JalnoNor could not start Blender.\n\nDetails: " + e.Message;
        }

        r.canceled = cancelRequested;
        r.seconds  = sw.Elapsed.TotalSeconds;
        // The lock is taken because output callbacks also write to the tail under it.
        lock (gate)
        {
            StringBuilder t = new StringBuilder();
            foreach (string l in tail) { t.Append(l).Append('\n'); }
            r.consoleTail = t.ToString();
        }
        // A zero exit code alone is not success; the script must also have printed a result line
        // and no error line.
        r.ok = !r.timedOut && !r.canceled && r.exitCode == 0 && r.error.Length == 0 && r.result.Length > 0;
        if (!r.ok && r.error.Length == 0)
        {
            r.error = r.canceled ? "Canceled."
                    : r.timedOut ? "Blender did not finish in " + ((int)timeoutSeconds) + " seconds and was stopped."
                                 : "Blender stopped with an error (exit code " + r.exitCode + ").";
        }
        // If the temp folder cannot be deleted, it is left behind rather than failing the run.
        try { Directory.Delete(folder, true); } catch { }

        // The result is handed to Update under the lock. The finished callback is never called
        // from this thread.
        lock (gate) { finished = r; }
    }

    /// <summary>One output line: either protocol or Blender's own output.</summary>
    private void Line(string line, BlenderRunResult r, LinkedList<string> tail)
    {
        lock (gate)
        {
            tail.AddLast(line);
            // The tail holds at most maxConsoleLines lines; the oldest lines are dropped first.
            while (tail.Count > maxConsoleLines) { tail.RemoveFirst(); }
            // Only the first line that starts with "Blender " sets the version; later matches are
            // ignored.
            if (line.StartsWith("Blender ") && r.blenderVersion.Length == 0)
            {
                string[] w = line.Split(' ');   // "Blender 5.2.1 ..."
                if (w.Length > 1) { r.blenderVersion = w[1]; }
            }
            if (!line.StartsWith("[MP] ")) { return; }
            string rest = line.Substring(5);
            // Steps are queued and parsed on the main thread in Update, one per frame.
            if (rest.StartsWith("step "))   { pendingSteps.Enqueue(rest.Substring(5)); return; }
            // If the script prints several result lines, the last one wins.
            if (rest.StartsWith("result ")) { r.result = rest.Substring(7).Trim();     return; }
            // Error lines add up, one per line, rather than replacing each other.
            if (rest.StartsWith("error "))  { r.error  = (r.error.Length > 0 ? r.error + "\n" : "") + rest.Substring(6); return; }
            if (rest.StartsWith("note "))   { r.notes.Add(rest.Substring(5)); return; }
        }
    }

    void Update()
    {
        if (!busy) { return; }
        string step = null; BlenderRunResult done = null;
        lock (gate)
        {
            if (pendingSteps.Count > 0) { step = pendingSteps.Dequeue(); }
            // The finished result is only delivered once every queued step has been shown, so
            // OnStep never fires after the done callback.
            if (pendingSteps.Count == 0 && finished != null) { done = finished; finished = null; }
        }
        if (step != null)
        {
            int sp = step.IndexOf(' ');
            string name = (sp > 0) ? step.Substring(0, sp) : step;
            // With no space in the step text, the rest is the whole text, the same as the name.
            string rest = (sp > 0) ? step.Substring(sp + 1) : step;
            currentStep = name;
            if (OnStep != null) { OnStep(name, rest); }
        }
        if (done != null)
        {
            // busy is cleared before the callback, so the callback can start a new run.
            busy = false;
            lastConsoleTail = done.consoleTail;
            Action<BlenderRunResult> cb = onDone;
            // onDone is cleared before the call, so a Run started inside the callback keeps its
            // own done callback.
            onDone = null;
            if (cb != null) { cb(done); }
        }
    }

    /// <summary>A command-line argument in double quotes, inner quotes escaped.</summary>
    private static string Quote(string s)
    { return "\"" + s.Replace("\"", "\\\"") + "\""; }
}

//----------------------------------------------------------------------------------------------

/// <summary>What one headless run came back with.</summary>
public class BlenderRunResult
{
    public bool    ok;                        // result line received and exit 0
    public bool    timedOut;
    public bool    canceled;
    public double  seconds;
    public List<string> notes = new List<string>();
    public int     exitCode = -1;
    public string  result = "";               // the JSON the script printed
    public string  error = "";                // script error detail, if any
    public string  consoleTail = "";          // last lines of everything Blender printed
    public string  blenderVersion = "";       // "5.2.1" as Blender reported it
}

/// <summary>
/// Finds the Blender the artist has: a path they set, a normal install on Windows, macOS or
/// Linux, the registered .blend handler, or anything on PATH.
/// </summary>
public static class BlenderLocator
{
    /// <summary>
    /// Only Windows uses a backslash as the directory separator.
    /// </summary>
    public static bool IsWindows { get { return Path.DirectorySeparatorChar == '\\'; } }
    /// <summary>
    /// Any other system with both of these folders is treated as macOS; everything else is treated
    /// as Linux.
    /// </summary>
    public static bool IsMac     { get { return !IsWindows && Directory.Exists("/Applications") && Directory.Exists("/System/Library"); } }

    /// <summary>Best install to use right now, or null.  'userPath' is the artist's own Blender path.</summary>
    public static BlenderInstall FindBest(string userPath)
    {
        List<BlenderInstall> all = FindAll(userPath);
        return (all.Count > 0) ? all[0] : null;
    }

    /// <summary>
    /// Every install that can be found, highest version first.  The artist's own setting is listed
    /// first regardless of its version.
    /// </summary>
    public static List<BlenderInstall> FindAll(string userPath)
    {
        List<BlenderInstall> found = new List<BlenderInstall>();
        // Paths are compared by their full form and ignoring case, so the same exe found twice is
        // listed once.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        StringBuilder report = new StringBuilder();

        BlenderInstall mine = null;
        if (!string.IsNullOrEmpty(userPath))
        {
            string exe = NormalizeExecutable(userPath);
            // The user's own exe is marked as seen, so no other search adds it a second time.
            if (exe != null && File.Exists(exe)) { mine = Make(exe, "your Blender setting"); seen.Add(Full(exe)); }
            else { report.Append("Blender setting points at a missing file: ").Append(userPath).Append('\n'); }
        }

        List<BlenderInstall> rest = new List<BlenderInstall>();
        if (IsWindows)
        {
            AddIf(rest, seen, RegistryOpenCommand(), "registry");
            foreach (string root in new string[] { Env("ProgramFiles"), Env("ProgramW6432"), Env("ProgramFiles(x86)") })
            {
                if (string.IsNullOrEmpty(root)) { continue; }
                AddVersionDirs(rest, seen, Path.Combine(root, "Blender Foundation"), "blender.exe", "Program Files");
                AddIf(rest, seen, Path.Combine(root, @"Steam\steamapps\common\Blender\blender.exe"), "Steam");
            }
            string local = Env("LOCALAPPDATA");
            if (!string.IsNullOrEmpty(local)) { AddVersionDirs(rest, seen, Path.Combine(local, @"Programs\Blender Foundation"), "blender.exe", "user programs"); }
        }
        else if (IsMac)
        {
            string home = Env("HOME");
            foreach (string apps in new string[] { "/Applications", home != null ? Path.Combine(home, "Applications") : null })
            {
                if (apps == null || !Directory.Exists(apps)) { continue; }
                try
                {
                    foreach (string app in Directory.GetDirectories(apps, "Blender*.app"))
                    { AddIf(rest, seen, Path.Combine(app, "Contents", "MacOS", "Blender"), "Applications"); }
                }
                catch { }
            }
            if (home != null)
            { AddIf(rest, seen, Path.Combine(home, "Library/Application Support/Steam/steamapps/common/Blender/Blender.app/Contents/MacOS/Blender"), "Steam"); }
        }
        else
        {
            string home = Env("HOME");
            foreach (string fixedPath in new string[] { "/usr/bin/blender", "/usr/local/bin/blender", "/snap/bin/blender", "/var/lib/flatpak/exports/bin/org.blender.Blender" })
            { AddIf(rest, seen, fixedPath, "system"); }
            AddVersionDirs(rest, seen, "/opt", "blender", "/opt");
            if (home != null)
            {
                AddVersionDirs(rest, seen, home, "blender", "home folder");
                AddIf(rest, seen, Path.Combine(home, ".local/share/flatpak/exports/bin/org.blender.Blender"), "flatpak");
                AddIf(rest, seen, Path.Combine(home, ".steam/steam/steamapps/common/Blender/blender"), "Steam");
            }
        }

        string path = Env("PATH") ?? "";
        // Quotes around PATH entries are stripped before the exe name is appended.
        foreach (string dir in path.Split(Path.PathSeparator))
        { if (!string.IsNullOrEmpty(dir)) { AddIf(rest, seen, Path.Combine(dir.Trim('"'), IsWindows ? "blender.exe" : "blender"), "PATH"); } }

        // Installs are sorted newest first; an install whose version is unknown (0) sorts last.
        rest.Sort(delegate (BlenderInstall a, BlenderInstall b) { return b.versionNumber.CompareTo(a.versionNumber); });

        // The user's setting is added after the sort, so it always stays first.
        if (mine != null) { found.Add(mine); }
        found.AddRange(rest);

        for (int i = 0; i < found.Count; i++) { report.Append(found[i]).Append('\n'); }
        if (found.Count == 0) { report.Append("No Blender found.\n"); }
        lastSearchReport = report.ToString();
        return found;
    }

    /// <summary>A folder the file picker returned (which on macOS is the .app) → the executable inside it.</summary>
    public static string NormalizeExecutable(string picked)
    {
        if (string.IsNullOrEmpty(picked)) { return null; }
        string p = picked.Trim().Trim('"');
        try
        {
            // A .app path is mapped straight to its inner executable without checking it; callers
            // check File.Exists.
            if (p.EndsWith(".app",  StringComparison.OrdinalIgnoreCase) ||
                p.EndsWith(".app/", StringComparison.OrdinalIgnoreCase))
            { return Path.Combine(p.TrimEnd('/'), "Contents", "MacOS", "Blender"); }
            if (Directory.Exists(p))
            {
                string[] guesses = { "blender.exe", "blender", "Contents/MacOS/Blender" };
                for (int i = 0; i < guesses.Length; i++)
                {
                    string g = Path.Combine(p, guesses[i]);
                    if (File.Exists(g)) { return g; }
                }
                return null;   // a folder, but no Blender in it
            }
        }
        catch { return null; }
        // A path that is not a folder is returned unchanged, even if it does not exist.
        return p;
    }

    public static string lastSearchReport = "";

    //----------------------------------------------------------------------

    /// <summary>Blender's own version string, e.g. "Blender 5.2.1 …" → "5.2.1".  Quick: reads one short process.</summary>
    public static string ReadVersion(string exe, int timeoutMs)
    {
        try
        {
            ProcessStartInfo si = new ProcessStartInfo(exe, "--version");
            si.UseShellExecute        = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError  = true;
            si.CreateNoWindow         = true;
            using (Process p = Process.Start(si))
            {
                // Output is read in the background while we wait, so a full pipe cannot block the
                // child and output that never closes cannot hold us past the timeout.
                System.Threading.Tasks.Task<string> read = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                string text = read.Wait(timeoutMs) ? read.Result : "";
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    text, @"Blender\s+(\d+)\.(\d+)(\.\d+)?");
                // The patch part is optional: "Blender 4.1" gives "4.1".
                if (m.Success) { return m.Groups[1].Value + "." + m.Groups[2].Value + m.Groups[3].Value; }
            }
        }
        catch { }
        return "";
    }

    /// <summary>Version text → comparable number (2.79 → 279, 5.2.1 → 502).  0 when unknown.</summary>
    public static int VersionNumberFrom(string text)
    {
        if (string.IsNullOrEmpty(text)) { return 0; }
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"(\d+)\.(\d+)");
        if (!m.Success) { return 0; }
        int major, minor;
        if (!int.TryParse(m.Groups[1].Value, out major) || !int.TryParse(m.Groups[2].Value, out minor)) { return 0; }
        // Digit pairs with a major version outside 2 to 20 are not taken as Blender versions and
        // give 0.
        if (major < 2 || major > 20) { return 0; }
        return major * 100 + minor;
    }

    private static BlenderInstall Make(string exe, string foundBy)
    {
        BlenderInstall b = new BlenderInstall();
        b.executable   = exe;
        b.foundBy      = foundBy;
        // Version from the folder name (no process started).  blender.exe -> its folder -> "Blender 5.2".
        try
        {
            string dir = Path.GetDirectoryName(exe);
            // This checks the exe's folder and up to three of its parents; the first folder name
            // that holds a version wins.
            for (int go = 0; go < 4 && !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir), go++)
            {
                int n = VersionNumberFrom(Path.GetFileName(dir));
                // The number is turned back into text: 502 gives "5.2" and 279 gives "2.79".
                if (n > 0) { b.versionNumber = n; b.version = (n / 100) + "." + (n % 100); break; }
            }
        }
        catch { }
        return b;
    }

    private static void AddIf(List<BlenderInstall> into, HashSet<string> seen, string exe, string foundBy)
    {
        if (string.IsNullOrEmpty(exe)) { return; }
        try
        {
            if (!File.Exists(exe)) { return; }
            if (!seen.Add(Full(exe))) { return; }
            into.Add(Make(exe, foundBy));
        }
        catch { }
    }

    private static void AddVersionDirs(List<BlenderInstall> into, HashSet<string> seen, string root, string exeName, string foundBy)
    {
        try
        {
            if (!Directory.Exists(root)) { return; }
            string[] dirs = Directory.GetDirectories(root);
            for (int i = 0; i < dirs.Length; i++)
            {
                string name = Path.GetFileName(dirs[i]);
                // Only subfolders whose name contains "blender", in any case, are searched.
                if (name.IndexOf("blender", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                AddIf(into, seen, Path.Combine(dirs[i], exeName), foundBy);
            }
        }
        catch { }
    }

    /// <summary>What the Windows registry says opens .blend — the quoted executable in its open command.</summary>
    private static string RegistryOpenCommand()
    {
        try
        {
            ProcessStartInfo si = new ProcessStartInfo("reg", @"query HKCR\blendfile\shell\open\command /ve");
            si.UseShellExecute = false; si.RedirectStandardOutput = true; si.RedirectStandardError = true; si.CreateNoWindow = true;
            using (Process p = Process.Start(si))
            {
                string output = p.StandardOutput.ReadToEnd();
                // The wait is capped at 3 s; output has already been read in full by this point.
                p.WaitForExit(3000);
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    output, "\"([^\"]+\\.exe)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!m.Success) { return null; }
                string exe = m.Groups[1].Value;
                // The registered handler may be blender-launcher.exe; blender.exe sits beside it.
                if (Path.GetFileName(exe).Equals("blender-launcher.exe", StringComparison.OrdinalIgnoreCase))
                {
                    string real = Path.Combine(Path.GetDirectoryName(exe), "blender.exe");
                    // If no blender.exe sits beside the launcher, the launcher itself is returned.
                    return File.Exists(real) ? real : exe;
                }
                return exe;
            }
        }
        catch { return null; }
    }

    private static string Env(string name)
    { try { return Environment.GetEnvironmentVariable(name); } catch { return null; } }

    private static string Full(string p) { try { return Path.GetFullPath(p); } catch { return p; } }
}

public class BlenderInstall
{
    public string executable = "";
    public string version = "";
    public int    versionNumber;          // 5.2 → 502, for sorting only
    public string foundBy = "";
    public override string ToString()
    { return "Blender " + (version.Length > 0 ? version : "(version unknown)") + " at " + executable + " (" + foundBy + ")"; }
}
