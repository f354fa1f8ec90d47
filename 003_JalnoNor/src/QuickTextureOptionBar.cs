using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Quick Texture tool's bar, shown while that tool is selected: Tile, Detail Only, Match
/// Scale and Flat Light switches on the QuickTextureController, the brush's Tile Size, and a line
/// with the last capture or why it was refused.
/// </summary>
public class QuickTextureOptionBar : MonoBehaviour
{
    public QuickTextureController quickTexture;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private ToolsPanel toolsPanel;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    private Toggle tileToggle, detailToggle, matchToggle, flatToggle;
    private Label statusLabel;
    private bool visible;
    private static Texture2D iconFallback;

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
        SetVisible(tool == ToolsPanel.ToolQuickTexture);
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
        Sync();
        if (chipBar != null) { chipBar.RefreshTheme(); chipBar.RefreshValues(); }
    }

    private void Update()
    {
        if (!visible || barRoot == null) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        UpdateStatus();
    }

    private void EnsureBar()
    {
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q<VisualElement>("central-tool-settings") ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "quick-texture-options";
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

        tileToggle = AddToggle(panel, "Tile", "Make the captured patch tile seamlessly before it becomes the brush texture.",
            v => { if (quickTexture != null) quickTexture.SetAutoTile(v); });
        detailToggle = AddToggle(panel, "Detail Only", "Keep only the fine detail of the patch (its broad shading is taken out).",
            v => { if (quickTexture != null) quickTexture.SetDetailOnly(v); });
        matchToggle = AddToggle(panel, "Match Scale", "Set the brush's Tile Size to the world size of the captured patch, so it paints back at the size it was taken.",
            v => { if (quickTexture != null) quickTexture.SetMatchScale(v); });
        flatToggle = AddToggle(panel, "Flat Light", "Take the lighting out of the capture.",
            v => { if (quickTexture != null) quickTexture.flattenLighting = v; });

        chipBar = new PopupChipBar(uiDocument, theme);
        chipBar.chipWidth = 140f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        VisualElement tileChip = chipBar.BuildChip("Tile Size", 0.01f, 2f,
            () => decalSettings != null ? decalSettings.tileSize : 0.25f,
            v =>
            {
                if (decalSettings == null) return;
                decalSettings.tileSize = Mathf.Max(0.0001f, v);
                UserPreferences.SaveBrushTileSize(decalSettings.tileSize);
            },
            v => v.ToString("0.00"),
            "How large one repeat of the captured texture is on the model.");
        tileChip.style.marginLeft = 8f;
        panel.Add(tileChip);

        statusLabel = new Label();
        statusLabel.style.marginLeft = 10f;
        statusLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        panel.Add(statusLabel);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private Toggle AddToggle(VisualElement panel, string label, string tip, System.Action<bool> onChange)
    {
        Toggle t = new Toggle(label) { tooltip = tip };
        t.style.marginLeft = 8f;
        t.RegisterValueChangedCallback(e => onChange(e.newValue));
        panel.Add(t);
        return t;
    }

    private void Sync()
    {
        if (quickTexture == null) return;
        if (tileToggle != null) tileToggle.SetValueWithoutNotify(quickTexture.autoTile);
        if (detailToggle != null) detailToggle.SetValueWithoutNotify(quickTexture.detailOnly);
        if (matchToggle != null) matchToggle.SetValueWithoutNotify(quickTexture.matchScale);
        if (flatToggle != null) flatToggle.SetValueWithoutNotify(quickTexture.flattenLighting);
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (statusLabel == null) return;
        string text;
        if (quickTexture == null) text = "";
        else if (quickTexture.capturing) text = "Capturing...";
        else if (!string.IsNullOrEmpty(quickTexture.lastRefusal)) text = quickTexture.lastRefusal;
        else if (paintEngine == null || paintEngine.GetSubmeshCount() == 0) text = "Load a model to capture from";
        else if (quickTexture.capturesTaken == 0) text = "Click the model to capture a patch";
        else text = quickTexture.capturesTaken + " captured";
        if (statusLabel.text != text) statusLabel.text = text;
    }

    /// <summary>The Quick Texture tool icon: a saved one from Resources, else a frame with a grid patch inside, drawn once.</summary>
    public static Texture2D QuickTextureIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/quicktexture");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        Color32[] px = new Color32[64 * 64];
        float[] fx = { 8f, 56f, 56f, 8f, 8f };
        float[] fy = { 8f, 8f, 56f, 56f, 8f };
        SculptIconPainter.Poly(px, fx, fy, 1.4f);
        for (float t = 20f; t < 56f; t += 12f)
        {
            SculptIconPainter.Line(px, t, 20f, t, 44f, 1.1f);
            SculptIconPainter.Line(px, 20f, t, 44f, t, 1.1f);
        }
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
