/*
 * Builds and maintains a floating brush options bar in the UI Toolkit document, shown only while
 * the tools panel's current tool is "brush". Initialize fills in collaborators, prepares the
 * color-source menu and the settings panel, builds the bar once, draws its thumbnails and leaves
 * it hidden. Each frame, Update shows or hides the bar. While the bar is shown, Update compares
 * the current stamp index, texture index, brush color and material albedo with the values last
 * drawn, and redraws the thumbnails only when one differs. The three cells open the stamps window,
 * the textures window and the color-source menu, and the More button toggles the settings panel.
 */
using System;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

public class BrushOptionBar : MonoBehaviour
{
    public ToolsPanel toolsPanel;
    public PaintEngine paintEngine;
    public DecalSettings decalSettings;
    public DecalBrushController decalBrush;
    public SmoothFollowBrush followBrush;
    public StampManager stampManager;
    public TextureLibraryManager textureLibrary;
    public StampsWindowController stampsWindow;
    public TexturesWindowController texturesWindow;
    public ColorSwatchController colorSwatch;
    public OnlineMaterialWindowController materialsWindow;
    public MaterialBrushController materialBrush;
    public BrushColorSourceMenu colorSourceMenu;
    public Texture2D defaultBrushIcon;
    public UIThemeController theme;

    public float rotationMax = 360f;
    public float rotationJitterMax = 180f;
    public float spacingMin = 0.02f;
    public float spacingMax = 1f;
    public float ropeMax = 30f;

    private UIDocument uiDocument;
    private VisualElement barRoot;
    private Button brushThumb;
    private Button textureThumb;
    private Button colorChip;

    public BrushMoreSettingsPanel settingsPanel;
    private Button moreButton;

    /// <summary>
    /// Cache of what RefreshThumbnails last drew. -2 cannot equal a real index or the -1 fallback,
    /// so before the first refresh any comparison counts as a change.
    /// </summary>
    private int lastBrushIdx = -2;
    private int lastTexIdx = -2;
    /// <summary>
    /// Only r, g and b of this cache are compared; RefreshThumbnails always stores it with alpha 1.
    /// </summary>
    private Color lastColor = new Color(-1, -1, -1, -1);
    private bool lastShown;
    /// <summary>
    /// Compared by reference, so a different texture object counts as a change even if it looks the
    /// same.
    /// </summary>
    private Texture2D lastMaterialThumb;

    private static readonly Color BarText = new Color(0.86f, 0.90f, 0.93f, 1f);

    /// <summary>
    /// Order matters: the collaborators are resolved before their references are copied into the
    /// menu and the panel. EnsureBar must run before RefreshThumbnails, which writes into the cells
    /// it creates. The bar ends hidden until Update sees the brush tool.
    /// </summary>
    public void Initialize(UIDocument doc, ToolsPanel tools, PaintEngine engine, DecalSettings settings)
    {
        uiDocument = doc;
        toolsPanel = tools;
        paintEngine = engine;
        decalSettings = settings;

        // Only fields still null are searched, so inspector assignments win; the true argument
        // also finds inactive objects. decalBrush and followBrush are never searched and reach the
        // settings panel as assigned, possibly null.
        if (stampManager == null) stampManager = FindObjectOfType<StampManager>(true);
        if (textureLibrary == null) textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        if (stampsWindow == null) stampsWindow = FindObjectOfType<StampsWindowController>(true);
        if (texturesWindow == null) texturesWindow = FindObjectOfType<TexturesWindowController>(true);
        if (colorSwatch == null) colorSwatch = FindObjectOfType<ColorSwatchController>(true);
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        if (materialsWindow == null) materialsWindow = FindObjectOfType<OnlineMaterialWindowController>(true);
        if (materialBrush == null) materialBrush = FindObjectOfType<MaterialBrushController>(true);
        // If the resource is missing this stays null, and a brush cell with no stamp is drawn
        // empty.
        if (defaultBrushIcon == null) defaultBrushIcon = Resources.Load<Texture2D>("Icons/BrushIcon_48");

        // Reuses a component already on this GameObject before adding one, so calling Initialize
        // again does not stack duplicates.
        if (colorSourceMenu == null) colorSourceMenu = GetComponent<BrushColorSourceMenu>();
        if (colorSourceMenu == null) colorSourceMenu = gameObject.AddComponent<BrushColorSourceMenu>();
        colorSourceMenu.paintEngine = paintEngine;
        colorSourceMenu.colorSwatch = colorSwatch;
        colorSourceMenu.materialsWindow = materialsWindow;
        colorSourceMenu.materialBrush = materialBrush;
        colorSourceMenu.theme = theme;
        colorSourceMenu.Initialize(uiDocument);

        if (settingsPanel == null) settingsPanel = GetComponent<BrushMoreSettingsPanel>();
        if (settingsPanel == null) settingsPanel = gameObject.AddComponent<BrushMoreSettingsPanel>();
        settingsPanel.toolsPanel = toolsPanel;
        // Without a tools panel the settings panel gets no mode controller.
        settingsPanel.modeController = toolsPanel != null ? toolsPanel.modeController : null;
        settingsPanel.paintEngine = paintEngine;
        settingsPanel.decalSettings = decalSettings;
        settingsPanel.decalBrush = decalBrush;
        settingsPanel.followBrush = followBrush;
        settingsPanel.theme = theme;
        settingsPanel.Initialize(uiDocument);

        EnsureBar();
        RefreshThumbnails();
        HideBar();
    }

    void Update()
    {
        // Requires the bar to exist, so a failed EnsureBar keeps everything hidden.
        bool shouldShow = barRoot != null && toolsPanel != null && toolsPanel.CurrentTool == "brush";
        if (shouldShow != lastShown)
            lastShown = shouldShow;

        if (!shouldShow)
        {
            HideBar();
            // An open color-source menu is closed whenever the bar is hidden.
            if (colorSourceMenu != null && colorSourceMenu.open)
                colorSourceMenu.Close();
            return;
        }

        // Display is set every frame while shown; it is cheap and undoes any HideBar call.
        barRoot.style.display = DisplayStyle.Flex;

        // These -1 and white fallbacks match RefreshThumbnails, so a missing manager does not
        // force a redraw every frame.
        int curBrushIdx = stampManager != null ? stampManager.currentStampIndex : -1;
        int curTexIdx = textureLibrary != null ? textureLibrary.currentTextureIndex : -1;
        Color curCol = paintEngine != null ? paintEngine.brushColor : Color.white;
        Texture2D curMatThumb = CurrentMaterialThumb();
        // Alpha is ignored: a brush color (1,0,0,0.5) is cached as (1,0,0,1), compares equal, and
        // triggers no refresh.
        if (curBrushIdx != lastBrushIdx || curTexIdx != lastTexIdx ||
            !ColorsEqual(curCol, lastColor) || curMatThumb != lastMaterialThumb)
        {
            RefreshThumbnails();
        }
    }

    /// <summary>
    /// Idempotent. If the document or its root is not ready it returns without a bar, and
    /// Initialize's later calls then do nothing.
    /// </summary>
    private void EnsureBar()
    {
        if (barRoot != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        VisualElement root = uiDocument.rootVisualElement;
        VisualElement parent = root.Q("central-tool-settings");
        // Falls back from the tool-settings slot to the viewport overlay, then the app element,
        // then the document root.
        if (parent == null) parent = root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "brush-options";
        // The outer row takes no pointer events itself; the panel and buttons inside keep their
        // default picking.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement panel = new VisualElement();
        panel.style.flexDirection = FlexDirection.Row;
        panel.style.alignItems = Align.Center;
        panel.style.paddingLeft = 8f;
        panel.style.paddingRight = 8f;
        panel.style.paddingTop = 5f;
        panel.style.paddingBottom = 5f;
        panel.style.height = 48f;
        panel.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        panel.style.borderTopLeftRadius = 10f;
        panel.style.borderTopRightRadius = 10f;
        panel.style.borderBottomLeftRadius = 10f;
        panel.style.borderBottomRightRadius = 10f;
        Color border = new Color(1f, 1f, 1f, 0.14f);
        panel.style.borderTopWidth = 1f;
        panel.style.borderBottomWidth = 1f;
        panel.style.borderLeftWidth = 1f;
        panel.style.borderRightWidth = 1f;
        panel.style.borderTopColor = border;
        panel.style.borderBottomColor = border;
        panel.style.borderLeftColor = border;
        panel.style.borderRightColor = border;

        // The thumbnail row goes in first, so the More button sits to its right in the row layout.
        BuildThumbnailBox(panel);

        // settingsPanel is checked at click time, not when the button is built.
        moreButton = new Button(() => { if (settingsPanel != null) settingsPanel.Toggle(); });
        moreButton.text = "More...";
        moreButton.tooltip = "Open the Brush page in the right sidebar (Rotation, Jitter, Spacing, Rope, Color Breakup). Hardness is in the Brushes window.";
        moreButton.style.height = 32f;
        moreButton.style.paddingLeft = 10f;
        moreButton.style.paddingRight = 10f;
        moreButton.style.marginLeft = 0f;
        moreButton.style.marginRight = 0f;
        moreButton.style.color = BarText;
        moreButton.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
        moreButton.style.borderTopLeftRadius = 6f;
        moreButton.style.borderTopRightRadius = 6f;
        moreButton.style.borderBottomLeftRadius = 6f;
        moreButton.style.borderBottomRightRadius = 6f;
        panel.Add(moreButton);

        barRoot.Add(panel);
        parent.Add(barRoot);
        barRoot.style.display = DisplayStyle.None;
    }

    private void BuildThumbnailBox(VisualElement panel)
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = 34f;
        row.style.marginRight = 12f;

        // The cells appear in the order brush, texture, color, with "+" labels between them.
        brushThumb = MakeCell("Open the Brushes browser", () => { if (stampsWindow != null) stampsWindow.Toggle(); });
        textureThumb = MakeCell("Open the Textures browser", () => { if (texturesWindow != null) texturesWindow.Toggle(); });
        // The lambda reads the colorChip field when clicked, after the assignment has finished, so
        // the menu receives the chip itself as its anchor.
        colorChip = MakeCell("Color or material: open the Color Picker or PBR Materials",
            () => { if (colorSourceMenu != null) colorSourceMenu.Toggle(colorChip); });

        row.Add(brushThumb);
        row.Add(MakePlus());
        row.Add(textureThumb);
        row.Add(MakePlus());
        row.Add(colorChip);

        panel.Add(row);
    }

    /// <summary>
    /// Makes a 32 by 32 rounded cell with no margin or padding, whose look is set entirely by its
    /// background image or color. A null onClick leaves the button without a handler.
    /// </summary>
    private Button MakeCell(string tooltip, Action onClick)
    {
        Button b = new Button();
        b.text = "";
        b.tooltip = tooltip;
        b.style.width = 32f;
        b.style.height = 32f;
        b.style.marginLeft = 0f;
        b.style.marginRight = 0f;
        b.style.marginTop = 0f;
        b.style.marginBottom = 0f;
        b.style.paddingLeft = 0f;
        b.style.paddingRight = 0f;
        b.style.paddingTop = 0f;
        b.style.paddingBottom = 0f;
        Color edge = new Color(1f, 1f, 1f, 0.22f);
        b.style.borderTopWidth = 1f;
        b.style.borderBottomWidth = 1f;
        b.style.borderLeftWidth = 1f;
        b.style.borderRightWidth = 1f;
        b.style.borderTopColor = edge;
        b.style.borderBottomColor = edge;
        b.style.borderLeftColor = edge;
        b.style.borderRightColor = edge;
        b.style.borderTopLeftRadius = 6f;
        b.style.borderTopRightRadius = 6f;
        b.style.borderBottomLeftRadius = 6f;
        b.style.borderBottomRightRadius = 6f;
        b.style.overflow = Overflow.Hidden;
        b.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
        if (onClick != null) b.clicked += () => onClick();
        return b;
    }

    /// <summary>
    /// The "+" separators ignore picking so they never take clicks meant for the cells.
    /// </summary>
    private Label MakePlus()
    {
        return new Label("+")
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                color = BarText,
                marginLeft = 8f,
                marginRight = 8f,
                fontSize = 18f,
                unityFontStyleAndWeight = FontStyle.Bold,
                unityTextAlign = TextAnchor.MiddleCenter
            }
        };
    }

    private void HideBar()
    {
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Only forwards to the settings panel; the thumbnails are unaffected.
    /// </summary>
    public void RefreshChipValues()
    {
        if (settingsPanel != null) settingsPanel.RefreshChipValues();
    }

    /// <summary>
    /// The caches are written first from fresh reads, so Update's next comparison is against
    /// exactly what is drawn here.
    /// </summary>
    private void RefreshThumbnails()
    {
        Color col = paintEngine != null ? paintEngine.brushColor : Color.white;
        col.a = 1f;
        lastColor = col;

        lastBrushIdx = stampManager != null ? stampManager.currentStampIndex : -1;
        lastTexIdx = textureLibrary != null ? textureLibrary.currentTextureIndex : -1;

        if (brushThumb != null)
        {
            Texture2D stampTex = GetCurrentStamp(out bool preserveColor);
            Texture2D stampImage = stampTex != null ? stampTex : defaultBrushIcon;
            // Falls back to defaultBrushIcon; if that is also null, the cast default clears the
            // image.
            brushThumb.style.backgroundImage = stampImage != null ? new StyleBackground(stampImage) : (StyleBackground)default;
            brushThumb.style.unityBackgroundImageTintColor = Color.white;
            brushThumb.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
            // A real stamp uses the stylesheet scale mode (StyleKeyword.Null removes the inline
            // value), while the fallback icon is scaled and cropped to fill the cell.
            if (stampTex != null)
            {
                brushThumb.style.unityBackgroundScaleMode = StyleKeyword.Null;
            }
            else
            {
                brushThumb.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            }
        }

        if (textureThumb != null)
        {
            Texture2D tex = GetCurrentTexture();
            if (tex != null)
            {
                textureThumb.style.backgroundImage = new StyleBackground(tex);
                textureThumb.style.unityBackgroundImageTintColor = Color.white;
                textureThumb.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
            }
            else
            {
                // Clearing the inline image leaves just the dark background color when no texture
                // is selected.
                textureThumb.style.backgroundImage = StyleKeyword.Null;
                textureThumb.style.unityBackgroundImageTintColor = Color.white;
                textureThumb.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
            }
        }

        // An active material takes priority over the plain color on the chip; the result is cached
        // for Update's reference comparison.
        Texture2D matThumb = CurrentMaterialThumb();
        lastMaterialThumb = matThumb;
        if (colorChip != null)
        {
            if (matThumb != null)
            {
                colorChip.style.backgroundImage = new StyleBackground(matThumb);
                colorChip.style.unityBackgroundImageTintColor = Color.white;
                colorChip.style.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 1f);
                // matThumb is non-null only when materialBrush is non-null and active, so reading
                // its name here cannot hit a null materialBrush.
                colorChip.tooltip = "Painting with " + materialBrush.ActiveMaterialName + ". Click for the Color Picker or PBR Materials.";
            }
            else
            {
                colorChip.style.backgroundImage = StyleKeyword.Null;
                colorChip.style.unityBackgroundImageTintColor = Color.white;
                // Uses the alpha-forced color, so a translucent brush color appears opaque on the
                // chip.
                colorChip.style.backgroundColor = col;
                colorChip.tooltip = "Painting with this color. Click for the Color Picker or PBR Materials.";
            }
        }
    }

    /// <summary>
    /// Bounds-checks against stampTextures only. preserveColor stays false when the flag list is
    /// shorter: index 3 with 5 textures and 2 flags returns texture 3 and false.
    /// </summary>
    private Texture2D GetCurrentStamp(out bool preserveColor)
    {
        preserveColor = false;
        if (stampManager == null) return null;
        int idx = stampManager.currentStampIndex;
        if (idx < 0 || idx >= stampManager.stampTextures.Count) return null;
        if (idx < stampManager.stampPreserveColor.Count)
            preserveColor = stampManager.stampPreserveColor[idx];
        return stampManager.stampTextures[idx];
    }

    /// <summary>
    /// Null when there is no material brush, it is inactive, or it has no active set; otherwise the
    /// albedo map, which may itself be null.
    /// </summary>
    private Texture2D CurrentMaterialThumb()
    {
        if (materialBrush == null || !materialBrush.IsActive || materialBrush.activeSet == null) return null;
        return materialBrush.activeSet.Map(PaintChannel.Albedo);
    }

    /// <summary>
    /// An index of -1 or one past the end of the list both give null, and the texture cell is then
    /// cleared.
    /// </summary>
    private Texture2D GetCurrentTexture()
    {
        if (textureLibrary == null) return null;
        int idx = textureLibrary.currentTextureIndex;
        if (idx < 0 || idx >= textureLibrary.textures.Count) return null;
        return textureLibrary.textures[idx];
    }

    /// <summary>
    /// Compares r, g and b within Mathf.Approximately's tolerance and ignores alpha.
    /// </summary>
    private static bool ColorsEqual(Color a, Color b)
    {
        return Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);
    }


}
