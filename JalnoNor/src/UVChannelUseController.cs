using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Use button for the UV channel the toggle shows: swaps that channel with UV0 on the
/// current mesh (every submesh on it) and re-attaches the paint through the new UVs.
/// Pressing it again on the same channel swaps back.
/// </summary>
public class UVChannelUseController : MonoBehaviour
{
    /// <summary>The UV|UV0|UV1... toggle whose shown channel is the one this acts on.</summary>
    public UVChannelToggleController toggle;

    [Tooltip("Needed to subscribe to OnPaintReady.")]
    public PaintEngine paintEngine;
    public AppManager appManager;

    public bool available;
    public int targetChannel;

    private Button useBtn;
    private VisualElement appRoot;
    private bool subscribed;

    public void Initialize(VisualElement root)
    {
        if (root == null) return;
        appRoot = root;
        useBtn = root.Q<Button>("uv-channel-use-btn");
        if (useBtn != null)
        {
            // Removing first keeps a repeated Initialize from registering the click handler twice.
            useBtn.clicked -= OnUseClicked;
            useBtn.clicked += OnUseClicked;
        }

        // The flag keeps OnPaintReady to one subscription however often Initialize runs.
        if (!subscribed && paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            subscribed = true;
        }
        Refresh();
    }

    void OnDestroy()
    {
        if (subscribed && paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
        subscribed = false;
    }

    void HandlePaintReady()
    {
        if (toggle != null) toggle.Refresh();
        Refresh();
    }

    /// <summary>
    /// Usable when the channel the toggle shows is a real channel stored on the
    /// current mesh. UV0 on its own, or no channel at all, leaves the button hidden.
    /// </summary>
    public void Refresh()
    {
        available     = false;
        // With no toggle the target is 0, which always leaves the button unavailable.
        targetChannel = toggle != null ? toggle.shownChannel : 0;

        // Without the button there is nothing to show, so available stays false.
        if (useBtn == null) return;

        Renderer r  = CurrentRenderer();
        Mesh     m  = r != null ? UVChannelSwapper.MeshOn(r.transform) : null;
        available   = targetChannel > 0
                      && m != null && MeshUVChannelSwap.HasChannel(m, targetChannel)
                      && appManager != null && appManager.uvChannelSwapper != null;

        useBtn.style.display = available ? DisplayStyle.Flex : DisplayStyle.None;
        if (!available) return;

        useBtn.text = "Use UV" + targetChannel;

        // An odd swap count means UV0 is currently swapped; an even count, including 0, means it
        // matches the file again.
        int swapCount = appManager.uvChannelSwapper.SwapCountFor(r);
        useBtn.tooltip = "Paint and display this mesh through the UVs shown here.\n"
                         + "Swaps UV" + targetChannel + " into UV0 on mesh '" + m.name + "'"
                         + " (every submesh on it).\n"
                         + "The old UV0 moves to UV" + targetChannel + ", so pressing this "
                         + "again on UV" + targetChannel + " swaps back."
                         + (swapCount % 2 == 1 ? "\n\nThis mesh's UV0 is currently swapped from the file's original." : "");
    }

    /// <summary>The message from the last swap attempt.</summary>
    public string lastMessage = "";

    /// <summary>Swaps the given channel into UV0 and re-attaches the paint layers.</summary>
    public void DoSwap(int channel)
    {
        Renderer r = CurrentRenderer();
        if (r == null || appManager == null || appManager.uvChannelSwapper == null) return;

        // The swap puts the channel you were looking at into UV0, so the toggle drops back to it.
        if (toggle != null) toggle.SetChannel(0);

        bool ok = appManager.uvChannelSwapper.SwapAndReattach(r, channel);
        // Copied even on success so callers can read the swapper's message either way.
        lastMessage = appManager.uvChannelSwapper.lastMessage;
        // Refreshing afterwards updates the label and tooltip for the new swap state.
        Refresh();
        if (!ok) Debug.LogWarning("[UVChannelUse] " + lastMessage);
    }

    /// <summary>
    /// The painted object being shown, or null.
    /// </summary>
    public Renderer CurrentRenderer()
    {
        if (toggle == null) return null;
        var pm = toggle.CurrentPaintManager();
        if (pm == null || pm.ObjectForPainting == null) return null;
        return pm.ObjectForPainting.GetComponent<Renderer>();
    }

    /// <summary>
    /// Asks before swapping when the mesh has paint on it, because the swap rebuilds the
    /// paint from the model's own textures through the new UVs and so drops any layer
    /// painted since the import. With nothing to lose it swaps straight away.
    /// </summary>
    public void OnUseClicked()
    {
        // Refreshing re-checks the mesh and channel at click time, since they may have changed
        // since the button was last drawn.
        Refresh();
        if (!available) return;

        // Captured now so the dialog callback swaps the channel that was confirmed, even if the
        // toggle moves meanwhile.
        int chan = targetChannel;
        bool painted = paintEngine != null && paintEngine.HasUnsavedPaintEdits();

        // A project that has been saved counts as painted too.
        if (!painted && appManager != null && appManager.projectManager != null
            && !string.IsNullOrEmpty(appManager.projectManager.currentProjectFilePath))
            painted = true;
        // Nothing painted and no saved project means nothing to lose, so it skips the dialog.
        if (!painted)
        {
            DoSwap(chan);
            return;
        }

        DestructiveConfirmDialog.Show(appRoot,
            "Paint this mesh\nthrough UV" + chan + "?",
            "Paint is rebuilt from the model's own textures through the new UVs, "
                + "so layers painted since import are dropped. The swap itself can be "
                + "reversed with the same button.",
            "Use UV" + chan, () => DoSwap(chan));
    }
}
