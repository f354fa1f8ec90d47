using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Opens the comparison page for the current test. The page is served by a small local
/// Python http server and opened in the system browser.
/// </summary>
public class PbrChannelTestLauncher : MonoBehaviour
{
    public bool autoOpen = true;
    public int port = 8123;

    /// <summary>Repo-relative route to the comparison page.</summary>
    public string pagePath = "PBR.ONE-main/src/smp-channel-test.html";

    public bool openedThisSession;
    public string lastNote = "idle";

    /// <summary>Start the server (once) and open the page on the given test, once per session.</summary>
    public void EnsureOpen(string repoRoot, string channel, string variant)
    {
        // The page opens at most once until Reopen clears the flag, so repeated captures of the
        // same test reuse the existing tab.
        if (!autoOpen || openedThisSession) return;
        if (!ServerUp()) StartServer(repoRoot);
        string url = "http://localhost:" + port + "/" + pagePath + "#channel=" + channel +
                     (string.IsNullOrEmpty(variant) ? "" : "&variant=" + variant);
        Application.OpenURL(url);
        openedThisSession = true;
        lastNote = "opened " + url;
    }

    /// <summary>Force a fresh tab for the next test; the server is left running.</summary>
    public void Reopen(string repoRoot, string channel, string variant)
    {
        // Clearing the flag is the only way to open a second tab; the server check inside
        // EnsureOpen stops a second server from being started.
        openedThisSession = false;
        EnsureOpen(repoRoot, channel, variant);
    }

    public bool ServerUp()
    {
        try
        {
            using (var c = new TcpClient())
            {
                // The connect attempt is bounded at 200 ms so that a closed port does not stall
                // the frame; any exception counts as down.
                var r = c.BeginConnect("127.0.0.1", port, null, null);
                if (r.AsyncWaitHandle.WaitOne(200) && c.Connected) { c.EndConnect(r); return true; }
            }
        }
        catch (Exception) { }
        return false;
    }

    public void StartServer(string repoRoot)
    {
        // On Windows the interpreter is usually `python` or `py`; elsewhere `python3`.
        string[] candidates = Application.platform == RuntimePlatform.WindowsEditor ||
                              Application.platform == RuntimePlatform.WindowsPlayer
            ? new string[] { "python", "py" }
            : new string[] { "python3", "python" };

        // Candidates are tried in order, and the first one that Process.Start accepts ends the
        // loop, even if its server never comes up.
        for (int i = 0; i < candidates.Length; i++)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = candidates[i],
                    Arguments = "\"" + Path.Combine(repoRoot, "PbrChannelTest/test_server.py") + "\" " + port,
                    WorkingDirectory = repoRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);

                // This waits at most about 2 s (20 × 100 ms) for the port to answer; a timeout is
                // not treated as a failure.
                for (int t = 0; t < 20 && !ServerUp(); t++) Thread.Sleep(100);
                lastNote = "server started with " + candidates[i] + " on port " + port;
            }
            catch (Exception) { continue; }
            return;
        }

        lastNote = "COULD NOT START python http.server - is Python installed and on PATH?";
        Debug.LogError("[PbrChannelTest] " + lastNote);
    }
}
