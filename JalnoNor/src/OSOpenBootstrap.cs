using System;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Runs before the first scene loads, and decides what an "Open with" launch really means.
///
/// A launch that carried files first tries to hand them to an already running copy over the Windows
/// pipe. When that succeeds this copy exits at once, so a double-clicked file does not cost a second
/// full start-up.
///
/// Otherwise this copy starts listening for such hand-offs itself and queues its own launch files in
/// OSOpenInbox, for OSFileOpenReceiver to open.
/// </summary>
public static class OSOpenBootstrap
{
    public static string[] launchFiles = new string[0];
    public static bool     handedOff;
    public static bool     ran;

    /// <summary>Why the launch look was what it was, for the diagnostics panel.</summary>
    public static string note = "";

    // -------------------------------------------------------------------------------------------

    /// <summary>
    /// Runs the startup bootstrap, before the first scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Run()
    {
        // The guard makes Run take effect once, even if it is called again.
        if (ran) return;
        ran = true;

        launchFiles = LaunchArgsFiles.Collect();

        // A second launch that carried files hands them over and exits.
        if (launchFiles.Length > 0 && WindowsOpenPipe.TrySend(launchFiles, 1500))
        {
            handedOff = true;
            note = "handed " + launchFiles.Length + " file(s) to the running JalnoNor";

            // Killing the process ends it before any scene loads. Quit is the fallback if the kill
            // throws.
            try   { Process.GetCurrentProcess().Kill(); }   // nothing is up to be asked to close
            catch (Exception) { Application.Quit(); }       // fallback if the kill is refused
            return;
        }

        // First copy: listen for those hand-offs for the rest of the session.
        WindowsOpenPipe.StartServer();
        // The server is stopped on quit so the pipe does not outlive the session.
        Application.quitting += WindowsOpenPipe.StopServer;
        Application.deepLinkActivated += OnDeepLink;

        if (launchFiles.Length > 0)
        {
            OSOpenInbox.Post(launchFiles, OSFileOpenReceiver.SourceLaunch);
            note = launchFiles.Length + " launch file(s) queued";
        }
        else if (note.Length == 0) { note = "no launch files"; }
    }

    // -------------------------------------------------------------------------------------------

    static void OnDeepLink(string url)
    {
        // When the hook is in place it delivers the same request, and taking the file here as well
        // would open every file twice.
        if (MacOpenDocumentHook.installed) return;

        // Only a file URL naming an openable file is queued. Anything else is dropped without a
        // message.
        string path = FileFromUrl(url);
        if (path != null) { OSOpenInbox.Post(new[] { path }, OSFileOpenReceiver.SourceMacOpen); }
    }

    /// <summary>
    /// The local file a file:/// URL names, or null when it names none JalnoNor opens.
    /// 
    /// Args:
    ///     url (string): 
    ///         The deep-link URL.
    /// 
    /// Returns:
    ///     string: 
    ///         The local path, or null.
    /// </summary>
    static string FileFromUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;

        string path = LaunchArgsFiles.FromFileUrl(url);
        if (!OSDocumentTypes.IsOpenable(path)) return null;

        return path;
    }
}
