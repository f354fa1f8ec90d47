using System;
using UnityEngine;
using UnityEngine.UIElements;

// A floating warning window that says, in plain terms, that we are running out of
// memory and what that means for any paint that follows.
//
// Whenever an operation hits a memory wall it calls Report, and repeated reports
// in the same frame are folded into one message, so the window reads as one answer
// instead of a burst of identical panels.
//
// The window is built in code. It floats, can be dragged by its header, and closes
// with the X button.
public class MemoryWarningWindow : MonoBehaviour
{
    public UIDocument uiDocument;
    public bool isOpen;

    // Placement of the window's bottom-right corner, in pixels.
    public float rightInset = 16f;
    public float bottomInset = 150f;
    public float windowWidth = 400f;

    public long lastNeedBytes;
    public long lastHaveBytes;
    public string lastWhatHappened = "";
    public string lastWhatWeDid = "";

    public static readonly Color Red = new Color(1f, 0.16f, 0.16f, 1f);
    public static readonly Color RedHover = new Color(1f, 0.42f, 0.42f, 1f);
    public static readonly Color Cyan = new Color(0.25f, 0.95f, 0.95f, 1f);
    public static readonly Color BodyText = new Color(0.902f, 0.914f, 0.937f, 1f);
    public static readonly Color DimText = new Color(0.62f, 0.65f, 0.7f, 1f);

    /// <summary>
    /// Last window that initialized or woke first; Report reaches the scene through this.
    /// </summary>
    static MemoryWarningWindow instance;

    VisualElement window;
    Label happenedLabel;
    Label didLabel;
    Label needValue;
    Label haveValue;
    Label noteLabel;

    // Reports that arrive in the same frame are counted; the need and have numbers of
    // the first one are kept and the rest are summarised after its description.
    public int reportsThisSession;
    /// <summary>
    /// -1 never equals Time.frameCount, so the first report always starts a new frame group.
    /// </summary>
    int reportFrame = -1;
    public int reportsThisFrame;
    string firstDidThisFrame = "";

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        instance = this;
    }

    void Awake()
    {
        if (instance == null) instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Called by anything that knows it is about to run out of memory, or has just
    // failed for lack of it. Safe to call when the window does not exist; it then only logs.
    public static void Report(string whatHappened, string whatWeDid, long needBytes, long haveBytes, string note)
    {
        // Falls back to a scene search when no instance registered itself, for example when Awake
        // has not run yet.
        if (instance == null) instance = FindAnyObjectByType<MemoryWarningWindow>();
        if (instance == null)
        {
            Debug.LogWarning("[MemoryWarningWindow] no window in the scene: " + whatHappened + " " + whatWeDid);
            return;
        }
        instance.Show(whatHappened, whatWeDid, needBytes, haveBytes, note);
    }

    public void Show(string whatHappened, string whatWeDid, long needBytes, long haveBytes, string note)
    {
        reportsThisSession++;
        // Reports sharing a frame number form one group; the first report of a new frame resets
        // the count to 1 and remembers its description.
        if (reportFrame == Time.frameCount) reportsThisFrame++;
        else { reportFrame = Time.frameCount; reportsThisFrame = 1; firstDidThisFrame = whatWeDid; }

        lastWhatHappened = whatHappened;
        // With three reports in one frame this reads as the first description plus " (and 2 more
        // like it)".
        lastWhatWeDid = reportsThisFrame > 1
            ? firstDidThisFrame + " (and " + (reportsThisFrame - 1) + " more like it)"
            : whatWeDid;
        // Need and have come from the first report of the frame only; later reports in that frame
        // leave them unchanged.
        if (reportsThisFrame == 1) { lastNeedBytes = needBytes; lastHaveBytes = haveBytes; }

        // The warning is logged before Build, so it is recorded even when no UI root exists.
        Debug.LogWarning("[MemoryWarningWindow] " + lastWhatHappened + " " + lastWhatWeDid
            + " Need " + FormatBytes(lastNeedBytes) + ", have " + FormatBytes(lastHaveBytes) + ".");

        // With no UI document or root the report ends after logging and isOpen is not set.
        if (!Build()) return;

        happenedLabel.text = lastWhatHappened;
        didLabel.text = lastWhatWeDid;
        needValue.text = FormatBytes(lastNeedBytes);
        haveValue.text = FormatBytes(lastHaveBytes);
        noteLabel.text = note ?? "";
        // The note row is hidden when the note is null or empty so it leaves no gap.
        noteLabel.style.display = string.IsNullOrEmpty(note) ? DisplayStyle.None : DisplayStyle.Flex;

        // Keeps the window above other floating elements when it is reused.
        window.BringToFront();
        isOpen = true;
    }

    public void Close()
    {
        // Clearing the field makes the next report rebuild the window from scratch.
        if (window != null) window.RemoveFromHierarchy();
        window = null;
        isOpen = false;
    }

    public static string FormatBytes(long bytes)
    {
        // Negative values are clamped to zero before the cast to ulong, which would otherwise turn
        // them into huge numbers.
        return SystemMemoryInfo.Format((ulong)(bytes > 0 ? bytes : 0));
    }

    // Built lazily the first time a report arrives and reused after that, and rebuilt
    // in full if the window is no longer attached to a panel.
    bool Build()
    {
        // A window that was removed from its panel counts as gone and is rebuilt.
        if (window != null && window.panel != null) return true;

        if (uiDocument == null) uiDocument = FindAnyObjectByType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;

        // Prefer the viewport overlay, then the app element, then the root itself.
        VisualElement layer = root.Q("viewport-overlay") ?? root.Q(null, "app") ?? root;

        window = new VisualElement();
        window.name = "memory-warning-window";
        window.pickingMode = PickingMode.Position;
        window.style.position = Position.Absolute;
        window.style.right = rightInset;
        window.style.bottom = bottomInset;
        window.style.width = windowWidth;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        // Positioned from the right and bottom edges with absolute placement, so it stays anchored
        // to that corner of the layer.
        SetBorder(window, 2, Red);
        SetRadius(window, 10);

        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.height = 30;
        header.style.backgroundColor = WindowTitleBar.HeaderBackground;
        header.style.borderTopLeftRadius = 8;
        header.style.borderTopRightRadius = 8;
        window.Add(header);

        // The close box is added before the title, so it sits at the left end of the header.
        header.Add(CreateCloseBox());

        var title = new Label("Memory Warning");
        title.style.color = Red;
        title.style.fontSize = 14;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.marginLeft = 8;
        title.style.unityTextAlign = TextAnchor.MiddleLeft;
        title.pickingMode = PickingMode.Ignore;   // lets the header still drag the window
        header.Add(title);

        var content = new VisualElement();
        content.style.flexDirection = FlexDirection.Row;
        content.style.paddingLeft = 12;
        content.style.paddingRight = 14;
        content.style.paddingTop = 12;
        content.style.paddingBottom = 14;
        window.Add(content);

        var stop = new StopSignElement();
        stop.style.width = 76;
        stop.style.height = 76;
        // The stop sign keeps its 76 pixel size while the text column shrinks and wraps.
        stop.style.flexShrink = 0;
        stop.style.marginRight = 14;
        content.Add(stop);

        var text = new VisualElement();
        text.style.flexGrow = 1;
        text.style.flexShrink = 1;
        content.Add(text);

        happenedLabel = WrapLabel(14, true, BodyText);
        text.Add(happenedLabel);

        didLabel = WrapLabel(12, false, BodyText);
        didLabel.style.marginTop = 6;
        text.Add(didLabel);

        var numbers = new VisualElement();
        numbers.style.flexDirection = FlexDirection.Row;
        numbers.style.alignItems = Align.Center;
        numbers.style.marginTop = 10;
        // Lets the "Have" pair drop to a second line when the window is too narrow for both pairs.
        numbers.style.flexWrap = Wrap.Wrap;
        text.Add(numbers);

        numbers.Add(NumberCaption("Need:"));
        needValue = NumberValue();
        numbers.Add(needValue);

        var have = NumberCaption("Have:");
        have.style.marginLeft = 16;
        numbers.Add(have);
        haveValue = NumberValue();
        numbers.Add(haveValue);

        noteLabel = WrapLabel(10, false, DimText);
        noteLabel.style.marginTop = 6;
        text.Add(noteLabel);

        // Added to the layer before the drag is attached, so it is already in the hierarchy when
        // dragging is hooked up.
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    Button CreateCloseBox()
    {
        var btn = new Button(Close);
        btn.name = "memory-warning-close";
        btn.text = "X";
        btn.tooltip = "";
        btn.style.width = 24;
        btn.style.height = 24;
        btn.style.minWidth = 24;
        btn.style.flexShrink = 0;
        btn.style.marginLeft = 3;
        btn.style.marginRight = 0;
        btn.style.marginTop = 0;
        btn.style.marginBottom = 0;
        btn.style.paddingLeft = 0;
        btn.style.paddingRight = 0;
        btn.style.paddingTop = 0;
        btn.style.paddingBottom = 0;
        btn.style.fontSize = 15;
        btn.style.unityFontStyleAndWeight = FontStyle.Bold;
        btn.style.unityTextAlign = TextAnchor.MiddleCenter;
        btn.style.color = Color.black;
        btn.style.backgroundColor = Red;
        SetBorder(btn, 0, Red);
        SetRadius(btn, 5);
        btn.RegisterCallback<MouseEnterEvent>(e => btn.style.backgroundColor = RedHover);
        btn.RegisterCallback<MouseLeaveEvent>(e => btn.style.backgroundColor = Red);
        // Restores the normal colour when pointer capture ends, which can happen without a
        // MouseLeave event.
        btn.RegisterCallback<PointerCaptureOutEvent>(e => btn.style.backgroundColor = Red);
        return btn;
    }

    static Label WrapLabel(float size, bool bold, Color color)
    {
        return new Label("") { style =
        {
            fontSize = size, color = color, whiteSpace = WhiteSpace.Normal,
            unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal,
            marginLeft = 0, marginRight = 0, paddingLeft = 0, paddingRight = 0
        }};
    }

    static Label NumberCaption(string text)
    {
        return new Label(text) { style =
        {
            fontSize = 12, color = BodyText, unityFontStyleAndWeight = FontStyle.Bold,
            marginRight = 4, paddingLeft = 0
        }};
    }

    static Label NumberValue()
    {
        var label = new Label("") { style =
        {
            fontSize = 13, color = Cyan, unityFontStyleAndWeight = FontStyle.Bold,
            paddingLeft = 6, paddingRight = 6, paddingTop = 1, paddingBottom = 1
        }};
        // Same cyan as the value text, at 55% alpha, so the border is fainter than the number.
        SetBorder(label, 1, new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f));
        SetRadius(label, 4);
        return label;
    }

    static void SetBorder(VisualElement e, float w, Color c)
    {
        e.style.borderTopWidth = w; e.style.borderBottomWidth = w;
        e.style.borderLeftWidth = w; e.style.borderRightWidth = w;
        e.style.borderTopColor = c; e.style.borderBottomColor = c;
        e.style.borderLeftColor = c; e.style.borderRightColor = c;
    }

    static void SetRadius(VisualElement e, float r)
    {
        e.style.borderTopLeftRadius = r; e.style.borderTopRightRadius = r;
        e.style.borderBottomLeftRadius = r; e.style.borderBottomRightRadius = r;
    }
}
