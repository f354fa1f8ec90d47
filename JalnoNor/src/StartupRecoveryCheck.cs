using System.Collections;
using UnityEngine;

/// <summary>
/// Runs the two startup checks: the interrupted-save offer and the previous-session error report.
/// </summary>
/// <remarks>
/// ORDER MATTERS
/// The interrupted save is offered first and the error report second, strictly in sequence. Offering both
/// at once would stack two modals, and the save is the one a user will want — losing it is losing work.
/// The error report only runs once the recovery dialog has been dealt with.
/// </remarks>
public class StartupRecoveryCheck : MonoBehaviour
{
    /// <summary>
    /// When false, neither check runs and both found flags stay false.
    /// </summary>
    public bool checkOnStart = true;

    /// <summary>
    /// Frames to wait before the first check, so the dialog does not open over a half-built scene.
    /// </summary>
    public int startupDelayFrames = 30;

    public InterruptedSaveDialog interruptedSaveDialog;
    public CrashReportPrompt crashReportPrompt;

    /// <summary>True once something was found.</summary>
    public bool foundInterruptedSave;
    public bool foundPreviousError;

    void Start()
    {
        if (!checkOnStart)
        {
            return;
        }
        // Never in the editor. Entering Play with a save or a log left over from a previous playtest would
        // otherwise open a dialog on what is supposed to be a clean run each time.
        if (Application.isEditor)
        {
            return;
        }
        StartCoroutine(RunChecks());
    }

    IEnumerator RunChecks()
    {
        // Counted in frames, not time, so a slow device waits longer in seconds.
        for (int i = 0; i < startupDelayFrames; i++)
        {
            yield return null;
        }

        // 1) The interrupted save comes first, because it is the one that costs the user something.
        InterruptedSaveFind find = InterruptedSave.Find();
        foundInterruptedSave = find != null;

        // With no dialog assigned, a found save only sets the flag and the error check runs at
        // once.
        if (find != null && interruptedSaveDialog != null)
        {
            interruptedSaveDialog.Show(find);
            // Hold here until it is dealt with.
            while (interruptedSaveDialog.IsShowing)
            {
                yield return null;
            }
            // Give the result callback a frame to land before the error check runs.
            yield return null;
        }

        // 2) Then the error report from the previous run.
        PlayerLogScanResult scan = PlayerLogScan.ScanPreviousSession();
        // Set whether or not a prompt is assigned, so the flag reports the finding even when
        // nothing is shown.
        foundPreviousError = scan != null;
        if (scan != null && crashReportPrompt != null)
        {
            crashReportPrompt.Offer(scan);
        }
    }
}
