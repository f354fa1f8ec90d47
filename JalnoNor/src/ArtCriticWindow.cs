/*
 * Builds the Art Critic window on first open and attaches it to the app root; later opens reuse it
 * while it is still attached to a panel. Analyze asks the controller for fresh snapshots and
 * copies its report into the label. Each view button runs a static controller filter on the
 * controller's lit snapshot and hands the result to the overlay. The controller's lit texture and
 * lastReport are the state the window and the overlay share. Closing the window also hides the
 * overlay, which destroys the view texture it holds.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Art Critic window: Analyze takes the lit and unlit snapshots and shows the report; the
/// view buttons put a value view of the lit snapshot over the viewport (grayscale, value map,
/// isolated band, value groups, contrast map, squint, edges, wider range); Off removes it.
/// </summary>
public class ArtCriticWindow : MonoBehaviour
{
    public ArtCriticController controller;
    public ArtCriticOverlay overlay;

    private UIDocument uiDocument;
    private VisualElement window;
    private Label report;
    private MinMaxSlider isolateBand;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (controller == null) controller = FindObjectOfType<ArtCriticController>(true);
        if (overlay == null) overlay = FindObjectOfType<ArtCriticOverlay>(true);
        Button dockBtn = doc != null && doc.rootVisualElement != null ? doc.rootVisualElement.Q<Button>("art-critic-btn") : null;
        if (dockBtn != null) dockBtn.clicked += Open;
    }

    public void Open()
    {
        SetOpen(true);
    }

    public void Close()
    {
        SetOpen(false);
    }

    public void SetOpen(bool value)
    {
        // When Build finds no UIDocument root it returns false, so open keeps its old value and
        // nothing is shown.
        if (value && !Build()) return;
        open = value;
        if (window != null) window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (!value && overlay != null) overlay.Hide();
        if (value && window != null) window.BringToFront();
    }

    bool Build()
    {
        // A window that has left its panel, for example because the UI was rebuilt, gets built
        // again from scratch instead of being reused.
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        window = new VisualElement();
        window.name = "art-critic-window";
        window.style.position = Position.Absolute;
        window.style.right = 20f;
        window.style.top = 80f;
        window.style.width = 320f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(Close, "Close the Art Critic"));
        Label title = WindowTitleBar.CreateTitle("Art Critic");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        VisualElement body = new VisualElement();
        body.style.paddingLeft = 8f;
        body.style.paddingRight = 8f;
        body.style.paddingBottom = 8f;
        window.Add(body);
        AddButton(body, "art-critic-analyze-btn", "Analyze The View", Analyze);
        report = new Label("Analyze the view to measure it.");
        report.style.whiteSpace = WhiteSpace.Normal;
        body.Add(report);
        AddButton(body, "art-critic-grayscale-btn", "Grayscale", () => ShowView(ArtCriticController.Grayscale));
        AddButton(body, "art-critic-falsecolor-btn", "Value Map", () => ShowView(t => ArtCriticController.ValueMap(t, 8)));
        // The band is in the controller's value scale of 0 to 1 and starts at 0.4 to 0.6; the
        // isolate button reads it when clicked, so whatever range the slider shows at that moment
        // is used.
        isolateBand = new MinMaxSlider("Band", 0.4f, 0.6f, 0f, 1f);
        body.Add(isolateBand);
        AddButton(body, "art-critic-isolate-btn", "Isolate The Band", () => ShowView(t => ArtCriticController.Isolate(t, isolateBand.value.x, isolateBand.value.y)));
        AddButton(body, "art-critic-group-btn", "Three Value Groups", () => ShowView(t => ArtCriticController.ValueGroups(t, 3)));
        AddButton(body, "art-critic-contrast-btn", "Contrast Map", () => ShowView(t => ArtCriticController.ContrastMap(t, 6)));
        AddButton(body, "art-critic-squint-btn", "Squint Test", () => ShowView(t => ArtCriticController.Squint(t, 16)));
        AddButton(body, "art-critic-edges-btn", "Edge Map", () => ShowView(ArtCriticController.EdgeMap));
        AddButton(body, "art-critic-expand-btn", "Preview A Wider Range", () => ShowView(ArtCriticController.ExpandRange));
        AddButton(body, "art-critic-off-btn", "Off", () => { if (overlay != null) overlay.Hide(); });
        // The window starts hidden; SetOpen shows it once Build returns true.
        window.style.display = DisplayStyle.None;
        (root.Q(null, "app") ?? root).Add(window);
        // The header is the drag handle, so the buttons in the body stay clickable.
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    static void AddButton(VisualElement body, string name, string text, Action click)
    {
        Button b = new Button(click);
        b.name = name;
        b.text = text;
        b.AddToClassList("tbtn");
        body.Add(b);
    }

    void Analyze()
    {
        if (controller == null) return;
        // The label changes only on success; on failure the controller's status-bar message
        // explains why.
        if (controller.Analyze()) report.text = controller.lastReport;
    }

    void ShowView(Func<Texture2D, Texture2D> view)
    {
        if (controller == null || overlay == null) return;
        // Clicking a view before any analysis runs Analyze first; if that fails, no view is shown.
        if (controller.lit == null && !controller.Analyze()) return;
        report.text = controller.lastReport;
        // The overlay takes ownership of what it receives and destroys it when it is replaced or
        // hidden. Every filter wired here returns a new texture, so controller.lit survives. A
        // view that returned its input would let the overlay destroy the snapshot.
        overlay.Show(view(controller.lit));
    }
}
