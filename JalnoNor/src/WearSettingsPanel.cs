// The project's Wear tool option bar: which channels a wear stroke writes, and their values.
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shown while the Wear tool is active: a toggle per channel (Albedo, Metallic, Rough, Normal,
/// AO, Height), a 0..1 slider for each scalar channel, and Reset back to Reveal Metal.
/// </summary>
public class WearSettingsPanel : MonoBehaviour
{
    public WearToolController wearTool;

    UIDocument uiDocument;
    VisualElement barRoot;
    /// <summary>
    /// Keyed by channel so Sync can push the preset's state into every toggle and slider.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<PaintChannel, Toggle> toggles = new System.Collections.Generic.Dictionary<PaintChannel, Toggle>();
    readonly System.Collections.Generic.Dictionary<PaintChannel, Slider> sliders = new System.Collections.Generic.Dictionary<PaintChannel, Slider>();
    /// <summary>
    /// Visibility on the previous frame, used to run Sync only at the moment the bar appears.
    /// </summary>
    bool lastShown;

    public void Initialize(UIDocument doc, WearToolController tool)
    {
        uiDocument = doc;
        wearTool = tool;
        EnsureBar();
        // Hidden until Update sees the Wear tool active.
        if (barRoot != null) barRoot.style.display = DisplayStyle.None;
    }

    void EnsureBar()
    {
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement host = uiDocument.rootVisualElement;
        // Falls back from the tool settings area to the overlay, then the app element, then the
        // root.
        VisualElement parent = host.Q("central-tool-settings") ?? host.Q("viewport-overlay") ?? host.Q("app") ?? host;
        barRoot = new VisualElement { name = "wear-options" };
        // The full-width row ignores the pointer so its empty area does not block the viewport;
        // the rail inside still receives clicks.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        var rail = new VisualElement();
        rail.AddToClassList("photomesh-window");
        rail.style.flexDirection = FlexDirection.Row;
        rail.style.alignItems = Align.Center;
        rail.style.paddingLeft = rail.style.paddingRight = 8f;
        foreach (PaintChannel ch in WearToolController.Channels)
        {
            // The callbacks below capture this copy of the channel.
            PaintChannel c = ch;
            var t = new Toggle(ch.ToString()) { tooltip = "Wear writes the " + ch + " channel" };
            t.RegisterValueChangedCallback(e => { if (wearTool != null) wearTool.SetWrites(c, e.newValue); });
            rail.Add(t);
            toggles[ch] = t;
            // Albedo and Normal get only a toggle; the other four channels also get a value
            // slider.
            if (ch == PaintChannel.Albedo || ch == PaintChannel.Normal) continue;
            var s = new Slider(0f, 1f) { tooltip = ch + " value the wear writes" };
            s.style.width = 70f;
            s.RegisterValueChangedCallback(e => { if (wearTool != null) wearTool.SetValue(c, e.newValue); });
            rail.Add(s);
            sliders[ch] = s;
        }
        // Reset replaces the preset object, and no event reports that, so Sync repaints the
        // controls directly.
        rail.Add(new Button(() => { if (wearTool != null) { wearTool.ResetPreset(); Sync(); } }) { text = "Reset", tooltip = "Back to Reveal Metal" });
        barRoot.Add(rail);
        parent.Add(barRoot);
    }

    void Sync()
    {
        if (wearTool == null || wearTool.preset == null) return;
        // SetValueWithoutNotify keeps syncing from calling SetWrites or SetValue and saving every
        // value again.
        foreach (var kv in toggles) kv.Value.SetValueWithoutNotify(wearTool.preset.Writes(kv.Key));
        foreach (var kv in sliders) kv.Value.SetValueWithoutNotify(wearTool.preset.ValueFor(kv.Key));
    }

    void Update()
    {
        bool shown = barRoot != null && wearTool != null && wearTool.IsActive;
        // Sync runs on the frame the bar becomes visible, so it shows the preset as it was loaded
        // or changed while hidden.
        if (shown && !lastShown) Sync();
        lastShown = shown;
        // Display is set every frame from the tool's active state.
        if (barRoot != null) barRoot.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
