using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>Finds the built program folder (out/) and runs its executables under Mono.</summary>
static class ProgramFolder
{
    public static string Root
    {
        get
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "JalnoNor.slnx"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "out");
        }
    }

    /// <summary>
    /// Runs exe under mono, each argument one argv entry (Mono splits Arguments by shell rules), and
    /// returns its exit code; output holds what it and its children printed until they all closed.
    /// The player quits after quitFrames frames, with its settings in a fresh folder where the
    /// online libraries and the startup update check are switched off, so no run asks an outside host.
    /// </summary>
    public static int Run(string exe, string[] args, out string output, Action<Process> whileRunning = null, int quitFrames = 3)
    {
        string config = Path.Combine(Path.GetTempPath(), "jalnonor-test-" + Guid.NewGuid().ToString("N"));
        string prefs = Path.Combine(config, "unity3d", "JalnoNor", "JalnoNor");
        Directory.CreateDirectory(prefs);
        File.WriteAllText(Path.Combine(prefs, "prefs"), "i\tsmp.online.enabled\t0\ni\tsmp.update.auto\t0\n");
        var line = new StringBuilder(ShellQuote(exe));
        foreach (string a in args) line.Append(' ').Append(ShellQuote(a));
        var psi = new ProcessStartInfo("mono", line.ToString())
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.EnvironmentVariables["JALNONOR_QUIT_AFTER_FRAMES"] = quitFrames.ToString();
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            var text = p.StandardOutput.ReadToEndAsync();
            whileRunning?.Invoke(p);
            if (!p.WaitForExit(180000)) { p.Kill(); throw new TimeoutException(exe); }
            output = text.Result + err.Result;
            return p.ExitCode;
        }
    }

    static string ShellQuote(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }
}
