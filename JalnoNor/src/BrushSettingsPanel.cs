using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Brush Settings section of the sidebar: tiling on/off, the tile size in world units,
/// follow-stroke and the brush orientation (Front Projection, or Poly Normal Projection: stick to
/// the surface). The controls are built in code into the section's
/// content; other tools that change these settings call the Sync/Set methods so the controls
/// and the saved preferences stay in step with the brush.
/// </summary>
public class BrushSettingsPanel : MonoBehaviour
{
    public const float MinTileSize = 0.005f;
    public const float MaxTileSize = 5f;

    public PaintEngine paintEngine;
    public DecalSettings decalSettings;
    public DecalBrushController decalBrush;
    public LayerManager layerManager;
    public StampsPanel stampsPanel;
    public UIThemeController mpCheckboxTheme;

    private VisualElement body;
    private Toggle tilingToggle;
    private Slider tileSizeSlider;
    private Label tileSizeValue;
    private Toggle followToggle;
    private SegmentedControl stickSeg;

    public void Initialize(UIDocument doc, PaintEngine engine, DecalSettings settings)
    {
        paintEngine = engine;
        decalSettings = settings;
        if (doc == null || doc.rootVisualElement == null) return;
        if (mpCheckboxTheme == null) mpCheckboxTheme = FindObjectOfType<UIThemeController>(true);
        VisualElement section = doc.rootVisualElement.Q("section-brush-settings");
        CollapsibleSection collapsible = section as CollapsibleSection;
        body = collapsible != null ? collapsible.Content : section;
        if (body == null) return;

        tilingToggle = AddToggle("Tiling", "Repeat the brush image across the whole surface instead of stamping it once.",
            v => SetTilingOn(v));
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        tileSizeSlider = new Slider("Tile size", MinTileSize, MaxTileSize);
        tileSizeSlider.tooltip = "How large one repeat of the tiled image is on the model, in world units.";
        tileSizeSlider.style.flexGrow = 1f;
        tileSizeSlider.RegisterValueChangedCallback(evt => SetTileSizeWorld(evt.newValue));
        row.Add(tileSizeSlider);
        tileSizeValue = new Label("");
        tileSizeValue.style.minWidth = 44f;
        row.Add(tileSizeValue);
        body.Add(row);
        followToggle = AddToggle("Follow stroke", "Turn the brush image along the direction of the stroke.", v =>
        {
            if (decalSettings == null) return;
            decalSettings.followStroke = v;
            UserPreferences.SaveBrushFollowStroke(v);
            if (stampsPanel != null) stampsPanel.SyncFollowStrokeFromBrush();
        });
        stickSeg = new SegmentedControl(mpCheckboxTheme);
        stickSeg.onChange = v =>
        {
            if (decalBrush == null) return;
            decalBrush.stickToSurface = v == "surface";
            UserPreferences.SaveBrushStickToSurface(decalBrush.stickToSurface);
        };
        VisualElement orientation = stickSeg.Build(new List<SegmentedControl.Option>
        {
            new SegmentedControl.Option { value = "screen", label = "Front Projection", tooltip = "The brush faces the screen: a stroke stays a smooth ribbon inside the cursor." },
            new SegmentedControl.Option { value = "surface", label = "Poly Normal Projection", tooltip = "Lay the brush flat on the surface under it, so a stroke bends around curves." },
        }, null);
        orientation.name = "stick-surface-seg";
        body.Add(orientation);
        SyncAll();
    }

    Toggle AddToggle(string label, string tip, System.Action<bool> changed)
    {
        Toggle t = new Toggle(label);
        t.tooltip = tip;
        t.RegisterValueChangedCallback(evt => changed(evt.newValue));
        body.Add(t);
        if (mpCheckboxTheme != null) CheckboxToggle.Attach(t, mpCheckboxTheme);
        return t;
    }

    public void SyncAll()
    {
        if (decalSettings != null)
        {
            if (tilingToggle != null) tilingToggle.SetValueWithoutNotify(decalSettings.tiling);
            ShowTileSize(decalSettings.tileSize);
        }
        SyncFollowStrokeFromBrush();
        SyncBrushOrientationFromBrush();
    }

    public void SetTilingOn(bool on)
    {
        if (decalSettings != null) decalSettings.tiling = on;
        UserPreferences.SaveBrushTiling(on);
        if (tilingToggle != null) tilingToggle.SetValueWithoutNotify(on);
    }

    /// <summary>Sets the tile size (clamped to the slider's range) and returns the size taken.</summary>
    public float SetTileSizeWorld(float worldSize)
    {
        float size = Mathf.Clamp(worldSize, MinTileSize, MaxTileSize);
        if (decalSettings != null) decalSettings.tileSize = size;
        UserPreferences.SaveBrushTileSize(size);
        ShowTileSize(size);
        return size;
    }

    void ShowTileSize(float size)
    {
        if (tileSizeSlider != null) tileSizeSlider.SetValueWithoutNotify(size);
        if (tileSizeValue != null) tileSizeValue.text = size.ToString("0.###");
    }

    public void SyncFollowStrokeFromBrush()
    {
        if (followToggle != null && decalSettings != null) followToggle.SetValueWithoutNotify(decalSettings.followStroke);
    }

    public void SyncBrushOrientationFromBrush()
    {
        if (stickSeg != null && decalBrush != null) stickSeg.SetValue(decalBrush.stickToSurface ? "surface" : "screen");
    }
}
