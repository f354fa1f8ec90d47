/*
 * Shows the outcome of an export as a modal overlay, either a success report or a failure report,
 * both laid out by the private Build method, which first removes any overlay already open.
 * ShowSuccess and ShowFailure store what they show in the public last* fields before building, and
 * the button actions ShowInFolder and CopyDetails read those fields when clicked, so they must
 * stay unchanged while the dialog is open. The UI root is found lazily: if Initialize was never
 * called, Build searches the scene for a UIDocument, and if there is none it logs a warning
 * instead of showing anything. The timing line reuses ExportProgressDialog.FormatSeconds.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Tells the user how an export went, once the whole write attempt is over.
///
/// - success -> how many files were written, the folder, the file list and how long it took,
///              with "Show in Folder".
/// - failure -> the reason, the likely cause and a "Copy details" button that puts everything
///              known about the failure on the clipboard.
///
/// Centred box on an overlay; Escape, Enter or Cmd/Ctrl+Period close it.
/// </summary>
public class ExportResultDialog : MonoBehaviour
{
    /// <summary>
    /// FileListText clamps this to at least 1, so zero or a negative value still lists one file
    /// before the "+ N more" line.
    /// </summary>
    public int maxListedFiles = 8;      // "+ N more" past this
    public float boxWidth = 460f;

    public bool isOpen;

    /// What it last showed.
    public bool lastWasSuccess;
    public string lastTitle = "";
    public string lastFolder = "";
    public string lastReason = "";
    public string lastCause = "";
    public string lastDetails = "";
    public List<string> lastFiles = new List<string>();
    /// <summary>
    /// A negative value means no time was given; ShowSuccess then passes an empty timing line and
    /// Build leaves it out.
    /// </summary>
    public float lastSeconds = -1f;

    private VisualElement appRoot;
    private VisualElement overlay;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        VisualElement root = doc.rootVisualElement;
        // Prefers the first element with class "app" so the overlay sits inside the app layout,
        // falling back to the document root when there is none.
        appRoot = root.Q(null, "app") ?? root;
    }

    public void ShowSuccess(string folder, List<string> files, string summary)
    {
        ShowSuccess(folder, files, summary, -1f);
    }

    /// <param name="seconds">How long the export took, in seconds; <0 leaves the time out.</param>
    public void ShowSuccess(string folder, List<string> files, string summary, float seconds)
    {
        lastSeconds = seconds;
        lastWasSuccess = true;
        lastTitle = "Export complete";
        lastFolder = folder ?? "";
        lastReason = "";
        lastCause = "";
        lastDetails = summary ?? "";
        // Copies the caller's list so later changes to it do not alter what ShowInFolder reads.
        lastFiles = files != null ? new List<string>(files) : new List<string>();

        int n = lastFiles.Count;
        // With 1 file this reads "Wrote 1 file to:", and with 3 files it reads "Wrote 3 files
        // to:".
        string message = "Wrote " + n + (n == 1 ? " file" : " files") + " to:";
        // For 125 seconds this gives "Took 2 min 05 s.", and for 2.5 seconds it gives "Took 2.5
        // s."
        string timingLine = seconds >= 0f ? "Took " + ExportProgressDialog.FormatSeconds(seconds) + "." : "";
        Build(lastTitle, message, lastFolder, FileListText(lastFiles), timingLine,
              "Show in Folder", ShowInFolder);
    }

    public void ShowFailure(string reason, string cause, string folder, string details)
    {
        lastWasSuccess = false;
        lastTitle = "Export failed";
        lastFolder = folder ?? "";
        // A null or empty reason becomes a default sentence, so the message line under the title
        // is never blank.
        lastReason = string.IsNullOrEmpty(reason) ? "The export did not finish." : reason;
        lastCause = cause ?? "";
        lastDetails = details ?? "";
        lastFiles = new List<string>();

        string causeLine = string.IsNullOrEmpty(lastCause)
            ? "JalnoNor could not tell why. Copy details holds everything it logged during the export."
            : lastCause;
        // The reason fills the message slot and the "Why: " line fills the cause slot. The file
        // list is empty, so no file label is built.
        Build(lastTitle, lastReason, lastFolder, "", "Why: " + causeLine,
              "Copy details", CopyDetails);
    }

    public void Close()
    {
        isOpen = false;
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    public bool IsOpen()
    {
        return isOpen;
    }

    private void Build(string title, string message, string folder, string fileList,
                       string cause, string helperText, System.Action helperAction)
    {
        // Closing first means repeated calls leave a single overlay, and the old overlay's key
        // callback is removed along with it.
        Close();
        if (appRoot == null) FindRoot();
        if (appRoot == null)
        {
            // Without a root the outcome still reaches the log, with the cause appended when there
            // is one.
            Debug.LogWarning("[ExportResultDialog] No UI root; " + title + ": " + message +
                             (string.IsNullOrEmpty(cause) ? "" : " " + cause));
            return;
        }

        overlay = new VisualElement();
        overlay.name = "export-result-overlay";
        overlay.AddToClassList("modal-overlay");
        // The overlay must be focusable to receive KeyDownEvent. Key presses on the focused OK
        // button bubble up to it.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(OnKeyDown);

        VisualElement box = new VisualElement();
        box.name = "export-result-box";
        box.AddToClassList("modal-box");
        box.style.width = boxWidth;
        overlay.Add(box);

        Label titleLabel = new Label(title);
        titleLabel.AddToClassList("modal-title");
        box.Add(titleLabel);

        Label messageLabel = new Label(message);
        messageLabel.AddToClassList("modal-message");
        messageLabel.style.marginBottom = 4f;
        box.Add(messageLabel);

        if (!string.IsNullOrEmpty(folder))
        {
            Label folderLabel = new Label(folder);
            folderLabel.AddToClassList("modal-message");
            folderLabel.style.color = new Color(0.902f, 0.914f, 0.937f);
            folderLabel.style.marginBottom = 8f;
            folderLabel.tooltip = folder;    // long paths ellipsise; hovering shows the whole thing
            box.Add(folderLabel);
        }

        if (!string.IsNullOrEmpty(fileList))
        {
            Label filesLabel = new Label(fileList);
            filesLabel.AddToClassList("modal-message");
            filesLabel.style.color = new Color(0.541f, 0.569f, 0.627f);
            box.Add(filesLabel);
        }

        if (!string.IsNullOrEmpty(cause))
        {
            Label causeLabel = new Label(cause);
            causeLabel.AddToClassList("modal-message");
            box.Add(causeLabel);
        }

        VisualElement buttons = new VisualElement();
        buttons.AddToClassList("modal-buttons");
        box.Add(buttons);

        Button helper = null;
        // Both current callers pass text and an action, so a helper button always appears before
        // OK.
        if (!string.IsNullOrEmpty(helperText) && helperAction != null)
        {
            helper = new Button();
            helper.text = helperText;
            helper.AddToClassList("modal-btn");
            helper.clicked += helperAction;
            buttons.Add(helper);
        }

        Button ok = new Button();
        ok.text = "OK";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        ok.clicked += Close;
        buttons.Add(ok);

        appRoot.Add(overlay);
        overlay.BringToFront();
        isOpen = true;
        // Focus is set after the overlay is attached. This puts keyboard focus inside the dialog,
        // so Escape and Enter reach OnKeyDown.
        ok.Focus();
    }

    private void FindRoot()
    {
        UIDocument doc = Object.FindObjectOfType<UIDocument>();
        if (doc != null) Initialize(doc);
    }

    private string FileListText(List<string> files)
    {
        if (files == null || files.Count == 0) return "";
        StringBuilder sb = new StringBuilder();
        // With 12 files and maxListedFiles 8, this lists eight names and then "+ 4 more".
        int shown = Mathf.Min(files.Count, Mathf.Max(1, maxListedFiles));
        for (int i = 0; i < shown; i++)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(files[i]);
        }
        if (files.Count > shown) sb.Append("\n+ " + (files.Count - shown) + " more");
        return sb.ToString();
    }

    private void OnKeyDown(KeyDownEvent evt)
    {
        // Cmd or Ctrl with Period also closes. StopPropagation keeps the key from reaching
        // handlers further up the tree.
        if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter
            || (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
        {
            Close();
            evt.StopPropagation();
        }
    }

    private void ShowInFolder()
    {
        // Select the first file when it exists, otherwise open the folder.
        string target = lastFolder;
        // Joins the folder with the first listed name. When that file does not exist, the target
        // stays the folder itself.
        if (lastFiles.Count > 0 && !string.IsNullOrEmpty(lastFolder))
        {
            string first = System.IO.Path.Combine(lastFolder, lastFiles[0]);
            if (System.IO.File.Exists(first)) target = first;
        }
        // When revealing fails, the reason from RevealInFileBrowser.lastError is logged.
        if (!RevealInFileBrowser.Show(target)) Debug.LogWarning("[ExportResultDialog] " + RevealInFileBrowser.lastError);
    }

    private void CopyDetails()
    {
        // Builds a plain-text report from the stored failure. An empty folder shows as "(none)"
        // and an empty cause as "(unknown)", and details are appended after a blank line only when
        // present.
        GUIUtility.systemCopyBuffer = "JalnoNor export failure\n" +
            "App version: " + Application.version + "\n" +
            "Folder: " + (string.IsNullOrEmpty(lastFolder) ? "(none)" : lastFolder) + "\n" +
            "Reason: " + lastReason + "\n" +
            "Likely cause: " + (string.IsNullOrEmpty(lastCause) ? "(unknown)" : lastCause) +
            (string.IsNullOrEmpty(lastDetails) ? "" : "\n\n" + lastDetails);
        Debug.Log("[ExportResultDialog] Export failure details copied to the clipboard.");
    }
}
