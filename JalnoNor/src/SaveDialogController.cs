// The project's Save Images dialog (Export Texture Settings): which parts, merged or per layer, shared UVs, and whether to keep the export linked.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Save Images. A floating window with the export choices: all parts or the previewed one,
/// one composite per part or one file per layer, one image per group of parts sharing a UV
/// map (when there is something to share), and "Keep saving to this file". Save hands them to
/// <see cref="LayeredTextureExporter.Export(bool, bool, bool, bool)"/>, which asks for the file.
/// The last choices start the next opening; a live export link's choices win.
/// </summary>
public class SaveDialogController : MonoBehaviour
{
    public LayeredTextureExporter layeredExporter;
    public float windowWidth = 360f;

    public bool allSubmeshes = true;
    public bool merge = true;
    public bool shared;
    public bool keepLink = true;

    private VisualElement window;
    private Toggle allToggle, mergeToggle, sharedToggle, linkToggle;
    private bool open;

    public bool IsOpen() { return open; }

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        VisualElement appRoot = root.Q(null, "app") ?? root;

        window = new VisualElement { name = "save-images-window" };
        window.AddToClassList("photomesh-window");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.left = Length.Percent(50);
        window.style.top = Length.Percent(25);
        window.style.translate = new Translate(Length.Percent(-50), 0);
        window.style.display = DisplayStyle.None;

        var header = new VisualElement();
        header.AddToClassList("mesh-panel-header");
        WindowTitleBar.StyleHeaderFullBleed(header, 14f, 6f, 4f);
        header.Add(WindowChromeButtons.CreateCloseButton(Hide, "Close without saving"));
        header.Add(WindowTitleBar.CreateTitle("Export Texture Settings"));
        window.Add(header);

        allToggle = AddToggle("Every part (off: only the part in the UV preview)", v => allSubmeshes = v);
        mergeToggle = AddToggle("Merge layers (off: one file per layer)", v => merge = v);
        sharedToggle = AddToggle("Share UVs between parts (one image per shared UV map)", v => shared = v);
        linkToggle = AddToggle("Keep saving to this file (later exports and project saves overwrite it)", v => keepLink = v);

        var actions = new VisualElement();
        actions.style.flexDirection = FlexDirection.Row;
        actions.style.justifyContent = Justify.FlexEnd;
        actions.style.marginTop = 6;
        actions.Add(new Button(Hide) { text = "Cancel" });
        actions.Add(new Button(Save) { text = "Save..." });
        window.Add(actions);

        appRoot.Add(window);
        FloatingWindowDrag.Attach(window, header);
    }

    Toggle AddToggle(string label, System.Action<bool> set)
    {
        var t = new Toggle(label);
        t.style.whiteSpace = WhiteSpace.Normal;
        t.RegisterValueChangedCallback(e => set(e.newValue));
        window.Add(t);
        return t;
    }

    public void Show()
    {
        if (layeredExporter == null) layeredExporter = FindObjectOfType<LayeredTextureExporter>(true);
        if (window == null) return;
        TextureExportLink link = layeredExporter != null ? layeredExporter.exportLink : null;
        if (link != null && link.HasTarget())
        {
            allSubmeshes = link.allSubmeshes;
            merge = link.merge;
            shared = link.shared;
            keepLink = true;
        }
        bool canShare = layeredExporter != null && layeredExporter.CanShare();
        allToggle.SetValueWithoutNotify(allSubmeshes);
        mergeToggle.SetValueWithoutNotify(merge);
        sharedToggle.SetValueWithoutNotify(shared && canShare);
        sharedToggle.SetEnabled(canShare);
        linkToggle.SetValueWithoutNotify(keepLink);
        window.style.display = DisplayStyle.Flex;
        window.BringToFront();
        open = true;
    }

    public void Hide()
    {
        if (window != null) window.style.display = DisplayStyle.None;
        open = false;
    }

    public void Toggle()
    {
        if (open) Hide();
        else Show();
    }

    void Save()
    {
        Hide();
        if (layeredExporter == null) return;
        layeredExporter.Export(allSubmeshes, merge, keepLink, shared && layeredExporter.CanShare());
    }
}
