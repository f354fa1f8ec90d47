/*
 * Runs the Focus flyout strip, whose four buttons each toggle one focus tool. A click disarms all
 * the tools before arming one, so the buttons never leave two armed at once. Initialize finds the
 * buttons by name, replaces their text with icon glyphs, wires the clicks and hides the bar.
 * SetActive shows the bar and arms the Camera tool, or hides it, disarms everything and hides the
 * face tool's reset. Update copies each tool's armed flag onto its button's CSS class on every
 * frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

// The flyout beside the Focus button. Ways to point the camera at the model -
// Camera (pick a face), Layers (pick a submesh), Bottom and Three Points (pick
// three points) - each on its own button that toggles its tool.
public class FocusToolbarController : MonoBehaviour
{
    public FaceToolController faceTool;
    public FocusMeshToolController focusMeshTool;
    public PickBottomToolController pickBottomTool;
    public FocusPlaneToolController focusPlaneTool;
    public PaintInputBlocker paintInputBlocker;

    VisualElement bar;
    Button cameraBtn, layersBtn, bottomBtn, planeBtn;

    const string ActiveClass = "focus-fly-btn-active";
    public bool flyoutActive;

    public void Initialize(UIDocument doc)
    {
        // Without a document nothing is wired up, and since bar stays null, ShowBar does nothing.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        bar = root.Q("focus-tool-bar");
        cameraBtn = root.Q<Button>("focus-fly-camera");
        layersBtn = root.Q<Button>("focus-fly-layers");
        bottomBtn = root.Q<Button>("focus-fly-bottom");
        planeBtn = root.Q<Button>("focus-fly-plane");

        SetGlyph(cameraBtn, "camera");
        SetGlyph(layersBtn, "stack");
        SetGlyph(bottomBtn, "pickbottom");
        // The plane button uses a texture that always has a drawn fallback; the other glyphs stay
        // blank if their resource is missing.
        SetGlyphTexture(planeBtn, FocusPlaneToolController.Icon());

        if (cameraBtn != null) cameraBtn.clicked += OnCamera;
        if (layersBtn != null) layersBtn.clicked += OnLayers;
        if (bottomBtn != null) bottomBtn.clicked += OnBottom;
        if (planeBtn != null) planeBtn.clicked += OnPlane;

        // flyoutActive is still false, so the first SetActive(true) passes the guard.
        ShowBar(false);
    }

    // Called when the Focus window opens or closes. On opening, the app falls
    // back to Camera - the default.
    public void SetActive(bool on)
    {
        // The guard stops a repeated open from rearming the default tool.
        if (on == flyoutActive) return;
        flyoutActive = on;
        ShowBar(on);
        if (paintInputBlocker != null) paintInputBlocker.focusToolGroupActive = on;
        if (on) ArmDefault();
        else
        {
            DisarmAll();
            // The face tool's reset is hidden only on close.
            if (faceTool != null) faceTool.HideReset();
        }
    }

    // Camera is the window's default tool.
    public void ArmDefault()
    {
        if (faceTool == null) return;
        DisarmAll();
        faceTool.Arm();
    }

    // Each button toggles its own tool and disarms the others.
    void OnCamera()
    {
        if (faceTool == null) return;
        // The state is read before DisarmAll clears it; clicking the button of an armed tool
        // leaves no tool armed.
        bool was = faceTool.faceToolActive;
        DisarmAll();
        if (!was) faceTool.Arm();
    }

    void OnLayers()
    {
        if (focusMeshTool == null) return;
        bool was = focusMeshTool.focusToolActive;
        DisarmAll();
        if (!was) focusMeshTool.Arm();
    }

    void OnBottom()
    {
        if (pickBottomTool == null) return;
        bool was = pickBottomTool.pickBottomActive;
        DisarmAll();
        if (!was) pickBottomTool.Arm();
    }

    void OnPlane()
    {
        if (focusPlaneTool == null) return;
        bool was = focusPlaneTool.focusPlaneActive;
        DisarmAll();
        if (!was) focusPlaneTool.Arm();
    }

    void DisarmAll()
    {
        // Only armed tools are disarmed, so side effects such as the mesh tool's cursor reset run
        // only when needed.
        if (faceTool != null && faceTool.faceToolActive) faceTool.Disarm();
        if (focusMeshTool != null && focusMeshTool.focusToolActive) focusMeshTool.Disarm();
        if (pickBottomTool != null && pickBottomTool.pickBottomActive) pickBottomTool.Disarm();
        if (focusPlaneTool != null && focusPlaneTool.focusPlaneActive) focusPlaneTool.Disarm();
    }

    void Update()
    {
        // A tool reports itself back. A tool can disarm itself, and the strip
        // has to follow that.
        Reflect(cameraBtn, faceTool != null && faceTool.faceToolActive);
        Reflect(layersBtn, focusMeshTool != null && focusMeshTool.focusToolActive);
        Reflect(bottomBtn, pickBottomTool != null && pickBottomTool.pickBottomActive);
        Reflect(planeBtn, focusPlaneTool != null && focusPlaneTool.focusPlaneActive);
    }

    static void Reflect(Button btn, bool armed)
    {
        if (btn == null) return;
        // The class list is touched only when it is out of step with the tool's state.
        bool shown = btn.ClassListContains(ActiveClass);
        if (armed && !shown) btn.AddToClassList(ActiveClass);
        else if (!armed && shown) btn.RemoveFromClassList(ActiveClass);
    }

    void ShowBar(bool show)
    {
        if (bar == null) return;
        bar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void SetGlyphTexture(Button btn, Texture2D tex)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // The glyph ignores picking, so clicks land on the button itself.
        glyph.pickingMode = PickingMode.Ignore;
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }

    void SetGlyph(Button btn, string iconName)
    {
        if (btn == null) return;
        btn.text = string.Empty;
        VisualElement glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        // A missing resource leaves the glyph blank, but it is still added.
        Texture2D tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        btn.Add(glyph);
    }
}
