/*
 * Drives the colour button and its popover. The button shows the current brush colour, plus the
 * selected stamp image when there is one, and clicking it shows or hides the popover by toggling a
 * USS class. Initialize must be called to find the elements by name and subscribe to the engine's
 * colour event. It stops early, leaving everything unhooked, if the button or popover is missing.
 * Stamp changes raise no event here, so Update polls the stamp index and brush colour each frame
 * and redraws only when either differs from what RefreshSwatch last drew.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class ColorSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public StampManager stampManager;
    public ToolsPanel toolsPanel;

    public Button fab;
    public VisualElement popover;
    public VisualElement header;
    public Button closeBtn;
    public Button eyedropBtn;
    public VisualElement root;
    public bool isOpen;

    /// <summary>
    /// Sentinel values that no real stamp index or brush colour matches.
    /// </summary>
    int lastStampIndex = -2;
    Color lastColor = new Color(-1, -1, -1, -1);

    public void Initialize(UIDocument uiDoc, PaintEngine engine, StampManager stamps)
    {
        if (uiDoc == null)
        {
            Debug.LogWarning("[ColorSwatchController] uiDoc is null.");
            return;
        }

        paintEngine = engine;
        stampManager = stamps;
        root = uiDoc.rootVisualElement;

        fab     = root.Q<Button>("color-fab");
        popover = root.Q<VisualElement>("color-popover");

        if (fab == null || popover == null)
        {
            Debug.LogWarning("[ColorSwatchController] 'color-fab' or 'color-popover' not found in UXML.");
            return;
        }

        fab.clicked += Toggle;

        header = root.Q<VisualElement>("color-popover-header");
        BuildCloseBox();
        FloatingWindowDrag.Attach(popover, header);

        // Eyedropper button inside the color popover
        eyedropBtn = root.Q<Button>("color-eyedrop-btn");
        if (eyedropBtn != null)
        {
            var eyedropTex = Resources.Load<Texture2D>("Icons/eyedropper");
            if (eyedropTex != null)
            {
                eyedropBtn.style.backgroundImage = new StyleBackground(eyedropTex);
                eyedropBtn.style.unityBackgroundImageTintColor = new Color(0.86f, 0.9f, 0.93f, 1f);
            }
            eyedropBtn.clicked += OnEyedropClicked;
        }

        if (paintEngine != null)
            paintEngine.OnBrushColorChanged += HandleBrushColorChanged;

        // Starts the popover hidden, then paints the button once so it is correct before the first
        // Update.
        Close();
        RefreshSwatch();
    }

    void OnDestroy()
    {
        // Unsubscribing stops the engine from calling into a destroyed component.
        if (paintEngine != null)
            paintEngine.OnBrushColorChanged -= HandleBrushColorChanged;
    }

    void Update()
    {
        var idx = stampManager != null ? stampManager.currentStampIndex : -1;
        var col = paintEngine != null ? paintEngine.brushColor : Color.white;
        // ColorsEqual ignores alpha, which matches RefreshSwatch storing lastColor with alpha
        // forced to 1.
        if (idx != lastStampIndex || !ColorsEqual(col, lastColor))
            RefreshSwatch();
    }

    void BuildCloseBox()
    {
        if (header == null)
        {
            Debug.LogWarning("[ColorSwatchController] No 'color-popover-header', so the close box was not built. Renamed in the UXML?");
            return;
        }
        closeBtn = WindowChromeButtons.CreateCloseButton(Close, "Close the paint color window");
        header.Insert(0, closeBtn);
    }

    public void OnEyedropClicked()
    {
        // toolsPanel is not set by Initialize. If it is null, the button does nothing.
        if (toolsPanel != null)
            toolsPanel.SelectEyedropper();
    }

    public void Toggle()
    {
        if (isOpen) Close();
        else Open();
    }

    public void Open()
    {
        if (popover == null) return;
        popover.RemoveFromClassList("color-popover-hidden");
        isOpen = true;
        if (fab != null) fab.Focus();
    }

    public void Close()
    {
        if (popover == null) return;
        popover.AddToClassList("color-popover-hidden");
        isOpen = false;
    }

    public void RefreshSwatch()
    {
        if (fab == null) return;

        Color col = paintEngine != null ? paintEngine.brushColor : Color.white;
        col.a = 1f;
        lastColor = col;
        lastStampIndex = stampManager != null ? stampManager.currentStampIndex : -1;

        fab.style.backgroundColor = col;

        var stampTex = GetCurrentStamp(out bool preserveColor);
        if (stampTex != null)
        {
            fab.style.backgroundImage = new StyleBackground(stampTex);
            // A preserve-colour stamp keeps its own colours under a white tint. Other stamps are
            // tinted with the brush colour.
            fab.style.unityBackgroundImageTintColor = preserveColor ? Color.white : col;
        }
        else
        {
            // With no stamp, the image is cleared and only the plain background colour shows.
            fab.style.backgroundImage = StyleKeyword.Null;
            fab.style.unityBackgroundImageTintColor = Color.white;
        }
    }

    Texture2D GetCurrentStamp(out bool preserveColor)
    {
        preserveColor = false;
        if (stampManager == null) return null;
        int idx = stampManager.currentStampIndex;
        if (idx < 0 || idx >= stampManager.stampTextures.Count) return null;
        // stampPreserveColor may be shorter than stampTextures. Entries it lacks count as false.
        if (idx < stampManager.stampPreserveColor.Count)
            preserveColor = stampManager.stampPreserveColor[idx];
        return stampManager.stampTextures[idx];
    }

    void HandleBrushColorChanged(Color c) => RefreshSwatch();

    static bool ColorsEqual(Color a, Color b) =>
        Mathf.Approximately(a.r, b.r) &&
        Mathf.Approximately(a.g, b.g) &&
        Mathf.Approximately(a.b, b.b);
}
