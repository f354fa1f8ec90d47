/*
 * Runs the launcher from ProgramFolder.Root and checks two things. Every argument must reach the
 * player unchanged. A launcher copied away from the player must show an error box and exit with 1.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class LauncherTests
{
    static string Launcher { get { return Path.Combine(ProgramFolder.Root, "JalnoNorLauncher.exe"); } }

    [Fact]
    public void StartsThePlayerWithEveryArgumentPassedOn()
    {
        string model = Path.Combine(Path.GetTempPath(), "launcher test model.obj");
        File.WriteAllText(model, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        // The arguments cover a space, embedded quotes, a trailing backslash and a path with
        // spaces; each of these breaks naive command-line quoting.
        string[] args = { "-batch", "two words", "say \"hi\"", @"C:\dir\", model };

        string output;
        int code = ProgramFolder.Run(Launcher, args, out output);

        Assert.Equal(0, code);
        // The player prints each argument it got between brackets, one a line.
        foreach (string a in args) Assert.Contains("arg: [" + a + "]", output);
    }

    [Fact]
    public void MissingPlayerShowsAnErrorBoxAndExitsWithOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-alone");
        Directory.CreateDirectory(dir);
        string copy = Path.Combine(dir, "JalnoNorLauncher.exe");
        // Overwriting lets the copy be refreshed on every run into the same folder.
        File.Copy(Launcher, copy, true);

        string output;
        bool boxSeen = false;
        int code = ProgramFolder.Run(copy, new string[0], out output, p =>
        {
            // The message box is a real window under Xvfb: find it by its caption and press Return.
            for (int i = 0; i < 60 && !boxSeen; i++)
            {
                Thread.Sleep(500);
                boxSeen = Xdotool("search --name ^JalnoNor$ windowfocus --sync key --clearmodifiers Return") == 0;
            }
        });

        Assert.True(boxSeen, "no error box: " + output);
        Assert.Equal(1, code);
    }

    static int Xdotool(string args)
    {
        using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
