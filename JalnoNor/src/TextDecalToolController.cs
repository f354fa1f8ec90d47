/*
 * Shows a row of clickable chips, one per text decal held by the manager, beside a button that
 * opens the text stamp window. Initialize records the UI document, builds the hidden bar and
 * subscribes to the manager's change event so the chips rebuild whenever the decal list changes.
 * SetActive(true) remembers the brush hardness, shows the bar and applies the current decal.
 * SetActive(false) hides the bar, closes the window, turns stamp mode off and restores that
 * remembered hardness. Clicking a chip applies its decal and rebuilds the row so the highlight
 * moves.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Text stamp tool: a chip bar of the saved text stamps plus a button that
/// opens the text stamp window. Picking a chip applies that stamp.
/// </summary>
public class TextDecalToolController : MonoBehaviour
{
    public TextDecalManager manager;
    public TextDecalWindowController window;
    public StampManager stampManager;
    public PaintEngine paintEngine;
    public UIThemeController theme;

    /// <summary>
    /// Labels longer than this are cut to this many characters plus "...". For example, "Signature"
    /// (9 characters) becomes "Signatu..." at 7, while the tooltip keeps the full label.
    /// </summary>
    public int maxChipChars = 7;

    private UIDocument uiDoc;
    private VisualElement barRoot;
    private VisualElement stampsRow;
    private Button plusBtn;
    private bool active;
    /// <summary>
    /// Brush hardness captured when the tool turns on and put back when it turns off. The 0.9
    /// default is what gets restored if no paint engine was set when the tool turned on.
    /// </summary>
    private float savedHardness = 0.9f;

    public void Initialize(UIDocument doc)
    {
        if (doc == null) return;
        uiDoc = doc;

        if (manager != null)
        {
            // Keeps the chips in step with the manager's list. OnDestroy removes this handler
            // again.
            manager.OnChanged += OnManagerChanged;
        }

        EnsureBar();
        // The bar stays hidden until SetActive(true) shows it.
        ShowBar(false);
        RefreshBar();
    }

    private void OnDestroy()
    {
        if (manager != null) manager.OnChanged -= OnManagerChanged;
    }

    private void OnManagerChanged() { RefreshBar(); }

    public void SetActive(bool on)
    {
        if (on)
        {
            // Hardness is saved only on the off-to-on change, so a repeat call while already
            // active does not overwrite the value saved from before the tool was on.
            if (!active)
            {
                active = true;
                if (paintEngine != null) savedHardness = paintEngine.brushHardness;
                if (EnsureBar())
                {
                    ShowBar(true);
                }
            }
            // Runs on every SetActive(true), even when already active, so the highlight and the
            // applied decal follow the manager's current index.
            RefreshBar();
            if (manager != null && manager.HasAny) manager.ApplyCurrent();
            return;
        }

        // Turning off an inactive tool does nothing, so the hardness is never restored twice.
        if (!active) return;
        active = false;
        ShowBar(false);
        if (window != null) window.Close();

        if (stampManager != null)
        {
            stampManager.ClearStamp();
            stampManager.SetStampMode(false);
        }

        if (paintEngine != null) paintEngine.SetBrushHardness(savedHardness);
    }

    public void RefreshBar()
    {
        if (stampsRow == null) return;
        // The row is rebuilt from scratch each time, so no stale chips remain after decals are
        // removed or renamed.
        stampsRow.Clear();
        if (manager == null) return;

        for (int i = 0; i < manager.decals.Count; i++)
        {
            // Each chip needs its own copy of the index, because the lambdas would otherwise share
            // the loop variable and all see its final value.
            int idx = i;
            TextDecalManager.TextDecal d = manager.decals[i];
            string label = d != null ? d.label : "(empty)";
            Button chip = new Button(() =>
            {
                // The row is rebuilt only when Apply reports success, so the accent moves to the
                // newly chosen chip.
                if (manager.Apply(idx)) RefreshBar();
            });
            chip.text = Truncate(label);
            chip.tooltip = label;
            // The current chip is highlighted only while the tool is active.
            StyleChip(chip, active && i == manager.currentIndex);
            stampsRow.Add(chip);
        }
    }

    private void OpenWindow()
    {
        if (window != null) window.Open();
    }

    private void ShowBar(bool show)
    {
        if (barRoot != null) barRoot.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private string Truncate(string s)
    {
        if (string.IsNullOrEmpty(s)) return "(empty)";
        if (s.Length <= maxChipChars) return s;
        return s.Substring(0, maxChipChars) + "...";
    }

    // ---------- Bottom-bar chip row, built into the central tool settings --
    // A dark translucent pill with a tinted border, compact 24px chips,
    // accent fill for the current stamp.
    private bool EnsureBar()
    {
        // The bar is built once; later calls reuse it and report success.
        if (barRoot != null) return true;
        // Returns false before Initialize has run or when the document has no root yet, so
        // SetActive cannot show the bar in that case.
        if (uiDoc == null || uiDoc.rootVisualElement == null) return false;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        VisualElement root = uiDoc.rootVisualElement;
        // The bar goes into the central tool settings when that element exists. Otherwise it falls
        // back to the viewport overlay, then the "app" element, then the root.
        VisualElement host = root.Q("central-tool-settings");
        if (host == null)
        {
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        barRoot = new VisualElement();
        barRoot.name = "text-decal-options";
        // The outer row ignores picking, so its empty area around the pill does not block clicks
        // on the view beneath. The pill and its buttons still take clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        VisualElement wrap = new VisualElement();
        wrap.style.flexDirection = FlexDirection.Row;
        wrap.style.alignItems = Align.Center;
        wrap.style.paddingLeft = 8f;
        wrap.style.paddingRight = 8f;
        wrap.style.paddingTop = 5f;
        wrap.style.paddingBottom = 5f;
        wrap.style.height = 48f;
        wrap.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        wrap.style.borderTopLeftRadius = 10f;
        wrap.style.borderTopRightRadius = 10f;
        wrap.style.borderBottomLeftRadius = 10f;
        wrap.style.borderBottomRightRadius = 10f;
        Color pillBorder = new Color(1f, 1f, 1f, 0.14f);
        wrap.style.borderTopWidth = 1f;
        wrap.style.borderBottomWidth = 1f;
        wrap.style.borderLeftWidth = 1f;
        wrap.style.borderRightWidth = 1f;
        wrap.style.borderTopColor = pillBorder;
        wrap.style.borderBottomColor = pillBorder;
        wrap.style.borderLeftColor = pillBorder;
        wrap.style.borderRightColor = pillBorder;

        stampsRow = new VisualElement();
        stampsRow.style.flexDirection = FlexDirection.Row;
        stampsRow.style.alignItems = Align.Center;
        wrap.Add(stampsRow);

        plusBtn = new Button(OpenWindow);
        plusBtn.text = "Create Text Stamp";
        plusBtn.tooltip = "New text stamp...";
        plusBtn.style.height = 24f;
        plusBtn.style.width = StyleKeyword.Auto;
        plusBtn.style.marginLeft = 2f;
        plusBtn.style.marginRight = 0f;
        plusBtn.style.marginTop = 0f;
        plusBtn.style.marginBottom = 0f;
        plusBtn.style.paddingLeft = 10f;
        plusBtn.style.paddingRight = 10f;
        plusBtn.style.paddingTop = 0f;
        plusBtn.style.paddingBottom = 0f;
        plusBtn.style.fontSize = 12f;
        plusBtn.style.unityFontStyleAndWeight = FontStyle.Bold;
        plusBtn.style.unityTextAlign = TextAnchor.MiddleCenter;
        plusBtn.style.borderTopLeftRadius = 5f;
        plusBtn.style.borderTopRightRadius = 5f;
        plusBtn.style.borderBottomLeftRadius = 5f;
        plusBtn.style.borderBottomRightRadius = 5f;
        Color plusBg = new Color(1f, 1f, 1f, 0.08f);
        Color plusBorder = new Color(1f, 1f, 1f, 0.22f);
        plusBtn.style.backgroundColor = plusBg;
        plusBtn.style.borderTopWidth = 1f;
        plusBtn.style.borderBottomWidth = 1f;
        plusBtn.style.borderLeftWidth = 1f;
        plusBtn.style.borderRightWidth = 1f;
        plusBtn.style.borderTopColor = plusBorder;
        plusBtn.style.borderBottomColor = plusBorder;
        plusBtn.style.borderLeftColor = plusBorder;
        plusBtn.style.borderRightColor = plusBorder;
        plusBtn.style.color = new Color(0.9f, 0.9f, 0.9f, 1f);
        wrap.Add(plusBtn);

        barRoot.Add(wrap);
        host.Add(barRoot);

        // The bar starts hidden; ShowBar controls its visibility from here on.
        barRoot.style.display = DisplayStyle.None;
        return true;
    }

    private void StyleChip(Button chip, bool current)
    {
        IStyle s = chip.style;
        s.height = 24f;
        s.marginLeft = 0f;
        s.marginRight = 4f;
        s.marginTop = 0f;
        s.marginBottom = 0f;
        s.paddingLeft = 9f;
        s.paddingRight = 9f;
        s.paddingTop = 0f;
        s.paddingBottom = 0f;
        s.fontSize = 12f;
        s.unityTextAlign = TextAnchor.MiddleCenter;
        s.borderTopLeftRadius = 5f;
        s.borderTopRightRadius = 5f;
        s.borderBottomLeftRadius = 5f;
        s.borderBottomRightRadius = 5f;
        s.borderTopWidth = 1f;
        s.borderBottomWidth = 1f;
        s.borderLeftWidth = 1f;
        s.borderRightWidth = 1f;

        // Without a theme controller, even the current chip gets the neutral colours below, so no
        // highlight shows.
        if (current && theme != null)
        {
            theme.SetAccentFill(chip, true);
            return;
        }

        Color bg = new Color(1f, 1f, 1f, 0.06f);
        Color bd = new Color(1f, 1f, 1f, 0.18f);
        s.backgroundColor = bg;
        s.borderTopColor = bd;
        s.borderBottomColor = bd;
        s.borderLeftColor = bd;
        s.borderRightColor = bd;
        s.color = new Color(0.88f, 0.88f, 0.88f, 1f);
    }
}
