using System.Collections.Generic;
using System.IO;
using JalnoNor.AssetForge;
using JalnoNor.Export;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Exports everything the model paints as one PBR set, in the naming convention the
/// buyer's engine expects. One click, one folder, no popup per map.
///
/// The base color is the painted layers flattened. A painted channel is written as
/// painted. Normal and roughness are derived from the base color when they were not
/// painted; every other standalone map is written only when painted, otherwise skipped.
/// Packed maps are always written, with each unpainted slot filled by that channel's
/// neutral value.
/// </summary>
public class PbrExporter : MonoBehaviour
{
    public enum MapDecision { Written, Generated, Skipped }

    [Header("Wiring")]
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public AppManager appManager;
    public StatusBarController statusBar;
    public LayerManager layerManager;
    public ExportShareGroups shareGroups;

    [Header("PBR channel painting")]
    /// <summary>Source of the painted channel maps.</summary>
    public PbrChannelComposite channelComposite;

    [Header("Export dirty marker")]
    /// <summary>Cleared when the export lands, so the export button knows the folder is current.</summary>
    public ExportDirtyTracker exportDirty;

    [Header("Relief bake")]
    /// <summary>Detail setting handed to the roughness derivation.</summary>
    public float roughnessDetail;

    /// <summary>Routes map generation through the quality path.</summary>
    public bool useQualityMaps;

    public float normalStrength = 4f;

    /// <summary>Base roughness the derived roughness map starts from (0..1).</summary>
    public float baseRoughness = 0.6f;

    public string lastSummary = "";

    /// <summary>Writes the whole set for a target engine, asking for the destination.</summary>
    public void ExportSet(TargetEngine engine)
    {
        // UI entry point (PbrExportButton): the explicit target.
        ExportSet(NamingConventionCatalog.FromEngine(engine));
    }

    /// <summary>The one export entry point, explicit target.</summary>
    public void ExportSet(NamingConvention convention)
    {
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string summary;

        if (!BuildSet(convention, textures, suffixes, out summary))
            return;

        // The model's own name is the default stem, the same way the single-map export
        // names its first file. Empty here would make the picker invent another.
        string defaultStem = DefaultStem();

        string folder;
        string stem;
        bool wrote = textureExporter.ExportNamedTexturesAsk(textures, suffixes, defaultStem,
            true, out folder, out stem);

        if (!wrote)
        {
            // A cancelled dialog is not a failure to name, and must not read as one.
            Report("PBR export canceled - nothing was written.", false);
            return;
        }

        Finish(folder, stem, convention, summary);
    }

    /// <summary>
    /// The whole set lands in one folder under one name, without a dialog - what the
    /// automated path wants.
    /// </summary>
    public bool ExportSetToFolder(NamingConvention convention, string folder, string stem,
                                  TextureFileFormat format)
    {
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        string summary;

        if (!BuildSet(convention, textures, suffixes, out summary))
            return false;

        if (string.IsNullOrEmpty(stem)) stem = DefaultStem();

        bool wrote = textureExporter.ExportNamedTexturesToFolder(textures, suffixes, stem,
            folder, true, stem, format);

        if (!wrote)
        {
            Report("PBR export failed - see the log.", true);
            return false;
        }
        Finish(folder, stem, convention, summary);
        return true;
    }

    /// <summary>
    /// Writes one set per shared UV map through the merger, then a set of their own for
    /// the surfaces that do not share.
    /// </summary>
    public bool ExportSharedToFolder(SharedTextureMerger merger, bool pbrSet, NamingConvention convention,
                                     string folder, string stem, TextureFileFormat format,
                                     string meshNameFallback, out string mergeReport)
    {
        mergeReport = "";
        if (merger == null)
        {
            Report("Shared texture export is not wired.", true);
            return false;
        }
        if (textureExporter == null)
        {
            Report("Shared texture export: not wired up.", true);
            return false;
        }
        if (string.IsNullOrEmpty(stem)) stem = DefaultStem();
        if (string.IsNullOrEmpty(meshNameFallback)) meshNameFallback = stem;

        List<int> letters = merger.LettersToBuild();
        if (letters.Count == 0)
        {
            Report("Shared texture export: no surfaces share a UV map.", true);
            return false;
        }

        List<string> reports = new List<string>();
        try
        {
            for (int i = 0; i < letters.Count; i++)
            {
                // The merger reads activeGroup when it builds. The finally block resets it to 0
                // even after an early return, so no group selection lingers after this call.
                merger.activeGroup = letters[i];
                string sub = merger.ActiveSub();
                List<Texture2D> textures = new List<Texture2D>();
                List<string> suffixes = new List<string>();

                if (pbrSet)
                {
                    string summary;
                    if (!merger.BuildSharedSet(convention, textures, suffixes, out summary))
                    {
                        Report(string.IsNullOrEmpty(merger.lastError)
                            ? "Shared texture export: nothing to write." : merger.lastError, true);
                        return false;
                    }
                    lastSummary = summary;
                }
                else
                {
                    Texture2D composite = merger.BuildSharedComposite();
                    if (composite == null)
                    {
                        Report(string.IsNullOrEmpty(merger.lastError)
                            ? "Shared texture export: nothing to write." : merger.lastError, true);
                        return false;
                    }
                    textures.Add(composite);
                    suffixes.Add(NamingConventionCatalog.CompositeSuffix(convention));
                }

                // The group's sub is placed in front of every suffix so that each group's files
                // get distinct names in the shared folder.
                for (int k = 0; k < suffixes.Count; k++) suffixes[k] = sub + suffixes[k];
                reports.Add(merger.DescribeMerge());

                if (!textureExporter.ExportNamedTexturesToFolder(textures, suffixes, stem, folder,
                        true, meshNameFallback, format))
                {
                    Report("Shared texture export failed - see the log.", true);
                    return false;
                }
            }
        }
        finally
        {
            merger.activeGroup = 0;
        }

        // Submeshes outside every group are written after all the groups. If the merger has no
        // groups, none are treated as standalone.
        List<int> own = merger.groups != null ? merger.groups.OwnSubmeshes() : new List<int>();
        if (own.Count > 0)
        {
            if (!ExportOwnSets(own, pbrSet, convention, folder, stem, format, meshNameFallback))
                return false;
            reports.Add(own.Count + (own.Count == 1 ? " surface" : " surfaces") + " with a set of its own");
        }

        mergeReport = string.Join("; ", reports.ToArray());
        Report("Shared image set exported. " + mergeReport, false);
        return true;
    }

    /// <summary>The surfaces outside every shared map, each written under its own name.</summary>
    bool ExportOwnSets(List<int> own, bool pbrSet, NamingConvention convention, string folder,
                       string stem, TextureFileFormat format, string meshNameFallback)
    {
        List<Texture2D> textures = new List<Texture2D>();
        List<string> suffixes = new List<string>();
        // For a PBR set the mesh-name fallback is used as the model name. For a composite set it
        // is replaced by the name the composite plan returns.
        string modelName = meshNameFallback;

        if (pbrSet)
        {
            string summary;
            if (!BuildSet(convention, textures, suffixes, out summary, own))
            {
                Report("Shared texture export: the own-map surfaces had nothing to write.", true);
                return false;
            }
        }
        else
        {
            if (layeredExporter == null)
            {
                Report("Shared texture export: not wired up.", true);
                return false;
            }
            Dictionary<int, string> plan = new Dictionary<int, string>();
            if (!layeredExporter.PlanCompositeSuffixByPositional(plan, out modelName))
            {
                Report("Shared texture export: no composite for the own-map surfaces.", true);
                return false;
            }
            string suffix = NamingConventionCatalog.CompositeSuffix(convention);
            for (int i = 0; i < own.Count; i++)
            {
                string sub;
                // Positions missing from the composite plan, or with no composite, are skipped
                // without reporting an error.
                if (!plan.TryGetValue(own[i], out sub)) continue;
                Texture2D composite = layeredExporter.GetSubmeshComposite(own[i], false);
                if (composite == null) continue;
                textures.Add(composite);
                suffixes.Add(sub + suffix);
            }
        }

        // Having nothing to write for the standalone surfaces still counts as success, because the
        // shared sets have already been written.
        if (textures.Count == 0) return true;

        bool wrote = textureExporter.ExportNamedTexturesToFolder(textures, suffixes, stem, folder,
            true, modelName, format);
        if (!wrote)
            Report("Shared texture export failed on the own-map surfaces - see the log.", true);
        return wrote;
    }

    /// <summary>Marks the folder as current and reports what was written.</summary>
    void Finish(string folder, string stem, NamingConvention convention, string summary)
    {
        // The marker pattern is the folder and stem followed by an underscore wildcard with a .png
        // extension. For example, folder Out and stem Bot_PBR give Out/Bot_PBR_*.png.
        if (exportDirty != null) exportDirty.MarkExported(Path.Combine(folder, stem) + "_*.png");
        lastSummary = summary;
        Report("PBR set exported (" + NamingConventionCatalog.Label(convention) + "). " + summary, false);
    }

    /// <summary>The model's own name as a PBR export's stem.</summary>
    string DefaultStem()
    {
        if (appManager != null && !string.IsNullOrEmpty(appManager.currentModelName))
            return appManager.currentModelName + "_PBR";
        return "Texture_PBR";
    }

    // ----- decisions -----

    /// <summary>What happens to one map of one submesh.</summary>
    public MapDecision Decide(int positional, PbrMapSpec spec)
    {
        // A packed map is always written, whatever was painted, because its unpainted slots take
        // neutral values. For a standalone map the order of checks is: painted, then derivable
        // (normal and roughness), then skipped.
        if (spec.packed) return MapDecision.Written;
        if (channelComposite != null && channelComposite.HasPainted(positional, spec.channel))
            return MapDecision.Written;
        if (spec.channel == PaintChannel.Normal || spec.channel == PaintChannel.Rough)
            return MapDecision.Generated;
        return MapDecision.Skipped;
    }

    /// <summary>What happens to one map on the whole model's shared texture.</summary>
    public MapDecision DecideShared(PbrMapSpec spec)
    {
        if (spec.packed) return MapDecision.Written;
        if (AnyPainted(spec.channel)) return MapDecision.Written;
        if (spec.channel == PaintChannel.Normal || spec.channel == PaintChannel.Rough)
            return MapDecision.Generated;
        return MapDecision.Skipped;
    }

    /// <summary>What happens to one map on a group's shared texture.</summary>
    public MapDecision DecideShared(PbrMapSpec spec, List<int> members)
    {
        // With no member list this falls back to the whole-model rule, which checks every visible
        // submesh.
        if (members == null) return DecideShared(spec);
        if (spec.packed) return MapDecision.Written;
        if (AnyPainted(spec.channel, members)) return MapDecision.Written;
        if (spec.channel == PaintChannel.Normal || spec.channel == PaintChannel.Rough)
            return MapDecision.Generated;
        return MapDecision.Skipped;
    }

    /// <summary>True when any of the members has the channel painted.</summary>
    public bool AnyPainted(PaintChannel ch, List<int> members)
    {
        if (members == null) return AnyPainted(ch);
        if (channelComposite == null) return false;
        for (int i = 0; i < members.Count; i++)
            if (channelComposite.HasPainted(members[i], ch)) return true;
        return false;
    }

    /// <summary>True when any visible submesh has the channel painted.</summary>
    public bool AnyPainted(PaintChannel ch)
    {
        if (channelComposite == null || paintEngine == null) return false;
        int count = paintEngine.GetSubmeshCount();
        for (int s = 0; s < count; s++)
        {
            // Hidden submeshes do not count as painted, so paint on a hidden surface alone will
            // not cause a whole-model map to be written.
            if (layerManager != null && layerManager.IsPositionalSubmeshHidden(s)) continue;
            if (channelComposite.HasPainted(s, ch)) return true;
        }
        return false;
    }

    // ----- one map at a time -----

    /// <summary>One channel's map for one submesh, painted or derived, built fresh.</summary>
    public Texture2D BuildChannelTexture(int positional, PaintChannel ch, Texture2D albedo, bool flipGreen)
    {
        if (albedo == null) return null;
        // useQualityPath is a static setting, so it is set again before every build. That way the
        // latest value of useQualityMaps applies even if other code has changed it.
        PBRMapGen.useQualityPath = useQualityMaps;
        Dictionary<PaintChannel, Texture2D> cache = new Dictionary<PaintChannel, Texture2D>();
        return ChannelTexture(positional, ch, albedo, flipGreen, cache);
    }

    /// <summary>One channel's painted map for one submesh, or null when it was not painted.</summary>
    public Texture2D BuildPaintedChannelTexture(int positional, PaintChannel ch, int width, int height)
    {
        if (channelComposite == null) return null;
        if (!channelComposite.HasPainted(positional, ch)) return null;
        return channelComposite.Composite(positional, ch, width, height);
    }

    // ----- planning

    /// <summary>The file suffixes one export would write, and notes on what was skipped or generated.</summary>
    public bool PlanSet(NamingConvention convention, List<string> suffixes, List<string> notes)
    => PlanSet(convention, suffixes, notes, false);

    /// <summary>The file suffixes one export would write, and notes on what was skipped or generated.</summary>
    public bool PlanSet(NamingConvention convention, List<string> suffixes, List<string> notes, bool sharedTexture)
    {
        suffixes.Clear();
        notes.Clear();

        // Planning stops early with no suffixes if nothing is being painted or there are no
        // submeshes, and DescribeSet turns that into its "paint something first" line.
        if (paintEngine == null || !paintEngine.isPainting) return false;
        if (paintEngine.GetSubmeshCount() <= 0) return false;

        // The maps the convention has a code for.
        List<PbrMapSpec> rows = NamingConventionCatalog.Maps(convention);

        // Bucketed by what happened, not per file, so each name is printed once.
        HashSet<string> skipped = new HashSet<string>();
        HashSet<string> generated = new HashSet<string>();
        HashSet<string> neutral = new HashSet<string>();
        List<string> skippedOrder = new List<string>();
        List<string> generatedOrder = new List<string>();
        List<string> neutralOrder = new List<string>();
        List<string> subs = new List<string>();
        List<int> positionals = new List<int>();
        List<List<int>> members = new List<List<int>>();
        List<bool> shared = new List<bool>();
        BuildPasses(sharedTexture, subs, positionals, members, shared);

        for (int s = 0; s < subs.Count; s++)
        {
            string sub = subs[s];
            int positional = positionals[s];
            bool group = shared[s];
            List<int> idxs = members[s];
            suffixes.Add(sub + NamingConventionCatalog.BaseColorSuffix(convention));

            for (int i = 0; i < rows.Count; i++)
            {
                PbrMapSpec spec = rows[i];
                MapDecision d = group ? DecideShared(spec, idxs) : Decide(positional, spec);

                if (d == MapDecision.Skipped)
                {
                    if (skipped.Add(spec.label)) skippedOrder.Add(spec.label);
                    continue;
                }
                // A generated map still falls through to be planned as a file. Only a skipped map
                // leaves the loop early.
                if (d == MapDecision.Generated && generated.Add(spec.label))
                    generatedOrder.Add(spec.label);
                if (spec.packed)
                    NoteNeutralSlots(positional, spec, neutral, neutralOrder, group, idxs);

                suffixes.Add(sub + spec.suffix);
            }
        }

        if (skippedOrder.Count > 0)
            notes.Add(Join(skippedOrder) + ": not painted, skipped");
        if (generatedOrder.Count > 0)
            notes.Add(Join(generatedOrder) + ": generated from color");
        if (neutralOrder.Count > 0)
            notes.Add(Join(neutralOrder) + ": not painted, neutral value packed");
        if (channelComposite == null)
            notes.Add("painted channels not wired - color only");

        // The base colour suffix is added for every pass, so this is true whenever there is at
        // least one pass.
        return suffixes.Count > 0;
    }

    /// <summary>One submesh's files under its own name, for automated export tasks.</summary>
    public PbrSubmeshFiles PlanSubmesh(NamingConvention convention, int positional,
                                       string stem, string modelName, string extension)
    => PlanSubmesh(convention, positional, stem, modelName, extension, false);

    /// <summary>One submesh's files under its own name, for automated export tasks.</summary>
    public PbrSubmeshFiles PlanSubmesh(NamingConvention convention, int positional,
                                       string stem, string modelName, string extension,
                                       bool sharedTexture)
    {
        if (paintEngine == null || !paintEngine.isPainting) return null;

        int count = paintEngine.GetSubmeshCount();
        // A positional outside the model's range returns null instead of throwing.
        if (positional < 0 || positional >= count) return null;

        string sub = SubFor(positional, sharedTexture);
        bool group;
        List<int> members = SharedMembersFor(positional, sharedTexture, out group);

        var files = new PbrSubmeshFiles();
        files.positional = positional;
        files.baseColor = ExportFileNamer.Compose(stem, sub + NamingConventionCatalog.BaseColorSuffix(convention),
                                                  modelName) + "." + extension;

        List<PbrMapSpec> rows = NamingConventionCatalog.Maps(convention);
        for (int i = 0; i < rows.Count; i++)
        {
            PbrMapSpec spec = rows[i];
            // Packed maps are left out of the per-submesh file list, which keeps only the base
            // colour and the standalone channels.
            if (spec.packed) continue;
            if ((group ? DecideShared(spec, members) : Decide(positional, spec)) != MapDecision.Skipped)
                files.Set(spec.channel, ExportFileNamer.Compose(stem, sub + spec.suffix, modelName) + "." + extension);
        }
        return files;
    }

    /// <summary>One line for the export window, ahead of the click: what this convention writes.</summary>
    public string DescribeSet(NamingConvention convention)
    => DescribeSet(convention, false);

    /// <summary>One line for the export window, ahead of the click: what this convention writes.</summary>
    public string DescribeSet(NamingConvention convention, bool sharedTexture)
    {
        // One plan, not a second hand-written decision tree: the shared planner is asked
        // and this only words the answer, with the same decision rule the writer uses.
        List<string> suffixes = new List<string>();
        List<string> notes = new List<string>();
        if (!PlanSet(convention, suffixes, notes, sharedTexture))
            return "Writes: nothing - paint something first.";

        List<string> written = new List<string>();
        written.Add(NamingConventionCatalog.BaseColorLabel(convention));

        List<PbrMapSpec> rows = NamingConventionCatalog.Maps(convention);
        List<string> subs = new List<string>();
        List<int> positionals = new List<int>();
        List<List<int>> members = new List<List<int>>();
        List<bool> shared = new List<bool>();
        BuildPasses(sharedTexture, subs, positionals, members, shared);
        for (int i = 0; i < rows.Count; i++)
        {
            bool any = false;
            // The inner loop stops at the first pass that writes this row, so a label is listed
            // once whenever any surface writes it.
            for (int s = 0; s < subs.Count && !any; s++)
            {
                MapDecision d = shared[s] ? DecideShared(rows[i], members[s])
                                          : Decide(positionals[s], rows[i]);
                any = d != MapDecision.Skipped;
            }
            if (any) written.Add(rows[i].label);
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("Writes: ").Append(Join(written));
        for (int n = 0; n < notes.Count; n++) sb.Append(" (").Append(notes[n]).Append(")");
        return sb.ToString();
    }

    /// <summary>Note one packed file's unpainted slots once each, neutral and named.</summary>
    void NoteNeutralSlots(int positional, PbrMapSpec spec, HashSet<string> seen, List<string> order,
                          bool sharedTexture, List<int> members)
    {
        PackSource[] sources = { spec.r, spec.g, spec.b, spec.a };
        for (int i = 0; i < sources.Length; i++)
        {
            PaintChannel ch = PbrMapSpec.SlotChannel(sources[i]);
            if (ch == PaintChannel.None) continue;
            bool painted = sharedTexture
                ? AnyPainted(ch, members)
                : (channelComposite != null && channelComposite.HasPainted(positional, ch));
            if (painted) continue;
            string name = ChannelLayerManager.DisplayName(ch);
            if (seen.Add(name)) order.Add(name);
        }
    }

    static string Join(List<string> items)
    {
        // A single item is returned unchanged. An empty list joins to an empty string.
        if (items.Count == 1) return items[0];
        return string.Join(", ", items.ToArray());
    }

    /// <summary>
    /// Build the whole UV set as named textures. Nothing is written.
    /// </summary>
    public bool BuildSet(NamingConvention convention, List<Texture2D> textures,
                          List<string> suffixes, out string summary)
    => BuildSet(convention, textures, suffixes, out summary, null);

    /// <summary>Build the UV set as named textures, limited to the listed positions when given.</summary>
    public bool BuildSet(NamingConvention convention, List<Texture2D> textures,
                         List<string> suffixes, out string summary, List<int> only)
    {
        summary = "";
        textures.Clear();
        suffixes.Clear();

        if (paintEngine == null || layeredExporter == null || textureExporter == null)
        {
            Report("PBR export: not wired up.", true);
            return false;
        }
        if (!paintEngine.isPainting)
        {
            Report("PBR export: paint something first.", true);
            return false;
        }

        int count = paintEngine.GetSubmeshCount();
        if (count <= 0)
        {
            Report("PBR export: no paintable submeshes.", true);
            return false;
        }

        PBRMapGen.useQualityPath = useQualityMaps;

        // The summary comes from the planner before anything is built, so the status line and the
        // export window describe the same decisions.
        summary = DescribeSet(convention);

        // Numbering begins only with two or more submeshes. A single submesh gets an empty number,
        // and a model with three gives _1, _2 and _3.
        bool numbered = count > 1;
        bool flipGreen = NamingConventionCatalog.FlipGreen(convention);
        List<PbrMapSpec> rows = NamingConventionCatalog.Maps(convention);

        for (int i = 0; i < count; i++)
        {
            // When a restriction list is given, positions outside it are skipped but keep their
            // original numbering, so the names still match the unrestricted export.
            if ((only != null) && (!only.Contains(i))) continue;
            Texture2D baseColor = layeredExporter.GetSubmeshComposite(i, false);
            // A submesh with no composite writes nothing at all: no base colour and no other maps.
            if (baseColor == null) continue;

            string sub = UdimExportNaming.PbrSub(paintEngine, i, numbered ? "_" + (i + 1) : "");

            textures.Add(baseColor);
            suffixes.Add(sub + NamingConventionCatalog.BaseColorSuffix(convention));

            Dictionary<PaintChannel, Texture2D> built = new Dictionary<PaintChannel, Texture2D>();
            // This tracks which built maps went into the texture list as files, so the cleanup
            // below can tell them apart from maps that were used only as packing inputs.
            HashSet<Texture2D> handed = new HashSet<Texture2D>();

            for (int r = 0; r < rows.Count; r++)
            {
                PbrMapSpec spec = rows[r];
                if (Decide(i, spec) == MapDecision.Skipped) continue;

                if (!spec.packed)
                {
                    // A standalone map, exactly as the convention names it.
                    Texture2D m = ChannelTexture(i, spec.channel, baseColor, flipGreen, built);
                    if (m == null) continue;
                    textures.Add(m);
                    suffixes.Add(sub + spec.suffix);
                    handed.Add(m);
                    continue;
                }

                // A packed file: assemble it per the plan. A source with nothing painted
                // does not stop the file - it writes its own neutral value for that slot.
                Texture2D r0 = SlotTexture(i, spec.r, baseColor, built);
                Texture2D g = SlotTexture(i, spec.g, baseColor, built);
                Texture2D b = SlotTexture(i, spec.b, baseColor, built);
                Texture2D a = SlotTexture(i, spec.a, baseColor, built);

                Texture2D packed = ChannelPacker.Pack(spec, baseColor.width, baseColor.height,
                    r0, g, b, a,
                    SlotNeutral(i, spec.r), SlotNeutral(i, spec.g),
                    SlotNeutral(i, spec.b), SlotNeutral(i, spec.a));
                textures.Add(packed);
                suffixes.Add(sub + spec.suffix);
            }

            // Intermediate maps that were only packed, never handed out, are released here.
            foreach (KeyValuePair<PaintChannel, Texture2D> done in built)
            {
                if (done.Value != null && !handed.Contains(done.Value))
                    UnityEngine.Object.Destroy(done.Value);
            }
        }

        // If every submesh is skipped, the build fails here even though the setup checks passed.
        if (textures.Count == 0)
        {
            Report("PBR export: nothing to write.", true);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The maps one submesh should have, as a channel-keyed dictionary, for the automated path.
    /// </summary>
    public bool BuildSubmeshMaps(int positional, out Texture2D albedo, Dictionary<PaintChannel, Texture2D> maps)
    {
        albedo = null;
        maps.Clear();

        if (paintEngine == null || layeredExporter == null) return false;
        if (!paintEngine.isPainting) return false;
        if (positional < 0 || positional >= paintEngine.GetSubmeshCount()) return false;

        PBRMapGen.useQualityPath = useQualityMaps;
        albedo = layeredExporter.GetSubmeshComposite(positional, false);
        if (albedo == null) return false;

        // Standalone maps use the generic base-color suffix; the caller picks
        // its own naming, so only the derivation is used from here.
        List<PbrMapSpec> rows = NamingConventionCatalog.Maps(NamingConvention.Generic);
        for (int i = 0; i < rows.Count; i++)
        {
            PbrMapSpec spec = rows[i];
            if (spec.packed) continue;
            if (Decide(positional, spec) == MapDecision.Skipped) continue;

            Texture2D m = ChannelTexture(positional, spec.channel, albedo, false, maps);
            // The cache keeps a null entry for a channel that produced nothing, so it is removed
            // here and the caller sees only real maps.
            if (m == null) maps.Remove(spec.channel);
        }
        return true;
    }

    // ----- per-channel generation -----

    Texture2D ChannelTexture(int positional, PaintChannel ch, Texture2D albedo, bool flipGreen,
                              Dictionary<PaintChannel, Texture2D> cache)
    {
        Texture2D cached;
        // The cache is per submesh and per pass. A map built once is reused when a second row
        // needs the same channel, for instance a standalone map and a packed slot both reading it.
        if (cache.TryGetValue(ch, out cached)) return cached;

        Texture2D result = null;

        if (channelComposite != null)
            result = channelComposite.Composite(positional, ch, albedo.width, albedo.height);

        if (result == null)
        {
            // Nothing painted. The two maps that can be derived from the paint are;
            // everything else stays absent rather than invented.
            if (ch == PaintChannel.Normal)
            {
                result = PBRMapGen.NormalFromAlbedo(albedo, normalStrength, flipGreen);
                cache[ch] = result;
                return result; // already flipped if asked
            }
            if (ch == PaintChannel.Rough)
            {
                result = PBRMapGen.RoughnessFromAlbedo(albedo, baseRoughness, roughnessDetail, false);
            }
        }

        // A painted normal map is flipped here, and a derived one has already returned above,
        // because NormalFromAlbedo takes the flip itself. Removing that early return would flip a
        // derived normal twice and restore the original green direction.
        if (result != null && ch == PaintChannel.Normal && flipGreen)
        {
            Texture2D flipped = ChannelPacker.FlipGreen(result);
            // The unflipped map is destroyed once the flipped copy exists. The cache only ever
            // holds the flipped map, so the same channel is never flipped twice in one pass.
            UnityEngine.Object.Destroy(result);
            result = flipped;
        }

        cache[ch] = result;
        return result;
    }

    /// <summary>The painted map a packed slot reads, or null when nothing is painted.</summary>
    Texture2D SlotTexture(int positional, PackSource src, Texture2D albedo,
                          Dictionary<PaintChannel, Texture2D> cache)
    {
        PaintChannel ch = PbrMapSpec.SlotChannel(src);
        if (ch == PaintChannel.None) return null;
        // Only painted channels are composited for a slot. Unpainted slots return null and fall
        // back to the neutral value, and are never derived from colour the way standalone normal
        // and roughness maps are.
        if (channelComposite == null || !channelComposite.HasPainted(positional, ch)) return null;

        Texture2D cached;
        if (cache.TryGetValue(ch, out cached)) return cached;

        cached = channelComposite.Composite(positional, ch, albedo.width, albedo.height);
        cache[ch] = cached;
        return cached;
    }

    /// <summary>What an untouched slot packs as, on that SOURCE's own contract.</summary>
    float SlotNeutral(int positional, PackSource src)
    {
        PaintChannel ch = PbrMapSpec.SlotChannel(src);
        // A slot with no channel packs as 0. Every other slot packs as its own channel's neutral
        // value, not as one shared default.
        return ch == PaintChannel.None ? 0f : PbrChannelComposite.Neutral(ch);
    }

    #region sharing

    /// <summary>The file a submesh's composite is written to under this set's share groups.
    /// A submesh in a group writes the group's file; one outside every group writes its own
    /// file under the layered exporter's plan.</summary>
    public string SharedCompositeName(int positional, NamingConvention convention, string stem,
                                      string modelName, string extension)
    {
        string suffix = NamingConventionCatalog.CompositeSuffix(convention);
        // Without share groups, every submesh is treated as belonging to group 1, which is one
        // file for the whole model with an empty sub.
        int group = shareGroups != null ? shareGroups.GroupOf(positional) : 1;
        if (shareGroups == null || group > 0)
        {
            string sub = shareGroups != null ? shareGroups.GroupSub(group) : "";
            return ExportFileNamer.Compose(stem, sub + suffix, modelName) + "." + extension;
        }

        // Outside every group: the submesh's own file from the composite plan.
        Dictionary<int, string> plan = new Dictionary<int, string>();
        string planModelName;
        if (layeredExporter == null || !layeredExporter.PlanCompositeSuffixByPositional(plan, out planModelName))
            return null;
        string ownSub;
        if (!plan.TryGetValue(positional, out ownSub)) return null;
        return ExportFileNamer.Compose(stem, ownSub + suffix, planModelName) + "." + extension;
    }

    /// <summary>Every file a shared composite export will write.</summary>
    public List<string> PlanSharedCompositeFiles(NamingConvention convention, string stem,
                                                 string modelName, string extension)
    {
        var files = new List<string>();
        string suffix = NamingConventionCatalog.CompositeSuffix(convention);
        // Without share groups, the whole model writes a single composite file.
        if (shareGroups == null) { files.Add(ExportFileNamer.Compose(stem, suffix, modelName) + "." + extension); return files; }
        List<int> letters = shareGroups.GroupLetters();
        for (int i = 0; i < letters.Count; i++)
            files.Add(ExportFileNamer.Compose(stem, shareGroups.GroupSub(letters[i]) + suffix, modelName) + "." + extension);
        List<int> own = shareGroups.OwnSubmeshes();
        for (int i = 0; i < own.Count; i++)
        {
            string name = SharedCompositeName(own[i], convention, stem, modelName, extension);
            if (name != null) files.Add(name);
        }
        return files;
    }

    /// <summary>A submesh's own positional file name, numbered when the model has more than
    /// one submesh.</summary>
    string OwnSub(int positional)
    {
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        return UdimExportNaming.PbrSub(paintEngine, positional,
                                       count > 1 ? "_" + (positional + 1) : "");
    }

    /// <summary>The name a submesh's maps build and write under - the group's sub when
    /// it shares a map, its own positional file name when it does not.</summary>
    public string SubFor(int positional, bool sharedTexture)
    {
        if (sharedTexture)
        {
            if (shareGroups == null) return "";
            int group = shareGroups.GroupOf(positional);
            if (group > 0) return shareGroups.GroupSub(group);
        }
        return OwnSub(positional);
    }

    /// <summary>The positional ids a submesh's maps are built from, or null when it does
    /// not share or when the whole model shares one map.</summary>
    List<int> SharedMembersFor(int positional, bool sharedTexture, out bool shared)
    {
        shared = false;
        if (!sharedTexture) return null;
        if (shareGroups == null) { shared = true; return null; }

        int group = shareGroups.GroupOf(positional);
        if (group <= 0) return null;
        shared = true;
        return shareGroups.Members(group);
    }

    /// <summary>The file passes an export takes - one per shared map name, then one per
    /// submesh that stands alone.</summary>
    void BuildPasses(bool sharedTexture, List<string> subs, List<int> positionals,
                     List<List<int>> members, List<bool> shared)
    {
        // BuildPasses reads paintEngine without checking it. Every caller here has already checked
        // paintEngine for null.
        int count = paintEngine.GetSubmeshCount();

        // Shared mode without groups needs only one pass over the whole model. It uses positional
        // 0 and no member list, so DecideShared checks all visible submeshes.
        if (sharedTexture && shareGroups == null)
        {
            // Whole model - one shared pass.
            subs.Add(""); positionals.Add(0); members.Add(null); shared.Add(true);
            return;
        }

        if (sharedTexture)
        {
            List<int> letters = shareGroups.GroupLetters();
            for (int i = 0; i < letters.Count; i++)
            {
                List<int> m = shareGroups.Members(letters[i]);
                subs.Add(shareGroups.GroupSub(letters[i]));
                // A group's representative positional is its first member, or 0 if the group is
                // empty. This only matters for packed-slot checks and per-position naming.
                positionals.Add(m.Count > 0 ? m[0] : 0);
                members.Add(m); shared.Add(true);
            }
            List<int> own = shareGroups.OwnSubmeshes();
            for (int i = 0; i < own.Count; i++)
            {
                subs.Add(OwnSub(own[i]));
                positionals.Add(own[i]);
                members.Add(null); shared.Add(false);
            }
            return;
        }

        for (int i = 0; i < count; i++)
        {
            subs.Add(OwnSub(i));
            positionals.Add(i);
            members.Add(null); shared.Add(false);
        }
    }

    #endregion

    /// <summary>Logs the message and shows it in the status bar.</summary>
    void Report(string message, bool isError)
    {
        if (isError) Debug.LogWarning("[PbrExporter] " + message);
        else Debug.Log("[PbrExporter] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
