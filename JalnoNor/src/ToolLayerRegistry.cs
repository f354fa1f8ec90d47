/*
 * Decides whether a layer name belongs to a tool by checking it against the decal baker's group
 * names and the layer names held by the track, vine and text stores, in that order. The first
 * match wins. OwnerOfName gives the owning kind as a string, IsToolLayer applies the same check to
 * a layer index, and Signature hashes the same names so callers can detect that tool layers
 * changed. Missing stores are looked up lazily, with the scene search throttled to once a second.
 */
using UnityEngine;

// Knows which layers belong to a tool (decals, tracks, vines, text) rather than to ordinary
// painting. The names here are the tools' own, so the check is exact (case-insensitive, trimmed).

public class ToolLayerRegistry : MonoBehaviour
{
    public LayerManager layerManager;
    public PbrDecalBaker decalBaker;
    public PbrDecalStore decalStore;
    public RibbonPathStore trackStore;
    public VinePathStore vineStore;
    public TextPathStore textStore;

    public bool enableToolLayers = true;

    public const string OwnerDecal = "Decal";
    public const string OwnerTrack = "Track";
    public const string OwnerVine = "Vine";
    public const string OwnerText = "Text";

    private float nextWireTry = 0;

    public void WireLate()
    {
        if (decalBaker != null && decalStore != null && trackStore != null && vineStore != null
            && textStore != null) return;
        // Throttles the scene search below to at most once per second while any reference is still
        // missing.
        if (Time.unscaledTime < nextWireTry) return;
        nextWireTry = Time.unscaledTime + 1f;
        if (decalBaker == null) decalBaker = FindObjectOfType<PbrDecalBaker>(true);
        // The store is taken from the baker when the baker has one; the scene is searched only as
        // a fallback.
        if (decalStore == null) decalStore = decalBaker != null && decalBaker.store != null
            ? decalBaker.store : FindObjectOfType<PbrDecalStore>(true);
        if (trackStore == null) trackStore = FindObjectOfType<RibbonPathStore>(true);
        if (vineStore == null) vineStore = FindObjectOfType<VinePathStore>(true);
        if (textStore == null) textStore = FindObjectOfType<TextPathStore>(true);
    }

    /// <summary>
    /// The first argument is expected to be trimmed already; only the tool's name is trimmed here.
    /// An empty or null tool name never matches, so an item without a layer name cannot claim a
    /// layer.
    /// </summary>
    private static bool Same(string trimmedName, string toolName)
    {
        if (string.IsNullOrEmpty(toolName)) return false;
        return string.Equals(trimmedName, toolName.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    // The kind of tool whose name this layer carries, if any. Decal layers are recognised by the
    // decal baker's group names.
    public string OwnerOfName(string name)
    {
        // Returns an empty string rather than null in every no-match case, so IsToolLayerName can
        // read Length directly.
        if (!enableToolLayers || string.IsNullOrEmpty(name)) return "";
        WireLate();
        string n = name.Trim();

        // The decal check applies only while the decal store holds at least one item; with an
        // empty store, a group name is not treated as a tool layer.
        if (decalBaker != null && decalStore != null && decalStore.items.Count > 0 && decalBaker.IsGroupName(n))
            return OwnerDecal;

        if (trackStore != null)
            for (int i = 0; i < trackStore.items.Count; i++)
                if (trackStore.items[i] != null && Same(n, trackStore.items[i].layerName)) return OwnerTrack;

        if (vineStore != null)
            for (int i = 0; i < vineStore.items.Count; i++)
                if (vineStore.items[i] != null && Same(n, vineStore.items[i].layerName)) return OwnerVine;

        if (textStore != null)
            for (int i = 0; i < textStore.items.Count; i++)
                if (textStore.items[i] != null && Same(n, textStore.items[i].layerName)) return OwnerText;

        return "";
    }

    public bool IsToolLayerName(string name)
    {
        return OwnerOfName(name).Length > 0;
    }

    public bool IsToolLayer(int albedoIdx)
    {
        // An index outside 0 to count-1, or a missing layer manager, gives false rather than an
        // exception.
        if (layerManager == null || albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return false;
        return IsToolLayerName(layerManager.GetLayerName(albedoIdx));
    }

    // Changes when a tool creates, renames, or deletes a layer.
    public int Signature()
    {
        // Returns 0 while tool layers are disabled, whatever the stores hold.
        if (!enableToolLayers) return 0;
        WireLate();
        // Uses a 17 seed and a 31 multiplier per name. Arithmetic wraps on overflow in C#'s
        // default unchecked context, so long lists are fine.
        int h = 17;
        if (decalBaker != null && decalStore != null)
        {
            for (int i = 0; i < decalStore.items.Count; i++)
                if (decalStore.items[i] != null) h = h * 31 + decalBaker.GroupOf(decalStore.items[i]).GetHashCode();
        }
        if (trackStore != null)
        {
            for (int i = 0; i < trackStore.items.Count; i++)
                if (trackStore.items[i] != null && trackStore.items[i].layerName != null)
                    h = h * 31 + trackStore.items[i].layerName.GetHashCode();
        }
        // The extra 37 and 41 factors separate the sections, so the same name moving from a track
        // to a vine usually changes the result. Null items and null names add nothing.
        h = h * 37;
        if (vineStore != null)
        {
            for (int i = 0; i < vineStore.items.Count; i++)
                if (vineStore.items[i] != null && vineStore.items[i].layerName != null)
                    h = h * 31 + vineStore.items[i].layerName.GetHashCode();
        }
        h = h * 41;
        if (textStore != null)
        {
            for (int i = 0; i < textStore.items.Count; i++)
                if (textStore.items[i] != null && textStore.items[i].layerName != null)
                    h = h * 31 + textStore.items[i].layerName.GetHashCode();
        }
        return h;
    }
}
