/*
 * Builds the option bar for the Quick Texture tool on top of StatusChipOptionBar, which supplies
 * the chip bar, the decal settings and the paint engine used here. BuildContent adds four toggles,
 * each writing one switch on the QuickTextureController, and a Tile Size chip that edits the
 * shared decal settings and stores the value as a preference. SyncControls copies the controller's
 * switches back into the toggles without firing their callbacks, and StatusText picks a single
 * line by priority: an active capture first, then the last refusal, then whether a model is
 * loaded, then the capture count. QuickTextureIcon supplies the tool's icon from Resources, or
 * else a drawn one that is kept after the first call.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Quick Texture tool's bar, shown while that tool is selected: Tile, Detail Only, Match
/// Scale and Flat Light switches on the QuickTextureController, the brush's Tile Size, and a line
/// with the last capture or why it was refused.
/// </summary>
public class QuickTextureOptionBar : StatusChipOptionBar
{
    public QuickTextureController quickTexture;

    private Toggle tileToggle, detailToggle, matchToggle, flatToggle;
    private static Texture2D iconFallback;

    /// <summary>
    /// The base bar uses this to know which tool shows the bar; BarName names its element.
    /// </summary>
    protected override string ToolName { get { return ToolsPanel.ToolQuickTexture; } }
    protected override string BarName { get { return "quick-texture-options"; } }

    protected override void BuildContent(VisualElement panel)
    {
        // Each toggle's callback does nothing while quickTexture is unset, so the bar can be built
        // before the controller is assigned.
        tileToggle = AddToggle(panel, "Tile", "Make the captured patch tile seamlessly before it becomes the brush texture.",
            v => { if (quickTexture != null) quickTexture.SetAutoTile(v); });
        detailToggle = AddToggle(panel, "Detail Only", "Keep only the fine detail of the patch (its broad shading is taken out).",
            v => { if (quickTexture != null) quickTexture.SetDetailOnly(v); });
        matchToggle = AddToggle(panel, "Match Scale", "Set the brush's Tile Size to the world size of the captured patch, so it paints back at the size it was taken.",
            v => { if (quickTexture != null) quickTexture.SetMatchScale(v); });
        // Flat Light sets the field directly, while the other three go through the controller's
        // setters.
        flatToggle = AddToggle(panel, "Flat Light", "Take the lighting out of the capture.",
            v => { if (quickTexture != null) quickTexture.flattenLighting = v; });

        // The chip width is set before BuildChip so the Tile Size chip is made at 140 px.
        chipBar.chipWidth = 140f;
        VisualElement tileChip = chipBar.BuildChip("Tile Size", 0.01f, 2f,
            () => decalSettings != null ? decalSettings.tileSize : 0.25f,
            v =>
            {
                if (decalSettings == null) return;
                // Values are held at or above 0.0001 so a tile size never reaches zero, and the
                // clamped value is what gets saved as the preference.
                decalSettings.tileSize = Mathf.Max(0.0001f, v);
                UserPreferences.SaveBrushTileSize(decalSettings.tileSize);
            },
            v => v.ToString("0.00"),
            "How large one repeat of the captured texture is on the model.");
        tileChip.style.marginLeft = 8f;
        panel.Add(tileChip);
    }

    private Toggle AddToggle(VisualElement panel, string label, string tip, System.Action<bool> onChange)
    {
        Toggle t = new Toggle(label) { tooltip = tip };
        t.style.marginLeft = 8f;
        // Only user changes reach onChange; SyncControls sets values without notifying, so syncing
        // never writes back into the controller.
        t.RegisterValueChangedCallback(e => onChange(e.newValue));
        panel.Add(t);
        return t;
    }

    protected override void SyncControls()
    {
        if (quickTexture == null) return;
        if (tileToggle != null) tileToggle.SetValueWithoutNotify(quickTexture.autoTile);
        if (detailToggle != null) detailToggle.SetValueWithoutNotify(quickTexture.detailOnly);
        if (matchToggle != null) matchToggle.SetValueWithoutNotify(quickTexture.matchScale);
        if (flatToggle != null) flatToggle.SetValueWithoutNotify(quickTexture.flattenLighting);
    }

    protected override string StatusText()
    {
        if (quickTexture == null) return "";
        // The lines are checked in order. While capturing, "Capturing..." wins even over a stored
        // refusal, and a refusal wins over the model and count lines.
        if (quickTexture.capturing) return "Capturing...";
        if (!string.IsNullOrEmpty(quickTexture.lastRefusal)) return quickTexture.lastRefusal;
        if (paintEngine == null || paintEngine.GetSubmeshCount() == 0) return "Load a model to capture from";
        if (quickTexture.capturesTaken == 0) return "Click the model to capture a patch";
        // For example, after three captures the line reads "3 captured".
        return quickTexture.capturesTaken + " captured";
    }

    /// <summary>The Quick Texture tool icon: a saved one from Resources, else a frame with a grid patch inside, drawn once.</summary>
    public static Texture2D QuickTextureIcon()
    {
        // Resources are tried on every call, so a saved icon always wins over the drawn fallback.
        Texture2D loaded = Resources.Load<Texture2D>("Icons/quicktexture");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        // The fallback is a 64 by 64 buffer; the frame's corners are at 8 and 56 on both axes.
        Color32[] px = new Color32[64 * 64];
        float[] fx = { 8f, 56f, 56f, 8f, 8f };
        float[] fy = { 8f, 8f, 56f, 56f, 8f };
        SculptIconPainter.Poly(px, fx, fy, 1.4f);
        // The lines run at t = 20, 32 and 44, each spanning 20 to 44, which gives a 2 by 2 grid
        // inside the frame.
        for (float t = 20f; t < 56f; t += 12f)
        {
            SculptIconPainter.Line(px, t, 20f, t, 44f, 1.1f);
            SculptIconPainter.Line(px, 20f, t, 44f, t, 1.1f);
        }
        // The finished texture is kept in a static field, so later calls return the same texture
        // without drawing it again.
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
