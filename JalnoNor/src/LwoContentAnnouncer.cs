using System.Collections;
using UnityEngine;

/// <summary>
/// Announces a LightWave3D content folder when the loaded object is a .lwo
/// that sits in one. It moves no files: it asks LightwaveContentTree for the
/// content folder and, when one is detected, logs it and writes
/// "LightWave3D Content Directory Detected" into the status bar.
/// </summary>
public class LwoContentAnnouncer : MonoBehaviour
{
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>The announcement text, kept stable so tests can read it back.</summary>
    public const string DetectedMessage = "LightWave3D Content Directory Detected";

    /// <summary>Frames to wait before writing the status, so the announcement
    /// lands after other status writes of the same load.</summary>
    public int statusDelayFrames = 1;

    /// <summary>Report for the most recently announced object.</summary>
    public LightwaveContentTree.Report lastReport;

    /// <summary>Last object announced, so reimporting the same file does not
    /// repeat the status line.</summary>
    public string lastAnnouncedPath = "";

    void OnEnable()
    {
        Subscribe();
    }

    void OnDisable()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
    }

    /// <summary>Subscribe to ModelImporter.OnModelLoaded.</summary>
    public void Subscribe()
    {
        if (modelImporter == null) return;
        modelImporter.OnModelLoaded -= HandleModelLoaded;
        modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    private void HandleModelLoaded(GameObject model)
    {
        LwoContentSource.Clear();
        AnnounceForCurrentObject();
    }

    /// <summary>Announce the active object when it is a Lightwave model.</summary>
    public void AnnounceForCurrentObject()
    {
        Announce(LwoContentSource.Current());
    }

    /// <summary>
    /// Detect the content folder for an LWO path and, on first detection, post it
    /// to the status bar. The report is kept in lastReport.
    /// </summary>
    public void Announce(string lwoPath)
    {
        if (string.IsNullOrEmpty(lwoPath))
        {
            lastAnnouncedPath = "";
            return;
        }

        LightwaveContentTree.Report report = LightwaveContentTree.Detect(lwoPath);
        lastReport = report;
        if (!report.detected)
        {
            lastAnnouncedPath = "";
            return;
        }
        if (string.Equals(lastAnnouncedPath, lwoPath, System.StringComparison.OrdinalIgnoreCase))
            return;
        lastAnnouncedPath = lwoPath;

        Debug.Log("[LightWave] " + DetectedMessage + " - " + report.contentFolder
                   + " (found: " + report.FoundFolderNames() + ")");

        if (isActiveAndEnabled)
            StartCoroutine(ShowStatusAfterDelay());
        else
            WriteStatus();
    }

    private IEnumerator ShowStatusAfterDelay()
    {
        for (int i = 0; i < statusDelayFrames; i++)
            yield return null;
        WriteStatus();
    }

    private void WriteStatus()
    {
        if (statusBar == null) return;
        statusBar.SetStatus(DetectedMessage);
    }
}
