// The Polytoria tool's top bar: the body picker, Guide and Head Lock switches, the Clothing export and More...

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class PolytoriaOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PolytoriaTool tool;
    public PolytoriaAvatarController avatar;
    public PolytoriaBodyCatalog bodies;
    public PolytoriaOptionsPanel optionsPanel;

    private VisualElement barRoot;
    private DarkDropdown bodyDrop;
    private Button guideButton;
    private Button headButton;
    private Button moreButton;

    private static readonly Color BarText = new Color(0.86f, 0.9f, 0.93f, 1f);

    public void SetVisible(bool on)
    {
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) SyncFromTool();
        else if (bodyDrop != null) bodyDrop.ClosePopup();
    }

    /// <summary>Puts the body, guide, head-lock and More states on the bar.</summary>
    public void SyncFromTool()
    {
        if (barRoot == null) return;
        if (bodyDrop != null && bodies != null && avatar != null)
        {
            int index = bodies.IndexOf(avatar.CurrentBodyName());
            if (index >= 0 && bodyDrop.GetIndex() != index) bodyDrop.SetIndex(index);
        }
        SetLit(guideButton, avatar != null && avatar.IsGuideVisible());
        if (guideButton != null) guideButton.SetEnabled(avatar != null && avatar.HasGuideLayer());
        SetLit(headButton, avatar != null && avatar.IsHeadLocked());
        SetLit(moreButton, tool != null && tool.MoreOpen());
    }

    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "polytoria-options";
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        var panel = new VisualElement();
        panel.AddToClassList("tool-options-panel");
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 4f;
        panel.style.paddingBottom = 4f;
        panel.style.backgroundColor = new Color(0.12f, 0.125f, 0.14f, 0.95f);

        var caption = new Label("Polytoria");
        caption.pickingMode = PickingMode.Ignore;
        caption.style.color = BarText;
        caption.style.unityFontStyleAndWeight = FontStyle.Bold;
        caption.style.marginRight = 10f;
        panel.Add(caption);

        bodyDrop = new DarkDropdown();
        bodyDrop.name = "polytoria-body-dropdown";
        bodyDrop.theme = theme;
        bodyDrop.valuePrefix = "Body: ";
        var names = new List<string>();
        var notes = new List<string>();
        int count = bodies != null ? bodies.Count : 0;
        for (int i = 0; i < count; i++)
        {
            names.Add(bodies.NameOf(i));
            notes.Add(bodies.NoteOf(i));
        }
        bodyDrop.SetChoices(names);
        bodyDrop.SetRowTooltips(notes);
        bodyDrop.tooltip = "The Polytoria body to paint on. Your paint comes along to the new body.";
        bodyDrop.style.width = 170f;
        bodyDrop.style.flexShrink = 0f;
        bodyDrop.onIndexChanged += i => { if (tool != null) tool.PickBody(i); };
        panel.Add(bodyDrop);

        guideButton = AddButton(panel, "Guide", "Show or hide the template guide layer.",
            () => { if (avatar != null) avatar.ToggleGuide(); SyncFromTool(); });
        headButton = AddButton(panel, "Lock Head", "Keep paint off the head (the face has its own export).",
            () => { if (avatar != null) avatar.ToggleHeadLock(); SyncFromTool(); });
        AddButton(panel, "Clothing PNG", "Write the clothing texture to upload to Polytoria.",
            () => { if (tool != null) tool.ExportClothing(); });
        moreButton = AddButton(panel, "More...", "The Polytoria settings sidebar.",
            () => { if (tool != null) tool.ToggleMore(); SyncFromTool(); });

        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private Button AddButton(VisualElement panel, string text, string tip, System.Action onClick)
    {
        var b = new Button(onClick);
        b.text = text;
        b.tooltip = tip;
        b.AddToClassList("tbtn");
        b.style.marginLeft = 6f;
        AccentHoverButton.AttachAll(theme, b);
        panel.Add(b);
        return b;
    }

    private void SetLit(Button b, bool on)
    {
        if (b == null) return;
        if (theme != null) theme.SetAccentBorder(b, on);
        if (on) b.AddToClassList("selected");
        else b.RemoveFromClassList("selected");
    }

    private void OnDestroy()
    {
        if (bodyDrop != null) bodyDrop.ClosePopup();
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }
}
