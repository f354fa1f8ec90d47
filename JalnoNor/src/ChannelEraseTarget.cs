using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Sends the eraser to the PBR channel picked in the channels panel: while a channel other than
/// colour is selected, erasing paints that channel back to its neutral value instead of erasing
/// colour.
/// </summary>
public class ChannelEraseTarget : MonoBehaviour
{
    public PbrChannelsPanel channelsPanel;
    public bool redirectEnabled = true;

    public PaintChannel SelectedChannel { get; private set; }

    void OnEnable()
    {
        if (channelsPanel == null) channelsPanel = FindObjectOfType<PbrChannelsPanel>(true);
        if (channelsPanel != null) channelsPanel.OnChannelSelected += HandleChannelSelected;
    }

    void OnDisable()
    {
        if (channelsPanel != null) channelsPanel.OnChannelSelected -= HandleChannelSelected;
    }

    void HandleChannelSelected(PaintChannel ch)
    {
        SelectedChannel = ch;
    }

    public void Select(PaintChannel ch)
    {
        SelectedChannel = ch;
    }

    public bool ShouldRedirectErase()
    {
        return redirectEnabled && SelectedChannel != PaintChannel.Albedo;
    }

    /// <summary>The colour that means "nothing painted" in a channel.</summary>
    public Color EraseColorFor(PaintChannel ch)
    {
        return PaintEngine.GetChannelNeutralColor(ch);
    }
}
