using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Takes file paths the operating system handed the app - on Start (the file is what launched it) and
/// later (a file "opened with" while it is running) - and opens them.
///
/// Every place the path can arrive funnels through OSOpenInbox. Update() drains the inbox only once the
/// app has been up for a few frames and is not loading.
/// </summary>
public class OSFileOpenReceiver : MonoBehaviour
{
    public FileCommands fileCommands;
    public OpenFileRouter openRouter;
    public AppManager appManager;
    public StatusBarController statusBar;

    /// <summary>Frames to wait after Start before opening anything.</summary>
    public int framesToWaitAfterStart = 10;

    public int startFrame = -1;

    // --- Diagnostics for the debug panel. ----------------------------------------------------------

    public int    batchesOpened;
    /// <summary>
    /// This is copied from the inbox every frame, even while opening is held back.
    /// </summary>
    public int    pendingBatches;
    public string lastSource = "";
    public string lastPaths = "";
    public string lastReason = "";

    public string launchFiles = "";
    public bool   handedOffToRunningCopy;
    public string bootstrapNote = "";
    public bool   windowsPipeListening;
    public int    windowsPipeMessages;
    public string windowsPipeError = "";
    public string windowsForeground = "";
    public bool   macHookInstalled;
    public string macHookNote = "";
    public string macHookError = "";
    public int    macHookCalls;

    /// <summary>
    /// The source names, shown in the diagnostics.
    /// </summary>
    public const string SourceLaunch        = "launch";
    public const string SourceOtherInstance = "second launch";
    public const string SourceMacOpen       = "macOS open";

    // -------------------------------------------------------------------------------------------

    /// <summary>
    /// Records the frame the receiver went up on.
    /// </summary>
    public void Start()
    {
        // Update counts frames from here. Until Start runs, startFrame stays at -1 and nothing
        // opens.
        startFrame = Time.frameCount;
        RefreshDiagnostics();
    }

    /// <summary>
    /// Opens anything the inbox holds, once the app is safely up.
    /// </summary>
    public void Update()
    {
        pendingBatches = OSOpenInbox.pendingCount;
        // When the inbox is empty, this early return means diagnostics refresh only after a batch
        // is handled.
        if (pendingBatches == 0) return;

        // This copy handed its files to a running copy and is closing.
        if (OSOpenBootstrap.handedOff) return;

        // Opening waits framesToWaitAfterStart frames, 10 by default, so other components have had
        // time to start. A batch posted at frame 3 opens no sooner than frame 13.
        if (startFrame < 0 || Time.frameCount - startFrame < framesToWaitAfterStart) return;

        // Wait while the app is loading.
        if (appManager != null && appManager.currentState == AppManager.AppState.Loading) return;

        string[] paths;
        string source;
        // The pending count was read without the lock, so the take can still find the queue empty.
        // That case is a plain retry next frame.
        if (!OSOpenInbox.TryTake(out paths, out source)) return;

        // Only one batch is opened per frame; any others wait for later frames.
        Route(paths, source);
        RefreshDiagnostics();
    }

    /// <summary>Opens the operating-system files a path-open supplied.
    /// 
    /// Args:
    ///     paths (string[]): 
    ///         The paths to open.
    ///     source (string): 
    ///         Where the batch came from.
    /// </summary>
    public void Route(string[] paths, string source)
    {
        lastSource = source ?? "";
        lastPaths  = paths == null ? "" : string.Join(" | ", paths);

        // Only paths that exist and are of a kind JalnoNor opens are kept.
        List<string> openable = new List<string>();
        List<string> missed   = new List<string>();

        if (paths != null)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                string p = paths[i];
                // The existence check is repeated here because files can vanish between posting
                // and opening, and pipe batches were not filtered on this side.
                if ((File.Exists(p) || Directory.Exists(p)) && OSDocumentTypes.IsOpenable(p)) { openable.Add(p); }
                else { missed.Add(p); }
            }
        }

        if (openable.Count == 0)
        {
            lastReason = "nothing openable in the batch";
            if (missed.Count > 0)
            {
                // Only the first missed file is named, and only when the whole batch failed.
                // Misses in a partly good batch go unreported.
                Report("JalnoNor cannot open '" + Path.GetFileName(missed[0]) + "'. It was not found, or is not a kind of file JalnoNor opens.");
            }
            return;
        }

        // Files handed over by a second launch bring this window to the front.
        if (source == SourceOtherInstance) { WindowsForegroundWindow.BringToFront(); }

        // This counts batches that had something openable, even if nothing is wired to open them.
        batchesOpened++;

        // A single path goes through FileCommands; anything else is collected by the router.
        if (openable.Count == 1 && fileCommands != null)
        {
            lastReason = "FileCommands.OpenPath";
            fileCommands.OpenPath(openable[0]);
        }
        else if (openRouter != null)
        {
            lastReason = "OpenFileRouter.OpenPaths (" + openable.Count + " files)";
            openRouter.OpenPaths(openable);
        }
        else
        {
            lastReason = "no FileCommands / OpenFileRouter wired";
            Debug.LogWarning("[OSFileOpenReceiver] " + lastReason);
        }
    }

    /// <summary>
    /// Updates every diagnostics value.
    /// </summary>
    public void RefreshDiagnostics()
    {
        // A string.Join over launchFiles, which Run always sets to an array.
        launchFiles            = string.Join(" | ", OSOpenBootstrap.launchFiles);
        handedOffToRunningCopy = OSOpenBootstrap.handedOff;
        bootstrapNote          = OSOpenBootstrap.note;

        windowsPipeListening = WindowsOpenPipe.serverRunning;
        windowsPipeMessages  = WindowsOpenPipe.messagesReceived;
        windowsPipeError     = WindowsOpenPipe.lastError;
        windowsForeground    = WindowsForegroundWindow.lastResult;

        macHookInstalled = MacOpenDocumentHook.installed;
        macHookNote      = MacOpenDocumentHook.installedNote;
        macHookError     = MacOpenDocumentHook.lastError;
        macHookCalls     = MacOpenDocumentHook.callsReceived;
    }

    void Report(string message)
    {
        if (statusBar != null) { statusBar.SetStatus(message); }
        else { Debug.Log("[OSFileOpenReceiver] " + message); }
    }
}
