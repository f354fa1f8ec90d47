/*
 * Puts a downloaded OnlineMaterialSet onto the open model's parts. Apply checks the set, the
 * engine and every target part's canvas, then writes the color either over an existing layer or as
 * a new image layer, and then writes each non-color map onto each target part through
 * ApplyChannelsToPart. When both layerGroups and channelLayers are wired, the color layer and the
 * channel layers are registered under one group id and the whole write sits inside one undo
 * coalesce; otherwise channel maps seed a new channel or are blitted over an existing one. Every
 * map goes through BuildMap, which either stretches it over the UVs or hands it to the baker.
 * ApplyToModel and ApplyOnModelUvs override the settings for one Apply and restore them in
 * finally; the last* fields are reset at the start of each Apply and feed BuildConfirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// Takes a downloaded MaterialSet and puts it onto the open model.
///
/// The color goes in as an image layer (or overwrites the selected one); every other map goes onto its
/// channel - as a channel layer linked to the color layer's group when groups are available, otherwise
/// by seeding or writing over the channel's canvas.
/// </summary>
public class OnlineMaterialApplier : MonoBehaviour
{
    /// <summary>
    /// Both this and layerManager must be set or Apply refuses. The index into
    /// paintEngine.activePaintManagers is the part index ("positional") used by every method here.
    /// </summary>
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    /// <summary>
    /// When unset, the selected part is taken to be index 0.
    /// </summary>
    public SubmeshSelectionController submeshSelection;
    /// <summary>
    /// When unset, no part counts as hidden or locked.
    /// </summary>
    public SubmeshVisibilityController submeshVisibility;
    /// <summary>
    /// Told the asset and resolution only after an Apply succeeds.
    /// </summary>
    public OnlineMaterialCredits credits;

    /// <summary>The per-channel side of the groups this script writes.</summary>
    public ChannelLayerManager channelLayers;

    /// <summary>Where a downloaded material's color layer and channel layers are linked into one group.</summary>
    public LayerGroups layerGroups;

    /// <summary>
    /// Its Run result becomes lastViewNote, which is appended to the confirmation; when unset the
    /// note is empty.
    /// </summary>
    public PbrViewCascade viewCascade;

    /// <summary>Bakes a downloaded map onto each part's canvas.</summary>
    public MaterialTriplanarBaker baker;

    /// <summary>
    /// UV stretches each map with PbrMapRepacker; any other mode is passed through to the baker as
    /// is.
    /// </summary>
    public LayerManager.TextureFillMode projection;

    /// <summary>
    /// Used only while autoTileSize is off. Initialize and SetTileSize clamp it to
    /// MinTileSize..MaxTileSize.
    /// </summary>
    public float tileSize = 0.25f;
    public bool autoTileSize = true;

    /// <summary>
    /// Opacity given to a newly added height layer, or the default handed to the estimator when
    /// there is one. It is clamped to 0..1 before it is applied.
    /// </summary>
    public float materialHeightOpacity = 0.12f;

    /// <summary>Suggests the opacity of a new height layer.</summary>
    public HeightStrengthEstimator heightEstimator;

    /// <summary>-1 when no height layer was written.</summary>
    public float lastHeightOpacity = -1f;
    /// <summary>
    /// The estimator's lastDecline after a height map is written, or "no estimator" when none is
    /// wired.
    /// </summary>
    public string lastHeightNote = "";

    /// <summary>The id Apply put the layer group under, or -1.</summary>
    public int lastGroupId = -1;

    /// <summary>
    /// -1 when no color was written, for example when the set has no color map.
    /// </summary>
    public int lastColorLayerIndex = -1;

    /// <summary>The last Apply's outcome, for the widget's line underneath the button and the log.</summary>
    public string lastRefusal = "";
    public string lastConfirmation = "";
    public string lastViewNote = "";

    /// <summary>
    /// Chooses between every visible, unlocked part and the selected part alone in ResolveTargets.
    /// Loaded in Initialize and saved by SetAllVisibleParts.
    /// </summary>
    public bool allVisibleParts;

    /// <summary>How many of this download's maps landed as new channels, written over existing ones, or joined the group.</summary>
    public int lastSeededChannels;
    public int lastOverwrittenChannels;
    /// <summary>
    /// Counted once per part per channel, so three parts each given roughness and normal count 6.
    /// </summary>
    public int lastMemberChannels;
    /// <summary>
    /// One per target part processed, whether or not any of its maps were written.
    /// </summary>
    public int lastPartCount;

    /// <summary>True when the last Apply overwrote an existing layer instead of adding one.</summary>
    public bool lastReusedLayer;
    /// <summary>
    /// The flag returned by PlaceholderAlbedo.EnsureOn. When set, the group alpha check is skipped
    /// and the confirmation explains the blank color layer.
    /// </summary>
    public bool lastPlaceholderAlbedo;
    /// <summary>
    /// How many group channel layers WipeUnsuppliedChannels removed.
    /// </summary>
    public int lastWipedChannels;

    /// <summary>
    /// Raised only when Apply returns true, after the confirmation text has been built.
    /// </summary>
    public event Action OnApplied;

    /// <summary>
    /// Loads the saved choices, clamping the tile size, and finds the baker and height estimator on
    /// the same GameObject when they were not wired.
    /// </summary>
    public void Initialize()
    {
        allVisibleParts = UserPreferences.GetOnlineAllParts(false);
        tileSize = Mathf.Clamp(UserPreferences.GetOnlineTileSize(0.25f), MinTileSize, MaxTileSize);
        autoTileSize = UserPreferences.GetOnlineAutoTileSize(true);
        if ((UnityEngine.Object)baker == null) { baker = GetComponent<MaterialTriplanarBaker>(); }
        if ((UnityEngine.Object)heightEstimator == null) { heightEstimator = GetComponent<HeightStrengthEstimator>(); }
    }

    /// <summary>
    /// Saved at once, so the choice survives the next Initialize.
    /// </summary>
    public void SetAllVisibleParts(bool on)
    {
        allVisibleParts = on;
        UserPreferences.SaveOnlineAllParts(on);
    }

    public const float MinTileSize = 0.005f;

    public const float MaxTileSize = 50f;

    /// <summary>
    /// Typing a figure in is a choice, so it turns Auto off.
    /// </summary>
    public void SetTileSize(float value)
    {
        // Clamped, so 0.001 becomes 0.005 and 80 becomes 50. Unlike SetAutoTileSize, nothing is
        // saved to preferences here.
        tileSize = Mathf.Clamp(value, MinTileSize, MaxTileSize);
        autoTileSize = false;
    }

    public void SetAutoTileSize(bool on)
    {
        // Saved at once; the tile size itself is not touched.
        autoTileSize = on;
        UserPreferences.SaveOnlineAutoTileSize(on);
    }

    public void SetProjection(LayerManager.TextureFillMode mode)
    {
        // Not saved; it lasts only as long as this component.
        projection = mode;
    }

    /// <summary>
    /// The figure that goes to the baker for this submesh: the suggestion when Auto is on, the typed one
    /// when it is off.
    /// </summary>
    public float TileSizeFor(XDPaint.PaintManager pm)
    {
        if (!autoTileSize)
        {
            // The typed figure, already clamped when it was set.
            return tileSize;
        }
        // The baker's suggestion is clamped too, so a suggestion of 120 becomes 50.
        return Mathf.Clamp(MaterialTriplanarBaker.SuggestTileSizeFor(pm), MinTileSize, MaxTileSize);
    }

    /// <summary>Culture-invariant, so a locale that writes a comma does not change the text.</summary>
    public static string TileSizeText(float value)
    {
        // Up to four decimals with trailing zeros dropped: 0.25 gives "0.25", 1 gives "1",
        // 0.123456 gives "0.1235".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies to every visible part with triplanar projection. Under Auto the tile size is fixed once from
    /// the selected part; all settings are restored afterwards.
    /// </summary>
    public bool ApplyToModel(OnlineMaterialSet set)
    {
        // Snapshot of the four settings this method overrides; finally puts them back even if
        // Apply throws.
        bool prevAll = allVisibleParts;
        LayerManager.TextureFillMode prevProj = projection;
        float prevTile = tileSize;
        bool prevAuto = autoTileSize;
        try
        {
            // What Auto would have been handed for the selected part, so every part bakes at one tile size.
            if (autoTileSize && (UnityEngine.Object)paintEngine != null && paintEngine.activePaintManagers.Count > 0)
            {
                // An out-of-range selection falls back to part 0, as ResolveTargets does.
                int si = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
                if (si < 0 || si >= paintEngine.activePaintManagers.Count) { si = 0; }
                XDPaint.PaintManager spm = paintEngine.activePaintManagers[si];
                // The suggestion for the selected part is frozen into tileSize before Auto is
                // turned off below.
                if ((UnityEngine.Object)spm != null) { tileSize = Mathf.Clamp(TileSizeFor(spm), MinTileSize, MaxTileSize); }
            }
            // With Auto off, TileSizeFor returns the frozen figure for every part, so parts of
            // different sizes share one tiling.
            autoTileSize = false;
            allVisibleParts = true;
            projection = LayerManager.TextureFillMode.Triplanar;
            return Apply(set);
        }
        finally
        {
            allVisibleParts = prevAll;
            projection = prevProj;
            tileSize = prevTile;
            autoTileSize = prevAuto;
        }
    }

    /// <summary>
    /// Same override-and-restore as ApplyToModel, but with UV projection. The tile settings are
    /// left alone because the UV path in BuildMap never reads them.
    /// </summary>
    public bool ApplyOnModelUvs(OnlineMaterialSet set)
    {
        bool prevAll = allVisibleParts;
        LayerManager.TextureFillMode prevProj = projection;
        try
        {
            allVisibleParts = true;
            projection = LayerManager.TextureFillMode.UV;
            return Apply(set);
        }
        finally
        {
            allVisibleParts = prevAll;
            projection = prevProj;
        }
    }

    /// <summary>
    /// Returns false with lastRefusal set when it refuses. Every refusal happens before any layer
    /// is written, since the canvas check runs ahead of the first write.
    /// </summary>
    public bool Apply(OnlineMaterialSet set)
    {
        // Cleared first so that a refusal never reports the figures of an earlier Apply.
        lastRefusal = "";
        lastConfirmation = "";
        lastSeededChannels = 0;
        lastOverwrittenChannels = 0;
        lastMemberChannels = 0;
        lastPartCount = 0;
        lastGroupId = -1;
        lastReusedLayer = false;
        lastColorLayerIndex = -1;
        lastPlaceholderAlbedo = false;
        lastWipedChannels = 0;
        lastHeightOpacity = -1f;
        lastHeightNote = "";
        if (set == null || set.asset == null)
        {
            lastRefusal = "There is no downloaded material to apply.";
            return false;
        }
        if ((UnityEngine.Object)paintEngine == null || (UnityEngine.Object)layerManager == null)
        {
            lastRefusal = "JalnoNor is not ready to paint yet.";
            return false;
        }
        if (set.Count == 0)
        {
            lastRefusal = set.asset.title + " has no maps in it, so there is nothing to apply.";
            return false;
        }
        // Called before the targets are resolved; its result is kept for the confirmation and to
        // skip the alpha check.
        lastPlaceholderAlbedo = JalnoNor.PBR.PlaceholderAlbedo.EnsureOn(set);
        List<int> targets = ResolveTargets();
        if (targets.Count == 0)
        {
            // Tells "no model open" apart from "no usable part", which includes a selected part
            // that is hidden or locked.
            lastRefusal = paintEngine.activePaintManagers.Count == 0 ? "Open a model first." : "No part is selected. Click a part in the Meshes list, then Apply.";
            return false;
        }
        // Every target's canvas has to be painting-ready before any layer is written.
        for (int i = 0; i < targets.Count; i++)
        {
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[targets[i]];
            Vector2Int cs = paintEngine.GetChannelCanvasSize(pm);
            // A zero width or height means the part's canvas is not set up yet; refusing here
            // keeps any part from being half written.
            if (cs.x <= 0 || cs.y <= 0)
            {
                lastRefusal = "That part is not ready to paint on yet. Try again in a moment.";
                return false;
            }
        }

        // The asset title, or "Material" when it is empty; it names the color layer and every
        // channel layer.
        string layerName = LayerNameFor(set.asset);
        // Grouping needs both components; without either, channel maps take the seed or write-over
        // path.
        bool grouping = (UnityEngine.Object)layerGroups != null && (UnityEngine.Object)channelLayers != null;
        // One undo step spans the whole group apply.
        if (grouping && (UnityEngine.Object)paintEngine != null)
        {
            // Closed by the matching EndUndoCoalesce under the same condition further down.
            paintEngine.BeginUndoCoalesce("materialGroupApply");
        }

        // Any valid selected layer wins over a name match, so whenever a layer is selected the
        // color replaces it instead of adding a new layer.
        int existingIndex = ResolveTargetColorLayer(layerName);
        lastReusedLayer = existingIndex >= 0;
        // Both branches return -1 when the set has no color map or no part produced a map.
        int colorLayerIndex = lastReusedLayer ? OverwriteColorLayer(set, targets, existingIndex) : ApplyColorLayer(set, targets, layerName);
        lastColorLayerIndex = colorLayerIndex;

        int colorGroup = -1;
        if (grouping && colorLayerIndex >= 0)
        {
            if (lastReusedLayer)
            {
                // A reused layer keeps its group, so GroupMemberIndex can find that group's
                // channel layers and overwrite them instead of stacking new ones.
                colorGroup = layerGroups.GroupOfAlbedoIndex(colorLayerIndex);
            }
            // A new group is made when the layer is new or when the reused layer belonged to no
            // group.
            if (colorGroup < 0)
            {
                colorGroup = layerGroups.NewGroupId();
                layerGroups.RegisterAlbedoMember(layerManager.GetLayerHandle(colorLayerIndex), colorGroup);
            }
            lastGroupId = colorGroup;
        }
        if (lastReusedLayer && colorLayerIndex >= 0)
        {
            // The replaced layer takes the new material's name.
            layerManager.RenameLayer(colorLayerIndex, layerName);
        }

        for (int i = 0; i < targets.Count; i++)
        {
            // colorGroup stays -1 when grouping is off or no color was written, which sends every
            // channel map down the ungrouped path.
            ApplyChannelsToPart(set, targets[i], layerName, colorGroup);
            lastPartCount++;
        }
        // The channels this material does not carry must not keep showing the previous material.
        lastWipedChannels = WipeUnsuppliedChannels(set, targets, colorGroup);
        if (grouping && (UnityEngine.Object)paintEngine != null)
        {
            paintEngine.EndUndoCoalesce();
        }
        if (colorGroup >= 0 && !lastPlaceholderAlbedo)
        {
            // The context text is set only for the duration of the check and cleared right after
            // it.
            layerGroups.lastCheckContext = "Apply: " + (set.asset != null ? set.asset.title : "?")
                + ", parts written [" + string.Join(",", targets) + "], reused layer " + (lastReusedLayer ? "yes" : "no") + ".";
            layerGroups.CheckGroupAlphaSync(colorGroup);
            layerGroups.lastCheckContext = null;
        }
        if (credits != null)
        {
            credits.Record(set.asset, set.resolution);
        }
        lastViewNote = viewCascade != null ? viewCascade.Run(targets) : "";
        lastConfirmation = BuildConfirmation(set, targets);
        if (OnApplied != null)
        {
            OnApplied();
        }
        return true;
    }

    /// <summary>Adds the baked color as a new image layer, one texture per target submesh. -1 when nothing was baked.</summary>
    private int ApplyColorLayer(OnlineMaterialSet set, List<int> targets, string layerName)
    {
        // A null map means the set has no color, so no layer is added.
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        if ((UnityEngine.Object)albedo == null)
        {
            return -1;
        }
        // Sized to every part and indexed by part index; parts not targeted, or whose map failed,
        // keep a null entry.
        Texture[] perSubmesh = new Texture[paintEngine.activePaintManagers.Count];
        List<Texture2D> built = new List<Texture2D>();
        for (int i = 0; i < targets.Count; i++)
        {
            int s = targets[i];
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[s];
            Vector2Int cs = paintEngine.GetChannelCanvasSize(pm);
            if (cs.x > 0 && cs.y > 0)
            {
                Texture2D map = BuildMap(albedo, PaintChannel.Albedo, pm, cs.x, cs.y);
                if ((UnityEngine.Object)map != null)
                {
                    perSubmesh[s] = map;
                    built.Add(map);
                }
            }
        }
        if (built.Count == 0)
        {
            return -1;
        }
        // The maps built here are destroyed once the layer call returns; the list tracks exactly
        // the ones this method made.
        int index = layerManager.AddImageLayerUndoablePerSubmesh(layerName, perSubmesh);
        for (int i = 0; i < built.Count; i++)
        {
            Destroy(built[i]);
        }
        return index;
    }

    /// <summary>Writes the baked color into an existing layer on every target and selects it. -1 when nothing was written.</summary>
    private int OverwriteColorLayer(OnlineMaterialSet set, List<int> targets, int index)
    {
        Texture2D albedo = set.Map(PaintChannel.Albedo);
        if ((UnityEngine.Object)albedo == null)
        {
            return -1;
        }
        bool written = false;
        for (int i = 0; i < targets.Count; i++)
        {
            int s = targets[i];
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[s];
            Vector2Int cs = paintEngine.GetChannelCanvasSize(pm);
            if (cs.x > 0 && cs.y > 0)
            {
                Texture2D map = BuildMap(albedo, PaintChannel.Albedo, pm, cs.x, cs.y);
                if ((UnityEngine.Object)map != null)
                {
                    // Each part's map goes into the same layer index for its own submesh s, then
                    // is destroyed straight away.
                    layerManager.OverwriteLayerWithImage(index, map, s);
                    written = true;
                    Destroy(map);
                }
            }
        }
        if (!written)
        {
            return -1;
        }
        // Makes the replaced layer the active one.
        layerManager.SetActiveLayer(index);
        return index;
    }

    /// <summary>The selected layer when there is one, otherwise a layer already carrying this name.</summary>
    private int ResolveTargetColorLayer(string layerName)
    {
        if ((UnityEngine.Object)layerManager == null)
        {
            return -1;
        }
        // An index outside 0..count-1 counts as no selection and falls back to the name lookup.
        int active = layerManager.GetActiveLayerIndex();
        if (active >= 0 && active < layerManager.GetLayerCount())
        {
            return active;
        }
        return layerManager.FindLayerByName(layerName);
    }

    /// <summary>The index of the channel layer this group already has on this submesh and channel, or -1.</summary>
    private int GroupMemberIndex(int positional, PaintChannel ch, int groupId)
    {
        // -1 when grouping is not wired or there is no group to search.
        if ((UnityEngine.Object)layerGroups == null || (UnityEngine.Object)channelLayers == null || groupId < 0)
        {
            return -1;
        }
        // channelMembers and channelMemberGroups are read as parallel lists: entry i of one gives
        // the group of entry i of the other.
        for (int i = 0; i < layerGroups.channelMembers.Count && i < layerGroups.channelMemberGroups.Count; i++)
        {
            if (layerGroups.channelMemberGroups[i] == groupId)
            {
                LayerGroups.ChannelMember member = layerGroups.channelMembers[i];
                if (member.submesh == positional && member.channel == ch)
                {
                    // The stored handle is turned back into a current index; a handle that no
                    // longer resolves just lets the search go on.
                    int index = channelLayers.IndexOfLayer(positional, ch, member.handle);
                    if (index >= 0)
                    {
                        return index;
                    }
                }
            }
        }
        return -1;
    }

    /// <summary>Removes the group's channel layers for every channel this set does not carry; returns how many went.</summary>
    private int WipeUnsuppliedChannels(OnlineMaterialSet set, List<int> targets, int groupId)
    {
        // No group means no members to remove, so both the ungrouped case and a failed color write
        // return 0 here.
        if (set == null || (UnityEngine.Object)layerGroups == null || (UnityEngine.Object)channelLayers == null)
        {
            return 0;
        }
        if (groupId < 0)
        {
            return 0;
        }
        int removed = 0;
        for (int t = 0; t < targets.Count; t++)
        {
            int s = targets[t];
            // Only the non-color channels are considered, so the color layer is never removed
            // here.
            for (int c = 0; c < OnlineMapNames.Seeded.Length; c++)
            {
                PaintChannel ch = OnlineMapNames.Seeded[c];
                if ((UnityEngine.Object)set.Map(ch) == null)
                {
                    int index = GroupMemberIndex(s, ch, groupId);
                    // Counts only layers that were allowed to be removed and whose removal
                    // succeeded.
                    if (index >= 0 && channelLayers.CanRemoveLayer(s, ch, index) && channelLayers.RemoveLayer(s, ch, index))
                    {
                        removed++;
                    }
                }
            }
        }
        if (removed > 0)
        {
            // Runs only when something was actually removed.
            layerGroups.PruneDead();
        }
        return removed;
    }

    /// <summary>Writes every non-color map of the set onto one part's channels.</summary>
    private void ApplyChannelsToPart(OnlineMaterialSet set, int positional, string layerName, int groupId)
    {
        // The canvas size read here was already checked positive in Apply.
        XDPaint.PaintManager pm = paintEngine.activePaintManagers[positional];
        Vector2Int cs = paintEngine.GetChannelCanvasSize(pm);
        for (int c = 0; c < OnlineMapNames.Seeded.Length; c++)
        {
            PaintChannel ch = OnlineMapNames.Seeded[c];
            Texture2D source = set.Map(ch);
            if ((UnityEngine.Object)source == null)
            {
                continue;
            }
            // Whether this part already has a paint manager for the channel decides the path on
            // the ungrouped side and whether one has to be created on the grouped side.
            bool hasChannel = (UnityEngine.Object)paintEngine.ChannelManagerFor(pm, ch) != null;
            if (groupId >= 0)
            {
                if (!hasChannel)
                {
                    // Creates the channel; when that fails the map is skipped for this part only.
                    if ((UnityEngine.Object)paintEngine.EnsureChannelManager(pm, ch) == null)
                    {
                        continue;
                    }
                    lastSeededChannels++;
                }
                Texture2D map = BuildMap(source, ch, pm, cs.x, cs.y);
                if ((UnityEngine.Object)map == null)
                {
                    continue;
                }
                // Looks first for this group's own layer, then for any layer on the channel
                // carrying the same name; when neither exists a new layer is added.
                int existing = GroupMemberIndex(positional, ch, groupId);
                if (existing < 0)
                {
                    existing = channelLayers.FindLayerByName(positional, ch, layerName);
                }
                // An existing layer whose overwrite fails falls through to adding a new layer, so
                // the map still lands and existing stays set for the checks below.
                int index = existing >= 0 && channelLayers.OverwriteLayerUndoable(positional, ch, existing, map)
                    ? existing
                    : channelLayers.AddImageLayerUndoable(positional, ch, layerName, map);
                // Computed for every channel but applied below to a new height layer only.
                float opacity = materialHeightOpacity;
                if (ch == PaintChannel.Height)
                {
                    if ((UnityEngine.Object)heightEstimator != null)
                    {
                        opacity = heightEstimator.SuggestOpacity(map, materialHeightOpacity);
                        lastHeightNote = heightEstimator.lastDecline;
                    }
                    else
                    {
                        lastHeightNote = "no estimator";
                    }
                }
                // The map is destroyed after the write and after the estimator has read it.
                Destroy(map);
                if (index >= 0)
                {
                    // Only a height layer added just now gets an opacity; an overwritten one keeps
                    // whatever opacity it already had.
                    if (ch == PaintChannel.Height && existing < 0)
                    {
                        float clamped = Mathf.Clamp01(opacity);
                        channelLayers.SetLayerOpacity(positional, ch, index, clamped);
                        lastHeightOpacity = clamped;
                    }
                    if (existing >= 0)
                    {
                        // An overwritten layer is renamed to the new material.
                        channelLayers.RenameLayer(positional, ch, index, layerName);
                    }
                    // Every written layer is registered with the group by handle, including layers
                    // already in it.
                    layerGroups.RegisterChannelMember(positional, ch, channelLayers.GetLayerHandle(positional, ch, index), groupId);
                    lastMemberChannels++;
                }
            }
            else
            {
                // Ungrouped path: the map goes straight into the channel's canvas, with no layer
                // named or registered.
                Texture2D map = BuildMap(source, ch, pm, cs.x, cs.y);
                if ((UnityEngine.Object)map == null)
                {
                    continue;
                }
                if (hasChannel)
                {
                    WriteOverChannel(pm, ch, map);
                }
                else
                {
                    SeedChannel(pm, ch, map);
                }
            }
        }
    }

    /// <summary>The map as the part's canvas needs it: stretched over the UVs, or baked onto the surface.</summary>
    private Texture2D BuildMap(Texture source, PaintChannel ch, XDPaint.PaintManager pm, int width, int height)
    {
        // Without a baker every map is UV-stretched, whatever projection is set.
        if ((UnityEngine.Object)baker == null)
        {
            Debug.LogWarning("[OnlineMaterialApplier] No MaterialTriplanarBaker - falling back to the UV stretch. Materials will follow the UV layout instead of the surface.");
            return PbrMapRepacker.BuildFromMap(source, ch, width, height, 1f);
        }
        if (projection == LayerManager.TextureFillMode.UV)
        {
            // Stretched to the canvas size; the last argument is passed as 1.
            return PbrMapRepacker.BuildFromMap(source, ch, width, height, 1f);
        }
        // The tile size is taken per part, which under ApplyToModel is the one frozen figure.
        Texture2D baked = baker.Bake(source, ch, pm, width, height, TileSizeFor(pm), projection);
        if ((UnityEngine.Object)baked == null)
        {
            // A null result is returned as is, and every caller skips that map.
            Debug.LogWarning("[OnlineMaterialApplier] Bake refused for " + ch.ToString() + ": " + baker.lastFailure);
        }
        return baked;
    }

    /// <summary>
    /// The seed becomes the content of a new channel; it counts as seeded only when a manager comes
    /// back.
    /// </summary>
    private void SeedChannel(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        if ((UnityEngine.Object)paintEngine.EnsureChannelManager(albedoPm, ch, seed) != null)
        {
            lastSeededChannels++;
        }
    }

    /// <summary>Blits the map into the channel's first layer and rebinds the channel texture.</summary>
    private void WriteOverChannel(XDPaint.PaintManager albedoPm, PaintChannel ch, Texture2D seed)
    {
        XDPaint.PaintManager channelPm = paintEngine.ChannelManagerFor(albedoPm, ch);
        // A missing or uninitialized channel leaves the map unwritten, and the texture is
        // destroyed before returning.
        if ((UnityEngine.Object)channelPm == null || !channelPm.Initialized)
        {
            Destroy(seed);
            return;
        }
        RenderTexture target = null;
        if (channelPm.LayersController != null && channelPm.LayersController.Layers != null && channelPm.LayersController.Layers.Count > 0)
        {
            // Only the channel's first layer is written; any other layers on that channel are left
            // untouched.
            XDPaint.Core.Layers.ILayer layer = channelPm.LayersController.Layers[0];
            if (layer != null)
            {
                target = layer.RenderTexture;
                if ((UnityEngine.Object)target != null)
                {
                    // Blit, then SaveState on the layer, then Render on the channel manager, in
                    // that order.
                    Graphics.Blit(seed, target);
                    layer.SaveState();
                    channelPm.Render();
                }
            }
        }
        Destroy(seed);
        // Nothing was blitted, so there is nothing to rebind and nothing to count.
        if ((UnityEngine.Object)target == null)
        {
            return;
        }
        // Rebinds the channel texture for this part before the write is counted as an overwrite.
        paintEngine.BindChannelTexture(albedoPm, ch);
        lastOverwrittenChannels++;
    }

    /// <summary>Every visible, unlocked part under All visible parts; otherwise the selected part alone.</summary>
    private List<int> ResolveTargets()
    {
        List<int> result = new List<int>();
        if ((UnityEngine.Object)paintEngine == null)
        {
            return result;
        }
        int count = paintEngine.activePaintManagers.Count;
        if (count == 0)
        {
            return result;
        }
        if (allVisibleParts)
        {
            // Hidden or locked parts and null managers are skipped; the result may be empty even
            // when parts exist.
            for (int s = 0; s < count; s++)
            {
                if (!IsBlocked(s) && (UnityEngine.Object)paintEngine.activePaintManagers[s] != null)
                {
                    result.Add(s);
                }
            }
            return result;
        }
        // An out-of-range selection falls back to part 0.
        int selected = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        if (selected < 0 || selected >= count)
        {
            selected = 0;
        }
        // A hidden or locked selection yields no target rather than some other part, and Apply
        // then refuses.
        if (IsBlocked(selected))
        {
            return result;
        }
        if ((UnityEngine.Object)paintEngine.activePaintManagers[selected] == null)
        {
            return result;
        }
        result.Add(selected);
        return result;
    }

    private bool IsBlocked(int positional)
    {
        if ((UnityEngine.Object)submeshVisibility == null)
        {
            return false;
        }
        // A part counts as blocked when it is either hidden or locked.
        return submeshVisibility.IsSubmeshHidden(positional) || submeshVisibility.IsSubmeshLocked(positional);
    }

    private string LayerNameFor(OnlineAsset asset)
    {
        // A null asset or an empty title both give "Material".
        string name = asset != null ? asset.title : "Material";
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        return "Material";
    }

    private string BuildConfirmation(OnlineMaterialSet set, List<int> targets)
    {
        string where;
        if (targets.Count == 1)
        {
            where = paintEngine.GetSubmeshDisplayName(targets[0]);
            // A part with no display name is described generically.
            if (string.IsNullOrEmpty(where))
            {
                where = "the selected part";
            }
        }
        else
        {
            where = targets.Count.ToString() + " parts";
        }
        string how;
        if (projection == LayerManager.TextureFillMode.UV)
        {
            how = ", UV";
        }
        else
        {
            // The tile size is read from the first target. Under ApplyToModel the overrides are
            // still active here, so Auto reads as off and " auto" is not shown.
            float tile = TileSizeFor(paintEngine.activePaintManagers[targets[0]]);
            how = ", " + TileSizeText(tile) + " tile" + (autoTileSize ? " auto" : "");
        }
        string line = "Applied " + set.asset.title + " (" + set.resolution + how + ") to " + where + ".";
        if (lastHeightOpacity >= 0f)
        {
            // Only when a height layer was added; an opacity of 0.12 shows as "12%".
            line = line + " Height at " + Mathf.RoundToInt(lastHeightOpacity * 100f).ToString() + "%.";
        }
        if (lastReusedLayer)
        {
            line += " The selected layer was replaced.";
        }
        if (lastWipedChannels > 0)
        {
            // With one layer the text reads "1 channel layer the old material had was removed,
            // because <title> does not carry it."; with more it switches to the plural forms.
            line = line + " " + lastWipedChannels.ToString() + " channel layer" + (lastWipedChannels == 1 ? " the old material had was"
                  : "s the old material had were") + " removed, because " + set.asset.title + " does not carry " + (lastWipedChannels == 1 ? "it." : "them.");
        }
        if (lastPlaceholderAlbedo)
        {
            line += " This material has no color map, so its color layer is blank - paint into it and that becomes this material's color.";
        }
        // A grouped apply explains the link between the layers instead of the undo order.
        if (lastGroupId >= 0)
        {
            if (lastMemberChannels == 0)
            {
                line += " Color only - this material carries no other maps.";
            }
            else
            {
                line += " It arrived as one linked group - the eye, opacity and Ctrl+Z take the color and every channel together.";
            }
            return Append(line, lastViewNote);
        }
        // Ungrouped and no channel seeded or written over, so only the color was applied.
        if (lastSeededChannels + lastOverwrittenChannels == 0)
        {
            line += " Color only - this material carries no other maps.";
            return Append(line, lastViewNote);
        }
        // Seeded channels fall outside the color layer's undo step, so the text warns that they
        // stay.
        if (lastSeededChannels > 0)
        {
            line += " Undo removes the color layer; the other channels stay.";
        }
        else
        {
            line += " Undo steps back one piece at a time - the color layer first, then each channel.";
        }
        return Append(line, lastViewNote);
    }

    /// <summary>
    /// Appends the note after a space, or returns the line unchanged when the note is empty.
    /// </summary>
    private static string Append(string line, string note)
    {
        if (string.IsNullOrEmpty(note))
        {
            return line;
        }
        return line + " " + note;
    }
}
