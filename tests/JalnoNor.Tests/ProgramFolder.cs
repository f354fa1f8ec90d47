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
    /// </summary>
    public static int Run(string exe, string[] args, out string output, Action<Process> whileRunning = null)
    {
        var line = new StringBuilder(ShellQuote(exe));
        foreach (string a in args) line.Append(' ').Append(ShellQuote(a));
        var psi = new ProcessStartInfo("mono", line.ToString())
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.EnvironmentVariables["JALNONOR_QUIT_AFTER_FRAMES"] = "3";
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
