/*
 * Fills the shared status-chip option bar with the AI brush's controls. A Size chip edits the
 * decal radius and saves it as a preference, four buttons call into the brush or the sidebar
 * revealer, and a status line reports progress. The base class is told which tool and bar name
 * this is through ToolName and BarName. Tick re-enables the buttons from the brush's busy state
 * and rewrites the status line from StatusText.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The AI Brush (Nano Banana) bar, shown while that tool is selected: the capture Size, the
/// session window, Stop while a request runs, Clear Style, and a line with the brush's state.
/// Without an API key the line says so and Set Key points at the AI section of the sidebar.
/// </summary>
public class NanoBananaOptionBar : StatusChipOptionBar
{
    public NanoBananaBrushController nanoBrush;
    public FeatureRevealHighlighter revealer;

    private Button sessionBtn, stopBtn, styleBtn, keyBtn;
    private static Texture2D iconFallback;

    protected override string ToolName { get { return ToolsPanel.ToolNanoBanana; } }
    protected override string BarName { get { return "nano-banana-options"; } }

    protected override void BuildContent(VisualElement panel)
    {
        chipBar.chipWidth = 130f;
        // The chip ranges from 0.01 to 1. With no decalSettings it shows 0.25 and drops edits.
        VisualElement size = chipBar.BuildChip("Size", 0.01f, 1f,
            () => decalSettings != null ? decalSettings.radius : 0.25f,
            v =>
            {
                if (decalSettings == null) return;
                decalSettings.radius = v;
                // Every change is saved at once as the stored brush radius.
                UserPreferences.SaveBrushRadius(v);
            },
            v => v.ToString("0.00"),
            "How much of the model one shot covers: the square sent to the AI is the brush's size on screen.");
        panel.Add(size);

        sessionBtn = AddButton(panel, "Session", "Show the prompt, the captured patch and the AI's answer.",
            () => { if (nanoBrush != null && nanoBrush.sessionWindow != null) nanoBrush.sessionWindow.SetOpen(!nanoBrush.sessionWindow.IsOpen); });
        stopBtn = AddButton(panel, "Stop", "Stop the request that is running.",
            () => { if (nanoBrush != null) nanoBrush.RequestCancel(); });
        styleBtn = AddButton(panel, "Clear Style", "Forget the pinned style picture.",
            () => { if (nanoBrush != null) nanoBrush.ClearStyle(); });
        keyBtn = AddButton(panel, "Set Key", "The AI Brush needs your own API key: show where it goes.",
            () => { if (revealer != null) revealer.RevealElement("section-ai-tools"); });
    }

    private Button AddButton(VisualElement panel, string text, string tip, System.Action onClick)
    {
        Button b = new Button(onClick) { text = text, tooltip = tip };
        b.style.marginLeft = 8f;
        panel.Add(b);
        return b;
    }

    protected override void SyncControls()
    {
        bool busy = nanoBrush != null && nanoBrush.busy;
        // Set Key is hidden once a key exists and comes back if the key goes away, since this is
        // checked on every sync.
        if (keyBtn != null) keyBtn.style.display = NanoBananaKeyStore.HasApiKey() ? DisplayStyle.None : DisplayStyle.Flex;
        if (stopBtn != null) stopBtn.SetEnabled(busy);
        if (sessionBtn != null) sessionBtn.SetEnabled(nanoBrush != null && nanoBrush.sessionWindow != null);
        // Clear Style is locked while a request runs.
        if (styleBtn != null) styleBtn.SetEnabled(nanoBrush != null && !busy);
    }

    protected override void Tick()
    {
        SyncControls();
        UpdateStatus();
    }

    protected override string StatusText()
    {
        // Checks run in priority order: key, busy, model, pending shot, then painted count. For
        // example, busy with an empty phase at 12.7 seconds reads "Waiting for the AI... 12 s".
        if (nanoBrush == null) return "";
        if (!NanoBananaKeyStore.HasApiKey()) return "No API key set";
        if (nanoBrush.busy) return (string.IsNullOrEmpty(nanoBrush.phase) ? "Waiting for the AI" : nanoBrush.phase) + "... " + Mathf.FloorToInt(nanoBrush.ElapsedSeconds()) + " s";
        if (paintEngine == null || paintEngine.GetSubmeshCount() == 0) return "Load a model to paint on";
        if (nanoBrush.shot != null) return "Shot ready: paint it from the session window";
        return nanoBrush.patchesPainted > 0 ? nanoBrush.patchesPainted + " patch(es) painted" : "Click the model to take a shot";
    }

    /// <summary>The AI Brush icon: a saved one from Resources, else a brush tip with three sparkles, drawn once.</summary>
    public static Texture2D NanoBananaIcon()
    {
        Texture2D loaded = Resources.Load<Texture2D>("Icons/nanobanana");
        if (loaded != null) return loaded;
        if (iconFallback != null) return iconFallback;
        // The handle is a line from (10,10) to (36,36) with a tip disc of radius 6 at (40,40).
        // Each sparkle is a plus whose arms reach s[2] from its centre (s[0], s[1]).
        Color32[] px = new Color32[64 * 64];
        SculptIconPainter.Line(px, 10f, 10f, 36f, 36f, 3f);
        SculptIconPainter.Disc(px, 40f, 40f, 6f);
        float[][] stars = { new[] { 50f, 22f, 5f }, new[] { 22f, 50f, 4f }, new[] { 52f, 54f, 3f } };
        foreach (float[] s in stars)
        {
            SculptIconPainter.Line(px, s[0] - s[2], s[1], s[0] + s[2], s[1], 1.2f);
            SculptIconPainter.Line(px, s[0], s[1] - s[2], s[0], s[1] + s[2], 1.2f);
        }
        // The drawn icon is cached in iconFallback for later calls.
        iconFallback = SculptIconPainter.Finish(px);
        return iconFallback;
    }
}
