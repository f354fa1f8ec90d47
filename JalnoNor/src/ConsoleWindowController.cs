/*
 * Shows the ConsoleLogBuffer's entries in a window that is built on first open, and keeps two
 * displays in step with the buffer through its version number. The window list is rebuilt by
 * Refresh whenever, while open, the version differs from shownVersion. The Settings counts label
 * is rewritten in Update whenever the version differs from sectionVersion, even while the window
 * is closed. Setting shownVersion to -1 forces the next check to rebuild. The same Shown filter
 * feeds both the list and the Copy button, so the clipboard gets exactly the rows on screen.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The in-app Console: a floating window listing the messages the ConsoleLogBuffer has kept,
/// newest last, filtered to all, warnings and errors, or errors only. It refreshes while open
/// whenever the buffer changes, and can copy what it shows or clear the buffer. The Settings
/// sidebar's Console section opens it (console-open-btn) and shows the warning and error counts
/// (console-counts).
/// </summary>
public class ConsoleWindowController : MonoBehaviour
{
    public enum FilterMode
    {
        All,
        Warnings,
        Errors
    }

    public ConsoleLogBuffer log;
    public FilterMode filter = FilterMode.All;
    public float windowWidth = 640f;
    public float windowHeight = 420f;
    public int maxRowsShown = 500;

    private UIDocument uiDocument;
    private VisualElement window;
    private ScrollView list;
    private Label countsLabel;
    private Label sectionCounts;
    /// <summary>
    /// Version last written to the Settings counts label; -1 makes the first Update write it.
    /// </summary>
    private int sectionVersion = -1;
    private readonly Dictionary<FilterMode, Button> filterButtons = new Dictionary<FilterMode, Button>();
    private bool open;
    /// <summary>
    /// Buffer version the list was last built for; -1 forces a rebuild.
    /// </summary>
    private int shownVersion = -1;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc, ConsoleLogBuffer buffer)
    {
        uiDocument = doc;
        log = buffer;
        VisualElement root = doc != null ? doc.rootVisualElement : null;
        if (root == null) return;
        Button openBtn = root.Q<Button>("console-open-btn");
        // The open button is hooked once per Initialize call, while the window itself is built
        // only when Open first runs.
        if (openBtn != null) openBtn.clicked += Open;
        sectionCounts = root.Q<Label>("console-counts");
    }

    public void SetFilter(FilterMode mode)
    {
        filter = mode;
        shownVersion = -1;
        if (open) Refresh();
    }

    public void Open()
    {
        // Open does nothing when there is no UI root to build into.
        if (!Build()) return;
        open = true;
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        shownVersion = -1;
        Refresh();
    }

    /// <summary>Opens filtered to errors, for "see the console" links after a failure.</summary>
    public void OpenShowingErrors()
    {
        // The filter stays on Errors after this until another filter is chosen.
        filter = FilterMode.Errors;
        Open();
    }

    public void Close()
    {
        open = false;
        // Closing only hides the window, so its filter and contents are kept for the next Open.
        if (window != null) window.style.display = DisplayStyle.None;
    }

    public void Toggle()
    {
        if (open) Close();
        else Open();
    }

    void Update()
    {
        if (open && log != null && log.version != shownVersion) Refresh();
        if (sectionCounts != null && log != null && log.version != sectionVersion)
        {
            sectionVersion = log.version;
            sectionCounts.text = Counts();
        }
    }

    string Counts()
    {
        return log.errorCount + " errors, " + log.warningCount + " warnings, " + log.infoCount + " messages";
    }

    bool Build()
    {
        // The window is reused while it is attached to a panel; once it has been removed from the
        // hierarchy, a fresh one is built.
        if (window != null && window.panel != null) return true;
        if (log == null) log = FindObjectOfType<ConsoleLogBuffer>(true);
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        VisualElement layer = root.Q(null, "app") ?? root;

        window = new VisualElement();
        window.name = "console-window";
        window.style.position = Position.Absolute;
        window.style.left = 80f;
        window.style.top = 80f;
        window.style.width = windowWidth;
        window.style.height = windowHeight;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;

        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(Close, "Close the Console"));
        Label title = WindowTitleBar.CreateTitle("Console");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.flexShrink = 0;
        bar.style.paddingLeft = 6f;
        bar.style.paddingTop = 4f;
        bar.style.paddingBottom = 4f;
        // Cleared first so that a rebuild keeps only the buttons of the new window.
        filterButtons.Clear();
        AddFilterButton(bar, FilterMode.All, "All");
        AddFilterButton(bar, FilterMode.Warnings, "Warnings");
        AddFilterButton(bar, FilterMode.Errors, "Errors");
        Button copy = new Button(CopyShown);
        copy.text = "Copy";
        copy.tooltip = "Copy the messages shown to the clipboard.";
        copy.AddToClassList("tbtn");
        bar.Add(copy);
        // Refresh runs right after Clear so the list empties at once rather than waiting for the
        // version check in Update.
        Button clear = new Button(() => { if (log != null) log.Clear(); Refresh(); });
        clear.text = "Clear";
        clear.AddToClassList("tbtn");
        bar.Add(clear);
        countsLabel = new Label("");
        countsLabel.style.marginLeft = 8f;
        countsLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        bar.Add(countsLabel);
        window.Add(bar);

        list = new ScrollView();
        list.style.flexGrow = 1f;
        window.Add(list);

        // The window is built hidden, and Open shows it.
        window.style.display = DisplayStyle.None;
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        WindowResizeGrip.Attach(window, 320f, 200f, null);
        return true;
    }

    void AddFilterButton(VisualElement bar, FilterMode mode, string text)
    {
        Button b = new Button(() => SetFilter(mode));
        b.text = text;
        b.AddToClassList("tbtn");
        bar.Add(b);
        filterButtons[mode] = b;
    }

    bool Passes(LogType t)
    {
        switch (filter)
        {
            case FilterMode.Errors: return ConsoleLogBuffer.IsError(t);
            // Warnings also shows errors, so each filter shows a subset of the one before it.
            case FilterMode.Warnings: return t == LogType.Warning || ConsoleLogBuffer.IsError(t);
            default: return true;
        }
    }

    List<ConsoleLogBuffer.Entry> Shown()
    {
        List<ConsoleLogBuffer.Entry> shown = new List<ConsoleLogBuffer.Entry>();
        if (log == null) return shown;
        foreach (ConsoleLogBuffer.Entry e in log.Snapshot())
        {
            if (e != null && Passes(e.type)) shown.Add(e);
        }
        // Only the newest rows are kept because the list runs oldest first: 620 matches under the
        // default limit of 500 drop the first 120.
        if (shown.Count > maxRowsShown) shown.RemoveRange(0, shown.Count - maxRowsShown);
        return shown;
    }

    void Refresh()
    {
        if (list == null) return;
        // The version is recorded before building so Update does not rebuild again for the same
        // version.
        shownVersion = log != null ? log.version : 0;
        foreach (KeyValuePair<FilterMode, Button> kv in filterButtons)
            kv.Value.EnableInClassList("tbtn-active", kv.Key == filter);
        list.Clear();
        foreach (ConsoleLogBuffer.Entry e in Shown())
        {
            Label row = new Label(Line(e));
            row.style.whiteSpace = WhiteSpace.Normal;
            row.style.color = ConsoleLogBuffer.IsError(e.type) ? new Color(1f, 0.45f, 0.45f)
                : e.type == LogType.Warning ? new Color(1f, 0.8f, 0.35f) : WindowTitleBar.TitleText;
            // The entry's stack trace appears on hover.
            row.tooltip = e.stackTrace ?? "";
            list.Add(row);
        }
        if (countsLabel != null && log != null)
            countsLabel.text = Counts();
    }

    static string Line(ConsoleLogBuffer.Entry e)
    {
        string s = "[" + e.time + "] " + ConsoleLogBuffer.TypeLabel(e.type) + ": " + e.message;
        // repeats counts the extra occurrences, so 2 repeats print "(x3)" and zero prints no
        // suffix.
        return e.repeats > 0 ? s + " (x" + (e.repeats + 1) + ")" : s;
    }

    void CopyShown()
    {
        StringBuilder sb = new StringBuilder();
        foreach (ConsoleLogBuffer.Entry e in Shown()) sb.Append(Line(e)).Append('\n');
        // Every line, the last one included, ends with a newline.
        GUIUtility.systemCopyBuffer = sb.ToString();
    }
}
