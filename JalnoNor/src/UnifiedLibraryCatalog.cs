using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using JalnoNor.FurFactory;
using JalnoNor.LabFactory;
using JalnoNor.ScaleFactory;

/// <summary>
/// Merges every library LIST - paints, textures, stamps, pbr materials, other tools,
/// references and the starter gradient and brush presets - into one set of cards.
/// It wraps the existing scanners and lists and changes none of them, so anything
/// that pushes a texture or a gradient in by script still appears here.
/// </summary>
public class UnifiedLibraryCatalog : MonoBehaviour
{
    // The libraries; left empty they are found here on their own
    public OnlineMaterialCatalog pbrCatalog;
    public GradientPresetLibrary gradientPresets;
    public TextureLibraryManager textureLibrary;
    public StampManager stampManager;
    public BrushPresetLibrary brushPresets;
    public ReferenceImageController referenceImages;
    public PersonalLibrary personalLibrary;
    public PaintDatabase paintDatabase;
    public LabFactoryController rustFactory;
    public LabFactoryController featherFactory;
    public FurFactoryController furFactory;
    public ScaleFactoryController scaleFactory;
    public FabMegascansSearch fabSearch;
    public SketchfabSearch sketchfabSearch;

    public const int KindCount = 11;
    // Decals have no list to hook, so they come from a folder scan of
    // StreamingAssets/Decals
    public string decalFolder = "Decals";

    public int[] counts = new int[11];
    public int decalFileCount = 0;
    public int revision = 0;
    public float lastRebuildMs = 0f;

    bool hooked = false;

    // The lists the panel draws from, and the signature of what each was built from
    readonly List<UnifiedLibraryEntry>[] lists = new List<UnifiedLibraryEntry>[11];
    public bool[] dirty = new bool[11];
    public bool[] fromCache = new bool[11];
    readonly int[] signatures = new int[11];
    // How long the first build of the lists took, for the measured numbers
    public float firstRebuildMs = -1f;

    void Awake()
    {
        for (int i = 0; i < KindCount; i++)
        {
            lists[i] = new List<UnifiedLibraryEntry>();
            dirty[i] = true;
            signatures[i] = int.MinValue;
        }
    }

    void OnDestroy()
    {
        // Nothing was subscribed unless Initialize ran.
        if (!hooked) return;
        if (pbrCatalog != null) pbrCatalog.OnCatalogChanged -= OnPbrChanged;
        if (textureLibrary != null) textureLibrary.OnLibraryChanged -= OnTexturesChanged;
        if (stampManager != null) stampManager.OnLibraryChanged -= OnStampsChanged;
        if (personalLibrary != null) personalLibrary.OnChanged -= OnPersonalChanged;
        if (referenceImages != null) referenceImages.OnWindowAdded -= OnReferencesChanged;
        // The gradient event is static, so it is taken off even when no instance is set.
        GradientPresetLibrary.UserGradientsChanged -= OnGradientsChanged;
        if (fabSearch != null) fabSearch.OnResultsChanged -= OnFabChanged;
        if (sketchfabSearch != null) sketchfabSearch.OnResultsChanged -= OnSketchfabChanged;
    }

    // Subscribes to the libraries once, after filling in any that are missing;
    // every list starts dirty, so the first time anything is needed it is built
    public void Initialize()
    {
        // Runs on every call, so references dropped since the last call are filled back in even
        // after hooking.
        ResolveMissing();
        // Subscribing is guarded so that repeated calls never add a handler twice. Sources found
        // by a later call are then not subscribed, and are caught only by CheckSignatures.
        if (hooked) return;
        hooked = true;

        if (pbrCatalog != null) pbrCatalog.OnCatalogChanged += OnPbrChanged;
        if (textureLibrary != null) textureLibrary.OnLibraryChanged += OnTexturesChanged;
        if (stampManager != null) stampManager.OnLibraryChanged += OnStampsChanged;
        if (personalLibrary != null) personalLibrary.OnChanged += OnPersonalChanged;
        if (referenceImages != null) referenceImages.OnWindowAdded += OnReferencesChanged;
        GradientPresetLibrary.UserGradientsChanged += OnGradientsChanged;
        if (fabSearch != null) fabSearch.OnResultsChanged += OnFabChanged;
        if (sketchfabSearch != null) sketchfabSearch.OnResultsChanged += OnSketchfabChanged;
    }

    // Fills in anything the builder left empty, and quietly puts any back that a test
    // or a reload dropped. Only fills a reference that is null - a component that is
    // still around is never replaced - so calling this any number of times is harmless
    public void ResolveMissing()
    {
        // Passing true to FindObjectOfType includes inactive objects.
        if (pbrCatalog == null)
            pbrCatalog = FindObjectOfType<OnlineMaterialCatalog>(true);
        if (gradientPresets == null)
        {
            // The live gradient manager's presets first, any preset library otherwise
            GradientManager gm = GradientManager.FindLive();
            if (gm != null) gradientPresets = gm.presets;
            if (gradientPresets == null)
                gradientPresets = FindObjectOfType<GradientPresetLibrary>(true);
        }
        if (textureLibrary == null)
            textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        if (stampManager == null)
            stampManager = FindObjectOfType<StampManager>(true);
        if (brushPresets == null)
            brushPresets = FindObjectOfType<BrushPresetLibrary>(true);
        if (referenceImages == null)
            referenceImages = FindObjectOfType<ReferenceImageController>(true);
        if (personalLibrary == null)
            personalLibrary = FindObjectOfType<PersonalLibrary>(true);
        if (paintDatabase == null)
            paintDatabase = FindObjectOfType<PaintDatabase>(true);
        if (furFactory == null)
            furFactory = FindObjectOfType<FurFactoryController>(true);
        if (scaleFactory == null)
            scaleFactory = FindObjectOfType<ScaleFactoryController>(true);
        if (fabSearch == null)
            fabSearch = FindObjectOfType<FabMegascansSearch>(true);
        if (sketchfabSearch == null)
            sketchfabSearch = FindObjectOfType<SketchfabSearch>(true);
    }

    void OnPbrChanged() { MarkDirty(UnifiedLibraryKind.PbrMaterial); }
    void OnTexturesChanged() { MarkDirty(UnifiedLibraryKind.Texture); }
    void OnStampsChanged() { MarkDirty(UnifiedLibraryKind.Stamp); }
    void OnReferencesChanged() { MarkDirty(UnifiedLibraryKind.Reference); }
    void OnGradientsChanged() { MarkDirty(UnifiedLibraryKind.Gradient); }
    void OnFabChanged() { MarkDirty(UnifiedLibraryKind.Megascans); }
    void OnSketchfabChanged() { MarkDirty(UnifiedLibraryKind.Sketchfab); }

    // Personal assets can be any of the kinds - a texture, a material, a brush, a
    // reference, a paint - so a change in it is taken as possibly anywhere
    void OnPersonalChanged()
    {
        MarkDirty(UnifiedLibraryKind.Texture);
        MarkDirty(UnifiedLibraryKind.Stamp);
        MarkDirty(UnifiedLibraryKind.Reference);
        MarkDirty(UnifiedLibraryKind.RealPaint);
        MarkDirty(UnifiedLibraryKind.PbrMaterial);
    }

    // ------------------------------------------------------------------ lists

    public void MarkDirty(UnifiedLibraryKind kind) { dirty[(int)kind] = true; }

    public void MarkAllDirty()
    {
        for (int i = 0; i < KindCount; i++) dirty[i] = true;
    }

    public List<UnifiedLibraryEntry> ListFor(UnifiedLibraryKind kind)
    {
        return lists[(int)kind];
    }

    public int TotalCount()
    {
        int n = 0;
        for (int i = 0; i < KindCount; i++) n += counts[i];
        return n;
    }

    // Catches changes the events above never announce. The gradient, brush and reference
    // sets are plain C# lists and not every edit to them raises one, so a signature
    // taken at build time is checked against the live one instead
    public void CheckSignatures()
    {
        for (int i = 0; i < KindCount; i++)
            if (SignatureOf((UnifiedLibraryKind)i) != signatures[i]) dirty[i] = true;
    }

    int SignatureOf(UnifiedLibraryKind kind)
    {
        switch (kind)
        {
            case UnifiedLibraryKind.PbrMaterial:
                // Signatures pack a source count and a personal count into one int: the source
                // count is scaled by 7919 so that, for example, 3 catalog assets and 2 personal
                // materials (3*7919+2 = 23759) do not read the same as 2 assets and 3 personal
                // ones (2*7919+3 = 15841). A missing source counts as -1, so losing a component
                // also reads as a change.
                return (pbrCatalog != null ? pbrCatalog.assets.Count : -1) * 7919 +
                       PersonalCount(LibraryItemKind.Material);
            case UnifiedLibraryKind.Gradient:
                // Gradient signatures use the count only, so renaming or editing stops is not
                // detected here.
                return gradientPresets != null ? gradientPresets.Count : -1;
            case UnifiedLibraryKind.Texture:
                return (textureLibrary != null ? textureLibrary.textures.Count : -1) * 7919 +
                       PersonalCount(LibraryItemKind.Texture);
            case UnifiedLibraryKind.Stamp:
                return (stampManager != null ? stampManager.stampTextures.Count : -1) * 7919 +
                       PersonalCount(LibraryItemKind.Brush);
            case UnifiedLibraryKind.Brush:
                return brushPresets != null ? brushPresets.presets.Count : -1;
            case UnifiedLibraryKind.Reference:
            {
                int n = PersonalCount(LibraryItemKind.Reference);
                if (referenceImages != null)
                {
                    // The window count is scaled by 7919 and each hidden window adds 31*(i+1), so
                    // hiding the first of two windows (+31) reads differently from hiding the
                    // second (+62).
                    n += referenceImages.windows.Count * 7919;
                    // Hiding one does not add or take a window, so it has to count
                    for (int i = 0; i < referenceImages.windows.Count; i++)
                        if (referenceImages.windows[i] != null && referenceImages.windows[i].hidden)
                            n += 31 * (i + 1);
                }
                return n;
            }
            case UnifiedLibraryKind.Factory:
                return FactoryPresetCount();
            case UnifiedLibraryKind.Decal:
                // decalFileCount is only set by BuildDecals, so new files on disk do not change
                // this signature. Decals rebuild only when marked dirty.
                return decalFileCount;
            case UnifiedLibraryKind.Megascans:
                // The search counts its own result sets
                return fabSearch != null ? fabSearch.revision : -1;
            case UnifiedLibraryKind.Sketchfab:
                return sketchfabSearch != null ? sketchfabSearch.revision : -1;
            case UnifiedLibraryKind.RealPaint:
                return PersonalCount(LibraryItemKind.RealPaint);
        }
        // Unlisted kinds sign as 0 and never turn dirty through CheckSignatures.
        return 0;
    }

    int PersonalCount(LibraryItemKind k)
    {
        // An unloaded library counts as 0, matching AddPersonal, which adds nothing then.
        if (personalLibrary == null || !personalLibrary.IsLoaded) return 0;
        return personalLibrary.CountOf(k);
    }

    int FactoryPresetCount()
    {
        int n = 0;
        // Each factory's preset count gets its own multiplier (1, 101, 10007, 1000003), so moving
        // presets from one factory to another still changes the sum. Large counts can overflow the
        // int; since this value is only compared for equality, the wrap does no harm.
        if (rustFactory != null && rustFactory.manager != null) n += rustFactory.manager.presets.Count;
        if (featherFactory != null && featherFactory.manager != null) n += featherFactory.manager.presets.Count * 101;
        if (furFactory != null && furFactory.manager != null) n += furFactory.manager.presets.Count * 10007;
        if (scaleFactory != null && scaleFactory.manager != null) n += scaleFactory.manager.presets.Count * 1000003;
        return n;
    }

    /// <summary>
    /// Makes every dirty list match its source. Returns true when something changed,
    /// so the panel knows to flow its cards again.
    /// </summary>
    public bool EnsureFresh()
    {
        bool any = false;
        float t0 = Time.realtimeSinceStartup;
        // The personal library has to be loaded before any build, because PersonalCount and
        // AddPersonal treat an unloaded library as empty.
        if (personalLibrary != null) personalLibrary.EnsureLoaded();
        for (int i = 0; i < KindCount; i++)
        {
            // Cards still standing for a kind are copies of the last run, not a
            // reason to rebuild it from here
            if (!dirty[i] || fromCache[i]) continue;
            // The dirty flag is cleared before building, so a build that throws still counts as
            // done and is not retried every call until a source changes again.
            dirty[i] = false;
            UnifiedLibraryKind kind = (UnifiedLibraryKind)i;
            List<UnifiedLibraryEntry> list = lists[i];
            // The list object is reused rather than replaced, so whoever holds it from ListFor
            // sees the new contents.
            list.Clear();
            try
            {
                Build(kind, list);
            }
            catch (Exception e)
            {
                Debug.LogError("[UnifiedLibrary] Building " + KindLabel(kind) + " failed: " + e);
            }
            counts[i] = list.Count;
            // The signature is taken after the build, so CheckSignatures compares against exactly
            // what these cards were built from.
            signatures[i] = SignatureOf(kind);
            any = true;
        }
        if (any)
        {
            revision++;
            lastRebuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
            if (firstRebuildMs < 0f) firstRebuildMs = lastRebuildMs;
        }
        return any;
    }

    /// <summary>
    /// Fills the lists with copies of what an earlier run built and saved, so the panel
    /// draws its cards in the first frame instead of after the first building pass. Only
    /// the kinds the cache holds are taken, and an empty cached kind is skipped.
    /// </summary>
    public void UseCached(List<UnifiedLibraryEntry>[] cached, int[] totals)
    {
        bool any = false;
        UnifiedLibraryKind[] kinds = UnifiedLibraryStartCache.CachedKinds;
        for (int k = 0; k < kinds.Length; k++)
        {
            int i = (int)kinds[k];
            // A null or empty cached kind leaves the live list and its dirty flag alone, so it is
            // built the ordinary way.
            if (cached[i] == null || cached[i].Count == 0) continue;
            lists[i].Clear();
            lists[i].AddRange(cached[i]);
            // The full size when the run counted it, else just what was stored
            counts[i] = Mathf.Max(totals[i], cached[i].Count);
            fromCache[i] = true;
            any = true;
        }
        // The revision goes up so the panel redraws from the cached cards.
        if (any) revision++;
    }

    /// <summary>
    /// Replaces one kind's cached cards with a real build, the sets that the panel's
    /// live run works through one at a time. Order does not matter since one needs
    /// nothing from another. Returns true if anything was built.
    /// </summary>
    public bool BuildCachedKind(UnifiedLibraryKind kind)
    {
        int i = (int)kind;
        // Returns false for a kind that is already live, so calling this again is harmless.
        if (!fromCache[i]) return false;
        fromCache[i] = false;
        dirty[i] = true;
        // EnsureFresh also rebuilds any other dirty kind that is not from the cache, so the result
        // can be true because of those.
        return EnsureFresh();
    }

    /// <summary>
    /// Every kind still marked from the cache is marked dirty and built the
    /// ordinary way.
    /// </summary>
    public void FinishCached()
    {
        for (int i = 0; i < KindCount; i++)
            if (fromCache[i]) { fromCache[i] = false; dirty[i] = true; }
        EnsureFresh();
    }

    public bool AnyFromCache()
    {
        for (int i = 0; i < KindCount; i++)
            if (fromCache[i]) return true;
        return false;
    }

    /// <summary>
    /// The live entry a cached card points at, matched by title, subtitle and
    /// factory id against the real lists; null when the item is no longer there.
    /// </summary>
    public UnifiedLibraryEntry FindLive(UnifiedLibraryEntry cached)
    {
        if (cached == null) return null;
        List<UnifiedLibraryEntry> list = lists[(int)cached.kind];
        // A null factoryId matches an empty one, since only factory entries set it.
        string fid = cached.factoryId ?? "";
        for (int i = 0; i < list.Count; i++)
        {
            UnifiedLibraryEntry e = list[i];
            // Cards that are still cached copies are never returned as live.
            if (e == null || e.fromCache) continue;
            if (e.title == cached.title && e.sub == cached.sub
                && (e.factoryId ?? "") == fid) return e;
        }
        // The subtitle of one kind can change while its title stays, so fall back on
        // the title alone before giving the selection up
        for (int i = 0; i < list.Count; i++)
        {
            UnifiedLibraryEntry e = list[i];
            if (e != null && !e.fromCache && e.title == cached.title) return e;
        }
        return null;
    }

    void Build(UnifiedLibraryKind kind, List<UnifiedLibraryEntry> list)
    {
        switch (kind)
        {
            case UnifiedLibraryKind.PbrMaterial: BuildPbr(list); break;
            case UnifiedLibraryKind.Gradient: BuildGradients(list); break;
            case UnifiedLibraryKind.Texture: BuildTextures(list); break;
            case UnifiedLibraryKind.Stamp: BuildStamps(list); break;
            case UnifiedLibraryKind.Brush: BuildBrushes(list); break;
            case UnifiedLibraryKind.Reference: BuildReferences(list); break;
            case UnifiedLibraryKind.Factory: BuildFactories(list); break;
            case UnifiedLibraryKind.RealPaint: BuildPaints(list); break;
            case UnifiedLibraryKind.Decal: BuildDecals(list); break;
            case UnifiedLibraryKind.Megascans: BuildMegascans(list); break;
            case UnifiedLibraryKind.Sketchfab: BuildSketchfab(list); break;
        }
    }

    void BuildSketchfab(List<UnifiedLibraryEntry> list)
    {
        if (sketchfabSearch == null) return;
        for (int i = 0; i < sketchfabSearch.results.Count; i++)
        {
            FabListing f = sketchfabSearch.results[i];
            if (f == null) continue;
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Sketchfab, f.title,
                SketchfabListing.SubLine(f));
            e.fab = f;
            e.index = i;
            e.thumbKey = f.thumbUrl;
            e.search = Hay(f.title + " " + f.rawTitle, f.category, f.licenseShort,
                string.Join(" ", f.tags.ToArray()), "3d model sketchfab kyushu specimen");
            list.Add(e);
        }
    }

    void BuildMegascans(List<UnifiedLibraryEntry> list)
    {
        if (fabSearch == null) return;
        for (int i = 0; i < fabSearch.results.Count; i++)
        {
            FabListing f = fabSearch.results[i];
            if (f == null) continue;
            string sub = f.TypeWord();
            if (!string.IsNullOrEmpty(f.category)) sub += " - " + f.category;
            // These open the Fab page, they are not imported here
            sub += f.free ? " - free on Fab (click to open)" : " - on Fab (click to open)";
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Megascans, f.title, sub);
            e.fab = f;
            e.index = i;
            e.thumbKey = f.thumbUrl;
            e.search = Hay(f.title, f.category, f.TypeWord(), string.Join(" ", f.tags.ToArray()),
                "megascans quixel fab");
            list.Add(e);
        }
    }

    // ----------------------------------------------------------------- builders

    void BuildPbr(List<UnifiedLibraryEntry> list)
    {
        AddPersonal(list, LibraryItemKind.Material, UnifiedLibraryKind.PbrMaterial, "pbr material my material");
        if (pbrCatalog == null) return;
        for (int i = 0; i < pbrCatalog.assets.Count; i++)
        {
            OnlineAsset a = pbrCatalog.assets[i];
            if (a == null) continue;
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.PbrMaterial, a.title, SiteName(a.provider));
            e.asset = a;
            e.thumbKey = a.thumbnailUrl;
            e.search = Hay(a.title, a.id, string.Join(" ", a.tags.ToArray()), a.provider, "pbr material");
            list.Add(e);
        }
    }

    static string SiteName(string provider)
    {
        return string.IsNullOrEmpty(provider) ? "PBR material" : provider;
    }

    void BuildGradients(List<UnifiedLibraryEntry> list)
    {
        if (gradientPresets == null) return;
        int count = gradientPresets.Count;
        for (int i = 0; i < count; i++)
        {
            string nm = gradientPresets.NameOf(i);
            bool mine = gradientPresets.IsUser(i);
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Gradient, nm,
                mine ? "My gradient" : "Gradient preset");
            e.index = i;
            // The stop set is part of the key, so two gradients with one name
            // do not share a thumbnail
            e.thumbKey = "grad:" + i + ":" + nm + ":" + gradientPresets.StopsTextOf(i);
            e.search = Hay(nm, mine ? "my gradient" : "", "gradient ramp");
            list.Add(e);
        }
    }

    void BuildTextures(List<UnifiedLibraryEntry> list)
    {
        if (textureLibrary != null)
        {
            for (int i = 0; i < textureLibrary.textures.Count; i++)
            {
                Texture2D t = textureLibrary.textures[i];
                if (t == null) continue;
                string nm = string.IsNullOrEmpty(t.name) ? "Texture " + (i + 1) : t.name;
                bool builtin = textureLibrary.IsBuiltIn(t);
                UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Texture, nm,
                    builtin ? "Built in texture" : "Texture in this session");
                e.index = i;
                e.liveTexture = t;
                e.search = Hay(nm, "texture pattern");
                list.Add(e);
            }
        }
        AddPersonal(list, LibraryItemKind.Texture, UnifiedLibraryKind.Texture, "texture pattern");
    }

    void BuildStamps(List<UnifiedLibraryEntry> list)
    {
        if (stampManager != null)
        {
            for (int i = 0; i < stampManager.stampTextures.Count; i++)
            {
                Texture2D t = stampManager.stampTextures[i];
                if (t == null) continue;
                string nm = string.IsNullOrEmpty(t.name) ? "Stamp " + (i + 1) : t.name;
                UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Stamp, nm, "Brush shape");
                e.index = i;
                e.liveTexture = t;
                e.search = Hay(nm, "stamp brush shape tip");
                list.Add(e);
            }
        }
        AddPersonal(list, LibraryItemKind.Brush, UnifiedLibraryKind.Stamp, "stamp brush shape tip");
    }

    void BuildBrushes(List<UnifiedLibraryEntry> list)
    {
        if (brushPresets == null) return;
        for (int i = 0; i < brushPresets.presets.Count; i++)
        {
            BrushPreset p = brushPresets.presets[i];
            if (p == null) continue;
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Brush, p.presetName,
                "Brush preset - hardness " + Mathf.RoundToInt(p.hardness * 100f) + "%");
            e.index = i;
            // Brushes with the same hardness and falloff, rounded to two places, share one
            // thumbnail.
            e.thumbKey = "brush:" + p.hardness.ToString("0.00") + ":" + p.falloffGamma.ToString("0.00");
            e.search = Hay(p.presetName, "brush preset");
            list.Add(e);
        }
    }

    void BuildReferences(List<UnifiedLibraryEntry> list)
    {
        if (referenceImages != null)
        {
            for (int i = 0; i < referenceImages.windows.Count; i++)
            {
                ReferenceImageWindow w = referenceImages.windows[i];
                if (w == null || w.texture == null) continue;
                string title = w.titleLabel != null && !string.IsNullOrEmpty(w.titleLabel.text)
                    ? w.titleLabel.text
                    : (string.IsNullOrEmpty(w.texture.name) ? "Reference " + (i + 1) : w.texture.name);
                UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Reference, title,
                    w.hidden ? "Reference in this project (hidden)" : "Reference in this project");
                e.refWindow = w;
                e.liveTexture = w.texture;
                e.search = Hay(title, "reference image photo");
                list.Add(e);
            }
        }
        AddPersonal(list, LibraryItemKind.Reference, UnifiedLibraryKind.Reference, "reference image photo");
    }

    void BuildFactories(List<UnifiedLibraryEntry> list)
    {
        AddLabFactory(list, rustFactory, "rust");
        AddLabFactory(list, featherFactory, "feather");

        if (furFactory != null && furFactory.manager != null)
        {
            List<FurPreset> presets = furFactory.manager.presets;
            for (int i = 0; i < presets.Count; i++)
            {
                if (presets[i] == null) continue;
                AddFactoryEntry(list, "fur", "Fur Factory", i, presets[i].label, presets[i].hint, "");
            }
        }
        if (scaleFactory != null && scaleFactory.manager != null)
        {
            List<ScalePreset> presets = scaleFactory.manager.presets;
            for (int i = 0; i < presets.Count; i++)
            {
                if (presets[i] == null) continue;
                AddFactoryEntry(list, "scale", "Scale Factory", i, presets[i].label, presets[i].hint, presets[i].group);
            }
        }
    }

    void AddLabFactory(List<UnifiedLibraryEntry> list, LabFactoryController c, string id)
    {
        if (c == null || c.manager == null) return;
        LabFactoryManager m = c.manager;
        // The manager is made ready before its presets are read.
        m.EnsureReady();
        for (int i = 0; i < m.presets.Count; i++)
        {
            LabPreset p = m.presets[i];
            if (p == null) continue;
            AddFactoryEntry(list, id, m.title, i, p.label, p.hint, GroupLabel(m, p.group));
        }
    }

    static string GroupLabel(LabFactoryManager m, string group)
    {
        for (int g = 0; g < m.presetGroups.Count; g++)
            if (m.presetGroups[g].value == group) return m.presetGroups[g].label;
        // A group with no matching entry keeps its raw value as the label.
        return group;
    }

    void AddFactoryEntry(List<UnifiedLibraryEntry> list, string id, string factoryTitle,
        int index, string label, string hint, string group)
    {
        UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Factory, label, factoryTitle);
        e.factoryId = id;
        e.index = index;
        e.thumbKey = "fac:" + id + ":" + index + ":" + label;
        e.search = Hay(label, hint, group, factoryTitle, "factory preset generator " + id);
        // The hint replaces the plain factory title as the subtitle only when there is one.
        if (!string.IsNullOrEmpty(hint)) e.sub = factoryTitle + " - " + hint;
        list.Add(e);
    }

    /// <summary>
    /// Every PNG under StreamingAssets/Decals, searched recursively so decals in
    /// subfolders are found too. Skips the thumbs folders and reads nothing more
    /// than the file names.
    /// </summary>
    void BuildDecals(List<UnifiedLibraryEntry> list)
    {
        // Reset first, so a missing folder or a failed listing leaves the count at 0.
        decalFileCount = 0;
        string root = Path.Combine(Application.streamingAssetsPath, decalFolder);
        if (!Directory.Exists(root)) return;

        string[] files;
        try { files = Directory.GetFiles(root, "*.png", SearchOption.AllDirectories); }
        catch (Exception e)
        {
            Debug.LogWarning("[UnifiedLibrary] Could not list decals in " + root + ": " + e.Message);
            return;
        }
        // Sorted, so a rebuild puts each card back where it was
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < files.Length; i++)
        {
            string f = files[i];
            string folder = Path.GetDirectoryName(f);
            // Thumbnails live in a "thumbs" folder beside each decal and must not become cards
            // themselves.
            if (string.Equals(Path.GetFileName(folder), "thumbs", StringComparison.OrdinalIgnoreCase))
                continue;

            string category = Path.GetFileName(folder);
            // The set name is the grandparent folder, for example Decals/SciFi/Panels/x.png gives
            // set SciFi and category Panels. Files directly under the root get the root's parent
            // as their set name.
            string setName = Path.GetFileName(Path.GetDirectoryName(folder));
            string file = Path.GetFileNameWithoutExtension(f);
            string title = TitleFromFile(file);
            // SciFi is the one folder whose name is an identifier rather than a word
            string setLabel = string.Equals(setName, "SciFi", StringComparison.OrdinalIgnoreCase)
                ? "Sci-fi" : setName;

            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.Decal, title,
                setLabel + " decal - " + category);
            e.filePath = f;
            // The index counts skipped thumb files too, so it is a position in the sorted file
            // array, not in the list.
            e.index = i;
            // A generated thumb beside the decal when one exists, the decal otherwise
            string thumb = Path.Combine(Path.Combine(folder, "thumbs"), file + ".png");
            e.thumbKey = "file:" + (File.Exists(thumb) ? thumb : f);
            e.search = Hay(title, file.Replace('_', ' '), category, setName, setLabel,
                "decal grayscale mask stencil sci fi scifi");
            list.Add(e);
            decalFileCount++;
        }
    }

    /// <summary>decal_bracket_01 -> "Decal Bracket 01"</summary>
    public static string TitleFromFile(string file)
    {
        // Empty pieces are dropped, so p is never empty in the loop. Example: "decal__a1" gives
        // "Decal A1".
        string[] parts = file.Split(new char[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            bool hasDigit = false;
            for (int c = 0; c < p.Length; c++) if (char.IsDigit(p[c])) hasDigit = true;
            // Short pieces containing a digit are upper-cased whole, so "v2" becomes "V2", while
            // "bracket01" only gets a capital B.
            parts[i] = hasDigit && p.Length <= 3
                ? p.ToUpperInvariant()
                : char.ToUpperInvariant(p[0]) + p.Substring(1);
        }
        return string.Join(" ", parts);
    }

    void BuildPaints(List<UnifiedLibraryEntry> list)
    {
        AddPersonal(list, LibraryItemKind.RealPaint, UnifiedLibraryKind.RealPaint, "real paint");
        if (paintDatabase == null) return;
        List<PaintEntry> paints = paintDatabase.Entries;
        if (paints == null) return;
        for (int i = 0; i < paints.Count; i++)
        {
            PaintEntry p = paints[i];
            if (p == null) continue;
            string sub = string.IsNullOrEmpty(p.code) ? p.brand + " " + p.line
                                                      : p.brand + " " + p.line + " " + p.code;
            UnifiedLibraryEntry e = NewEntry(UnifiedLibraryKind.RealPaint, p.name, sub);
            e.paint = p;
            e.index = i;
            e.hasColor = true;
            e.color = p.rgb;
            // Alpha is forced to 1 so a swatch always draws opaque.
            e.color.a = 1f;
            e.search = Hay(p.name, p.brand, p.line, p.code, p.hex, "real paint");
            list.Add(e);
        }
    }

    // -------------------------------------------------------------- personal

    void AddPersonal(List<UnifiedLibraryEntry> list, LibraryItemKind from,
                     UnifiedLibraryKind to, string words)
    {
        if (personalLibrary == null || !personalLibrary.IsLoaded) return;
        for (int i = 0; i < personalLibrary.items.Count; i++)
        {
            LibraryItem item = personalLibrary.items[i];
            // Only items of the requested personal kind are taken, which lets one personal list
            // feed several card kinds.
            if (item == null || item.kind != from) continue;

            UnifiedLibraryEntry e = NewEntry(to, item.name, "In my library");
            e.personal = item;
            if (from == LibraryItemKind.RealPaint)
            {
                e.hasColor = true;
                e.color = item.RgbColor();
                e.color.a = 1f;
                // The Trim removes the extra spaces left when brand, line or code are empty.
                e.sub = (item.brand + " " + item.line + " " + item.code).Trim() + " - in my library";
            }
            else if (!string.IsNullOrEmpty(item.thumb))
            {
                // The thumb is stored relative to the personal library
                e.thumbKey = "file:" + LibraryPaths.Absolute(item.thumb);
            }
            e.search = Hay(item.name, item.tags, item.brand, item.line, item.code, item.hex,
                words + " my library personal");
            list.Add(e);
        }
    }

    /// <summary>A new entry of one kind, with its title and subtitle filled in</summary>
    static UnifiedLibraryEntry NewEntry(UnifiedLibraryKind kind, string title, string sub)
    {
        UnifiedLibraryEntry e = new UnifiedLibraryEntry();
        e.kind = kind;
        // An empty title shows as "(no name)", so FindLive matches on that text as well.
        e.title = string.IsNullOrEmpty(title) ? "(no name)" : title;
        e.sub = sub ?? "";
        return e;
    }

    /// <summary>Joins whatever metadata exists into the one string filtering looks in</summary>
    static string Hay(params string[] parts)
    {
        StringBuilder sb = new StringBuilder(64);
        for (int i = 0; i < parts.Length; i++)
        {
            // Null or empty parts are skipped, so fields that are missing add no extra spaces.
            if (string.IsNullOrEmpty(parts[i])) continue;
            sb.Append(parts[i]);
            sb.Append(' ');
        }
        // Lower-cased once here, so filtering can compare it against a lower-cased query.
        return sb.ToString().ToLowerInvariant();
    }

    // ------------------------------------------------------------------ labels

    public static string KindLabel(UnifiedLibraryKind k)
    {
        switch (k)
        {
            case UnifiedLibraryKind.PbrMaterial: return "PBR Material";
            case UnifiedLibraryKind.Gradient: return "Gradient";
            case UnifiedLibraryKind.Texture: return "Texture";
            case UnifiedLibraryKind.Stamp: return "Stamp";
            case UnifiedLibraryKind.Brush: return "Brush";
            case UnifiedLibraryKind.Reference: return "Reference";
            case UnifiedLibraryKind.Factory: return "Generator Preset";
            case UnifiedLibraryKind.RealPaint: return "Real Paint";
            case UnifiedLibraryKind.Decal: return "Decal";
            case UnifiedLibraryKind.Megascans: return "Megascan (fab.com)";
            case UnifiedLibraryKind.Sketchfab: return "3D model (sketchfab.com)";
        }
        return "Item";
    }

    public static string GroupLabel(UnifiedLibraryKind k)
    {
        switch (k)
        {
            case UnifiedLibraryKind.PbrMaterial: return "PBR Materials";
            case UnifiedLibraryKind.Gradient: return "Gradients";
            case UnifiedLibraryKind.Texture: return "Textures";
            case UnifiedLibraryKind.Stamp: return "Stamps";
            case UnifiedLibraryKind.Brush: return "Brushes";
            case UnifiedLibraryKind.Reference: return "References";
            case UnifiedLibraryKind.Factory: return "Generators";
            case UnifiedLibraryKind.RealPaint: return "Real Paints";
            case UnifiedLibraryKind.Decal: return "Decals";
            case UnifiedLibraryKind.Megascans: return "Megascans (Fab)";
            case UnifiedLibraryKind.Sketchfab: return "3D Specimens (Sketchfab)";
        }
        return "Items";
    }
}
