using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Settings window. It floats at the app root and opens for one starter avatar
/// model at a time.
///
/// What each model's window holds:
///
///   Body dropdown   Polytoria only. Swap between the catalog's Polytoria bodies.
///   Guide row       The template outlines, on or off. Every model but the Dynamic Head.
///   Face Guide row  The guide on the head, on or off. Roblox R15 and the Dynamic Head.
///   Head Lock row   The lock on the head submesh, so paint cannot land on it.
///   Export rows     Clothing PNG... / Face PNG... for Polytoria, Export... (the R6
///                   Shirt / Pants / T-Shirt picker) for Roblox R6, Export... (the R15
///                   picker) for Roblox R15, and Save Images... for a head.
///
/// Every action here already exists as public behavior on the avatar controllers,
/// the layer manager or the dialogs; this window puts buttons on it, and it does not
/// remember anything.
/// </summary>
public class StarterAvatarWindow : MonoBehaviour
{
    public LayerManager layerManager;
    public SubmeshVisibilityController submeshVisibility;
    public PolytoriaAvatarController polytoriaAvatar;
    public PolytoriaClothingExporter polytoriaExporter;
    public PolytoriaBodyCatalog polytoriaBodies;
    public RobloxAvatarController robloxAvatar;
    public RobloxExportDialogController robloxExportDialog;
    public RobloxR15AvatarController r15Avatar;
    public RobloxR15ExportDialogController r15ExportDialog;
    public RobloxDynamicHeadController dynamicHead;
    public SaveDialogController saveDialog;
    public StatusBarController statusBar;
    public UIThemeController theme;

    /// What the open window is for. OpenFor sets it before showing the panel.
    public StarterBadgeKind kind;

    /// Width of the window.
    public float windowWidth = 380f;
    /// Width of the trailing action buttons; the sentence takes the rest of the line.
    public float actionButtonWidth = 118f;
    /// Width of the Polytoria body chooser.
    public float bodyDropWidth = 150f;

    private VisualElement appRoot;
    private VisualElement window;
    private VisualElement header;
    private Label title;
    private VisualElement body;

    public bool windowOpen;
    private bool wantCenter;
    private bool userMoved;

    private Label guideSentence;
    private Button guideBtn;
    private Label faceSentence;
    private Button faceBtn;
    private Label headSentence;
    private Button headBtn;
    private Label bodySentence;
    private DarkDropdown bodyDrop;

    // ============================================================
    // Build: a floating window at the app root, hidden until it is opened.
    // ============================================================

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // The window goes under the element with class "app" when there is one, and under the
        // document root otherwise. CenterWindow measures against this same element.
        appRoot = root.Q(null, "app") ?? root;
        Resolve();

        window = new VisualElement();
        window.name = "starter-avatar-window";
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.display = DisplayStyle.None;  // hidden until OpenFor

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.style.borderTopLeftRadius = 8f;
        header.style.borderTopRightRadius = 8f;
        header.Add(WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close this window"));
        title = WindowTitleBar.CreateTitle("Settings");
        header.Add(title);
        window.Add(header);

        body = new VisualElement();
        body.style.marginLeft = 2;
        body.style.marginRight = 2;
        body.style.marginTop = 6;
        body.style.marginBottom = 4;
        window.Add(body);
        appRoot.Add(window);

        FloatingWindowDrag.Attach(window, header);
        // On the first open, layout is still zero or NaN, so CenterWindow returns early and leaves
        // wantCenter set. The first GeometryChangedEvent with real sizes then finishes the
        // centering.
        window.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            if (wantCenter) CenterWindow();
        });
        // Any press on the header counts as a move, even one that doesn't drag. After that,
        // SetOpen never recenters the window again for the rest of the session.
        header.RegisterCallback<PointerDownEvent>(evt =>
        {
            userMoved = true;
            wantCenter = false;
        });
    }

    // ============================================================
    // Resolve: every sibling the actions touch. Called at startup and again on open.
    // Silence on a reference that never resolves.
    // ============================================================

    public void Resolve()
    {
        // Only references that are still null get looked up, including inactive objects, so
        // anything assigned in the Inspector takes priority. OpenFor calls this again, which picks
        // up controllers created after startup.
        if (layerManager == null) layerManager = Object.FindObjectOfType<LayerManager>(true);
        if (submeshVisibility == null) submeshVisibility = Object.FindObjectOfType<SubmeshVisibilityController>(true);
        if (polytoriaAvatar == null) polytoriaAvatar = Object.FindObjectOfType<PolytoriaAvatarController>(true);
        if (polytoriaExporter == null) polytoriaExporter = Object.FindObjectOfType<PolytoriaClothingExporter>(true);
        if (polytoriaBodies == null) polytoriaBodies = Object.FindObjectOfType<PolytoriaBodyCatalog>(true);
        if (robloxAvatar == null) robloxAvatar = Object.FindObjectOfType<RobloxAvatarController>(true);
        if (robloxExportDialog == null) robloxExportDialog = Object.FindObjectOfType<RobloxExportDialogController>(true);
        if (r15Avatar == null) r15Avatar = Object.FindObjectOfType<RobloxR15AvatarController>(true);
        if (r15ExportDialog == null) r15ExportDialog = Object.FindObjectOfType<RobloxR15ExportDialogController>(true);
        if (dynamicHead == null) dynamicHead = Object.FindObjectOfType<RobloxDynamicHeadController>(true);
        if (saveDialog == null) saveDialog = Object.FindObjectOfType<SaveDialogController>(true);
        if (statusBar == null) statusBar = Object.FindObjectOfType<StatusBarController>(true);
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);
    }

    public bool IsOpen() => windowOpen;

    /// This window's badge kinds.
    public static bool Handles(StarterBadgeKind k)
    {
        return k == StarterBadgeKind.Polytoria || k == StarterBadgeKind.RobloxR6
            || k == StarterBadgeKind.RobloxR15 || k == StarterBadgeKind.DynamicHead;
    }

    /// Show the window for one model's badge, with the rows that model's controllers know.
    public void OpenFor(StarterBadgeKind k, string displayName)
    {
        // Opening does nothing before Initialize has built the window, and nothing for kinds this
        // window does not handle.
        if (window == null || !Handles(k)) return;
        Resolve();
        // The rows are rebuilt only when the kind changes or the body is empty, so reopening for
        // the same model keeps the existing rows and the open state of the body dropdown. This
        // runs before kind is assigned, because the old kind is what gets compared against k.
        if (k != kind || body.childCount == 0) BuildRows(k);
        // Kind has to be set before SetOpen, since SetOpen calls RefreshRows, and the layer names
        // and head index used there are read through kind.
        kind = k;
        title.text = displayName + " Settings";
        SetOpen(true);
    }

    public void SetOpen(bool open)
    {
        windowOpen = open;
        if (window == null) return;
        window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;
        // The border takes the theme accent on each open, so a theme change made while the window
        // was hidden shows up when it reopens.
        if (theme != null) theme.SetBorderColor(window, theme.GetAccentVivid());
        // Centering happens only until the user has grabbed the header. Once they have, the window
        // reopens wherever they left it.
        if (!userMoved) { wantCenter = true; CenterWindow(); }
        window.BringToFront();
        RefreshRows();
    }

    // ============================================================
    // Rows
    // ============================================================

    private void BuildRows(StarterBadgeKind k)
    {
        body.Clear();
        // The row fields are cleared before rebuilding. A kind without a given row then leaves
        // that field null, and RefreshRows skips any null field.
        guideSentence = null; guideBtn = null;
        faceSentence = null; faceBtn = null;
        headSentence = null; headBtn = null;
        // An open popup is closed before its dropdown is dropped, so it is not left floating
        // without an owner.
        if (bodyDrop != null) bodyDrop.ClosePopup();
        bodySentence = null; bodyDrop = null;

        if (k == StarterBadgeKind.Polytoria) BodyRow();

        // The Dynamic Head frame has no template and no head part to guide or lock.
        if (k != StarterBadgeKind.DynamicHead)
            guideSentence = ActionRow("Guide", ToggleTemplateGuide, out guideBtn,
                "Show or hide the Template Guide layer (the clothing template outlines)");
        if (k == StarterBadgeKind.RobloxR15 || k == StarterBadgeKind.DynamicHead)
            faceSentence = ActionRow("Face Guide", ToggleFaceGuide, out faceBtn,
                "Show or hide the Face Guide layer on the head");
        if (k != StarterBadgeKind.DynamicHead)
            headSentence = ActionRow("Head", ToggleHeadLock, out headBtn,
                "Lock or unlock the head, so paint does or does not land on it");

        switch (k)
        {
            case StarterBadgeKind.Polytoria:
                // The button outputs are not used. These rows keep a fixed sentence, set here
                // once, and RefreshRows never rewrites it.
                Button exportClothing, exportFace;
                ActionRow("Clothing PNG...", () =>
                {
                    if (polytoriaExporter != null) polytoriaExporter.ExportClothing();
                    else Say("Polytoria export is not available.");
                }, out exportClothing,
                    "Composite the painted clothing into one Polytoria template PNG")
                    .text = "Writes one clothing PNG to upload as a Polytoria Shirt or Pants.";
                ActionRow("Face PNG...", () =>
                {
                    if (polytoriaExporter != null) polytoriaExporter.ExportFace();
                    else Say("Polytoria export is not available.");
                }, out exportFace,
                    "Write the head's face as its own PNG")
                    .text = "Writes the head's face as its own PNG.";
                break;
            case StarterBadgeKind.RobloxR6:
                Button exportR6;
                ActionRow("Export...", () =>
                {
                    if (robloxExportDialog != null) robloxExportDialog.Show();
                    else Say("Roblox export is not available.");
                }, out exportR6,
                    "Export the painted avatar as a Roblox Shirt / Pants / T-Shirt PNG")
                    .text = "Opens the Shirt / Pants / T-Shirt picker, then writes the upload PNG.";
                break;
            case StarterBadgeKind.RobloxR15:
                Button exportR15;
                ActionRow("Export...", () =>
                {
                    if (r15ExportDialog != null) r15ExportDialog.Show();
                    else Say("Roblox R15 export is not available.");
                }, out exportR15,
                    "Shirt / Pants PNG, head face texture, or a 15-part body kit")
                    .text = "Opens the Shirt / Pants / Head Face / Body Kit picker.";
                break;
            case StarterBadgeKind.DynamicHead:
                Button save;
                ActionRow("Save Images...", () =>
                {
                    if (saveDialog != null) saveDialog.Show();
                    else Say("Save Images is not available.");
                }, out save, "Write the painted face texture")
                    .text = "Opens Save Images to write the painted face texture.";
                break;
        }
    }

    private void BodyRow()
    {
        // If the catalog or the controller is missing, the row is left out entirely and
        // bodySentence stays null, so RefreshRows never touches it.
        if (polytoriaBodies == null || polytoriaAvatar == null) return;
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6;
        body.Add(row);

        bodySentence = new Label("");
        bodySentence.AddToClassList("tint-note");
        bodySentence.style.whiteSpace = WhiteSpace.Normal;
        bodySentence.style.flexGrow = 1;
        bodySentence.style.flexShrink = 1;
        bodySentence.style.marginTop = 0;
        bodySentence.style.marginRight = 8;
        row.Add(bodySentence);

        bodyDrop = new DarkDropdown();
        bodyDrop.theme = theme;
        bodyDrop.style.width = bodyDropWidth;
        bodyDrop.style.flexShrink = 0;
        bodyDrop.placeholder = "Restored body";
        List<string> choices = new List<string>();
        List<string> notes = new List<string>();
        for (int i = 0; i < polytoriaBodies.Count; i++)
        {
            choices.Add(polytoriaBodies.NameOf(i));
            notes.Add(polytoriaBodies.NoteOf(i));
        }
        bodyDrop.SetChoices(choices);
        bodyDrop.SetRowTooltips(notes);
        if (bodyDrop.field != null)
            bodyDrop.field.tooltip = "Which Polytoria body to paint on. All bodies share one clothing template, so your paint comes along.";
        // The index that comes in is a catalog index, the same order as the loop above, and it is
        // passed directly to SwitchBody.
        bodyDrop.onIndexChanged += i =>
        {
            if (polytoriaAvatar == null) return;
            Say("Loading the Polytoria " + polytoriaBodies.NameOf(i) + " body...");
            polytoriaAvatar.SwitchBody(i);
        };
        row.Add(bodyDrop);
    }

    /// A row: a wrapping sentence that takes the free width, and one trailing action
    /// button. The button refreshes the rows after its action.
    private Label ActionRow(string buttonText, System.Action onClick, out Button btn, string tooltip)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginTop = 6;
        body.Add(row);

        Label sentence = new Label("");
        sentence.AddToClassList("tint-note");
        sentence.style.whiteSpace = WhiteSpace.Normal;
        sentence.style.flexGrow = 1;
        sentence.style.flexShrink = 1;
        sentence.style.marginTop = 0;
        sentence.style.marginRight = 8;
        row.Add(sentence);

        // The refresh runs after the action, so the sentence and the button label show the new
        // state on the same click without waiting for Update.
        btn = new Button(() => { onClick(); RefreshRows(); });
        btn.text = buttonText;
        btn.tooltip = tooltip;
        btn.AddToClassList("tbtn");
        btn.AddToClassList("tbtn-edged");
        btn.style.width = actionButtonWidth;
        btn.style.flexShrink = 0;
        row.Add(btn);
        return sentence;
    }

    // ============================================================
    // Live status: poll while open so a change that lands under the window shows up.
    // ============================================================

    private void Update()
    {
        if (windowOpen) RefreshRows();
    }

    public void RefreshRows()
    {
        if (bodySentence != null && bodyDrop != null && polytoriaAvatar != null)
        {
            int index = polytoriaAvatar.bodyIndex;
            // The index is synced from the controller, but never while the popup is open, so it
            // doesn't overwrite a choice the user is making. A negative index means the body came
            // from a saved project and does not match any catalog entry.
            if (bodyDrop.GetIndex() != index && !bodyDrop.IsOpen) bodyDrop.SetIndex(index);
            SetText(bodySentence, index < 0
                ? "Body: from the saved project. Pick one to swap; your paint comes along as one layer."
                : "Body: " + polytoriaAvatar.CurrentBodyName()
                  + ". Pick another to swap; your paint comes along as one layer.");
        }
        if (guideSentence != null)
        {
            int layer = FindLayer(TemplateGuideName());
            // If the layer is missing, on is false. The button then reads "Show Guide" and is
            // disabled, rather than acting on index -1.
            bool on = layer >= 0 && layerManager.IsLayerVisible(layer);
            SetText(guideSentence, layer < 0
                ? "There is no Template Guide layer (it was deleted or renamed)."
                : (on ? "The Template Guide is showing: the template outlines over the body."
                      : "The Template Guide is hidden."));
            SetText(guideBtn, on ? "Hide Guide" : "Show Guide");
            guideBtn.SetEnabled(layer >= 0);
        }
        if (faceSentence != null)
        {
            int layer = FindLayer(FaceGuideName());
            bool on = layer >= 0 && layerManager.IsLayerVisible(layer);
            SetText(faceSentence, layer < 0
                ? "There is no Face Guide layer (it was deleted or renamed)."
                : (on ? "The Face Guide is showing on the head." : "The Face Guide is hidden."));
            SetText(faceBtn, on ? "Hide Face Guide" : "Show Face Guide");
            faceBtn.SetEnabled(layer >= 0);
        }
        if (headSentence != null)
        {
            int head = HeadIndex();
            // When there is no head or no visibility controller, locked is false and the button is
            // disabled. ToggleHeadLock makes the same check.
            bool locked = head >= 0 && submeshVisibility != null && submeshVisibility.IsSubmeshLocked(head);
            SetText(headSentence, head < 0
                ? "No head part was found on this model."
                : (locked ? "The head is locked, so paint cannot land on it."
                          : "The head is unlocked and takes paint."));
            SetText(headBtn, locked ? "Unlock Head" : "Lock Head");
            headBtn.SetEnabled(head >= 0 && submeshVisibility != null);
        }
    }

    // Writes the text only when it changed, so polling every frame stays cheap.
    private static void SetText(TextElement e, string s)
    {
        if (e != null && e.text != s) e.text = s;
    }

    // ============================================================
    // Actions. The layer names and the head submesh come from this model family's
    // controller when it resolved, with the default names otherwise.
    // ============================================================

    public void ToggleTemplateGuide() => ToggleLayer(TemplateGuideName());
    public void ToggleFaceGuide() => ToggleLayer(FaceGuideName());

    private void ToggleLayer(string layerName)
    {
        int layer = FindLayer(layerName);
        // The toggle looks the layer up by name every time. If the layer was renamed or deleted,
        // it reports that and changes nothing.
        if (layer < 0) { Say("There is no \"" + layerName + "\" layer."); return; }
        layerManager.SetLayerVisible(layer, !layerManager.IsLayerVisible(layer));
    }

    public void ToggleHeadLock()
    {
        int head = HeadIndex();
        if (head < 0 || submeshVisibility == null) { Say("No head part was found on this model."); return; }
        // The new state is the opposite of the current lock, read just before, so a second click
        // undoes the first.
        bool locked = !submeshVisibility.IsSubmeshLocked(head);
        submeshVisibility.SetLocked(head, locked);
        Say(locked ? "Head locked: paint will not land on it." : "Head unlocked: it takes paint now.");
    }

    private int FindLayer(string layerName)
    {
        // A null manager or an empty name returns -1, the same value as a missing layer, so
        // callers only need to test for less than zero.
        if (layerManager == null || string.IsNullOrEmpty(layerName)) return -1;
        return layerManager.FindLayerByName(layerName);
    }

    /// This kind's template guide layer name; "Template Guide" when no avatar
    /// controller resolved or the kind has none of its own.
    public string TemplateGuideName()
    {
        switch (kind)
        {
            // A controller's own guideLayerName is used whenever that controller resolved, even if
            // the name is empty. In that case FindLayer returns -1 and the row shows no layer.
            case StarterBadgeKind.Polytoria: return polytoriaAvatar == null ? "Template Guide" : polytoriaAvatar.guideLayerName;
            case StarterBadgeKind.RobloxR6: return robloxAvatar == null ? "Template Guide" : robloxAvatar.guideLayerName;
            case StarterBadgeKind.RobloxR15: return r15Avatar == null ? "Template Guide" : r15Avatar.guideLayerName;
            default: return "Template Guide";
        }
    }

    /// This kind's face-guide layer name; "Face Guide" covers the rest.
    public string FaceGuideName()
    {
        // Only R15 and the Dynamic Head take their own face-guide name. Every other kind, and a
        // controller that didn't resolve, falls back to "Face Guide".
        if (kind == StarterBadgeKind.RobloxR15 && r15Avatar != null) return r15Avatar.faceGuideLayerName;
        if (kind == StarterBadgeKind.DynamicHead && dynamicHead != null) return dynamicHead.faceGuideLayerName;
        return "Face Guide";
    }

    /// The head part's submesh from each avatar controller, and the head submesh on
    /// the Dynamic Head frame. -1 when there is no such part.
    public int HeadIndex()
    {
        switch (kind)
        {
            // Each model family maps its own head part to a submesh index. A controller that is
            // not resolved gives -1, which disables the head row.
            case StarterBadgeKind.Polytoria:
                return polytoriaAvatar == null ? -1 : polytoriaAvatar.GetPartSubmeshIndex(PolytoriaTemplateMap.Part.Head);
            case StarterBadgeKind.RobloxR6:
                return robloxAvatar == null ? -1 : robloxAvatar.GetPartSubmeshIndex(RobloxTemplateMap.Part.Head);
            case StarterBadgeKind.RobloxR15:
                return r15Avatar == null ? -1 : r15Avatar.GetPartSubmeshIndex(RobloxR15Map.Part.Head);
            case StarterBadgeKind.DynamicHead:
                return dynamicHead == null ? -1 : dynamicHead.GetHeadSubmeshIndex();
            default:
                return -1;
        }
    }

    // ============================================================
    // Helpers
    // ============================================================

    private void CenterWindow()
    {
        if (window == null || appRoot == null) return;
        float ww = window.layout.width;
        float wh = window.layout.height;
        float cw = appRoot.contentRect.width;
        float ch = appRoot.contentRect.height;
        // This skips the layout before the first pass, when sizes are NaN or zero. wantCenter
        // stays true, so the geometry callback tries again later.
        if (float.IsNaN(ww) || float.IsNaN(wh) || ww <= 1f || wh <= 1f || cw <= 1f || ch <= 1f) return;
        // Clamping at zero keeps the title bar reachable when the window is bigger than the app.
        // For example, with a 380 wide window in a 300 wide app, (300 - 380) * 0.5 = -40, which
        // clamps to 0.
        window.style.left = Mathf.Max(0f, (cw - ww) * 0.5f);
        window.style.top = Mathf.Max(0f, (ch - wh) * 0.5f);
        wantCenter = false;
    }

    private void Say(string msg)
    {
        Debug.Log("[StarterAvatarWindow] " + msg);
        // Every message goes to the log. It also reaches the status bar when one has resolved.
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
