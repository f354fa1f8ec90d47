using UnityEngine;
using UnityEngine.UIElements;

/// Options bar shown by TextPathTool (text laid along a path).
/// Holds the controls a text-on-a-path tool needs: the text itself (a dedicated TEXT button opens a larger
/// typing pane with line alignment), font (popup), color, value chips for height in percent of the model,
/// letter spacing, line spacing and a perpendicular offset, then Stretch, Fit, Handles, Flip, Stamp, Delete,
/// and a Done button while the path is still being placed.
public class TextPathOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public TextPathTool tool;
    public RuntimeFontLibrary fontLibrary;

    // the TEXT button shows only this many characters of the words (so the options bar stays narrow);
    // the full string shows in the pane this button opens
    public int wordsButtonChars = 6;
    // the floating pane under the TEXT button that holds the words you're typing
    public float editorWidth = 380f;
    public float editorFieldHeight = 132f;

    // alignment options for the segmented control
    private static readonly string[] AlignValues = { "left", "center", "right" };

    private VisualElement barRoot;
    private VisualElement panel;
    private PopupChipBar chipBar;
    private Button wordsBtn;                // dedicated TEXT button: shows a slice of the words; its pane edits them
    private VisualElement sizeChipEl;       // the Size chip, so the left column can match its width
    private VisualElement textEditor;       // the floating words pane while you type
    private TextField textField;
    private SegmentedControl alignSeg;
    private Button fontBtn;
    private Button colorBtn;
    private Button stretchBtn;
    public Button handlesBtn;         // the Bezier handles toggle, mirrored Stretch-style (needs a selected dot)
    private Button doneBtn;                 // shown while a path is being placed
    private VisualElement fontPopup;

    // procedurally drawn toolbelt icon, used when no Resources icon exists
    private static Texture2D iconFallback;

    // --- public API (TextPathTool drives this) ---

    public void SetVisible(bool on)
    {
        // The bar is built lazily on first show. If the document is not ready yet the build is
        // skipped and tried again on the next show.
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            CloseFontPopup();
            CloseTextEditor();
        }
        else
        {
            SyncFromTool();
            if (chipBar != null) chipBar.RefreshTheme();
        }
    }

    public void SyncFromTool()
    {
        if (barRoot == null || tool == null) return;
        if (chipBar != null) chipBar.RefreshValues();
        // don't yank the field out from under the user's typing/selection, and never clobber focus
        if (textField != null && !tool.TextFieldHasFocus() && textField.value != tool.CurrentText())
            textField.SetValueWithoutNotify(tool.CurrentText());
        SyncWordsButton();
        // Clamped so an out-of-range align from the tool can't index past AlignValues.
        if (alignSeg != null) alignSeg.SetValue(AlignValues[Mathf.Clamp(tool.CurrentAlign(), 0, 2)]);
        if (fontBtn != null)
        {
            string label = tool.strips != null
                ? tool.strips.FontDisplayName(tool.CurrentFontName())
                : tool.CurrentFontName();
            fontBtn.text = Short(label, 40);
            fontBtn.tooltip = "Font: " + label + ". Click to choose another.";
        }
        if (colorBtn != null)
        {
            Color c = tool.CurrentColor();
            colorBtn.style.backgroundColor = new Color(c.r, c.g, c.b, 1f);
        }
        SyncToggle(stretchBtn, tool.CurrentStretch());
        // Lit only when a handles object exists and the selected dot has handles.
        SyncToggle(handlesBtn, tool.handles != null && tool.handles.SelectedDotHasHandles());
        if (doneBtn != null) doneBtn.style.display = tool.placing ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static bool IsInside(VisualElement e, VisualElement container)
    {
        while (e != null) { if (e == container) return true; e = e.parent; }
        return false;
    }

    private void Update()
    {
        // Only ticks while the bar is shown.
        if (barRoot == null || barRoot.style.display != DisplayStyle.Flex) return;
        if (chipBar != null) chipBar.Tick(barRoot);
    }

    private void SyncToggle(Button b, bool on)
    {
        if (b == null) return;
        // Looked up lazily, including inactive objects, in case no theme was set in the inspector.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (on)
        {
            b.AddToClassList("accent-fill"); b.AddToClassList("accent-fg");
            if (theme != null) { b.style.backgroundColor = theme.GetAccentFill(); b.style.color = theme.GetAccentVivid(); }
        }
        else
        {
            b.RemoveFromClassList("accent-fill"); b.RemoveFromClassList("accent-fg");
            // StyleKeyword.Null clears the inline colors so the USS class styles apply again.
            b.style.backgroundColor = StyleKeyword.Null; b.style.color = StyleKeyword.Null;
        }
    }

    // --- build ---

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        var root = uiDocument.rootVisualElement;
        // The bar goes into the first of these named hosts that exists, and into the document root
        // if none does.
        var parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        barRoot = new VisualElement();
        barRoot.name = "textpath-options";
        // The full-width row ignores the pointer, so clicks outside the centered panel still reach
        // the viewport.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8; panel.style.paddingRight = 8;
        panel.style.paddingTop = 5; panel.style.paddingBottom = 5;
        panel.style.height = 48;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10; panel.style.borderTopRightRadius = 10;
        panel.style.borderBottomLeftRadius = 10; panel.style.borderBottomRightRadius = 10;
        var edge = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = panel.style.borderBottomWidth = panel.style.borderLeftWidth = panel.style.borderRightWidth = 1;
        panel.style.borderTopColor = panel.style.borderBottomColor = panel.style.borderLeftColor = panel.style.borderRightColor = edge;

        // THE TEXT - the words along the path, as a dedicated button showing a slice of them; click to open
        // a larger pane to read and type the whole thing (the full string is in the tooltip too).
        wordsBtn = MakeButton("TEXT", "The words laid along the path. Click to edit them in a larger box.");
        FitLabel(wordsBtn);
        wordsBtn.clicked += ToggleTextEditor;
        panel.Add(wordsBtn);

        // FONT - which typeface; opens a popover list
        fontBtn = MakeButton("Font", "Choose the font");
        FitLabel(fontBtn);
        fontBtn.clicked += ToggleFontPopup;
        panel.Add(fontBtn);

        // COLOR - the text's color (a freshly placed path takes the brush color)
        colorBtn = new Button();
        colorBtn.tooltip = "Text color. Click to open the color picker; while a path is selected, the color you pick recolors it. New paths take the brush color.";
        colorBtn.style.width = 28; colorBtn.style.height = 28;
        colorBtn.style.marginLeft = 0; colorBtn.style.marginRight = 8;
        colorBtn.style.marginTop = 0; colorBtn.style.marginBottom = 0;
        colorBtn.style.borderTopLeftRadius = colorBtn.style.borderTopRightRadius = 6;
        colorBtn.style.borderBottomLeftRadius = colorBtn.style.borderBottomRightRadius = 6;
        var ring = new Color(1f, 1f, 1f, 0.35f);
        colorBtn.style.borderTopWidth = colorBtn.style.borderBottomWidth = colorBtn.style.borderLeftWidth = colorBtn.style.borderRightWidth = 1;
        colorBtn.style.borderTopColor = colorBtn.style.borderBottomColor = colorBtn.style.borderLeftColor = colorBtn.style.borderRightColor = ring;
        colorBtn.clicked += () => { if (tool != null) tool.OpenColorPicker(); };
        panel.Add(colorBtn);
        panel.Add(MakeDivider());

        // SIZE / KERN / LINES / OFF - value chips in a row; the Size chip's width is copied onto the words
        // and font buttons once it has laid out.
        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 104f; chipBar.useValueBar = true; chipBar.compactChip = true;

        var sizeChip = chipBar.BuildChip("Size:", 0.2f, 30f,
            () => tool != null ? tool.CurrentHeight() * 100f : 5f,
            v => { if (tool != null) tool.SetHeight(v / 100f); },
            v => v.ToString(v < 10f ? "0.0" : "0") + "%",
            "Letter height, as a percent of the model's size. With Stretch off the text keeps its shape, so this also sets how far along the path it reaches.");
        chipBar.SetChipSnapStep(sizeChip, 0.1f);
        sizeChip.style.marginRight = 6;
        panel.Add(sizeChip);
        sizeChipEl = sizeChip;   // so the words button can match its width
        // Re-runs on every layout change of the chip, so the words and font buttons follow the
        // Size chip whenever its width changes.
        sizeChip.RegisterCallback<GeometryChangedEvent>(e => MatchSizeWidth());

        var spacingChip = chipBar.BuildChip("Kern:", -30f, 100f,
            () => tool != null ? tool.CurrentSpacing() : 0f,
            v => { if (tool != null) tool.SetSpacing(v); },
            v => Mathf.RoundToInt(v).ToString(),
            "Kerning: space between the letters. 0 is the font's own spacing.");
        chipBar.SetChipSnapStep(spacingChip, 1f);
        spacingChip.style.marginRight = 6;
        panel.Add(spacingChip);

        // LINES - the extra gap between the lines when the words have line breaks.
        var linesChip = chipBar.BuildChip("Lines:", -80f, 200f,
            () => tool != null ? tool.CurrentLineSpacing() : 0f,
            v => { if (tool != null) tool.SetLineSpacing(v); },
            v => Mathf.RoundToInt(v).ToString(),
            "Line spacing: extra space between the lines when the words have line breaks. 0 is the font's own; - packs the lines tighter. One line of text is not changed.");
        chipBar.SetChipSnapStep(linesChip, 1f);
        linesChip.style.marginRight = 6;
        panel.Add(linesChip);

        var bumpChip = chipBar.BuildChip("Off:", -150f, 150f,
            () => tool != null ? tool.CurrentOffset() * 100f : 0f,
            v => { if (tool != null) tool.SetOffset(v / 100f); },
            v => Mathf.RoundToInt(v).ToString() + "%",
            "Moves the letters off the path, as a percent of their height: 0 centers them on it, + lifts them to the top side, - drops them below.");
        chipBar.SetChipSnapStep(bumpChip, 5f);
        bumpChip.style.marginRight = 8;
        panel.Add(bumpChip);

        // The chips' shared popup is made once, after all chips exist.
        chipBar.EnsurePopup();
        panel.Add(MakeDivider());

        stretchBtn = MakeButton("Stretch", "Lit: the end handles stretch or squash the letters along the path and Size sets only their height. Off: the letters keep their shape and the end handles resize the whole text.");
        // Stretch is flipped and then synced at once, so the lit state shows straight away rather
        // than on the next sync.
        stretchBtn.clicked += () => { if (tool != null) { tool.SetStretch(!tool.CurrentStretch()); SyncFromTool(); } };
        panel.Add(stretchBtn);

        var fitBtn = MakeButton("Fit", "Spread the text along the whole path");
        fitBtn.clicked += () => { if (tool != null) tool.FitToPath(); };
        panel.Add(fitBtn);

        panel.Add(MakeDivider());

        // HANDLES - each dot's own bezier tips: lit when the selected dot has its own handles - click to
        // hide them and go back to the automatic curve.
        handlesBtn = MakeButton("Handles", "Lit: the selected dot has its own bezier handles - drag a tip to bend the curve on that side; Ctrl+drag breaks the pair. Click (or H) to hide them and go back to the automatic curve. Off: the selected dot shows no handles - click (or H) to show them.");
        handlesBtn.clicked += () => { if (tool != null && tool.handles != null) tool.handles.Toggle(); };
        panel.Add(handlesBtn);

        var reverseBtn = MakeButton("Flip", "Flip which way the text reads along the path (it turns over to the other side)");
        reverseBtn.clicked += () => { if (tool != null) tool.ReverseSelected(); };
        panel.Add(reverseBtn);

        // STAMP - press the text into the lit PBR channels (Norm/Metal/Rough/AO/Height in the Color
        // popover - not Color). One undo entry to take back; the text itself stays.
        var stampBtn = MakeIconButton("", "Stamp: press the selected text into the PBR channels lit in the color popover (Norm, Metal, Rough, AO, Height - not Color). Height and Norm use their popover values times the letters' alpha (+ raises, - sinks; Norm Flat wipes flat); AO/Metal/Rough get the text's gray. One Ctrl+Z takes the stamp back; the text stays.");
        stampBtn.Add(TextPathCheckGlyph.Create(16f, new Color(0.86f, 0.88f, 0.92f, 1f)));
        stampBtn.clicked += () => { if (tool != null) tool.StampSelected(); };
        panel.Add(stampBtn);
        panel.Add(MakeDivider());

        // TRASH - deletes the selected text path (asks first; its layer goes with it)
        var deleteBtn = MakeIconButton("Icons/trash", "Delete the selected text path and its layer (asks first)");
        deleteBtn.clicked += () => { if (tool != null) tool.DeleteSelected(); };
        panel.Add(deleteBtn);

        // DONE - shown only while a path is still being placed
        doneBtn = MakeButton("Done", "Finish placing dots on this path (or click its last dot, or press Enter)");
        // Synced right after finishing so the Done button hides as soon as placing ends.
        doneBtn.clicked += () => { if (tool != null) tool.FinishPlacing(); SyncFromTool(); };
        doneBtn.style.display = DisplayStyle.None;
        panel.Add(doneBtn);

        barRoot.Add(panel);
        parent.Add(barRoot);
        // The bar is built hidden. SetVisible calls EnsureBar before it sets the display, so the
        // first SetVisible(true) still shows it.
        barRoot.style.display = DisplayStyle.None;
    }

    // the words button shows the first wordsButtonChars of them; the tooltip has the full string
    private void SyncWordsButton()
    {
        if (wordsBtn == null || tool == null) return;
        // Line breaks become spaces so the one-line button shows every line. Null text is treated
        // as empty.
        string t = (tool.CurrentText() ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (t.Length == 0) wordsBtn.text = "(text)";
        else if (t.Length <= wordsButtonChars) wordsBtn.text = t;
        else wordsBtn.text = t.Substring(0, Mathf.Max(1, wordsButtonChars - 1)) + "...";
        // The tooltip quotes at most 200 characters, so very long text still fits in the tooltip.
        wordsBtn.tooltip = (t.Length == 0 ? "No words yet." : "\"" + (t.Length > 200 ? t.Substring(0, 200) + "..." : t) + "\"") + " Click to edit the words in a larger box.";
    }

    // copy the Size chip's laid-out width onto the words and font buttons so the left column lines up
    private void MatchSizeWidth()
    {
        if (sizeChipEl == null) return;
        float w = sizeChipEl.resolvedStyle.width;
        // Before layout the resolved width can be 0 or NaN. NaN fails this test too, and then the
        // width of 0 or NaN would be copied onto the buttons, so only a real width is used.
        if (w <= 1f) return;
        if (wordsBtn != null) wordsBtn.style.width = w;
        if (fontBtn != null) fontBtn.style.width = w;
    }

    private void ToggleTextEditor()
    {
        if (textEditor != null) { CloseTextEditor(); return; }
        OpenTextEditor();
    }

    // a textarea floating in the viewport just under the TEXT button, inside a small card - every
    // keystroke re-seats the text on the path; the words button tracks it.
    public void OpenTextEditor()
    {
        if (textEditor != null || uiDocument == null || panel == null) return;
        CloseFontPopup();
        var root = uiDocument.rootVisualElement;
        var parent = root.Q("app") ?? root;

        textEditor = new VisualElement();
        textEditor.name = "textpath-text-editor";
        textEditor.style.position = Position.Absolute;
        textEditor.style.width = editorWidth;
        textEditor.style.paddingLeft = 10; textEditor.style.paddingRight = 10;
        textEditor.style.paddingTop = 8; textEditor.style.paddingBottom = 10;
        textEditor.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.97f);
        textEditor.style.borderTopLeftRadius = 10; textEditor.style.borderTopRightRadius = 10;
        textEditor.style.borderBottomLeftRadius = 10; textEditor.style.borderBottomRightRadius = 10;
        var ec = new Color(1f, 1f, 1f, 0.16f);
        textEditor.style.borderTopWidth = textEditor.style.borderBottomWidth = textEditor.style.borderLeftWidth = textEditor.style.borderRightWidth = 1;
        textEditor.style.borderTopColor = textEditor.style.borderBottomColor = textEditor.style.borderLeftColor = textEditor.style.borderRightColor = ec;

        // a header row: the close X and the "Text on the path" caption
        var header = new VisualElement();
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.marginBottom = 8;
        header.Add(WindowChromeButtons.CreateCloseButton(CloseTextEditor, "Close the text box (the words are already on the path)"));
        var caption = new Label("Text on the path");
        caption.style.marginLeft = 8;
        caption.style.fontSize = 13;
        caption.style.unityFontStyleAndWeight = FontStyle.Bold;
        caption.style.color = new Color(0.9f, 0.91f, 0.94f, 1f);
        header.Add(caption);
        textEditor.Add(header);

        // the textarea in a scroll view - so line breaks (Enter makes a new line) never grow the card off
        // the viewport; the scroll bar appears once there's more text than the fixed height shows
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.height = editorFieldHeight;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
        textField = NotesTextField.Body(tool != null ? tool.CurrentText() : "");
        textField.name = "textpath-text";
        textField.style.minHeight = editorFieldHeight - 4;
        // Every change goes straight to the tool; no commit step exists, so closing the box loses
        // nothing.
        textField.RegisterValueChangedCallback(evt => { if (tool != null) tool.SetText(evt.newValue); SyncWordsButton(); });
        scroll.Add(textField);
        textEditor.Add(scroll);

        // line alignment - left edges / each line centered / right edges line up (a label for the control:
        // it'd otherwise be unlabeled, and unclear what the three options mean)
        var alignRow = new VisualElement();
        alignRow.style.flexDirection = FlexDirection.Row;
        alignRow.style.alignItems = Align.Center;
        alignRow.style.marginTop = 8;
        var alignLbl = new Label("Lines line up");
        alignLbl.style.fontSize = 11;
        alignLbl.style.marginRight = 8;
        alignLbl.style.color = new Color(0.78f, 0.80f, 0.85f, 1f);
        alignRow.Add(alignLbl);
        alignSeg = new SegmentedControl(theme);
        alignSeg.autoWidth = true;
        alignSeg.onChange = v =>
        {
            if (tool == null) return;
            int idx = System.Array.IndexOf(AlignValues, v);
            // An unknown value falls back to index 1, center, rather than passing -1 on to the
            // tool.
            tool.SetAlign(idx < 0 ? 1 : idx);
        };
        var alignOpts = new System.Collections.Generic.List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "left", label = "Left", tooltip = "Lines start at the same place (left edges in line)." },
            new SegmentedControl.Option { value = "center", label = "Center", tooltip = "Each line is centered on the others." },
            new SegmentedControl.Option { value = "right", label = "Right", tooltip = "Lines end at the same place (right edges in line)." }
        };
        // The align index is clamped to 0..2 before it indexes AlignValues. Without a tool it
        // starts on 1, center.
        alignRow.Add(alignSeg.Build(alignOpts, AlignValues[Mathf.Clamp(tool != null ? tool.CurrentAlign() : 1, 0, 2)]));
        textEditor.Add(alignRow);

        var tip = new Label("Updates the path as you type. Line breaks start a new line; Fit sizes to the widest line. Lines: on the bar spaces them.");
        tip.style.marginTop = 6;
        tip.style.fontSize = 11;
        tip.style.whiteSpace = WhiteSpace.Normal;
        tip.style.color = new Color(0.62f, 0.65f, 0.7f, 1f);
        textEditor.Add(tip);

        // place the card just under the bar, lined up with the TEXT button's left edge
        var barWB = panel.worldBound;
        var wordsWB = wordsBtn != null ? wordsBtn.worldBound : barWB;
        var local = parent.WorldToLocal(new Vector2(wordsWB.xMin, barWB.yMax + 6));
        textEditor.style.left = local.x;
        textEditor.style.top = local.y;
        parent.Add(textEditor);

        // start the edits in the words: select those typed words so the next keystroke replaces them
        textField.schedule.Execute(() =>
        {
            if (textField == null || textField.panel == null) return;
            textField.Focus();
            textField.SelectAll();
        }).StartingIn(30);
    }

    public void CloseTextEditor()
    {
        if (textEditor == null) return;
        if (textEditor.parent != null) textEditor.parent.Remove(textEditor);
        // The field and the align control are dropped with the card. SyncFromTool's null checks
        // then skip them until the box opens again.
        textEditor = null; textField = null; alignSeg = null;
    }

    private static void FitLabel(Button b)
    {
        b.style.overflow = Overflow.Hidden;
        b.style.textOverflow = TextOverflow.Ellipsis;
        b.style.whiteSpace = WhiteSpace.NoWrap;             // single-line label
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
        // flexShrink 0 keeps a button at its width when the row is tight; the ellipsis above then
        // shortens long labels instead.
        b.style.flexShrink = 0;                             // don't let the row shrink the button
    }

    // An option button showing a tinted icon loaded from Resources (or empty, for custom content).
    private static Button MakeIconButton(string iconResource, string tooltip)
    {
        var b = MakeButton("", tooltip);
        b.style.width = 30; b.style.minWidth = 30;
        b.style.paddingLeft = 0; b.style.paddingRight = 0;
        b.style.paddingTop = 0; b.style.paddingBottom = 0;
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        b.style.justifyContent = Justify.Center;
        // With an empty resource name the button is returned bare, for callers that add their own
        // content, as Stamp does.
        if (string.IsNullOrEmpty(iconResource)) return b;

        var tex = Resources.Load<Texture2D>(iconResource);
        var icon = new Image();
        icon.pickingMode = PickingMode.Ignore;
        icon.image = tex;
        icon.scaleMode = ScaleMode.ScaleToFit;
        icon.tintColor = new Color(0.86f, 0.88f, 0.92f, 1f);
        icon.style.width = 16; icon.style.height = 16;       // 16px icon
        icon.style.flexShrink = 0; icon.style.flexGrow = 0;
        b.Add(icon);
        return b;
    }

    // the font popover: a scrolling list of the library's fonts, the current one highlighted
    private void ToggleFontPopup()
    {
        if (fontPopup != null) { CloseFontPopup(); return; }
        if (fontLibrary == null || uiDocument == null) return;
        // An empty library is built on first use, so the popover is not shown empty before any
        // fonts are listed.
        if (fontLibrary.entries.Count == 0) fontLibrary.BuildList();

        var root = uiDocument.rootVisualElement;
        var parent = root.Q("app") ?? root;

        fontPopup = new VisualElement();
        fontPopup.AddToClassList("dark-popup");
        fontPopup.style.position = Position.Absolute;
        fontPopup.style.width = 260;

        var sv = new ScrollView(ScrollViewMode.Vertical);
        sv.style.maxHeight = 380;
        sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        fontPopup.Add(sv);

        string current = tool != null && tool.strips != null ? tool.strips.FontDisplayName(tool.CurrentFontName()) : "";
        var names = fontLibrary.GetDisplayNames();
        VisualElement currentRow = null;
        for (int i = 0; i < names.Count; i++)
        {
            string entry = names[i];
            var item = new Button();
            item.AddToClassList("dark-popup-item");
            item.text = entry;
            item.tooltip = entry;
            item.style.unityTextAlign = TextAnchor.MiddleLeft;
            // Matched by display name, the same FontDisplayName form the bar's font button shows.
            // A font without strips gets an empty current name, so no row is highlighted.
            if (entry == current)
            {
                currentRow = item;
                if (theme != null) item.style.color = theme.GetAccentVivid();
                item.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            item.clicked += () =>
            {
                if (tool != null) tool.SetFontName(entry);
                CloseFontPopup();
                SyncFromTool();
            };
            sv.Add(item);
        }

        var wb = fontBtn.worldBound;
        var local = parent.WorldToLocal(new Vector2(wb.xMin, wb.yMax + 4));
        fontPopup.style.left = local.x;
        fontPopup.style.top = local.y;
        parent.Add(fontPopup);

        // ScrollTo waits 30 ms so the list has laid out first; the panel check skips it if the
        // popover was closed in the meantime.
        if (currentRow != null)
            fontPopup.schedule.Execute(() => { if (sv.panel != null) sv.ScrollTo(currentRow); }).StartingIn(30);

        // Trickle-down on the root sees every pointer press before its target does. That lets a
        // press anywhere outside the popover close it. CloseFontPopup removes this callback, so it
        // is only live while the list is open.
        root.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    private void OnRootPointerDown(PointerDownEvent evt)
    {
        if (fontPopup == null) return;
        var target = evt.target as VisualElement;
        // Presses on the font button itself are ignored here. Its click handler then toggles the
        // popover shut; closing it here as well would let that click open it again straight away.
        if (IsInside(target, fontPopup) || IsInside(target, fontBtn)) return;
        CloseFontPopup();
    }

    public void CloseFontPopup()
    {
        if (fontPopup == null) return;
        if (fontPopup.parent != null) fontPopup.parent.Remove(fontPopup);
        fontPopup = null;
        if (uiDocument != null && uiDocument.rootVisualElement != null)
            uiDocument.rootVisualElement.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    private static string Short(string s, int max)
    {
        // Null or empty names show the "Font" placeholder.
        if (string.IsNullOrEmpty(s)) return "Font";
        // Drops the "[Bundled] " prefix before the 40-character cut, so the cut counts only the
        // name.
        if (s.StartsWith("[Bundled] ")) s = s.Substring("[Bundled] ".Length);
        return s.Length > max ? s.Substring(0, max) + "..." : s;
    }

    private static Button MakeButton(string label, string tooltip)
    {
        var b = new Button();
        b.text = label;
        b.tooltip = tooltip;
        b.AddToClassList("tbtn");
        b.AddToClassList("tbtn-edged");
        b.style.height = 28;
        b.style.marginLeft = 0; b.style.marginRight = 6;
        b.style.marginTop = 0; b.style.marginBottom = 0;
        return b;
    }

    private static VisualElement MakeDivider()
    {
        return new VisualElement() { pickingMode = PickingMode.Ignore, style =
        { width = 1, height = 22, backgroundColor = new Color(1f, 1f, 1f, 0.16f), marginLeft = 2, marginRight = 8 } };
    }

    // Toolbelt tile icon. Prefers a Resources/Icons/textpath texture; otherwise draws a 64px fallback
    // procedurally: an arc, a "T" under it and two end dots.
    public static Texture2D TextPathIcon()
    {
        var asset = Resources.Load<Texture2D>("Icons/textpath");
        if (asset != null) return asset;
        // The fallback is drawn once and cached in a static, so every later call without a
        // Resources texture returns the same Texture2D.
        if (iconFallback != null) return iconFallback;
        const int size = 64;
        var px = new Color32[size * size];
        // the stroke: an arc from lower-left to lower-right with its middle raised
        int pcx = -1, pcy = -1;
        for (int i = 0; i <= 40; i++)
        {
            // Sweeps 200 to 340 degrees in 41 samples. Sin is negative over that range, so 18 -
            // Sin*26 puts the ends near y=27 and the middle near y=44, which is the raised middle;
            // the end dots at y=27 sit on the arc's ends.
            float d = Mathf.Lerp(200f, 340f, i / 40f) * Mathf.Deg2Rad;   // sweep over the top
            int x = Mathf.RoundToInt(32f + Mathf.Cos(d) * 26f);
            int y = Mathf.RoundToInt(18f - Mathf.Sin(d) * 26f);
            // The first sample only records its point. Each later sample joins the previous one
            // with a line, so the 41 rounded points form one unbroken stroke.
            if (pcx >= 0) Line(px, size, pcx, pcy, x, y, 1);
            pcx = x; pcy = y;
        }
        // the "T" under the arc
        Line(px, size, 20, 10, 44, 10, 2);
        Line(px, size, 32, 10, 32, 36, 2);
        // the end-of-line dots
        Dot(px, size, 8, 27, 4);
        Dot(px, size, 56, 27, 4);
        iconFallback = new Texture2D(size, size, TextureFormat.RGBA32, false);
        iconFallback.SetPixels32(px);
        iconFallback.Apply();
        return iconFallback;
    }

    private static void Line(Color32[] px, int size, int x0, int y0, int x1, int y1, int halfW)
    {
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            // Integer steps between the two end points; Max(1, steps) stops a divide by zero when
            // both ends are the same pixel, so a zero-length line still stamps one square.
            int cx = x0 + (x1 - x0) * s / Mathf.Max(1, steps);
            int cy = y0 + (y1 - y0) * s / Mathf.Max(1, steps);
            for (int dy = -halfW; dy <= halfW; dy++)
                for (int dx = -halfW; dx <= halfW; dx++)
                    Put(px, size, cx + dx, cy + dy);
        }
    }

    private static void Dot(Color32[] px, int size, int cx, int cy, int r)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                if (dx * dx + dy * dy <= r * r) Put(px, size, cx + dx, cy + dy);
    }

    private static void Put(Color32[] px, int size, int x, int y)
    {
        if (x < 0 || x >= size || y < 0 || y >= size) return;
        // Rows are stored top row first, so y is flipped: y counts up from the bottom of the icon,
        // the way the drawing code's coordinates expect. Example: with size 64, y=0 lands in the
        // last row, index 63*64 + x.
        px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
    }

    private void OnDestroy()
    {
        // Closing the font popover also removes its root pointer callback, so the destroyed bar
        // leaves no handler behind.
        CloseFontPopup();
        CloseTextEditor();
        if (chipBar != null) chipBar.ClosePopup();
        // The bar lives in the document's tree, not under this object, so it is removed here by
        // hand.
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
