/*
 * Shows how many PBR channel textures the paint engine has allocated and offers a button that
 * deletes them after a confirmation dialog. Initialize finds the label and button by name, wires
 * the button, and subscribes RefreshChannelCount to three engine events, which OnDestroy
 * unsubscribes. Update also re-polls the count at most once a second while the label is visible. A
 * drop runs AskDropChannels, then the dialog, then DropChannelsNow, which drops the channels,
 * reclaims memory and refreshes.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class MemorySettingsPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SessionMemoryWiper memoryWiper;
    public UIThemeController theme;

    private VisualElement root;
    private Label channelsLabel;
    private Button dropBtn;
    private float nextPoll;

    public void Initialize(UIDocument doc, PaintEngine engine)
    {
        // A null engine keeps whatever was assigned in the inspector.
        if (engine != null) paintEngine = engine;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        root = doc != null ? doc.rootVisualElement : null;
        // Without a document root the panel stays inert, because Update returns while the label is
        // null.
        if (root == null) return;

        channelsLabel = root.Q<Label>("pbr-channels-count");
        dropBtn = root.Q<Button>("drop-pbr-channels-btn");
        if (dropBtn != null)
        {
            dropBtn.clicked += AskDropChannels;
            AccentHoverButton.Attach(dropBtn, theme);
        }
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += RefreshChannelCount;
            paintEngine.OnPaintCleared += RefreshChannelCount;
            paintEngine.OnPbrChannelsDropped += RefreshChannelCount;
        }
        RefreshChannelCount();
    }

    private void OnDestroy()
    {
        if (paintEngine == null) return;
        paintEngine.OnPaintReady -= RefreshChannelCount;
        paintEngine.OnPaintCleared -= RefreshChannelCount;
        paintEngine.OnPbrChannelsDropped -= RefreshChannelCount;
    }

    // The count is computed from live data, so poll it once a second while the panel is open.
    private void Update()
    {
        // nextPoll starts at 0, so the first Update after Initialize refreshes at once. Unscaled
        // time keeps polling even when timeScale is 0.
        if (channelsLabel == null || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 1f;
        // Skips the refresh when the label is detached, hidden or zero-width, that is, while the
        // panel is closed.
        if (channelsLabel.panel != null && channelsLabel.resolvedStyle.display != DisplayStyle.None
            && channelsLabel.worldBound.width > 0f)
        {
            RefreshChannelCount();
        }
    }

    public void RefreshChannelCount()
    {
        // A missing engine counts as zero, which also disables the drop button.
        int count = paintEngine != null ? paintEngine.AllocatedChannelCount() : 0;
        if (channelsLabel != null)
        {
            channelsLabel.text = count == 0
                ? "No PBR channels allocated. Albedo only."
                : count + " PBR channel textures allocated.";
        }
        if (dropBtn != null) dropBtn.SetEnabled(count > 0);
    }

    private void AskDropChannels()
    {
        if (paintEngine == null) return;
        int count = paintEngine.AllocatedChannelCount();
        // With nothing to drop, the refresh lets a stale label and an enabled button catch up.
        if (count == 0)
        {
            RefreshChannelCount();
            return;
        }

        DestructiveConfirmDialog.Show(
            root,
            "Drop all PBR\nchannels?",
            "Normal, Metallic, Roughness, AO and Height paint is deleted on every mesh part (" + count + " textures). Albedo is kept. This cannot be undone.",
            "Drop Channels",
            DropChannelsNow,
            null);
    }

    /// <summary>
    /// The engine drop comes first, then memory reclaim, then the refresh, so the label shows the
    /// count after the drop.
    /// </summary>
    public void DropChannelsNow()
    {
        if (paintEngine == null) return;
        paintEngine.DropPbrChannels();
        if (memoryWiper != null) memoryWiper.ReclaimMemory();
        RefreshChannelCount();
    }
}
