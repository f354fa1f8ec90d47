using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// JalnoNor's crash window and upload trigger.
///
/// On the first launch after a crash it asks, in plain English, whether the
/// user can pass the report along. The user can add a contact email if they
/// want an answer.
/// </summary>
public class CrashReportController : MonoBehaviour
{
    // PlayerPrefs flag: the stamp of the newest crash already offered to
    // the user. Stops the window reappearing every launch for a crash that was
    // already sent or deliberately dismissed.
    public const string SeenPrefKey = "smp.crashSeen";

    /// <summary>
    /// Measured in real time, so a paused or slowed game clock does not hold the check back.
    /// </summary>
    public float startupDelaySeconds = 3f;
    public int keepDays = 14;
    public long capBytes = 400L * 1024 * 1024;

    public CrashUploadJob uploader;
    public MemoryWatch memoryWatch;
    public StatusBarController statusBar;
    public string contactEmail = "support@crashreports.example";

    // --- state --------------------------------------------------------
    public bool hasCrashReport;
    public CrashReportRecord report;
    public bool isOpen;
    public long prunedBytes;

    // --- ui -----------------------------------------------------------
    public VisualElement root;
    public VisualElement overlay;
    public TextField noteField;
    public VisualElement barTrack;
    public VisualElement barFill;
    public Label statusLabel;
    public Button sendButton;
    public Button showButton;
    public Button closeButton;

    public void Initialize(UIDocument uiDoc)
    {
        if (uiDoc == null)
        {
            Debug.LogWarning("[CrashReportController] uiDoc is null.");
            return;
        }

        root = uiDoc.rootVisualElement;
        StartCoroutine(CheckAfterDelay());
    }

    private IEnumerator CheckAfterDelay()
    {
        yield return new WaitForSecondsRealtime(startupDelaySeconds);
        CheckNow(false);
    }

    /// <summary>Looks for a new crash report and opens the window if there is one. force=true ignores the seen flag (test button).</summary>
    public void CheckNow(bool force)
    {
        // Prune runs first, so Newest only sees the reports that survived the age and size limits.
        prunedBytes = CrashFolders.Prune(keepDays, capBytes);
        report = CrashFolders.Newest();
        hasCrashReport = report != null;
        if (!hasCrashReport) return;

        // The stamp has one-second resolution. Two crash records with the same second share a
        // stamp, so the later one counts as already seen.
        string stamp = report.Stamp();
        // force skips only the seen test. Show still returns early if the window is already open.
        if (!force && PlayerPrefs.GetString(SeenPrefKey, "") == stamp) return;

        // Record "seen" as soon as it is offered, so even closing the game with
        // no network leaves it on disk instead of nagging every launch after that.
        PlayerPrefs.SetString(SeenPrefKey, stamp);
        PlayerPrefs.Save();

        Show();
    }

    public void Show()
    {
        // Show needs Initialize to have set root and CheckNow to have set report. isOpen stops a
        // second overlay being stacked on the first.
        if (root == null || report == null || isOpen) return;

        VisualElement app = root.Q("app");
        // With no element named "app", the overlay goes straight onto the document root.
        if (app == null) app = root;

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // The overlay must be focusable to receive the Escape KeyDownEvent registered below.
        overlay.focusable = true;

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.minWidth = 520;
        overlay.Add(box);

        Label title = new Label("JalnoNor closed unexpectedly\nthe last time it ran.");
        title.AddToClassList("modal-title");
        box.Add(title);

        // Plain wording on purpose: the ask, what it is for, and nothing about
        // what is being sent beyond the file itself.
        Label message = new Label(
            "JalnoNor saved a report about it (" + report.SizeText() + "). " +
            "Sending it is what lets the crash be found and fixed - it contains " +
            "the state of the program, not your artwork. " +
            "Add anything you remember about what you were doing, then press Send.");
        message.AddToClassList("modal-message");
        box.Add(message);

        // Contact box - optional, and plainly a separate thing from the file,
        // so nobody thinks the email is what fixes the crash.
        noteField = new TextField();
        noteField.multiline = true;
        noteField.value = "";
        noteField.style.minHeight = 70;
        noteField.style.marginBottom = 10;
        box.Add(noteField);

        Label contactNote = new Label(
            "Leave your email in the box if you would like an answer.");
        contactNote.AddToClassList("modal-message");
        contactNote.style.opacity = 0.7f;
        contactNote.style.fontSize = 11;
        box.Add(contactNote);

        // Upload progress. Hidden until the user presses Send.
        barTrack = new VisualElement();
        barTrack.style.height = 8;
        barTrack.style.marginTop = 6;
        barTrack.style.marginBottom = 6;
        barTrack.style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
        barTrack.style.borderTopLeftRadius = 4;
        barTrack.style.borderTopRightRadius = 4;
        barTrack.style.borderBottomLeftRadius = 4;
        barTrack.style.borderBottomRightRadius = 4;
        barTrack.style.display = DisplayStyle.None;

        barFill = new VisualElement();
        barFill.style.height = 8;
        barFill.style.width = Length.Percent(0f);
        barFill.style.backgroundColor = new Color(0.36f, 0.72f, 1f);
        barFill.style.borderTopLeftRadius = 4;
        barFill.style.borderBottomLeftRadius = 4;
        barTrack.Add(barFill);
        box.Add(barTrack);

        statusLabel = new Label("");
        statusLabel.AddToClassList("modal-message");
        statusLabel.style.fontSize = 11;
        box.Add(statusLabel);

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        showButton = new Button(OnShowFiles);
        showButton.text = "Show Files";
        showButton.AddToClassList("modal-btn");
        buttons.Add(showButton);

        closeButton = new Button(Close);
        closeButton.text = "Not Now";
        closeButton.AddToClassList("modal-btn");
        buttons.Add(closeButton);

        sendButton = new Button(OnSend);
        sendButton.text = "Send Report";
        sendButton.AddToClassList("modal-btn");
        sendButton.AddToClassList("modal-btn-default");
        buttons.Add(sendButton);

        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); }
        });

        app.Add(overlay);
        isOpen = true;
        // Focus is called only after the overlay is in the panel, so it can take keyboard focus.
        overlay.Focus();

        // A successful prune shows up only in the log, never in the window.
        if (prunedBytes > 0)
            Debug.Log("[CrashReportController] Cleaned up " + SystemMemoryInfo.Format((ulong)prunedBytes) + " of old crash reports.");
    }

    private void OnSend()
    {
        // Ignores a second press while an upload is running.
        if (uploader == null || uploader.isRunning || report == null) return;

        sendButton.SetEnabled(false);
        noteField.SetEnabled(false);
        barTrack.style.display = DisplayStyle.Flex;
        statusLabel.text = "Preparing...";

        // Removing before adding keeps exactly one subscription, however many times Send is
        // pressed after failures.
        uploader.OnFinished -= HandleFinished;
        uploader.OnFinished += HandleFinished;
        uploader.Begin(report, noteField.value, memoryWatch);
    }

    private void HandleFinished(bool ok)
    {
        if (statusLabel != null) statusLabel.text = uploader.statusText;
        // On failure the bar stays where the upload stopped. For example, progress01 = 0.37 leaves
        // it at 37%.
        if (barFill != null) barFill.style.width = Length.Percent(ok ? 100f : uploader.progress01 * 100f);
        if (closeButton != null) closeButton.text = ok ? "Done" : "Close";

        // On failure leave Show Files as the clear route and let the user retry.
        if (!ok && sendButton != null) sendButton.SetEnabled(true);

        if (statusBar != null)
        {
            if (ok) statusBar.SetStatus("Crash report sent. Thank you.");
            else statusBar.SetWarning("The crash report could not be sent. The files are still on disk - press Show Files to mail them to " + contactEmail + ".");
        }
    }

    private void Update()
    {
        // Only the bar and the status line move here - never the window contents.
        if (!isOpen || uploader == null || barFill == null) return;
        if (uploader.isRunning)
        {
            // Polled every frame while the job runs. The window never gets a per-chunk callback.
            barFill.style.width = Length.Percent(Mathf.Clamp01(uploader.progress01) * 100f);
            if (statusLabel != null) statusLabel.text = uploader.statusText;
        }
    }

    private void OnShowFiles()
    {
        if (report == null) return;

        // RevealInFileBrowser returns whether a browser opened. On false, the path is printed
        // instead.
        bool opened = RevealInFileBrowser.Show(report.folder);
        if (statusLabel != null)
        {
            statusLabel.text = opened
                ? "Email these files to " + contactEmail + " - the folder is open now."
                : "JalnoNor could not open that folder. The files are in: " + report.folder;
        }

        // Pre-copy the address so emailing by hand is a paste, not a transcription.
        GUIUtility.systemCopyBuffer = contactEmail;
    }

    public void Close()
    {
        // Closing only removes the overlay. An upload already running carries on, and
        // HandleFinished still writes to the detached elements.
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
        isOpen = false;
    }
}

/// <summary>What is on disk from one crash. Built by CrashFolders.Newest.</summary>
public class CrashReportRecord
{
    public string folder = "";
    public System.DateTime whenUtc;
    public long totalBytes;
    public System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Format is yyyyMMdd_HHmmss. The result is used both as the seen key and in upload file names.
    /// </summary>
    public string Stamp() { return whenUtc.ToString("yyyyMMdd_HHmmss"); }

    public string SizeText()
    {
        // Worked values: 1572864 bytes gives "1.5 MB" and 524288 bytes gives "512 KB". Anything
        // under 1 MB is shown in KB, so 0 bytes gives "0 KB".
        double megabytes = totalBytes / (1024.0 * 1024.0);
        if (megabytes >= 1.0) return megabytes.ToString("0.0") + " MB";
        return (totalBytes / 1024.0).ToString("0") + " KB";
    }
}
