/*
 * Hosts the bevel-normal bake settings in a floating UI Toolkit window. Initialize stores the app
 * and baker and picks the overlay host. It also subscribes to app state changes so the Bake button
 * follows whether the app is painting. The window is built lazily on first open, then only
 * detached and reattached. Each field writes straight into the baker, so Bake runs with whatever
 * the window last set.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI for the bevel normal bake: the Mesh Tools window's Bake Bevel Normals button opens a small
/// floating window with the bevel width, sharp-edge angle, bump strength and which edges to round,
/// and its Bake button runs the BevelNormalBaker with those settings. Baking is only offered while
/// painting.
/// </summary>
public class BevelNormalBakerController : MonoBehaviour
{
    public AppManager appManager;
    public BevelNormalBaker baker;

    private VisualElement host;
    private VisualElement window;
    private Button bakeBtn;

    public bool IsOpen { get { return window != null && window.parent != null; } }

    public void Initialize(UIDocument doc, AppManager app, BevelNormalBaker bevelBaker)
    {
        appManager = app;
        baker = bevelBaker;
        // Without a usable document, the host stays null, so SetOpen never shows anything; the
        // state subscription below is skipped as well.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // The window goes onto the viewport overlay when the document has one, otherwise onto the
        // root.
        host = root.Q("viewport-overlay") ?? root;
        if (appManager != null)
        {
            appManager.OnStateChanged += HandleStateChanged;
            // Before Build, bakeBtn is null and this call changes nothing; Build sets the button
            // state itself.
            HandleStateChanged(appManager.currentState);
        }
    }

    void OnDestroy()
    {
        if (appManager != null) appManager.OnStateChanged -= HandleStateChanged;
    }

    public void Toggle()
    {
        SetOpen(!IsOpen);
    }

    public void SetOpen(bool open)
    {
        if (open == IsOpen) return;
        // Closing only detaches the window, so its fields and their values are reused on the next
        // open. Window is non-null here because IsOpen was true.
        if (!open) { window.RemoveFromHierarchy(); return; }
        if (host == null) return;
        if (window == null) Build();
        host.Add(window);
        window.BringToFront();
    }

    /// <summary>Runs the bake with the baker's current settings; true when a submesh was baked.</summary>
    public bool Bake()
    {
        if (baker == null)
        {
            Debug.LogWarning("[BevelNormalBakerController] No baker assigned.");
            return false;
        }
        // The return value serves other callers; the window's Bake button ignores it.
        return baker.Bake();
    }

    void Build()
    {
        window = new VisualElement { name = "bevel-bake-window" };
        window.AddToClassList("floating-window");
        window.style.position = Position.Absolute;
        window.style.left = 60f;
        window.style.top = 60f;
        window.style.width = 280f;
        var title = new Label("Bevel Normal Bake");
        title.AddToClassList("floating-window-title");
        window.Add(title);
        // Without a baker, the window has only the title, a disabled Bake button and Close.
        if (baker != null)
        {
            var width = new FloatField("Bevel width") { value = baker.bevelWidth };
            // Negative widths reach the baker as zero.
            width.RegisterValueChangedCallback(e => baker.bevelWidth = Mathf.Max(0f, e.newValue));
            window.Add(width);
            var angle = new Slider("Sharp angle", 1f, 90f) { value = baker.sharpAngleThresholdDegrees };
            angle.RegisterValueChangedCallback(e => baker.sharpAngleThresholdDegrees = e.newValue);
            window.Add(angle);
            var bump = new Slider("Bump", 0f, 4f) { value = baker.bumpScale };
            bump.RegisterValueChangedCallback(e => baker.bumpScale = e.newValue);
            window.Add(bump);
            var convex = new Toggle("Round convex edges") { value = baker.roundConvexEdges };
            convex.RegisterValueChangedCallback(e => baker.roundConvexEdges = e.newValue);
            window.Add(convex);
            var concave = new Toggle("Round concave edges") { value = baker.roundConcaveEdges };
            concave.RegisterValueChangedCallback(e => baker.roundConcaveEdges = e.newValue);
            window.Add(concave);
        }
        bakeBtn = new Button(() => Bake()) { text = "Bake", tooltip = "Bake rounded-edge normals into the normal map." };
        // With no AppManager, the button is enabled whenever a baker is set.
        bakeBtn.SetEnabled(baker != null && (appManager == null || appManager.currentState == AppManager.AppState.Painting));
        window.Add(bakeBtn);
        window.Add(new Button(() => SetOpen(false)) { text = "Close" });
    }

    private void HandleStateChanged(AppManager.AppState state)
    {
        bool painting = state == AppManager.AppState.Painting;
        // The button also needs a baker, so it stays disabled without one even while painting.
        if (bakeBtn != null) bakeBtn.SetEnabled(painting && baker != null);
    }
}
