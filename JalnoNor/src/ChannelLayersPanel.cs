using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;

/// <summary>Panel below the Channels tab, under Layer Management. Shows the Layer Stack for each expanded channel,
/// with a header holding Load and a + Add Layer button.</summary>
public class ChannelLayersPanel : MonoBehaviour
{
    public ChannelLayerManager channelLayers;
    public PbrChannelsPanel    channelsPanel;
    public SubmeshSelectionController submeshSelection;
    public UIThemeController   theme;
    public StatusBarController statusBar;
    public PbrChannelExpansion expansion;
    public ChannelMapFileLoader mapFileLoader;
    public ChannelLayerAmounts amounts;

    // The channels that have layer stacks, with attaching handled here.
    private static readonly PaintChannel[] StackChannels = new[]
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
    };

    private readonly Dictionary<PaintChannel, VisualElement> listRoots = new Dictionary<PaintChannel, VisualElement>();

    public void Initialize(UIDocument doc)
    {
        // Passing true lets the lookup also find components on inactive objects, since the panels
        // may be hidden when this runs.
        if (theme == null)        theme        = FindObjectOfType<UIThemeController>(true);
        if (channelsPanel == null) channelsPanel = FindObjectOfType<PbrChannelsPanel>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (expansion == null)    expansion    = FindObjectOfType<PbrChannelExpansion>(true);
        if (mapFileLoader == null) mapFileLoader = FindObjectOfType<ChannelMapFileLoader>(true);
        if (amounts == null)       amounts       = FindObjectOfType<ChannelLayerAmounts>(true);
        // Without these two nothing can be built. listRoots then stays empty, so RebuildChannel
        // returns at once for every channel and no handlers are attached.
        if (channelsPanel == null || channelLayers == null) return;



        // Give the channels panel the same expansion state if it has none of its own, so both
        // panels agree on which channels are open.
        if (channelsPanel.expansion == null) channelsPanel.expansion = expansion;

        // One stack per submesh per channel now, so the panel rebuilds whenever any of them changes, asking which
        // submesh it shows as it does.
        listRoots.Clear();
        for (int i = 0; i < StackChannels.Length; i++)
        {
            var ch = StackChannels[i];
            var root = new VisualElement();
            root.AddToClassList("channel-layer-list");
            // Hidden until that channel's row is expanded.
            root.style.display = DisplayStyle.None;
            listRoots[ch] = root;
            var row = channelsPanel.GetRowContainer(ch);
            // If a channel has no row container, its list root is still registered and rebuilt but
            // never shown.
            if (row != null) row.Add(root);
        }

        if (expansion != null)
        {
            // Removing before adding keeps a second Initialize call from subscribing the same
            // handler twice, which would rebuild twice per event. The same pattern repeats for
            // every subscription below.
            expansion.OnExpansionChanged -= HandleExpansionChanged;
            expansion.OnExpansionChanged += HandleExpansionChanged;
        }
        if (mapFileLoader != null)
        {
            mapFileLoader.OnChannelFileLoaded -= HandleChannelFileLoaded;
            mapFileLoader.OnChannelFileLoaded += HandleChannelFileLoaded;
        }

        channelLayers.OnChannelLayersChanged -= HandleStackChanged;
        channelLayers.OnChannelLayersChanged += HandleStackChanged;
        if (submeshSelection != null)
        {
            submeshSelection.OnSelectionChanged -= HandleSubmeshChanged;
            submeshSelection.OnSelectionChanged += HandleSubmeshChanged;
        }
        channelsPanel.OnChannelSelected  -= HandleChannelSelected;
        channelsPanel.OnChannelSelected  += HandleChannelSelected;
        channelsPanel.OnAllocationChanged -= RebuildChannel;
        channelsPanel.OnAllocationChanged += RebuildChannel;

        Rebuild();
    }

    /// <summary>
    /// Unsubscribing here stops the other components from calling into this panel after it is
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (expansion != null)      expansion.OnExpansionChanged -= HandleExpansionChanged;
        if (mapFileLoader != null)  mapFileLoader.OnChannelFileLoaded -= HandleChannelFileLoaded;
        if (channelLayers != null)  channelLayers.OnChannelLayersChanged -= HandleStackChanged;
        if (submeshSelection != null) submeshSelection.OnSelectionChanged -= HandleSubmeshChanged;
        if (channelsPanel != null)
        {
            channelsPanel.OnChannelSelected  -= HandleChannelSelected;
            channelsPanel.OnAllocationChanged -= RebuildChannel;
        }
    }

    private void HandleChannelSelected(PaintChannel ch)
    {
        // Selecting a channel changes which layer is highlighted as active.
        Rebuild();
    }

    private void HandleSubmeshChanged(int index)
    {
        // Each part carries its own stacks now, so switching parts means looking at different ones.
        Rebuild();
    }

    /// <summary>
    /// Stack changes arrive for every submesh. Events for a part not on screen, or for a collapsed
    /// channel, would otherwise rebuild rows nobody sees.
    /// </summary>
    private void HandleStackChanged(int positional, PaintChannel ch)
    {
        // Only this part's own stack, and only when its channel is open.
        if (positional != CurrentSubmesh()) return;
        if (expansion != null && !expansion.IsExpanded(ch)) return;
        RebuildChannel(ch);
    }

    private void HandleExpansionChanged() => Rebuild();

    private void HandleChannelFileLoaded(PaintChannel ch)
    {
        // Loading a map into a channel opens it, so the layer it just became is visible rather than
        // hidden in a collapsed channel.
        if (expansion != null) expansion.Expand(ch);
        RebuildChannel(ch);
        if (channelsPanel != null) channelsPanel.RefreshAllocation();
    }

    /// <summary>
    /// Without a selection controller, submesh 0 is always the one shown.
    /// </summary>
    private int CurrentSubmesh() => submeshSelection != null ? submeshSelection.SelectedIndex : 0;

    public void Rebuild()
    {
        for (int i = 0; i < StackChannels.Length; i++) RebuildChannel(StackChannels[i]);
    }

    public void RebuildChannel(PaintChannel channel)
    {
        if (channelLayers == null || !listRoots.TryGetValue(channel, out var listRoot)) return;

        // Cleared before the visibility check so a collapsed channel holds no stale rows or click
        // handlers bound to old indices.
        listRoot.Clear();

        // The layer list belongs under the expanded channel and nowhere else.
        if (expansion != null && !expansion.IsExpanded(channel))
        {
            listRoot.style.display = DisplayStyle.None;
            return;
        }
        listRoot.style.display = DisplayStyle.Flex;

        int sm = CurrentSubmesh();
        // A part may have no stack for a channel yet. The header is still shown so a map can be
        // loaded into it.
        bool hasStack = channelLayers.HasStack(sm, channel);

        listRoot.Add(BuildHeader(sm, channel, hasStack));

        if (!hasStack)
        {
            var empty = new Label("No " + ChannelLayerManager.DisplayName(channel) +
                " on this part yet. Apply a material or bake into this channel and its layers appear here.");
            empty.AddToClassList("channel-layer-empty");
            listRoot.Add(empty);
            return;
        }

        int count = channelLayers.GetLayerCount(sm, channel);
        int activeIdx = channelLayers.GetActiveLayerIndex(sm, channel);
        // A row is highlighted only when its channel is also the panel's active channel, so at
        // most one row across all channels looks active.
        bool isActiveChannel = channelsPanel != null && channelsPanel.activeChannel == channel;

        // Top of the stack first.
        for (int idx = count - 1; idx >= 0; idx--)
            listRoot.Add(BuildRow(sm, channel, idx, isActiveChannel && idx == activeIdx));
    }

    /// <summary>One header per channel: its title, then Load and + Add Layer.</summary>
    private VisualElement BuildHeader(int submesh, PaintChannel shownChannel, bool hasStack)
    {
        var header = new VisualElement();
        header.AddToClassList("layer-actions-header");

        var title = new Label(ChannelLayerManager.DisplayName(shownChannel) + " layers");
        title.AddToClassList("channel-layer-title");
        header.Add(title);

        // Load into this channel. It works whether or not the channel has anything in it yet, since a fresh
        // model's channels are empty and that's exactly when you want to bring a map in.
        if (mapFileLoader != null)
        {
            var loadBtn = new Button();
            loadBtn.text = "Load...";
            loadBtn.AddToClassList("layer-menu-btn");
            loadBtn.tooltip = hasStack
                ? "Load an image file as a new " + ChannelLayerManager.DisplayName(shownChannel) +
                  " layer on top of this stack. The map this channel arrived with stays where it is."
                : "Load an image file into the " + ChannelLayerManager.DisplayName(shownChannel) +
                  " channel, which has nothing in it yet.";
            loadBtn.clicked += () => mapFileLoader.ChooseAndLoad(shownChannel);
            header.Add(loadBtn);
        }

        // Without a stack there is nothing to add above, so only Load is offered.
        if (!hasStack) return header;

        // Add a fresh, empty layer above the active one, the + button at the far right.
        var addBtn = new Button();
        addBtn.text = "+";
        addBtn.AddToClassList("layer-menu-btn");
        addBtn.tooltip = "Add an empty " + ChannelLayerManager.DisplayName(shownChannel) + " layer above the active one";
        addBtn.clicked += () =>
        {
            // A negative index means no layer was added, and no status message is shown then.
            if (channelLayers.AddLayer(submesh, shownChannel) >= 0 && statusBar != null)
                statusBar.SetStatus("Added a " + ChannelLayerManager.DisplayName(shownChannel) + " layer.");
        };
        header.Add(addBtn);

        return header;
    }

    private VisualElement BuildRow(int submesh, PaintChannel shownChannel, int index, bool isActive)
    {
        var row = new VisualElement();
        row.AddToClassList("layer-row");
        if (isActive)
        {
            row.AddToClassList("layer-row-active");
            if (theme != null) theme.SetAccentBorder(row, true);
        }

        // Top part of the card: visibility, name, and the layer menu.
        var top = new VisualElement();
        top.AddToClassList("layer-row-main");
        row.Add(top);

        // Visibility toggle on the left.
        bool visible = channelLayers.IsLayerVisible(submesh, shownChannel, index);
        var visBtn = new Button();
        SetButtonIcon(visBtn, visible ? "eye" : "eye-slash");
        visBtn.AddToClassList("layer-vis-btn");
        if (!visible) visBtn.AddToClassList("layer-vis-off");
        visBtn.tooltip = visible ? "Hide this layer" : "Show this layer";
        visBtn.clicked += () => channelLayers.ToggleVisibility(submesh, shownChannel, index);
        top.Add(visBtn);

        var nameLabel = new Label(channelLayers.GetLayerName(submesh, shownChannel, index));
        nameLabel.AddToClassList("layer-name");
        // Each row's handlers capture the index as it was at build time, so rows are rebuilt after
        // a change rather than patched.
        nameLabel.RegisterCallback<ClickEvent>(evt => channelLayers.SetActiveLayer(submesh, shownChannel, index));
        top.Add(nameLabel);

        // The map this channel arrived with is marked, and its delete button's tooltip gives the reason when it
        // can't be removed.
        bool imported = channelLayers.IsImportedBaseLayer(submesh, shownChannel, index);
        if (imported)
        {
            var importedTag = new Label("Imported");
            importedTag.AddToClassList("pbr-channel-empty");
            importedTag.AddToClassList("pbr-channel-tag-present");
            importedTag.tooltip = "The map this channel arrived with. Rename this layer if you really mean to delete it.";
            // Lets clicks on the tag fall through to the row beneath it.
            importedTag.pickingMode = PickingMode.Ignore;
            top.Add(importedTag);
        }

        var upBtn = new Button();
        upBtn.text = "^";
        upBtn.AddToClassList("layer-menu-btn");
        upBtn.tooltip = "Move up";
        // Up is disabled on the topmost layer (index count-1) and down on the bottom one (index
        // 0).
        upBtn.SetEnabled(index < channelLayers.GetLayerCount(submesh, shownChannel) - 1);
        upBtn.clicked += () => channelLayers.MoveUp(submesh, shownChannel, index);
        top.Add(upBtn);

        var downBtn = new Button();
        downBtn.text = "v";
        downBtn.AddToClassList("layer-menu-btn");
        downBtn.tooltip = "Move down";
        downBtn.SetEnabled(index > 0);
        downBtn.clicked += () => channelLayers.MoveDown(submesh, shownChannel, index);
        top.Add(downBtn);

        var delBtn = new Button();
        delBtn.text = "-";
        delBtn.AddToClassList("layer-menu-btn");
        bool canDelete = channelLayers.CanRemoveLayer(submesh, shownChannel, index);
        delBtn.SetEnabled(canDelete);
        // The tooltip tells the two refusal reasons apart: a protected imported base layer, or
        // otherwise the last layer left.
        delBtn.tooltip = canDelete
            ? "Delete this layer"
            : channelLayers.IsImportedBaseLayer(submesh, shownChannel, index)
                ? "This is the map the channel arrived with. Rename the layer first if you really mean to delete it."
                : "The last layer in a channel cannot be deleted";
        delBtn.clicked += () => channelLayers.RemoveLayer(submesh, shownChannel, index);
        top.Add(delBtn);

        // Fades only this layer.
        var opacityRow = new VisualElement();
        opacityRow.AddToClassList("layer-opacity-row");
        row.Add(opacityRow);

        var opacityLabel = new Label("Layer opacity");
        opacityLabel.style.fontSize = 10;
        opacityLabel.style.marginRight = 6;
        opacityRow.Add(opacityLabel);

        // Looked up again here because Initialize may have run before a ChannelLayerAmounts
        // existed.
        if (amounts == null) amounts = FindObjectOfType<ChannelLayerAmounts>(true);
        float opacity = amounts != null ? amounts.GetAmount(submesh, shownChannel, index) : channelLayers.GetLayerOpacity(submesh, shownChannel, index);

        var opacitySlider = new Slider(0f, 1f)
        {
            tooltip = "How much this layer contributes. At 0%, the layers or base material underneath show through. A layer that belongs to a color layer also fades with that layer."
        };
        opacitySlider.AddToClassList("layer-opacity-slider");
        // Setting the value without notify keeps the initial display from writing the same opacity
        // back through the change callback.
        opacitySlider.SetValueWithoutNotify(opacity);
        opacityRow.Add(opacitySlider);

        var opacityValue = new Label(FormatPercent(opacity));
        opacityValue.AddToClassList("layer-opacity-value");
        opacityRow.Add(opacityValue);

        // The layer's own opacity lives in ChannelLayerAmounts when there is one, and on the layer otherwise.
        opacitySlider.RegisterValueChangedCallback(evt =>
        {
            if (amounts != null) amounts.SetAmount(submesh, shownChannel, index, evt.newValue);
            else                 channelLayers.SetLayerOpacity(submesh, shownChannel, index, evt.newValue);
            opacityValue.text = FormatPercent(evt.newValue);
        });

        // The slider's capture swallows the release outside its own thumb, so losing capture ends the drag too.
        opacitySlider.RegisterCallback<PointerDownEvent>(_ => channelLayers.BeginOpacityDrag(), TrickleDown.TrickleDown);
        opacitySlider.RegisterCallback<PointerUpEvent>(_ => channelLayers.EndOpacityDrag());
        // A release outside the thumb may arrive only as a capture loss, so either event ends the
        // drag.
        opacitySlider.RegisterCallback<PointerCaptureOutEvent>(_ => channelLayers.EndOpacityDrag());

        return row;
    }

    /// <summary>
    /// The value is clamped to 0..1 and then rounded, so 0.456 shows as "46%" and 1.2 shows as
    /// "100%".
    /// </summary>
    private static string FormatPercent(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 100f) + "%";

    /// <summary>Puts the named icon from Resources/Icons on a button as a glyph, falling back to a text character
    /// when the icon can't be found.</summary>
    private static void SetButtonIcon(Button btn, string iconName)
    {
        // Clears both the text and any earlier glyph so repeated calls on the same button don't
        // stack icons.
        btn.text = "";
        btn.Clear();
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        // The glyph ignores picking so clicks land on the button itself.
        glyph.pickingMode = PickingMode.Ignore;
        var tex = Resources.Load<Texture2D>("Icons/" + iconName);
        if (tex != null) glyph.style.backgroundImage = new StyleBackground(tex);
        else btn.text = iconName == "eye" ? "o" : "-";
        btn.Add(glyph);
    }
}
