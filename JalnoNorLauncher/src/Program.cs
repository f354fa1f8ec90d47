/*
 * Starts the bundled application from a folder next to the launcher, or hands file paths to a copy
 * that is already running. Main first keeps only the arguments that name existing files or
 * folders. If there are any and a per-user named pipe acknowledges them, the launcher exits
 * without starting anything. Otherwise it starts the executable with every original argument
 * re-quoted, and shows an error box if that fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

public static class Program
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CallNamedPipeW(string name, byte[] inBuffer, uint inSize,
        byte[] outBuffer, uint outSize, out uint bytesRead, uint timeoutMs);

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    public static int Main(string[] args)
    {
        string[] paths = ExistingPaths(args);
        // Arguments that are only options never reach the pipe, so such a launch goes on to start
        // a new process.
        if (paths.Length > 0 && TrySendToRunningCopy(paths)) return 0;

        string root = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        string appDir = Path.Combine(root, AppConfig.AppFolder);
        string mechaExe = Path.Combine(appDir, AppConfig.AppExe);

        if (!File.Exists(mechaExe))
        {
            Fail("Could not find:\n\n" + mechaExe + "\n\nMake sure the \"" + AppConfig.AppFolder + "\" folder is next to this launcher.");
            return 1;
        }

        try
        {
            var psi = new ProcessStartInfo();
            psi.FileName = mechaExe;
            psi.WorkingDirectory = appDir;
            // All original arguments are passed on, including options and missing paths, not just
            // the filtered ones.
            psi.Arguments = JoinArgs(args);
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception e)
        {
            Fail("Failed to start " + AppConfig.DisplayName + ":\n\n" + e.Message);
            return 1;
        }
        return 0;
    }

    static string PipeName()
    {
        string user = "";
        // A failing or null user name leaves the suffix empty.
        try { user = Environment.UserName ?? ""; } catch (Exception) { user = ""; }
        var sb = new StringBuilder();
        for (int i = 0; i < user.Length; i++)
        {
            char c = user[i];
            // Non-ASCII and non-alphanumeric characters become '_', so a user named a.b gives the
            // suffix a_b.
            sb.Append(c < 128 && char.IsLetterOrDigit(c) ? c : '_');
        }
        return @"\\.\pipe\JalnoNor.OpenFiles." + sb.ToString();
    }

    static bool TrySendToRunningCopy(string[] files)
    {
        try
        {
            // -1 lets any process take the foreground, so the receiving copy is allowed to bring
            // its window forward.
            AllowSetForegroundWindow(-1);
            // Paths go as one newline-separated UTF-16 string.
            byte[] payload = Encoding.Unicode.GetBytes(string.Join("\n", files));
            byte[] reply = new byte[16];
            uint read;
            // The call connects, writes, reads one reply and closes. If no server answers within
            // 1500 ms it returns false and a new instance is started.
            if (!CallNamedPipeW(PipeName(), payload, (uint)payload.Length, reply, (uint)reply.Length, out read, 1500)) return false;
            // Bytes 0 and 2 of at least four read bytes match "OK" in UTF-16 little-endian.
            return read >= 4 && reply[0] == (byte)'O' && reply[2] == (byte)'K';
        }
        catch (Exception) { return false; }
    }

    static string[] ExistingPaths(string[] args)
    {
        var paths = new List<string>();
        if (args == null) return paths.ToArray();
        for (int i = 0; i < args.Length; i++)
        {
            string p = args[i];
            // Arguments starting with a dash are options and are skipped.
            if (string.IsNullOrEmpty(p) || p.StartsWith("-")) continue;
            // Trailing separators are trimmed before the existence check, and an argument that was
            // only separators is dropped.
            p = p.TrimEnd('\\', '/');
            if (p.Length == 0) continue;
            // A path with invalid characters throws, and that argument is skipped. Kept paths are
            // made absolute.
            try { if (File.Exists(p) || Directory.Exists(p)) paths.Add(Path.GetFullPath(p)); } catch (Exception) { }
        }
        return paths.ToArray();
    }

    static string JoinArgs(string[] args)
    {
        if (args == null || args.Length == 0) return string.Empty;
        var parts = new string[args.Length];
        for (int i = 0; i < args.Length; i++) parts[i] = Quote(args[i]);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Quotes an argument so the standard Windows command-line parser yields it back unchanged.
    /// Backslashes are counted first: before a quote they are doubled plus one to escape it, so
    /// a\"b becomes "a\\\"b". Before any other character they are kept as they are.
    /// </summary>
    static string Quote(string arg)
    {
        if (arg == null) arg = "";
        var sb = new StringBuilder();
        sb.Append('"');
        int backslashes = 0;
        for (int i = 0; i < arg.Length; i++)
        {
            char c = arg[i];
            if (c == '\\') { backslashes++; continue; }
            if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', backslashes); sb.Append(c); }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they don't escape the closing quote, so C:\dir\
        // becomes "C:\dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    static void Fail(string message)
    {
        MessageBox.Show(message, AppConfig.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
