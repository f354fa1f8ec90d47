using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Bake Region for edge wear: a floating window that bakes edge wear into the active layer with
/// its own edge angle, strength and width. The edge-wear baker covers every part that is not
/// hidden, so the window lists which parts the bake will reach; hiding a part keeps it out.
/// </summary>
public class BakeEdgeWearRegionWindow : MonoBehaviour
{
    public EdgeWearBaker edgeWearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;

    private UIDocument uiDocument;
    private VisualElement window;
    private ScrollView partList;
    private Slider angleSlider;
    private Slider strengthSlider;
    private Slider widthSlider;
    private bool open;

    public bool IsOpen { get { return open; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
    }

    public void Toggle()
    {
        SetOpen(!open);
    }

    public void SetOpen(bool value)
    {
        if (value && !Build()) return;
        open = value;
        if (window == null) return;
        window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (value)
        {
            FillParts();
            window.BringToFront();
        }
    }

    bool Build()
    {
        if (window != null && window.panel != null) return true;
        if (uiDocument == null) uiDocument = FindObjectOfType<UIDocument>();
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return false;
        VisualElement layer = root.Q(null, "app") ?? root;
        window = new VisualElement();
        window.name = "bake-edgewear-region-window";
        window.style.position = Position.Absolute;
        window.style.right = 40f;
        window.style.top = 100f;
        window.style.width = 300f;
        window.style.backgroundColor = WindowTitleBar.WindowBackground;
        VisualElement header = new VisualElement();
        WindowTitleBar.StyleHeader(header);
        header.Add(WindowTitleBar.CreateCloseButton(() => SetOpen(false), "Close"));
        Label title = WindowTitleBar.CreateTitle("Bake Edge Wear Region");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);
        window.Add(header);
        VisualElement body = new VisualElement();
        body.style.paddingLeft = 8f;
        body.style.paddingRight = 8f;
        body.style.paddingTop = 6f;
        body.style.paddingBottom = 8f;
        body.Add(new Label("The bake reaches these parts (hide a part to keep it out):"));
        partList = new ScrollView();
        partList.style.maxHeight = 220f;
        body.Add(partList);
        float angle = edgeWearBaker != null ? edgeWearBaker.minAngleDegrees : 30f;
        float strength = edgeWearBaker != null ? edgeWearBaker.strength : 0.8f;
        float width = edgeWearBaker != null ? edgeWearBaker.widthScale : 1f;
        angleSlider = new Slider("Edge angle", 1f, 90f) { value = angle };
        angleSlider.tooltip = "Only edges sharper than this many degrees wear.";
        body.Add(angleSlider);
        strengthSlider = new Slider("Strength", 0f, 1f) { value = strength };
        body.Add(strengthSlider);
        widthSlider = new Slider("Width", 0.1f, 4f) { value = width };
        body.Add(widthSlider);
        Button bake = new Button(Bake);
        bake.text = "Bake Edge Wear";
        bake.AddToClassList("tbtn");
        body.Add(bake);
        window.Add(body);
        window.style.display = DisplayStyle.None;
        layer.Add(window);
        FloatingWindowDrag.Attach(window, header);
        return true;
    }

    void FillParts()
    {
        partList.Clear();
        PaintEngine engine = edgeWearBaker != null ? edgeWearBaker.paintEngine : null;
        int count = engine != null ? engine.activePaintManagers.Count : 0;
        for (int i = 0; i < count; i++)
        {
            bool hidden = layerManager != null && layerManager.IsPositionalSubmeshHidden(i);
            partList.Add(new Label((hidden ? "(hidden) " : "") + engine.GetSubmeshDisplayName(i)));
        }
        if (count == 0) partList.Add(new Label("Load a model first."));
    }

    void Bake()
    {
        if (edgeWearBaker == null || layerManager == null || edgeWearBaker.isBaking) return;
        int index = layerManager.GetActiveLayerIndex();
        if (index < 0)
        {
            Say("Load a model before baking edge wear.");
            return;
        }
        edgeWearBaker.minAngleDegrees = angleSlider.value;
        edgeWearBaker.strength = strengthSlider.value;
        edgeWearBaker.widthScale = widthSlider.value;
        if (bakeProgress != null)
            bakeProgress.Show("Baking Edge Wear", "Finding sharp edges and wearing them. You can cancel any time.", () => edgeWearBaker.RequestCancel());
        edgeWearBaker.StartBakeEdgeWearIntoLayer(index,
            (p, detail) => { if (bakeProgress != null) bakeProgress.SetProgress(p, detail); },
            ok =>
            {
                string msg = ok ? "Edge wear baked (" + edgeWearBaker.lastEdgeCount + " edges)."
                    : edgeWearBaker.lastBakeCanceled ? "Edge wear bake canceled." : "Edge wear bake found nothing to wear.";
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                Say(msg);
            });
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
