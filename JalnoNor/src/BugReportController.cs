/*
 * Builds a modal report dialog on demand and puts its text on the clipboard. Initialize finds or
 * creates the opening button and wires it to Show, and must run first because Show does nothing
 * until appRoot is set. Show builds a fresh overlay each time and keeps the note field, toggle and
 * result label in fields that BuildReport and CopyReport read. Close detaches the overlay and
 * clears the reference that IsOpen tests. BuildReport also works when the dialog was never shown,
 * giving an empty note and no errors section.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Report a Bug / Request a Feature, opened by the viewport's "bug-report-button": a note, and
/// whether to add the session's errors. This build names no place to send reports to, so the
/// dialog says so and copies the report (note, app and system details, errors) to the clipboard
/// for the user to pass on.
/// </summary>
public class BugReportController : MonoBehaviour
{
    public ConsoleLogBuffer consoleLog;

    private VisualElement appRoot;
    private VisualElement overlay;
    private TextField noteField;
    private Toggle includeErrorsToggle;
    private Label resultLabel;

    /// <summary>
    /// True exactly while an overlay is attached, because Close sets overlay back to null.
    /// </summary>
    public bool IsOpen { get { return overlay != null; } }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element has the "app" class, so Show still has a
        // parent to attach to.
        appRoot = root.Q(null, "app") ?? root;
        Button open = root.Q<Button>("bug-report-button");
        // A small button is made only when the layout lacks one, pinned near the bottom-left of
        // "viewport-overlay" or, failing that, of appRoot.
        if (open == null)
        {
            open = new Button { name = "bug-report-button", text = "!", tooltip = "Report a bug or request a feature" };
            open.AddToClassList("tbtn");
            open.style.position = Position.Absolute;
            open.style.left = 40f;
            open.style.bottom = 8f;
            (root.Q("viewport-overlay") ?? appRoot).Add(open);
        }
        // A second Initialize would subscribe Show twice; the IsOpen guard in Show makes the extra
        // call return at once.
        open.clicked += Show;
    }

    public void Show()
    {
        // Prevents a second overlay from stacking on top of an open one.
        if (IsOpen || appRoot == null) return;
        overlay = new VisualElement { name = "bug-report-overlay" };
        overlay.AddToClassList("modal-overlay");
        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = 460f;
        overlay.Add(box);
        Label title = new Label("Report a Bug / Request a Feature");
        title.AddToClassList("modal-title");
        box.Add(title);
        noteField = new TextField("What happened, or what would help?") { multiline = true };
        noteField.style.minHeight = 120f;
        box.Add(noteField);
        // Starts ticked, so errors are included unless the user unticks it.
        includeErrorsToggle = new Toggle("Include this session's errors") { value = true };
        box.Add(includeErrorsToggle);
        resultLabel = new Label("");
        resultLabel.AddToClassList("modal-message");
        resultLabel.style.whiteSpace = WhiteSpace.Normal;
        box.Add(resultLabel);
        VisualElement buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        Button close = new Button(Close) { text = "Close" };
        close.AddToClassList("tbtn");
        buttons.Add(close);
        Button copy = new Button(CopyReport) { text = "Copy Report" };
        copy.AddToClassList("tbtn");
        buttons.Add(copy);
        box.Add(buttons);
        // Added last and brought to front so it draws above everything else under appRoot.
        appRoot.Add(overlay);
        overlay.BringToFront();
        noteField.Focus();
    }

    public void Close()
    {
        if (overlay != null) overlay.RemoveFromHierarchy();
        overlay = null;
    }

    /// <summary>The report text: the note, app and system details and, if ticked, the errors.</summary>
    public string BuildReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Note:");
        sb.AppendLine(noteField != null ? noteField.value : "");
        sb.AppendLine();
        sb.AppendLine("App: " + Application.productName + " " + Application.version);
        sb.AppendLine("System: " + SystemInfo.operatingSystem);
        sb.AppendLine("Time (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        if (includeErrorsToggle != null && includeErrorsToggle.value)
        {
            // The buffer is looked up once and then cached in the field; if none exists, the whole
            // Errors section is left out rather than printed empty.
            if (consoleLog == null) consoleLog = FindObjectOfType<ConsoleLogBuffer>();
            if (consoleLog != null)
            {
                sb.AppendLine();
                sb.AppendLine("Errors:");
                sb.AppendLine(consoleLog.ToPlainText(true, false));
            }
        }
        return sb.ToString();
    }

    void CopyReport()
    {
        // Each click replaces the clipboard with a freshly built report, so edits to the note
        // after a copy need another click.
        GUIUtility.systemCopyBuffer = BuildReport();
        if (resultLabel != null)
            resultLabel.text = "This version has no address to send reports to. The report is on the clipboard: paste it wherever you reach the developer.";
    }
}
