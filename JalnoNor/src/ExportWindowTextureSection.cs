using System.Collections.Generic;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The Textures half of the export settings: the PBR set, then the flat Composite layers. One
/// panel, with each setting on one horizontal row. Switching to Composite enables the Layers and Submeshes
/// rows that only mean something for the composite.</summary>
public class ExportWindowTextureSection
{
    public ExportWindow owner;
    public VisualElement root;
    public Toggle exportToggle;
    public VisualElement options;
    public SegmentedControl whatSeg;
    public SegmentedControl formatSeg;
    /// <summary>Which color space an EXR's color maps are written in: linear Rec.709, ACEScg, or ACES 2065-1.
    /// Only means something for the EXR format, so it sits greyed otherwise.</summary>
    public SegmentedControl exrSpaceSeg;
    public VisualElement exrSpaceRow;
    public SegmentedControl layersSeg;
    public SegmentedControl submeshSeg;
    public VisualElement layersRow;
    public VisualElement submeshRow;
    public Toggle sharedToggle;
    public Label sharedDesc;
    public Label sharedOverlapNote;
    /// <summary>The colour the export paths' overlap warning shows in.</summary>
    public static readonly Color OverlapNoteColor = new Color(0.95f, 0.32f, 0.3f, 1f);
    /// <summary>The problem behind the visible warning.</summary>
    public string lastOverlapWhy = "";
    public DarkDropdown namingDropdown;
    public Label namingDesc;
    public Label writesLine;

    /// <summary>Two options for a segmented control, with their titles and tooltips.</summary>
    static List<SegmentedControl.Option> Opts(string v1, string l1, string t1, string v2, string l2, string t2)
    {
        var o = new List<SegmentedControl.Option>();
        o.Add(new SegmentedControl.Option { value = v1, label = l1, tooltip = t1 });
        o.Add(new SegmentedControl.Option { value = v2, label = l2, tooltip = t2 });
        return o;
    }

    static SegmentedControl.Option Opt(string v, string l, string t)
    {
        return new SegmentedControl.Option { value = v, label = l, tooltip = t };
    }

    /// <summary>
    /// Any format other than Tga or Exr maps to "png", which is the fallback key.
    /// </summary>
    static string FormatKey(TextureFileFormat f)
    {
        if (f == TextureFileFormat.Tga) return "tga";
        if (f == TextureFileFormat.Exr) return "exr";
        return "png";
    }

    /// <summary>
    /// An unknown key falls back to Png, so FormatKey and FormatFromKey round-trip for all three
    /// formats.
    /// </summary>
    static TextureFileFormat FormatFromKey(string v)
    {
        if (v == "tga") return TextureFileFormat.Tga;
        if (v == "exr") return TextureFileFormat.Exr;
        return TextureFileFormat.Png;
    }

    public void Build(VisualElement parent, ExportWindow win)
    {
        owner = win;

        root = new VisualElement();
        root.style.marginLeft = 12;
        root.style.marginRight = 12;

        root.Add(ExportWindow.SectionLabel("TEXTURES", 14f));

        exportToggle = new Toggle();
        exportToggle.label = "Export textures";
        exportToggle.tooltip = "Write the painted textures beside the mesh (or on their own).";
        // The value is set without notifying, so building the panel does not fire the callback and
        // trigger a Refresh.
        exportToggle.SetValueWithoutNotify(owner.plan.exportTextures);
        exportToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.exportTextures = evt.newValue;
            SyncEnabled();
            owner.Refresh();
        });
        ExportWindow.StyleToggle(exportToggle, win);
        CheckboxToggle.Attach(exportToggle, win.theme);
        root.Add(exportToggle);

        options = new VisualElement();
        options.style.marginLeft = 4;
        options.style.marginTop = 4;
        root.Add(options);

        // What is saved comes first.
        whatSeg = new SegmentedControl(win.theme);
        whatSeg.onChange = v =>
        {
            owner.plan.pbrSet = v == "pbr";
            SyncEnabled();
            owner.Refresh();
        };
        options.Add(Row("What", whatSeg.Build(Opts(
            "composite", "Composite",
            "The color layers flattened: what you see, as one picture per submesh.",
            "pbr", "PBR set", "Color plus the painted Normal, Metallic, Roughness, AO and Height maps, named and packed for the convention below."),
            owner.plan.pbrSet ? "pbr" : "composite")));

        // PNG, TGA or OpenEXR: the image format all of the above is written as.
        formatSeg = new SegmentedControl(win.theme);
        formatSeg.onChange = v =>
        {
            owner.plan.format = FormatFromKey(v);
            // The format lives in two places, the plan and TextureExportFormatSetting. Both are
            // set here, so changing one without the other would let them disagree.
            TextureExportFormatSetting.Set(owner.plan.format);
            SyncEnabled();
            owner.Refresh();
        };
        var fmtOpts = Opts(
             "png", "PNG", "Lossless, everything reads it.",
             "tga", "TGA", "Lossless, uncompressed, for pipelines that want it.");
        fmtOpts.Add(Opt("exr", "EXR", "OpenEXR, half float, scene linear. For ACES pipelines (Blender 5 ACEScg, Nuke, Houdini, Maya). Color maps go out in the EXR color space below; Normal, Roughness, Metal, AO and Height keep their exact values."));
        options.Add(Row("Format", formatSeg.Build(fmtOpts, FormatKey(owner.plan.format))));

        // Three choices, not PNG/TGA's two: most EXR consumers take linear Rec.709, but Blender 5 with ACEScg,
        // Houdini and Maya/Arnold read ACES directly, and a couple of facilities take the ACES archive space.
        // Greyed until EXR is what gets written, like Layers and Submeshes under PBR set.
        exrSpaceSeg = new SegmentedControl(win.theme);
        // The EXR colour space is not held in the plan. It lives only in
        // TextureExportFormatSetting, which Build and Sync read back from.
        exrSpaceSeg.onChange = v => { TextureExportFormatSetting.SetExrSpace(AcesColor.FromKey(v)); owner.Refresh(); };
        var exrSpaceOpts = new List<SegmentedControl.Option>();
        exrSpaceOpts.Add(Opt("lin", "Linear sRGB", "Linear Rec.709 primaries. Unity, Unreal, Godot, Blender's default Linear Rec.709."));
        exrSpaceOpts.Add(Opt("cg", "ACEScg", "ACES working space (AP1). Blender 5 with ACEScg, Houdini, Maya / Arnold ACES, Nuke ACES."));
        exrSpaceOpts.Add(Opt("ap0", "ACES 2065-1", "ACES archive / interchange space (AP0). What a facility means by \"send me ACES EXRs\"."));
        exrSpaceRow = Row("EXR color", exrSpaceSeg.Build(exrSpaceOpts, AcesColor.Key(TextureExportFormatSetting.CurrentExrSpace())));
        options.Add(exrSpaceRow);

        layersSeg = new SegmentedControl(win.theme);
        layersSeg.onChange = v => { owner.plan.merge = v == "merged"; owner.Refresh(); };
        layersRow = Row("Layers", layersSeg.Build(Opts(
            "merged", "Merged", "One file per submesh: the visible layers flattened.",
            "separate", "Separate files", "One file per visible layer, _L1, _L2 ... appended."),
            owner.plan.merge ? "merged" : "separate"));
        options.Add(layersRow);

        submeshSeg = new SegmentedControl(win.theme);
        submeshSeg.onChange = v => { owner.plan.allSubmeshes = v == "all"; owner.Refresh(); };
        submeshRow = Row("Submeshes", submeshSeg.Build(Opts(
            "all", "All", "Every paintable submesh.",
            "this", "This submesh only", "Only the submesh shown in the Texture panel."),
            owner.plan.allSubmeshes ? "all" : "this"));
        options.Add(submeshRow);

        // Greyed when there is nothing to share. The row stays here but cannot be switched on.
        sharedToggle = new Toggle();
        sharedToggle.label = "One image set per UV map";
        sharedToggle.tooltip = "Surfaces that share a UV map get ONE set of image files. After Rebuild UVs with letters A-D, each letter gets its own set (_MapA, _MapB) and surfaces left on Own keep their own files. With no letters, the whole model shares one set with no _1 _2 _3. The surfaces stay separate materials.";
        sharedToggle.SetValueWithoutNotify(owner.plan.sharedTexture);
        sharedToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.sharedTexture = evt.newValue;
            // The tick is the preference, checked on its own.
            UserPreferences.SaveExportSharedTexture(evt.newValue);
            SyncEnabled();
            owner.Refresh();
        });
        ExportWindow.StyleToggle(sharedToggle, win);
        CheckboxToggle.Attach(sharedToggle, win.theme);
        var sharedRow = new VisualElement();
        sharedRow.style.flexDirection = FlexDirection.Row;
        sharedRow.style.alignItems = Align.Center;
        sharedRow.style.marginTop = 2;
        sharedRow.Add(sharedToggle);
        sharedOverlapNote = new Label("Some UVs overlap");
        sharedOverlapNote.name = "export-shared-overlap-note";
        sharedOverlapNote.style.fontSize = 11;
        sharedOverlapNote.style.color = ExportWindowTextureSection.OverlapNoteColor;
        sharedOverlapNote.style.marginLeft = 8;
        sharedOverlapNote.style.display = DisplayStyle.None;
        sharedRow.Add(sharedOverlapNote);
        options.Add(sharedRow);
        sharedDesc = new Label("");
        sharedDesc.style.whiteSpace = WhiteSpace.Normal;
        sharedDesc.style.fontSize = 11;
        sharedDesc.style.color = win.textDimColor;
        sharedDesc.style.marginLeft = 4;
        sharedDesc.style.marginBottom = 4;
        options.Add(sharedDesc);

        // The file-name convention, one place. The export reads it from the plan.
        root.Add(ExportWindow.SectionLabel("NAMING CONVENTION", 14f));
        namingDropdown = new DarkDropdown();
        namingDropdown.name = "export-naming-dropdown";
        namingDropdown.theme = win.theme;
        namingDropdown.SetChoices(NamingConventionCatalog.Labels());
        namingDropdown.SetIndex(NamingConventionCatalog.IndexOf(owner.plan.naming));
        namingDropdown.onIndexChanged += i =>
        {
            owner.plan.naming = NamingConventionCatalog.FromIndex(i);
            // The naming is saved as its int value, and the plan is updated before SyncNaming so
            // that the description reads the new choice.
            UserPreferences.SaveExportNaming((int)owner.plan.naming);
            SyncNaming();
            owner.Refresh();
        };
        namingDropdown.style.marginLeft = 4;
        namingDropdown.style.marginRight = 4;
        root.Add(namingDropdown);
        namingDesc = new Label("");
        namingDesc.style.whiteSpace = WhiteSpace.Normal;
        namingDesc.style.fontSize = 11;
        namingDesc.style.color = win.textDimColor;
        namingDesc.style.marginLeft = 4;
        namingDesc.style.marginTop = 4;
        root.Add(namingDesc);
        writesLine = new Label("");
        writesLine.style.whiteSpace = WhiteSpace.Normal;
        writesLine.style.fontSize = 11;
        writesLine.style.color = win.textColor;
        writesLine.style.marginLeft = 4;
        writesLine.style.marginTop = 6;
        root.Add(writesLine);
        SyncNaming();

        // This runs last so that every row it enables or greys already exists. It also overwrites
        // plan.sharedTexture, which the shared tick was set from earlier in Build.
        SyncEnabled();
        parent.Add(root);
    }

    /// <summary>Re-applies the plan's values to the controls, for when the plan changes from outside them.</summary>
    public void Sync()
    {
        // SyncEnabled comes last here so that its forced values win over the ones just copied in:
        // merged and all while sharing is on, and the shared tick from the preference.
        CheckboxToggle.Set(exportToggle, owner.plan.exportTextures, owner.theme);
        if (whatSeg != null) whatSeg.SetValue(owner.plan.pbrSet ? "pbr" : "composite");
        if (formatSeg != null) formatSeg.SetValue(FormatKey(owner.plan.format));
        if (exrSpaceSeg != null) exrSpaceSeg.SetValue(AcesColor.Key(TextureExportFormatSetting.CurrentExrSpace()));
        if (layersSeg != null) layersSeg.SetValue(owner.plan.merge ? "merged" : "separate");
        if (submeshSeg != null) submeshSeg.SetValue(owner.plan.allSubmeshes ? "all" : "this");
        if (namingDropdown != null) namingDropdown.SetIndex(NamingConventionCatalog.IndexOf(owner.plan.naming));
        SyncNaming();
        SyncEnabled();
    }

    /// <summary>What the PBR set will write, so the naming picker has a live preview. Only shown when the set
    /// is what is being made.</summary>
    public void RefreshWritesLine()
    {
        if (writesLine == null) return;
        // The line is also hidden when there is no PBR exporter, because DescribeSet has nothing
        // to be called on.
        var visible = owner.plan.exportTextures && owner.plan.pbrSet && owner.pbrExporter != null;
        writesLine.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        if (visible) writesLine.text = owner.pbrExporter.DescribeSet(owner.plan.naming, owner.plan.sharedTexture);
    }

    void SyncNaming()
    {
        if (namingDesc != null) namingDesc.text = NamingConventionCatalog.Description(owner.plan.naming);
    }

    void SyncEnabled()
    {
        var on = owner.plan.exportTextures;
        // Dimming to 0.45 goes with SetEnabled(false). The same pair is used for every greyed row.
        if (options != null) { options.SetEnabled(on); options.style.opacity = on ? 1f : 0.45f; }

        // Sharing only applies when the merger says the model can be merged.
        bool canShare = owner.sharedMerger != null && owner.sharedMerger.CanMerge();
        // The tick is the preference, checked on its own.
        owner.plan.sharedTexture = canShare && UserPreferences.GetExportSharedTexture(false);
        if (sharedToggle != null)
        {
            CheckboxToggle.Set(sharedToggle, owner.plan.sharedTexture, owner.theme);
            sharedToggle.SetEnabled(on && canShare);
            sharedToggle.style.opacity = (on && canShare) ? 1f : 0.45f;
        }
        RefreshOverlapNote(on && canShare);
        var groups = owner.sharedMerger != null ? owner.sharedMerger.groups : null;
        if (sharedDesc != null)
        {
            // If sharing is impossible, the merger's group description is shown when available,
            // with a fallback otherwise. With sharing on, the same order applies. With sharing
            // off, the text is per-submesh files.
            sharedDesc.text = !canShare ? (groups != null ? groups.Describe() : "This model has one paintable submesh - there is nothing to share.")
                : owner.plan.sharedTexture ? (groups != null ? groups.Describe() : "One set of files, no _1 _2 _3. Every submesh's material points at it.")
                : "One set of files per submesh.";
        }

        // While sharing is on, Layers and Submeshes are fixed to merged and all.
        bool composite = on && !owner.plan.pbrSet;
        bool fixedComposite = on && owner.plan.sharedTexture;
        // This depends only on export being on and sharing being on, not on pbrSet. So merge and
        // allSubmeshes are forced true in the plan even under PBR set, and the segmented controls
        // are updated to match.
        if (fixedComposite)
        {
            // Show the fixed values rather than leaving a This or Separate selection that is not used.
            owner.plan.merge = true;
            owner.plan.allSubmeshes = true;
            if (layersSeg != null) layersSeg.SetValue("merged");
            if (submeshSeg != null) submeshSeg.SetValue("all");
        }
        // Example: with textures on, Composite and sharing off, both rows are live. Turning
        // sharing on greys them at Merged and All. Choosing PBR set greys them at whatever they
        // last held.
        bool liveComposite = composite && !fixedComposite;
        if (layersRow != null) { layersRow.SetEnabled(liveComposite); layersRow.style.opacity = liveComposite ? 1f : 0.45f; }
        // EXR color space: only an EXR carries color space, so this is greyed for PNG and TGA.
        if (exrSpaceRow != null)
        {
            bool exrOn = on && owner.plan.format == TextureFileFormat.Exr;
            exrSpaceRow.SetEnabled(exrOn);
            exrSpaceRow.style.opacity = exrOn ? 1f : 0.45f;
        }
        if (submeshRow != null) { submeshRow.SetEnabled(liveComposite); submeshRow.style.opacity = liveComposite ? 1f : 0.45f; }
        if (namingDropdown != null) { namingDropdown.SetEnabled(on); namingDropdown.style.opacity = on ? 1f : 0.45f; }
    }

    /// <summary>Shows the warning next to the tick while sharing is on and the merger reports overlapping UVs.
    /// The sentence comes from the merger.</summary>
    public void RefreshOverlapNote(bool canShareNow)
    {
        if (sharedOverlapNote == null) return;
        string why = "";
        // UvsOverlap is only called when sharing is possible right now, because the && stops early
        // otherwise. In that case why stays "".
        bool show = canShareNow && owner.sharedMerger != null && owner.sharedMerger.UvsOverlap(out why);
        // This is cleared whenever the note is hidden, so anything reading it never sees a reason
        // for a warning that is no longer shown.
        lastOverlapWhy = show ? why : "";
        sharedOverlapNote.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        sharedOverlapNote.tooltip = show
            ? "Warning: " + why + ". With the tick on, those surfaces share pixels in the one image set, so paint on one shows up on the other. Rebuild UVs with a shared letter lays them out without overlap."
            : "";
    }

    /// <summary>A labelled control, left to right.</summary>
    VisualElement Row(string label, VisualElement control)
    {
        var r = new VisualElement();
        r.style.flexDirection = FlexDirection.Row;
        r.style.alignItems = Align.Center;
        r.style.marginBottom = 4;
        var l = new Label(label);
        // The fixed width and no shrinking keep every row's control starting at the same x
        // position.
        l.style.width = 84;
        l.style.flexShrink = 0;
        l.style.fontSize = 11;
        l.style.color = owner.textColor;
        r.Add(l);
        control.style.flexGrow = 1;
        r.Add(control);
        return r;
    }
}
