/*
 * Builds a floating text-decal panel once, hidden, and uses it to drive a text-decal manager.
 * Initialize finds any unset manager, font library and theme in the scene, builds the controls,
 * then closes the window. Open refreshes the font list and shows the window. Create sends the
 * typed text and the chosen font index to the manager, applies the decal it returns, and reports
 * the outcome in the note label, which is the window's only feedback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Text Decal window: type a text, pick a font, and Create turns it into a text stamp
/// (TextDecalManager) that goes straight onto the brush. Import adds a font file to the list.
/// </summary>
public class TextDecalWindowController : MonoBehaviour
{
    public TextDecalManager manager;
    public RuntimeFontLibrary fontLibrary;
    public UIThemeController theme;

    VisualElement window;
    TextField textField;
    DarkDropdown fontDropdown;
    Label note;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        if (manager == null) manager = FindObjectOfType<TextDecalManager>(true);
        // The manager's own font library is preferred so the window lists the same fonts the
        // manager indexes; only when that is missing is the scene searched.
        if (fontLibrary == null) fontLibrary = manager != null && manager.fontLibrary != null ? manager.fontLibrary : FindObjectOfType<RuntimeFontLibrary>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = doc.rootVisualElement;
        // Falls back from the overlay element to the app element to the document root, so the
        // window is always attached somewhere.
        Build(root.Q("viewport-overlay") ?? root.Q("app") ?? root);
        // The window is built visible, so closing it here keeps it hidden until Open is called.
        Close();
    }

    void Build(VisualElement host)
    {
        window = new VisualElement { name = "text-decal-window" };
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.left = 80; window.style.top = 80;
        window.style.width = 360;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        header.Add(WindowChromeButtons.CreateCloseButton(Close, "Close the Text Decal window"));
        var title = new Label("Text Decal");
        title.AddToClassList("stamps-window-title");
        header.Add(title);
        window.Add(header);

        textField = new TextField("Text") { multiline = true };
        window.Add(textField);

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        fontDropdown = new DarkDropdown();
        fontDropdown.theme = theme;
        fontDropdown.valuePrefix = "Font: ";
        fontDropdown.style.flexGrow = 1;
        row.Add(fontDropdown);
        var import = new Button(() =>
        {
            if (fontLibrary == null) return;
            // The list is refreshed before selecting, so the returned index exists among the
            // dropdown's choices; a negative result selects nothing.
            int i = fontLibrary.ImportFontFromDialog();
            RefreshFonts();
            if (i >= 0) fontDropdown.SetIndex(i);
        }) { text = "Import..." };
        import.AddToClassList("tbtn");
        row.Add(import);
        window.Add(row);

        var create = new Button(Create) { text = "Create" };
        create.AddToClassList("tbtn");
        window.Add(create);
        note = new Label();
        note.style.whiteSpace = WhiteSpace.Normal;
        window.Add(note);
        host.Add(window);
    }

    void RefreshFonts()
    {
        if (fontDropdown == null) return;
        List<string> names = fontLibrary != null ? fontLibrary.GetDisplayNames() : null;
        // An empty or missing library still gives the dropdown one "No fonts" choice, so it never
        // has zero entries.
        fontDropdown.SetChoices(names != null && names.Count > 0 ? names : new List<string> { "No fonts" });
        if (fontDropdown.GetIndex() < 0) fontDropdown.SetIndex(0);
    }

    void Create()
    {
        if (manager == null) { note.text = "Text decals are not available."; return; }
        string text = textField != null ? textField.value : "";
        // Whitespace-only text such as "  " is rejected just like empty text.
        if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) { note.text = "Type some text first."; return; }
        // A negative dropdown index is clamped to 0; a negative result from the manager means no
        // decal was made.
        int index = manager.Create(text, Mathf.Max(0, fontDropdown.GetIndex()));
        if (index < 0) { note.text = "That text could not be made with this font."; return; }
        manager.Apply(index);
        note.text = "\"" + text + "\" is on the brush - click the model to stamp it.";
    }

    public void Open()
    {
        if (window == null) return;
        // An empty entry list is filled before the first refresh, so the dropdown has fonts to
        // show.
        if (fontLibrary != null && fontLibrary.entries.Count == 0) fontLibrary.BuildList();
        RefreshFonts();
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        if (textField != null) textField.Focus();
    }

    public void Close()
    {
        if (fontDropdown != null) fontDropdown.ClosePopup();
        if (window != null) window.style.display = DisplayStyle.None;
    }

}
