using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// PBR Channels section of the left sidebar: an ACCORDION. Each channel gets a row with its own
/// icon and name; clicking a row selects that channel and toggles its expansion through
/// <see cref="PbrChannelExpansion"/>.
/// Live grey-out tracks the allocated channels of whichever submesh is selected; the ACTIVE
/// channel is the one last selected.
/// Rows are built into #pbr-channel-list.
/// </summary>
public class PbrChannelsPanel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshSelectionController submeshSelection;
    public PbrChannelExpansion expansion;
    /// <summary>Loads a whole set of texture maps in one go.</summary>
    public ChannelMapSetLoader setLoader;
    public UVPreviewController uvPreview;
    public UIThemeController theme;

    /// <summary>Runs the PhotoPBR engine on the active layer and fills the PBR channels.</summary>
    public JalnoNor.PBR.PhotoMaterialController photoMaterial;
    /// <summary>Provides the active layer to extract PBR from.</summary>
    public LayerManager layerManager;
    /// <summary>Optional: receives a status message when extraction starts.</summary>
    public StatusBarController statusBar;
    /// <summary>Opens the PhotoPBR settings in place of this sidebar.</summary>
    public PhotoParamSidebarController paramSidebar;

    /// <summary>The channel the tools paint to.</summary>
    public PaintChannel activeChannel = PaintChannel.Albedo;

    /// <summary>
    /// The "Color only" toggle. Sits below the PBR rows: it applies to every channel of the
    /// part at once, so it lives with the channels instead of on a single row.
    /// </summary>
    public PlainStrokeChannels plainStroke;
    private Toggle colorOnlyToggle;
    /// <summary>Re-evaluate allocation at this interval (seconds).</summary>
    public float refreshInterval = 1.0f;

    private const string EmptyTag = "Not Found";

    private VisualElement listRoot;
    private readonly Dictionary<PaintChannel, VisualElement> channelRows =
        new Dictionary<PaintChannel, VisualElement>();
    private readonly Dictionary<PaintChannel, Label> emptyTags = new Dictionary<PaintChannel, Label>();
    // Last observed allocation per channel, used to detect allocation changes between refreshes.
    private readonly Dictionary<PaintChannel, bool> lastAllocated = new Dictionary<PaintChannel, bool>();
    /// <summary>
    /// Starts at -2, below the -1 a "no selection" index could report, so the first refresh never
    /// matches and never counts a change against an empty history.
    /// </summary>
    private int lastAllocationIndex = -2;
    /// <summary>
    /// Bumped each time a refresh sees a channel of the same submesh flip from allocated to
    /// not-allocated.
    /// </summary>
    public int channelsLost = 0;
    private VisualElement appRoot;
    private Button gearBtn;
    private readonly Dictionary<PaintChannel, VisualElement> channelContainers =
        new Dictionary<PaintChannel, VisualElement>();

    // Only the active row is signalled, by the theme's accent border.
    private static readonly PaintChannel[] ChannelOrder =
    {
        PaintChannel.Albedo, PaintChannel.Normal, PaintChannel.Metallic,
        PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height,
        PaintChannel.Emissive
    };

    /// <summary>
    /// Fires with a channel whose allocation changed since the previous refresh (allocated->gone
    /// or gone->allocated) on the same submesh, for callers that cache per-channel state.
    /// </summary>
    public event Action<PaintChannel> OnAllocationChanged;

    /// <summary>
    /// Safe to call again: rows and lookup dictionaries are cleared and rebuilt, and the selection
    /// handler is unsubscribed before subscribing so it is never attached twice. Returns early
    /// without building anything if the document or the #pbr-channel-list element is missing.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        var root = doc.rootVisualElement;
        // Resolve the palette before the first row builds.
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        listRoot = root.Q("pbr-channel-list");
        if (listRoot == null) return;
        listRoot.Clear();
        channelRows.Clear();
        channelContainers.Clear();
        emptyTags.Clear();
        foreach (var ch in ChannelOrder) listRoot.Add(BuildRow(ch));
        if (submeshSelection != null)
        {
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
            submeshSelection.OnSelectionChanged += HandleSelectionChanged;
        }
        // Interval is floored at 0.2 s so a zero or negative refreshInterval cannot schedule a
        // near-continuous poll; the default 1.0 gives 1000 ms, while 0.05 still gives 200 ms.
        long intervalMs = (long)(Mathf.Max(0.2f, refreshInterval) * 1000f);
        listRoot.schedule.Execute(RefreshAllocation).Every(intervalMs);
        // One immediate pass so grey-out is correct on the first frame instead of after the first
        // tick.
        RefreshAllocation();
        ApplySelectionStyles();
        AddHeaderButton(root);
        AddLoadSetButton(root);
        AddSectionCollapseHook(root);
        BuildColorOnlyToggle();
    }

    /// <summary>
    /// Builds the "Color only" toggle below the PBR rows and keeps it in sync with
    /// <see cref="PlainStrokeChannels.colorOnly"/>. Applies to every channel of the part - it
    /// is not per-row - hence a separate control.
    /// </summary>
    private void BuildColorOnlyToggle()
    {
        if (listRoot == null) return;
        if (plainStroke == null) return;
        // On a repeat build the old subscription is dropped first, so OnChanged drives only one
        // handler.
        if (colorOnlyToggle != null) plainStroke.OnChanged -= RefreshColorOnlyToggle;
        colorOnlyToggle = new Toggle("Color only");
        colorOnlyToggle.name = "pbr-color-only-toggle";
        colorOnlyToggle.AddToClassList("pbr-color-only-toggle");
        colorOnlyToggle.tooltip =
            "OFF (normal): a plain color stroke also lays down a flat bump, the roughness and the metal, so painting over a " +
            "material covers it completely instead of recoloring it while its bumps still show through.\n\n" +
            "ON: a stroke touches the color and nothing else, so whatever is underneath keeps its bumps and its shine. Turn it on to glaze " +
            "or tint over a material on purpose.\n\n" +
            "Either way, a channel this part does not already have is left alone - nothing is created just to write a flat value into it.";
        // Seeded before the callback is registered so it isn't seen as a user change.
        colorOnlyToggle.value = plainStroke.colorOnly;
        colorOnlyToggle.RegisterValueChangedCallback(evt =>
        {
            if (plainStroke != null) plainStroke.SetColorOnly(evt.newValue);
        });
        // Two-way: any caller that flips colorOnly elsewhere fires OnChanged and the
        // visual checkbox follows.
        plainStroke.OnChanged += RefreshColorOnlyToggle;
        // Attached after the value is seeded so the styled checkbox starts in the current state.
        CheckboxToggle.Attach(colorOnlyToggle, theme);
        listRoot.Add(colorOnlyToggle);
    }

    /// <summary>
    /// Sync the displayed checkbox state with PlainStrokeChannels.colorOnly without firing
    /// the toggle's value-changed callback (which would trigger SetColorOnly recursively).
    /// </summary>
    public void RefreshColorOnlyToggle()
    {
        if (colorOnlyToggle == null || plainStroke == null) return;
        colorOnlyToggle.SetValueWithoutNotify(plainStroke.colorOnly);
    }

    // Header button for importing a whole texture set; shown only while the section is
    // expanded.
    private void AddLoadSetButton(VisualElement root)
    {
        if (setLoader == null) return;
        var section = root.Q<CollapsibleSection>("section-pbr");
        if (section == null) return;
        var header = section.Q(null, "collapsible-header");
        if (header == null) return;

        var loadSet = new Button();
        loadSet.text = "Load PBR Set...";
        loadSet.AddToClassList("pbr-header-btn");
        loadSet.tooltip =
            "Pick the ALBEDO of a texture set. Every other map beside it with the same name - normal, roughness, metallic, AO, height - is found and loaded into its own channel.";
        loadSet.clicked += () => setLoader.ChooseAndLoadSet();
        // Stops the click from bubbling to the collapsible header, which would otherwise toggle
        // the section as well as load the set.
        loadSet.RegisterCallback<ClickEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);
        header.Add(loadSet);

        void applyCollapsed(bool collapsed)
        {
            loadSet.style.display = collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // Applied once for the current state, then on every toggle; the button is hidden while the
        // section is collapsed.
        applyCollapsed(section.IsCollapsed);
        section.OnToggled += collapsed => applyCollapsed(collapsed);
    }

    // Any toggle of the PBR section collapses every expanded channel.
    private void AddSectionCollapseHook(VisualElement root)
    {
        var section = root.Q<CollapsibleSection>("section-pbr");
        if (section == null) return;
        section.OnToggled += collapsed =>
        {
            if (expansion != null) expansion.CollapseAll();
        };
    }

    // "Extract PBR" fills this submesh's PBR channels from the active layer through the
    // PhotoPBR engine. The small gear next to it opens the PhotoPBR settings in place of this
    // sidebar (enabled once an extract has produced results to tune).
    private void AddHeaderButton(VisualElement root)
    {
        if (photoMaterial == null) return;
        // Falls back to the document root when no "app" element exists, so dialogs still have a
        // parent.
        appRoot = root.Q("app") ?? root;
        var extractRow = root.Q("extract-pbr-row");
        if (extractRow == null) return;
        extractRow.Clear();
        var extract = new Button();
        extract.text = "Extract PBR";
        extract.AddToClassList("stamp-action-btn");
        extract.AddToClassList("btn-green");
        extract.style.flexGrow = 1f;
        extract.tooltip =
            "Run the PhotoPBR engine on the active layer's pixels and write Normal/Metallic/Roughness/AO/Height into the PBR channels (the layer's color is untouched)";
        extract.clicked += () => RequestExtract();
        extractRow.Add(extract);
        gearBtn = new Button();
        gearBtn.AddToClassList("pbr-header-btn");
        gearBtn.AddToClassList("pbr-header-gear");
        gearBtn.style.marginLeft = 6;
        gearBtn.tooltip = "Tune the PhotoPBR settings (run Extract PBR first). Opens the PhotoPBR controls in place of this sidebar.";
        var glyph = new VisualElement();
        glyph.AddToClassList("btn-glyph");
        glyph.pickingMode = PickingMode.Ignore;
        var gearIcon = Resources.Load<Texture2D>("Icons/gear-six");
        if (gearIcon != null) glyph.style.backgroundImage = new StyleBackground(gearIcon);
        else gearBtn.text = "*";
        gearBtn.Add(glyph);
        gearBtn.clicked += OpenParams;
        // Disabled until an extraction has run; RefreshGear below re-enables it when the
        // conditions hold.
        gearBtn.SetEnabled(false);
        extractRow.Add(gearBtn);
        RefreshGear();
    }

    /// <summary>
    /// True when this part already carries any non-albedo PBR channel, which a re-extract
    /// would overwrite. Albedo is excluded because the extractor reads it and never
    /// overwrites it.
    /// </summary>
    public bool HasExistingPbr()
    {
        if (paintEngine == null) return false;
        // With no selection controller, part 0 is assumed; a negative index means nothing selected
        // and yields false.
        int idx = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        var pm = idx >= 0 ? paintEngine.GetPaintManagerByIndex(idx) : null;
        if (pm == null) return false;
        foreach (var ch in ChannelOrder)
        {
            if (ch == PaintChannel.Albedo) continue;
            // Any channel manager counts here, initialized or not, unlike RefreshAllocation which
            // also requires Initialized.
            if (paintEngine.ChannelManagerFor(pm, ch) != null) return true;
        }
        return false;
    }

    /// <summary>
    /// Extract-PBR entry point: run straight away on an empty part, but ask first once there
    /// is PBR data that would be replaced.
    /// </summary>
    public void RequestExtract()
    {
        // The confirmation is asked only when a non-albedo channel exists; RunExtract is passed as
        // the confirm callback and runs only if the user accepts.
        if (!HasExistingPbr()) { RunExtract(); return; }
        DestructiveConfirmDialog.Show(
            appRoot,
            "Replace this part's\nPBR maps?",
            "This part already has PBR data. Extract PBR will overwrite its Normal, Metallic, " +
            "Roughness, AO and Height with new maps estimated from the active layer's color. " +
            "Anything painted or loaded into those channels will be replaced.",
            "Overwrite PBR", RunExtract);
    }

    private void RefreshGear()
    {
        if (gearBtn == null) return;
        bool ready = paramSidebar != null && photoMaterial != null
            && photoMaterial.hasExtractedFromLayer;
        gearBtn.SetEnabled(ready);
    }

    private void OpenParams()
    {
        if (paramSidebar == null || photoMaterial == null || layerManager == null) return;
        // Settings are only opened after an extraction has produced results to tune.
        if (!photoMaterial.hasExtractedFromLayer) return;
        paramSidebar.ShowForLayerExtract(layerManager.GetActiveLayerIndex());
    }

    private void RunExtract()
    {
        if (photoMaterial == null || layerManager == null) return;
        int idx = layerManager.GetActiveLayerIndex();
        if (statusBar != null) statusBar.SetStatus($"Extracting PBR from layer '{layerManager.GetLayerName(idx)}'...");
        // Allocation and the gear state are refreshed right after, so rows lose their "Not Found"
        // tag and the gear enables without waiting for the timer.
        photoMaterial.ExtractPbrFromLayer(idx);
        RefreshAllocation();
        RefreshGear();
    }

    private void OnDestroy()
    {
        if (submeshSelection != null)
            submeshSelection.OnSelectionChanged -= HandleSelectionChanged;
        if (plainStroke != null)
            plainStroke.OnChanged -= RefreshColorOnlyToggle;
    }

    private void HandleSelectionChanged(int index)
    {
        // A new submesh can have a different set of allocated channels - re-evaluate
        // immediately rather than waiting for the timer.
        RefreshAllocation();
    }

    // ---------------- Accordion state ----------------

    /// <summary>The container for a channel's accordion entry, or null.</summary>
    public VisualElement GetRowContainer(PaintChannel ch)
    {
        return channelContainers.TryGetValue(ch, out var el) ? el : null;
    }

    /// <summary>Fires with the channel the Texture panel should now display.</summary>
    public event Action<PaintChannel> OnChannelSelected;

    private VisualElement BuildRow(PaintChannel ch)
    {
        var container = new VisualElement();
        container.AddToClassList("pbr-channel-container");
        // Stored by channel so GetRowContainer and the expansion logic can find the accordion
        // entry later.
        channelContainers[ch] = container;

        var row = new VisualElement();
        row.AddToClassList("pbr-channel-row");
        row.tooltip = $"Show the {DisplayName(ch)} channel in the Texture panel";

        var icon = new VisualElement();
        icon.AddToClassList("pbr-channel-icon");
        icon.pickingMode = PickingMode.Ignore;
        var tex = Resources.Load<Texture2D>($"Icons/{IconFor(ch)}");
        if (tex != null) icon.style.backgroundImage = new StyleBackground(tex);
        row.Add(icon);

        // Picking-ignored so the whole row - not just the glyph - is the click target.
        var label = new Label(DisplayName(ch));
        label.AddToClassList("pbr-channel-name");
        label.pickingMode = PickingMode.Ignore;
        row.Add(label);

        // Sits right after the name. Hidden via display:none once the channel is
        // allocated, restored when it is not. Picking-ignored along with the name so a
        // click anywhere on the row registers on the row itself.
        var emptyTag = new Label(EmptyTag);
        emptyTag.AddToClassList("pbr-channel-empty");
        emptyTag.AddToClassList("pbr-channel-tag-missing");
        emptyTag.pickingMode = PickingMode.Ignore;
        row.Add(emptyTag);
        emptyTags[ch] = emptyTag;

        // Captures ch per row, so each row selects its own channel.
        row.RegisterCallback<ClickEvent>(_ => HandleRowClicked(ch));
        channelRows[ch] = row;
        container.Add(row);
        return container;
    }

    private void HandleRowClicked(PaintChannel ch)
    {
        SelectChannel(ch);
        // Selection always happens; expansion toggles only when an expansion controller is wired.
        if (expansion != null) expansion.Toggle(ch);
    }

    /// <summary>
    /// Selects a channel without toggling its expansion. Also points the UV preview panel at
    /// the channel.
    /// </summary>
    public void SelectChannel(PaintChannel ch)
    {
        activeChannel = ch;
        ApplySelectionStyles();
        if (uvPreview != null && uvPreview.previewPanel != null)
            uvPreview.previewPanel.SetDisplayChannel(ch);
        OnChannelSelected?.Invoke(ch);
    }

    private void ApplySelectionStyles()
    {
        foreach (var kvp in channelRows)
        {
            bool active = kvp.Key == activeChannel;
            var row = kvp.Value;
            // Active = a CSS class plus the theme's accent border.
            if (active)
            {
                row.AddToClassList("pbr-channel-row-active");
                if (theme != null) theme.SetAccentBorder(row, true);
            }
            else
            {
                row.RemoveFromClassList("pbr-channel-row-active");
                if (theme != null) theme.SetAccentBorder(row, false);
            }
        }
    }

    public void RefreshAllocation()
    {
        if (paintEngine == null || listRoot == null) return;
        // Same index rule as HasExistingPbr, so the grey-out and the overwrite prompt look at the
        // same part.
        int idx = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        var pm = idx >= 0 ? paintEngine.GetPaintManagerByIndex(idx) : null;
        foreach (var ch in ChannelOrder)
        {
            if (!channelRows.TryGetValue(ch, out var row)) continue;
            bool allocated;
            if (ch == PaintChannel.Albedo)
            {
                // The Albedo "channel" is the selected submesh's own PaintManager - it always
                // exists for a loaded model, so its row is never greyed out.
                allocated = pm != null;
            }
            else
            {
                var cm = pm != null ? paintEngine.ChannelManagerFor(pm, ch) : null;
                // A channel manager that exists but is not yet Initialized is shown as missing.
                allocated = cm != null && cm.Initialized;
            }
            // Only compare against the previous refresh when the same submesh is selected;
            // a different submesh naturally has different channel allocations.
            if (idx == lastAllocationIndex && lastAllocated.TryGetValue(ch, out var wasAllocated) && wasAllocated != allocated)
            {
                // Count a loss only when the PaintManager is the same one seen last refresh.
                bool sameSubmeshAsLastRefresh = pm == lastAlbedoPm;
                // Only allocated-to-gone counts as a loss; gone-to-allocated still raises
                // OnAllocationChanged but leaves channelsLost alone.
                if (wasAllocated && !allocated && sameSubmeshAsLastRefresh)
                {
                    channelsLost++;
                    Debug.LogWarning($"[PbrChannels] {DisplayName(ch)} channel on part {idx} went away (was allocated a moment ago). Lost so far: {channelsLost}");
                }
                if (OnAllocationChanged != null) OnAllocationChanged(ch);
            }
            // Recorded for every channel on every pass, so the next refresh compares against this
            // one.
            lastAllocated[ch] = allocated;
            if (allocated) row.RemoveFromClassList("pbr-channel-unallocated");
            else row.AddToClassList("pbr-channel-unallocated");
            if (emptyTags.TryGetValue(ch, out var tag))
                tag.style.display = allocated ? DisplayStyle.None : DisplayStyle.Flex;
        }
        // Index and PaintManager are stored after the loop so every channel in this pass compared
        // against the same previous state.
        lastAllocationIndex = idx;
        lastAlbedoPm = pm;
        RefreshGear();
    }
    /// <summary>
    /// Albedo PaintManager the last refresh saw, so a channel loss is only counted while the
    /// panel is still pointed at the same submesh.
    /// </summary>
    private XDPaint.PaintManager lastAlbedoPm = null;

    /// <summary>
    /// Unknown enum values fall back to their enum name instead of throwing.
    /// </summary>
    private static string DisplayName(PaintChannel ch) => ch switch
    {
        PaintChannel.Albedo => "Albedo",
        PaintChannel.Normal => "Normal",
        PaintChannel.Metallic => "Metallic",
        PaintChannel.Rough => "Roughness",
        PaintChannel.AO => "AO",
        PaintChannel.Height => "Height",
        PaintChannel.Emissive => "Emissive",
        _ => ch.ToString()
    };

    /// <summary>
    /// Unknown channels map to a generic icon name; if the icon cannot be loaded, BuildRow leaves
    /// the row without a background image.
    /// </summary>
    private static string IconFor(PaintChannel ch) => ch switch
    {
        PaintChannel.Albedo => "image",
        PaintChannel.Normal => "triangle",
        PaintChannel.Metallic => "flask",
        PaintChannel.Rough => "blur",
        PaintChannel.AO => "lightbulb",
        PaintChannel.Height => "SteepSkip",
        PaintChannel.Emissive => "lightbulb",
        _ => "question"
    };
}
