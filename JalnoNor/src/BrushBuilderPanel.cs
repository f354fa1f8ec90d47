using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Brush Builder's controls around its canvas: draw on the pad (Ctrl or right button erases),
/// pen size, hardness and flow, Height mode, Clear and Save to Library. Every finished stroke
/// becomes the live brush at once (in Height mode the live texture of the Bump tool's TEXTURE
/// slot); Save to Library keeps it among the stamps or textures.
/// </summary>
public class BrushBuilderPanel : MonoBehaviour
{
    public StampManager stampManager;
    public TextureLibraryManager textureLibrary;
    public StampsPanel stampsPanel;
    public TexturesPanel texturesPanel;
    public DecalSettings decalSettings;
    public StatusBarController statusBar;
    public BrushBuilderCanvas canvas;
    public int padPixels = 256;

    private VisualElement pad;
    private Texture2D live;
    private bool drawing;
    private int saved;

    public VisualElement Root { get; private set; }

    public void Initialize(UIDocument doc, BrushBuilderCanvas builderCanvas)
    {
        canvas = builderCanvas;
        if (canvas == null) canvas = gameObject.AddComponent<BrushBuilderCanvas>();
        canvas.OnStrokeFinished += ApplyLive;
        Root = new VisualElement();
        Root.name = "brush-builder-panel";
        pad = new VisualElement();
        pad.style.width = padPixels;
        pad.style.height = padPixels;
        pad.style.backgroundColor = new Color(0.2f, 0.2f, 0.22f, 1f);
        pad.style.backgroundImage = new StyleBackground(canvas.Texture);
        pad.RegisterCallback<PointerDownEvent>(evt =>
        {
            drawing = true;
            canvas.StrokeTo(ToCanvas(evt.localPosition), true, evt.ctrlKey || evt.button == 1);
        });
        pad.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (drawing) canvas.StrokeTo(ToCanvas(evt.localPosition), false, evt.ctrlKey || (evt.pressedButtons & 2) != 0);
        });
        pad.RegisterCallback<PointerUpEvent>(evt => EndStroke());
        pad.RegisterCallback<PointerLeaveEvent>(evt => EndStroke());
        Root.Add(pad);
        AddSlider("Size", 1f, 64f, canvas.penRadius, v => canvas.penRadius = v);
        AddSlider("Hardness", 0f, 1f, canvas.penHardness, v => canvas.penHardness = v);
        AddSlider("Flow", 0.01f, 1f, canvas.penFlow, v => canvas.penFlow = v);
        Toggle height = new Toggle("Height mode");
        height.tooltip = "Build a signed gray ramp for the Bump tool's TEXTURE slot instead of a brush shape.";
        height.RegisterValueChangedCallback(evt =>
        {
            canvas.SetHeightMode(evt.newValue);
            pad.style.backgroundImage = new StyleBackground(canvas.Texture);
        });
        Root.Add(height);
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        Button clear = new Button(() => canvas.Clear());
        clear.text = "Clear";
        clear.AddToClassList("tbtn");
        row.Add(clear);
        Button save = new Button(SaveToLibrary);
        save.text = "Save to Library";
        save.AddToClassList("tbtn");
        row.Add(save);
        Root.Add(row);
    }

    void AddSlider(string label, float min, float max, float value, System.Action<float> set)
    {
        Slider s = new Slider(label, min, max);
        s.SetValueWithoutNotify(value);
        s.RegisterValueChangedCallback(evt => set(evt.newValue));
        Root.Add(s);
    }

    Vector2 ToCanvas(Vector3 local)
    {
        Rect r = pad.contentRect;
        float w = r.width > 0f ? r.width : padPixels, h = r.height > 0f ? r.height : padPixels;
        return new Vector2(local.x / w * canvas.size, (1f - local.y / h) * canvas.size);
    }

    void EndStroke()
    {
        if (!drawing) return;
        drawing = false;
        canvas.EndStroke();
    }

    /// <summary>The drawing becomes the live brush (or live height texture).</summary>
    public void ApplyLive()
    {
        if (canvas == null || !canvas.HasPaint) return;
        if (live != null) Destroy(live);
        live = canvas.Snapshot(canvas.heightMode ? "Brush Builder Height" : "Brush Builder");
        if (canvas.heightMode)
        {
            if (textureLibrary != null) textureLibrary.ApplyLiveTexture(live);
        }
        else if (stampManager != null)
        {
            stampManager.ApplyExternalStamp(live, keepBrushSettings: true);
        }
    }

    public void SaveToLibrary()
    {
        if (canvas == null || !canvas.HasPaint)
        {
            Say("Draw something on the pad first.");
            return;
        }
        saved++;
        Texture2D copy = canvas.Snapshot("Built Brush " + saved);
        int index = canvas.heightMode
            ? (textureLibrary != null ? textureLibrary.AddTextureFromTexture(copy, copy.name, true) : -1)
            : (stampManager != null ? stampManager.AddImageStampFromTexture(copy, copy.name, true) : -1);
        Destroy(copy);
        Say(index >= 0 ? "Saved '" + "Built Brush " + saved + "' to the library." : "The brush could not be saved.");
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
    }

    void OnDestroy()
    {
        if (canvas != null) canvas.OnStrokeFinished -= ApplyLive;
    }
}
