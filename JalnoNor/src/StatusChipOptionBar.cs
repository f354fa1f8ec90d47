using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A tool's rounded bar of chips and switches with a status line, shown while its tool is selected
/// and built when first shown. Subclasses add their controls and say what the line reads.
/// </summary>
public abstract class StatusChipOptionBar : MonoBehaviour
{
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    protected UIDocument uiDocument;
    protected PopupChipBar chipBar;
    private ToolsPanel toolsPanel;
    private VisualElement barRoot;
    private Label statusLabel;
    private bool visible;

    protected abstract string ToolName { get; }
    protected abstract string BarName { get; }

    /// <summary>Adds the tool's controls; chipBar is made and waits for its chipWidth.</summary>
    protected abstract void BuildContent(VisualElement panel);
    protected abstract string StatusText();

    /// <summary>Puts the tool's state on the controls when the bar is shown.</summary>
    protected virtual void SyncControls()
    {
    }

    /// <summary>Each frame while shown: the status line, and what else follows the tool live.</summary>
    protected virtual void Tick()
    {
        UpdateStatus();
    }

    public void Initialize(UIDocument doc, ToolsPanel tools)
    {
        uiDocument = doc;
        toolsPanel = tools;
        if (toolsPanel != null) toolsPanel.OnToolChanged += OnToolChanged;
    }

    private void OnDestroy()
    {
        if (toolsPanel != null) toolsPanel.OnToolChanged -= OnToolChanged;
        if (barRoot != null && barRoot.parent != null) barRoot.parent.Remove(barRoot);
    }

    private void OnToolChanged(string tool)
    {
        SetVisible(tool == ToolName);
    }

    public void SetVisible(bool on)
    {
        visible = on;
        if (on) EnsureBar();
        if (barRoot != null) barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (!on)
        {
            if (chipBar != null) chipBar.ClosePopup();
            return;
        }
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
        SyncControls();
        UpdateStatus();
    }

    private void Update()
    {
        if (!visible || barRoot == null) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        Tick();
    }

    protected void UpdateStatus()
    {
        if (statusLabel == null) return;
        string text = StatusText();
        if (statusLabel.text != text) statusLabel.text = text;
    }

    private void EnsureBar()
    {
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q<VisualElement>("central-tool-settings") ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = BarName;
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = panel.style.paddingRight = 8f;
        panel.style.height = 40f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 10f;

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        BuildContent(panel);

        statusLabel = new Label();
        statusLabel.style.marginLeft = 10f;
        statusLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        panel.Add(statusLabel);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }
}
