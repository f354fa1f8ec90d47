using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The AI Brush (Nano Banana) bar, shown while that tool is selected: the capture Size, the
/// session window, Stop while a request runs, Clear Style, and a line with the brush's state.
/// Without an API key the line says so and Set Key points at the AI section of the sidebar.
/// </summary>
public class NanoBananaOptionBar : MonoBehaviour
{
    public NanoBananaBrushController nanoBrush;
    public FeatureRevealHighlighter revealer;
    public DecalSettings decalSettings;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    private UIDocument uiDocument;
    private ToolsPanel toolsPanel;
    private VisualElement barRoot;
    private PopupChipBar chipBar;
    private Button sessionBtn, stopBtn, styleBtn, keyBtn;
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
        SetVisible(tool == ToolsPanel.ToolNanoBanana);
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
        Sync();
    }

    private void Update()
    {
        if (!visible || barRoot == null) return;
        if (chipBar != null) chipBar.Tick(barRoot);
        Sync();
    }

    private void EnsureBar()
    {
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        VisualElement root = uiDocument.rootVisualElement;
        VisualElement host = root.Q<VisualElement>("central-tool-settings") ?? root.Q<VisualElement>("viewport-overlay")
                           ?? root.Q<VisualElement>("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "nano-banana-options";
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
        chipBar.chipWidth = 130f;
        chipBar.useValueBar = true;
        chipBar.compactChip = true;
        VisualElement size = chipBar.BuildChip("Size", 0.01f, 1f,
            () => decalSettings != null ? decalSettings.radius : 0.25f,
            v =>
            {
                if (decalSettings == null) return;
                decalSettings.radius = v;
                UserPreferences.SaveBrushRadius(v);
            },
            v => v.ToString("0.00"),
            "How much of the model one shot covers: the square sent to the AI is the brush's size on screen.");
        panel.Add(size);

        sessionBtn = AddButton(panel, "Session", "Show the prompt, the captured patch and the AI's answer.",
            () => { if (nanoBrush != null && nanoBrush.sessionWindow != null) nanoBrush.sessionWindow.SetOpen(!nanoBrush.sessionWindow.IsOpen); });
        stopBtn = AddButton(panel, "Stop", "Stop the request that is running.",
            () => { if (nanoBrush != null) nanoBrush.RequestCancel(); });
        styleBtn = AddButton(panel, "Clear Style", "Forget the pinned style picture.",
            () => { if (nanoBrush != null) nanoBrush.ClearStyle(); });
        keyBtn = AddButton(panel, "Set Key", "The AI Brush needs your own API key: show where it goes.",
            () => { if (revealer != null) revealer.RevealElement("section-ai-tools"); });

        statusLabel = new Label();
        statusLabel.style.marginLeft = 10f;
        statusLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
        panel.Add(statusLabel);

        chipBar.EnsurePopup();
        barRoot.Add(panel);
        host.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private Button AddButton(VisualElement panel, string text, string tip, System.Action onClick)
    {
        Button b = new Button(onClick) { text = text, tooltip = tip };
        b.style.marginLeft = 8f;
        panel.Add(b);
        return b;
    }

    private void Sync()
    {
        bool hasKey = NanoBananaKeyStore.HasApiKey();
        bool busy = nanoBrush != null && nanoBrush.busy;
        if (keyBtn != null) keyBtn.style.display = hasKey ? DisplayStyle.None : DisplayStyle.Flex;
        if (stopBtn != null) stopBtn.SetEnabled(busy);
        if (sessionBtn != null) sessionBtn.SetEnabled(nanoBrush != null && nanoBrush.sessionWindow != null);
        if (styleBtn != null) styleBtn.SetEnabled(nanoBrush != null && !busy);
        if (statusLabel == null) return;
        string text;
        if (nanoBrush == null) text = "";
        else if (!hasKey) text = "No API key set";
        else if (busy) text = (string.IsNullOrEmpty(nanoBrush.phase) ? "Waiting for the AI" : nanoBrush.phase) + "... " + Mathf.FloorToInt(nanoBrush.ElapsedSeconds()) + " s";
        else if (paintEngine == null || paintEngine.GetSubmeshCount() == 0) text = "Load a model to paint on";
        else if (nanoBrush.shot != null) text = "Shot ready: paint it from the session window";
        else text = nanoBrush.patchesPainted > 0 ? nanoBrush.patchesPainted + " patch(es) painted" : "Click the model to take a shot";
        if (statusLabel.text != text) statusLabel.text = text;
    }

    /// <summary>The AI Brush icon: a saved one from Resources, else a brush tip with three sparkles, drawn once.</summary>
    public static Texture2D NanoBananaIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/nanobanana");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        Color32[] px = new Color32[64 * 64];
        SculptIconPainter.Line(px, 10f, 10f, 36f, 36f, 3f);
        SculptIconPainter.Disc(px, 40f, 40f, 6f);
        float[][] stars = { new[] { 50f, 22f, 5f }, new[] { 22f, 50f, 4f }, new[] { 52f, 54f, 3f } };
        foreach (float[] s in stars)
        {
            SculptIconPainter.Line(px, s[0] - s[2], s[1], s[0] + s[2], s[1], 1.2f);
            SculptIconPainter.Line(px, s[0], s[1] - s[2], s[0], s[1] + s[2], 1.2f);
        }
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
