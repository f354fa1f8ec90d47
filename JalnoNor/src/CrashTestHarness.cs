using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Test button for checking the crash path end to end without crashing anything.
///
/// Two uses. First, it writes a small fake "crash" (a .dmp file of a realistic size,
/// plus an error.log) into the crash folder, so the next launch - or the button
/// itself, via CrashReportController.CheckNow - finds it and shows the prompt.
/// Second, on the button it logs the memory reading and runs CrashReportController.CheckNow in force mode,
/// so the window and the upload can be exercised on demand.
/// </summary>
public class CrashTestHarness : MonoBehaviour
{
    public CrashReportController crashReports;
    public MemoryWatch memoryWatch;
    public UIDocument uiDoc;

    // --- test state ----------------------------------------------------
    public int pressCount;
    public bool enableSpaceBarTest = true;
    public int fakeDumpMb = 6;

    /// <summary>
    /// Order matters: memory first, then paths, then the fake crash, then the forced check, so the
    /// log reflects the state the window is built from.
    /// </summary>
    public void RunTest()
    {
        pressCount++;

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("================ JalnoNor crash/memory self test #" + pressCount + " ================");

        // 1) Memory, so the log matches what the window shows.
        if (memoryWatch != null)
        {
            // Poll first, so the logged reading is current rather than left over from the last
            // update.
            memoryWatch.Poll();
            sb.AppendLine("MEMORY: " + (memoryWatch.hasReading ? memoryWatch.ShortText() : "no reading") +
                          "   band=" + memoryWatch.band);
            sb.AppendLine(memoryWatch.DetailText());
        }
        else
        {
            sb.AppendLine("MEMORY: MemoryWatch is not wired.");
        }

        // 2) Where everything lives.
        string root = CrashFolders.CrashRoot();
        sb.AppendLine("CRASH ROOT: " + (string.IsNullOrEmpty(root) ? "(unknown on this platform)" : root));
        sb.AppendLine("EXE FOLDER: " + CrashFolders.ExecutableFolder());
        sb.AppendLine("PLAYER LOG: " + (string.IsNullOrEmpty(CrashFolders.PlayerLogPath()) ? "(none - the editor keeps its log elsewhere)" : CrashFolders.PlayerLogPath()));

        // 3) Fake crash on disk, then look for it the same way startup does.
        string fakeFolder = WriteFakeCrash(root);
        // On failure, WriteFakeCrash has put the exception text into CrashFolders.lastError.
        sb.AppendLine("FAKE CRASH WRITTEN: " + (string.IsNullOrEmpty(fakeFolder) ? "FAILED - " + CrashFolders.lastError : fakeFolder));

        if (crashReports != null)
        {
            // Close an open window first so the forced check re-reads the disk and
            // delivers a fresh record instead of skipping on the stale one.
            crashReports.Close();
            // The forced check also writes the fake crash's stamp into the seen flag, so the next
            // normal launch will not offer it again.
            crashReports.CheckNow(true);

            sb.AppendLine("REPORTS FOUND: " +
                          (crashReports.report != null ? crashReports.report.files.Count + " file(s), " +
                          crashReports.report.SizeText() + ", in " + crashReports.report.folder : "none"));
            // The value is clamped at zero before the ulong cast, because a negative long would
            // wrap to a huge size.
            sb.AppendLine("CLEANUP FREED: " + SystemMemoryInfo.Format((ulong)System.Math.Max(0L, crashReports.prunedBytes)));
            sb.AppendLine("WINDOW OPEN: " + crashReports.isOpen);
        }
        else
        {
            sb.AppendLine("REPORTS: CrashReportController is not wired.");
        }

        sb.AppendLine("WHAT TO DO NOW: press Send Report in the window. The bar should move and finish with");
        sb.AppendLine("\"Report sent\"; the files land in the crashreports.example upload folder. Show Files should");
        sb.AppendLine("open the crash folder in Explorer and put the email address on the clipboard.");
        sb.AppendLine("==============================================================================");

        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Writes Crash_&lt;date&gt;_TEST/JalnoNor.exe.TEST.dmp and then Crash_&lt;date&gt;_TEST/error.log under root.
    /// Returns the folder, or "" on failure.
    /// </summary>
    public string WriteFakeCrash(string root)
    {
        try
        {
            if (string.IsNullOrEmpty(root)) return "";

            // The folder name uses local time to the second. Two presses in the same second reuse
            // the folder, and FileMode.Create overwrites the dump.
            string folder = Path.Combine(root, "Crash_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_TEST");
            Directory.CreateDirectory(folder);

            // The dump size is clamped to 1..64 MB, whatever fakeDumpMb is set to.
            int mb = Mathf.Clamp(fakeDumpMb, 1, 64);
            byte[] chunk = new byte[1024 * 1024];
            // The buffer holds a repeating 0..255 byte pattern.
            for (int i = 0; i < chunk.Length; i++) chunk[i] = (byte)(i & 0xFF);

            using (FileStream fs = new FileStream(Path.Combine(folder, "JalnoNor.exe.TEST.dmp"), FileMode.Create, FileAccess.Write))
            {
                // Writes mb whole 1 MiB blocks. For example, 6 gives 6291456 bytes.
                for (int i = 0; i < mb; i++) fs.Write(chunk, 0, chunk.Length);
            }

            File.WriteAllText(Path.Combine(folder, "error.log"),
                "This is a TEST crash written by CrashTestHarness on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ".\r\n" +
                "It is not a real crash. Delete this folder freely.\r\n");

            return folder;
        }
        catch (Exception ex)
        {
            // The error is kept in the shared CrashFolders.lastError, because the return value
            // only carries success or an empty string.
            CrashFolders.lastError = ex.Message;
            return "";
        }
    }

    /// <summary>
    /// True when the focused element is a TextField, or sits inside one (for example its inner text
    /// input).
    /// </summary>
    private bool TypingSomewhere()
    {
        if (uiDoc == null || uiDoc.rootVisualElement == null) return false;
        var focus = uiDoc.rootVisualElement.focusController;
        if (focus == null) return false;
        Focusable f = focus.focusedElement;
        if (f == null) return false;
        if (f is TextField) return true;
        return f is VisualElement v && v.GetFirstAncestorOfType<TextField>() != null;
    }
}
