using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A small card that follows the pointer over the model with what HoverInfoProbe found there:
/// part, angle, distance, UV and any reason a stroke would not land. Hidden over UI, while the
/// pointer is off the model, and while <see cref="shown"/> is off.
/// </summary>
public class HoverInfoOverlay : MonoBehaviour
{
    public StatusBarController statusBar;
    public SubmeshSelectionController submeshSelection;
    public ModeController modeController;
    public HoverInfoProbe probe;

    public bool shown;
    public Vector2 offset = new Vector2(18f, 18f);

    UIDocument uiDocument;
    Label card;

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        shown = PlayerPrefs.GetInt("smp.hoverinfo.shown", 0) == 1;
        if (doc == null || doc.rootVisualElement == null || card != null) return;
        card = new Label { name = "hover-info" };
        card.pickingMode = PickingMode.Ignore;
        card.style.position = Position.Absolute;
        card.style.backgroundColor = new Color(0f, 0f, 0f, 0.72f);
        card.style.color = Color.white;
        card.style.fontSize = 11;
        card.style.paddingLeft = 6; card.style.paddingRight = 6;
        card.style.paddingTop = 4; card.style.paddingBottom = 4;
        card.style.borderTopLeftRadius = 4; card.style.borderTopRightRadius = 4;
        card.style.borderBottomLeftRadius = 4; card.style.borderBottomRightRadius = 4;
        card.style.display = DisplayStyle.None;
        doc.rootVisualElement.Add(card);
    }

    /// <summary>Turns the card on or off and remembers the choice.</summary>
    public void SetShown(bool on)
    {
        shown = on;
        PlayerPrefs.SetInt("smp.hoverinfo.shown", on ? 1 : 0);
        if (probe != null && on) probe.probing = true;
        if (!on) Hide();
        if (statusBar != null) statusBar.SetStatus(on ? "Hover info on." : "Hover info off.");
    }

    void Update()
    {
        if (card == null) return;
        if (probe == null) probe = FindObjectOfType<HoverInfoProbe>(true);
        if (!shown || probe == null || !PointerInput.HasDevice()) { Hide(); return; }
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) { Hide(); return; }
        Vector2 mouse = PointerInput.Position();
        Vector2 local = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(mouse.x, Screen.height - mouse.y));
        if (panel.Pick(local) != null || !probe.Probe(mouse)) { Hide(); return; }
        card.text = probe.Describe();
        card.style.left = local.x + offset.x;
        card.style.top = local.y + offset.y;
        card.style.display = DisplayStyle.Flex;
    }

    void Hide()
    {
        if (card != null) card.style.display = DisplayStyle.None;
    }
}
