/*
 * Builds small UI Toolkit thumbnails for layer rows. Each thumbnail shows a layer's render texture
 * for the current submesh over a checkerboard, with a corner badge when a tool owns that layer.
 * Build creates an Entry, registers it and fills it at once. Update then re-reads every registered
 * entry on a timer and drops those whose element has left its panel. Refresh picks the submesh
 * through Part, rebinds the picture only when the texture reference changes, and restyles the
 * badge and tooltip only when the owner changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class LayerThumbnails : MonoBehaviour
{
    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public ToolLayerRegistry registry;          // optional; owner badge
    public SubmeshSelectionController submeshSelection;
    public bool enableThumbnails = true;
    public float size = 26f;
    public float badgeSize = 13f;
    public float refreshSeconds = 0.5f;  // re-read the GPU this often
    public int liveThumbs;               // TEST: row thumbnail elements alive now
    public int lastPart;                 // TEST: submesh the rows currently show
    public int refreshes;                // TEST: refresh ticks (tests wait these out)

    class Entry
    {
        public int index;
        public VisualElement root, picture, badge, badgeGlyph;
        public RenderTexture rt;
        /// <summary>
        /// Starts as "?" so the first Refresh sees a different owner, even an empty one, and always
        /// sets the badge state once.
        /// </summary>
        public string owner = "?";
    }

    readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Starts at zero, so the first Update that has entries refreshes them immediately.
    /// </summary>
    float nextRefresh;
    /// <summary>
    /// Static, so all instances share one texture, created lazily by Checker.
    /// </summary>
    static Texture2D checker; // transparency backdrop, drawn behind the texture

    public void Clear()
    {
        // Only drops references: elements already built stay in their rows but are no longer
        // refreshed.
        entries.Clear();
        liveThumbs = 0;
    }

    public VisualElement Build(int index)
    {
        var e = new Entry { index = index };
        e.root = new VisualElement();
        e.root.name = "layer-thumb";
        // The root takes pointer hits while picture and badge ignore them, so the tooltip set on
        // the root shows over the whole thumbnail.
        e.root.pickingMode = PickingMode.Position;
        e.root.style.width = size;
        e.root.style.height = size;
        e.root.style.flexShrink = 0;
        e.root.style.marginRight = 6;
        e.root.style.borderTopWidth = e.root.style.borderBottomWidth =
            e.root.style.borderLeftWidth = e.root.style.borderRightWidth = 1;
        var border = new Color(1f, 1f, 1f, 0.16f);
        e.root.style.borderTopColor = e.root.style.borderBottomColor =
            e.root.style.borderLeftColor = e.root.style.borderRightColor = border;
        e.root.style.borderTopLeftRadius = e.root.style.borderTopRightRadius =
            e.root.style.borderBottomLeftRadius = e.root.style.borderBottomRightRadius = 3;
        // Clips the picture and badge to the rounded border.
        e.root.style.overflow = Overflow.Hidden;
        e.root.style.backgroundImage = new StyleBackground(Checker());

        e.picture = new VisualElement();
        e.picture.pickingMode = PickingMode.Ignore;
        e.picture.style.position = Position.Absolute;
        e.picture.style.left = 0; e.picture.style.top = 0;
        e.picture.style.right = 0; e.picture.style.bottom = 0;
        e.root.Add(e.picture);

        e.badge = new VisualElement();
        e.badge.pickingMode = PickingMode.Ignore;
        e.badge.style.position = Position.Absolute;
        e.badge.style.right = 0;
        e.badge.style.bottom = 0;
        e.badge.style.width = badgeSize;
        e.badge.style.height = badgeSize;
        e.badge.style.backgroundColor = new Color(0.07f, 0.07f, 0.08f, 0.92f);
        e.badge.style.borderTopLeftRadius = 3;
        // Hidden until Refresh finds an owner that has an icon.
        e.badge.style.display = DisplayStyle.None;
        e.badgeGlyph = new VisualElement();
        e.badgeGlyph.pickingMode = PickingMode.Ignore;
        e.badgeGlyph.style.position = Position.Absolute;
        e.badgeGlyph.style.left = 1; e.badgeGlyph.style.top = 1;
        e.badgeGlyph.style.right = 1; e.badgeGlyph.style.bottom = 1;
        e.badgeGlyph.style.unityBackgroundImageTintColor = Color.white;
        e.badge.Add(e.badgeGlyph);
        e.root.Add(e.badge);

        // A disabled thumbnail is still built and registered, but Refresh returns early, so it
        // never binds a texture.
        if (!enableThumbnails) e.root.style.display = DisplayStyle.None;
        entries.Add(e);
        liveThumbs = entries.Count;
        // Filled right away so a new row does not stay blank until the next timer tick.
        Refresh(e);
        return e.root;
    }

    void Update()
    {
        // Unscaled time keeps refreshing while the game's time scale is zero.
        if (entries.Count == 0 || Time.unscaledTime < nextRefresh) return;
        // Floor of 0.1 seconds: a refreshSeconds of 0 still gives at most ten ticks per second.
        nextRefresh = Time.unscaledTime + Mathf.Max(0.1f, refreshSeconds);
        refreshes++;
        // Walks backwards so RemoveAt does not skip the entry that slides into the freed slot.
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            // A null panel means the row was detached, for example by a list rebuild. Apart from
            // Clear, this is the only place entries are removed.
            if (e.root == null || e.root.panel == null)
            {
                entries.RemoveAt(i);
            }
            else
            {
                Refresh(e);
            }
        }
        liveThumbs = entries.Count;
    }

    /// The submesh the rows are showing: always the same part the paint
    /// tools paint on (SubmeshSelectionController).
    public int Part()
    {
        // Searches inactive objects too, and caches the result once one is found.
        if (submeshSelection == null)
            submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        int c = submeshSelection != null ? submeshSelection.SelectedIndex : 0;
        int n = paintEngine != null ? paintEngine.activePaintManagers.Count : 0;
        // Falls back to submesh 0 when the selection is out of range. For example, a selection of
        // 3 with two paint managers gives 0, as does any selection with no paint engine.
        if (c < 0 || c >= n) c = 0;
        return c;
    }

    void Refresh(Entry e)
    {
        if (!enableThumbnails || e == null || layerManager == null) return;
        int c = Part();
        lastPart = c;
        var rt = layerManager.GetSubmeshLayerRenderTexture(c, e.index);
        // Compares references so a Background is not recreated on every tick while the texture
        // stays the same.
        if (rt != e.rt)
        {
            e.rt = rt;
            e.picture.style.backgroundImage = rt != null
                ? new StyleBackground(Background.FromRenderTexture(rt))
                : new StyleBackground((Texture2D)null);
        }

        // owner badge comes from the registry, when one was wired
        if (registry == null) registry = FindObjectOfType<ToolLayerRegistry>(true);
        // An out-of-range index yields an empty name, which maps to no owner.
        string name = e.index >= 0 && e.index < layerManager.GetLayerCount()
            ? layerManager.GetLayerName(e.index) : "";
        string owner = registry != null ? registry.OwnerOfName(name) : "";
        // a decal's skeleton layer is a decal layer, but it is the page's
        // stage, not a decoration: it gets the skeleton's own badge.
        if (owner == "Decal" && IsSkeletonLayer(name)) owner = "Skeleton";
        if (owner == e.owner) return; // badge unchanged: no style churn
        e.owner = owner;
        // Null for an empty or unknown owner, which hides the badge and clears the tooltip.
        Texture2D icon = IconFor(owner);
        if (icon == null)
        {
            e.badge.style.display = DisplayStyle.None;
            e.root.tooltip = "";
            return;
        }
        e.badgeGlyph.style.backgroundImage = new StyleBackground(icon);
        e.badge.style.display = DisplayStyle.Flex;
        e.root.tooltip = owner + " layer: the " + owner
            + " tool repaints it from its own objects, so brushes do not paint here.";
    }

    bool IsSkeletonLayer(string name)
    {
        // Both the decal store and the baker are needed to match group names, so without either
        // the layer is never treated as a skeleton.
        if (registry == null || registry.decalStore == null || registry.decalBaker == null) return false;
        var items = registry.decalStore.items;
        for (int i = 0; i < items.Count; i++)
        {
            var d = items[i];
            // Trimmed, case-insensitive match: a group " Face " matches a layer named "face".
            if (d != null && d.IsSkeleton
                && string.Equals(registry.decalBaker.GroupOf(d).Trim(), name.Trim(),
                                 System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // the tool's own glyph, reused as the badge (no duplicate artwork).
    public static Texture2D IconFor(string owner)
    {
        // Only these five owner names get a badge; any other name returns null.
        if (owner == "Track") return RibbonPathOptionBar.RibbonPathIcon();
        if (owner == "Vine") return VinePathOptionBar.VinePathIcon();
        if (owner == "Text") return TextPathOptionBar.TextPathIcon();
        if (owner == "Decal") return PbrDecalOptionBar.PbrDecalIcon();
        if (owner == "Skeleton") return SkeletonOptionBar.SkeletonIcon();
        return null;
    }

    public static Texture2D Checker()
    {
        // Built once and then reused; HideAndDontSave keeps it out of the scene and out of saves.
        if (checker != null) return checker;
        checker = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        checker.name = "SMP_LayerThumbChecker";
        checker.filterMode = FilterMode.Point;
        checker.wrapMode = TextureWrapMode.Clamp;
        checker.hideFlags = HideFlags.HideAndDontSave;
        Color32 a = new Color32(58, 58, 62, 255), b = new Color32(40, 40, 44, 255);
        var px = new Color32[64];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                px[y * 8 + x] = ((x / 2 + y / 2) % 2 == 0) ? a : b;
        checker.SetPixels32(px);
        checker.Apply(false);
        return checker;
    }
}
