using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Flat 2D size picker ("New Canvas"). A fixed-size modal that asks for exact width and height
/// in pixels plus a background.
///
/// There is no aspect-ratio slider or unit selector. The document is exactly the size you name,
/// which for a photo edit, a screenshot or print work is the whole point: you should not have to
/// convert a 16:9 picture into a square to get started, and you should not get pixels you never
/// asked for.
/// </summary>
public class Flat2DNewDocumentDialog : MonoBehaviour
{
    /// <summary>Size presets offered as buttons in the dialog.</summary>
    private static readonly Preset[] Presets = new Preset[]
    {
        new Preset { label = "HD 1920x1080", w = 1920, h = 1080 },
        new Preset { label = "4K 3840x2160", w = 3840, h = 2160 },
        new Preset { label = "Square 2048", w = 2048, h = 2048 },
        new Preset { label = "Phone 1080x1920", w = 1080, h = 1920 },
        new Preset { label = "A4 300dpi", w = 2480, h = 3508 },
        new Preset { label = "Poster 5400x7200", w = 5400, h = 7200 }
    };

    /// <summary>Border colour for the dialog box, matching the other dialogs.</summary>
    public Color choiceBorderColor = new Color(0.204f, 0.878f, 0.408f, 1f);
    /// <summary>
    /// Applied to all four sides of the dialog box; 0 draws no border.
    /// </summary>
    public float choiceBorderWidth = 2f;

    /// <summary>The Flat 2D document that owns the canvas.</summary>
    public Flat2DDocument document;
    public UIThemeController theme;

    // State
    public int width = 1920;
    public int height = 1080;
    /// <summary>
    /// Canvas background: "white" | "black" | "transparent".
    ///
    /// "transparent" shows white while you paint and exports with no background.
    /// </summary>
    public string background = "white";

    private VisualElement appRoot;
    private VisualElement overlay;

    private TextField widthField;
    private TextField heightField;
    private Label status;

    private SegmentedControl bgSeg;

    /// <summary>
    /// The overlay reference doubles as the open flag: Show sets it and Close nulls it, so no
    /// separate bool can drift out of step.
    /// </summary>
    public bool IsOpen { get { return overlay != null; } }

    // =====================================================
    //  Setup
    // =====================================================

    public void Initialize(UIDocument doc)
    {
        // Silently does nothing without a document, leaving appRoot null so a later Show only logs
        // a warning.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // Falls back to the document root when no element carries the "app" class, so the overlay
        // always has a parent.
        appRoot = root.Q(null, "app") ?? root;
        if (theme == null) theme = Object.FindAnyObjectByType<UIThemeController>();
    }

    // =====================================================
    //  Show / close
    // =====================================================

    /// <summary>Shows the New Canvas dialog.</summary>
    public void Show()
    {
        if (appRoot == null)
        {
            Debug.LogWarning("[Flat2DNewDocumentDialog] not initialized");
            return;
        }
        // Tears down any dialog already open so repeated Show calls never stack two overlays.
        Close();

        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        // Must be focusable or the overlay never receives the KeyDownEvent that drives Enter and
        // Escape.
        overlay.focusable = true;
        overlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            // StopPropagation keeps the key from also reaching the canvas or other handlers behind
            // the dialog.
            if (evt.keyCode == KeyCode.Escape) { Close(); evt.StopPropagation(); return; }
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                // Enter runs the same path as the Create button, including validation; on failure
                // the dialog stays open with the message shown.
                Create();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        VisualElement box = new VisualElement();
        box.AddToClassList("modal-box");
        box.style.width = 420;
        box.style.borderTopColor = choiceBorderColor;
        box.style.borderBottomColor = choiceBorderColor;
        box.style.borderLeftColor = choiceBorderColor;
        box.style.borderRightColor = choiceBorderColor;
        box.style.borderTopWidth = choiceBorderWidth;
        box.style.borderBottomWidth = choiceBorderWidth;
        box.style.borderLeftWidth = choiceBorderWidth;
        box.style.borderRightWidth = choiceBorderWidth;
        overlay.Add(box);

        Label title = new Label("New 2D Canvas");
        title.AddToClassList("modal-title");
        box.Add(title);

        Label message = new Label("A flat document you paint straight on, at exactly this many " +
            "pixels. Any size up to " + Flat2DDocument.MaxSide() + " px a side - it is never " +
            "stretched to a square.");
        message.AddToClassList("modal-message");
        box.Add(message);

        // Presets.
        Label presetHeader = new Label("PRESETS");
        presetHeader.AddToClassList("modal-section-header");
        box.Add(presetHeader);
        VisualElement presetRow = new VisualElement();
        presetRow.AddToClassList("modal-section-row");
        box.Add(presetRow);
        for (int i = 0; i < Presets.Length; i++)
        {
            // Copies the preset into a local so each button's lambda captures its own size rather
            // than the loop variable.
            Preset p = Presets[i];
            Button b = new Button();
            b.text = p.label;
            b.AddToClassList("modal-btn");
            b.clicked += () => SetSize(p.w, p.h);
            presetRow.Add(b);
        }

        // Free W x H.
        Label sizeHeader = new Label("SIZE (PIXELS)");
        sizeHeader.AddToClassList("modal-section-header");
        box.Add(sizeHeader);
        VisualElement sizeRow = new VisualElement();
        sizeRow.style.flexDirection = FlexDirection.Row;
        sizeRow.style.alignItems = Align.Center;
        sizeRow.style.marginBottom = 8;
        box.Add(sizeRow);
        // Fields start from the stored width and height, so a reopened dialog shows the last size
        // that was created.
        widthField = MakeField(width);
        heightField = MakeField(height);
        sizeRow.Add(MakeCaption("W"));
        sizeRow.Add(widthField);
        sizeRow.Add(MakeCaption("x   H"));
        sizeRow.Add(heightField);
        Button swap = new Button();
        swap.text = "Swap";
        swap.tooltip = "Swap width and height (portrait / landscape)";
        swap.AddToClassList("modal-btn");
        swap.clicked += () =>
        {
            int w, h;
            // Unparsable text reads as 0, so swapping a bad entry puts 0 into the fields; Create
            // will then reject it through NewDocument.
            ReadFields(out w, out h);
            SetSize(h, w);
        };
        sizeRow.Add(swap);

        // Background.
        Label bgHeader = new Label("BACKGROUND");
        bgHeader.AddToClassList("modal-section-header");
        box.Add(bgHeader);
        bgSeg = new SegmentedControl(theme);
        VisualElement bgRow = bgSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "white", label = "White" },
            new SegmentedControl.Option { value = "transparent", label = "Transparent",
                tooltip = "Shows white while you paint; exports with no background" },
            new SegmentedControl.Option { value = "black", label = "Black" }
        }, background);
        bgRow.style.marginBottom = 10;
        box.Add(bgRow);

        // Status line (validation).
        status = new Label("");
        status.AddToClassList("modal-message");
        status.style.color = new Color(1f, 0.55f, 0.55f, 1f);
        // Hidden until ShowStatus gets a non-empty message.
        status.style.display = DisplayStyle.None;
        box.Add(status);

        // Buttons
        VisualElement btnRow = new VisualElement();
        btnRow.AddToClassList("modal-buttons");
        box.Add(btnRow);

        Button cancel = new Button();
        cancel.text = "Cancel";
        cancel.AddToClassList("modal-btn");
        cancel.clicked += Close;
        btnRow.Add(cancel);

        Button ok = new Button();
        ok.text = "Create";
        ok.AddToClassList("modal-btn");
        ok.AddToClassList("modal-btn-default");
        ok.clicked += Create;
        btnRow.Add(ok);

        // Overlay goes on TOP so it catches input ahead of the canvas behind it.
        appRoot.Add(overlay);
        overlay.BringToFront();

        // On mobile the overlay takes focus rather than the width field; the dialog stays
        // keyboard-driven (Enter = Create, Escape = Cancel) through the overlay's key handler.
        if (Application.isMobilePlatform) overlay.Focus();
        else widthField.Focus();
    }

    /// <summary>Hides the dialog.</summary>
    public void Close()
    {
        if (overlay != null)
        {
            overlay.RemoveFromHierarchy();
            overlay = null;
        }
    }

    // =====================================================
    //  Fields
    // =====================================================

    /// <summary>Sets the W/H fields and the stored size.</summary>
    public void SetSize(int w, int h)
    {
        width = w;
        height = h;
        // Without notify, so writing the fields does not fire change callbacks back into the
        // dialog.
        if (widthField != null) widthField.SetValueWithoutNotify(w.ToString());
        if (heightField != null) heightField.SetValueWithoutNotify(h.ToString());
        // Any earlier validation message is cleared once a size is set explicitly.
        ShowStatus(null);
    }

    private bool ReadFields(out int w, out int h)
    {
        w = 0;
        h = 0;
        if (widthField == null || heightField == null) return false;
        // Non-short-circuit & so both fields are always parsed and both out values are assigned,
        // even when the width fails.
        return int.TryParse(widthField.value.Trim(), out w) &
               int.TryParse(heightField.value.Trim(), out h);
    }

    private void ShowStatus(string s)
    {
        if (status == null) return;
        status.text = s ?? "";
        status.style.display = string.IsNullOrEmpty(s) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>Creates the document from the current fields.</summary>
    public void Create()
    {
        int w, h;
        if (!ReadFields(out w, out h))
        {
            ShowStatus("Width and height must be whole numbers of pixels.");
            return;
        }

        // Takes the segmented control's choice only when one exists, otherwise keeps the stored
        // background string.
        if (bgSeg != null && bgSeg.Value != null) background = bgSeg.Value;
        Color background2d = Color.white;
        if (background == "black") background2d = Color.black;
        else if (background == "transparent") background2d = new Color(1f, 1f, 1f, 0f);

        if (document == null)
        {
            ShowStatus("2D documents are not wired up.");
            return;
        }

        // NewDocument returns a problem message instead of creating the document when the size
        // is not acceptable.
        string problem = document.NewDocument(w, h, background2d, "Canvas " + w + "x" + h);
        // Width and height are stored only after a successful create, so a rejected size is not
        // remembered.
        if (problem != null) { ShowStatus(problem); return; }

        width = w;
        height = h;
        Close();
    }

    private TextField MakeField(int value)
    {
        TextField f = new TextField();
        f.value = value.ToString();
        ToolbarNumberField.Apply(f);
        f.style.width = 72;
        f.style.marginRight = 6;
        return f;
    }

    private Label MakeCaption(string text)
    {
        Label l = new Label(text);
        l.style.color = new Color(0.78f, 0.8f, 0.84f, 1f);
        l.style.marginRight = 6;
        l.style.unityTextAlign = TextAnchor.MiddleLeft;
        return l;
    }

    private struct Preset
    {
        public string label;
        public int w;
        public int h;
    }
}
