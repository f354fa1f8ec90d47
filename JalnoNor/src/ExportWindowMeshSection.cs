/*
 * Builds the MESH part of the export window and keeps it in step with the owner's export plan.
 * Each control writes its choice into the plan, and each format shows only the rows that apply to
 * it. Build must run first: it stores the owner, creates every row, seeds each control from the
 * plan without firing callbacks, then runs the visibility and scale-line updates once. After that,
 * picking a format goes through Parse into plan.meshFormat, the format-dependent rows and lines
 * are updated, and the owner is asked to Refresh. Sync pushes plan values back into the controls
 * when the plan changes elsewhere. Key and Parse translate between the format enum and the segment
 * strings.
 */
using System.Collections.Generic;
using JalnoNor.Export;
using UnityEngine.UIElements;

// The MESH portion: the format strip and what each format brings with it (camera and
// lights for FBX; embedded textures; welded points; carried-over transform).
public class ExportWindowMeshSection
{
    /// <summary>
    /// The window whose plan, theme, measureState and modelImporter every method reads. It stays
    /// null until Build runs, which is why SyncScaleLine and SyncBlendLine return early when it is
    /// null.
    /// </summary>
    public ExportWindow owner;

    /// <summary>
    /// Each element below is created in Build and is null before then. SyncRig, SyncScaleLine,
    /// SyncBlendLine and SetAdvisory null-check the rows and labels they touch.
    /// </summary>
    public VisualElement root;
    public Label advisory;
    public SegmentedControl formatSeg;
    public Toggle rigToggle;
    public VisualElement rigRow;
    public Label scaleLine;
    public VisualElement originalRow;
    public Toggle originalScaleToggle;
    public Toggle originalOrientationToggle;
    public VisualElement embedRow;
    public Toggle embedToggle;
    public VisualElement weldRow;
    public Toggle weldToggle;
    public Label blendLine;
    public VisualElement fromOriginalRow;
    public Toggle fromOriginalToggle;

    public void Build(VisualElement parent, ExportWindow win)
    {
        owner = win;
        root = new VisualElement();
        root.style.marginLeft = 12;
        root.style.marginRight = 12;
        root.style.marginTop = 6;

        root.Add(ExportWindow.SectionLabel("MESH"));

        advisory = new Label("This model has UV maps that have changed. It is recommended that you export a new mesh.");
        advisory.style.whiteSpace = WhiteSpace.Normal;
        advisory.style.fontSize = 11;
        advisory.style.marginBottom = 4;
        // Starts hidden. Only SetAdvisory shows it; this section never decides on its own whether
        // UV maps have changed.
        advisory.style.display = DisplayStyle.None;
        // When the window has no theme, the accent styling is skipped, but the label is still
        // added.
        if (win.theme != null) win.theme.SetAccentText(advisory);
        root.Add(advisory);

        formatSeg = new SegmentedControl(win.theme);
        // The plan is updated first so that SyncRig and SyncScaleLine read the new format. Refresh
        // comes last so the owner sees a consistent section. Example: choosing "fbx" parses to
        // Fbx, shows the camera-and-lights row, and shows the original-scale rows because the
        // format is not None.
        formatSeg.onChange = v =>
        {
            owner.plan.meshFormat = Parse(v);
            SyncRig();
            SyncScaleLine();
            owner.Refresh();
        };
        var opts = new List<SegmentedControl.Option>
        {
            Opt("none", "None", "No mesh file. Textures only."),
            Opt("fbx", "FBX", "One binary .fbx of the whole model, in centimeters."),
            Opt("glb", "GLB", "One .glb with the color map embedded, in meters."),
            Opt("obj", "OBJ", "One .obj plus its .mtl, one group per submesh."),
            Opt("stl", "STL", "Geometry only, no UVs, no textures, in millimeters."),
            Opt("lwo", "LWO", "One LightWave .lwo: quads kept, points welded, color map on each surface, in meters."),
            Opt("blend", "BLEND", "One Blender .blend with Principled materials, in meters. Your copy of Blender makes it in the background, so Blender must be installed.")
        };
        // The initial selection comes from Key, so a plan holding None, or any format Key does not
        // list, starts on "none".
        VisualElement formatRow = formatSeg.Build(opts, Key(owner.plan.meshFormat));
        formatRow.style.marginBottom = 4;
        root.Add(formatRow);

        rigRow = new VisualElement();
        rigRow.style.flexDirection = FlexDirection.Row;
        rigRow.style.alignItems = Align.Center;
        rigRow.style.marginTop = 2;
        rigToggle = new Toggle { label = "Include camera and lights",
            tooltip = "FBX only. Also write the scene camera and lights into the file so the engine opens the same view. Off by default: a normal export is just the model." };
        // SetValueWithoutNotify seeds the box without running the callback. Building the section
        // therefore writes nothing to the plan or to preferences.
        rigToggle.SetValueWithoutNotify(owner.plan.includeSceneRig);
        // This choice lives only in the plan. Unlike embed, weld, scale and orientation, it is not
        // saved to UserPreferences and triggers no Refresh.
        rigToggle.RegisterValueChangedCallback(evt => owner.plan.includeSceneRig = evt.newValue);
        ExportWindow.StyleToggle(rigToggle, win);
        CheckboxToggle.Attach(rigToggle, win.theme);
        rigRow.Add(rigToggle);
        root.Add(rigRow);

        embedRow = new VisualElement();
        embedRow.style.flexDirection = FlexDirection.Row;
        embedRow.style.alignItems = Align.Center;
        embedRow.style.marginTop = 2;
        embedToggle = new Toggle { label = "Embed textures in the file",
            tooltip = "FBX, GLB and Blender only. On: the texture images are stored inside the mesh file, so it opens textured on its own.\nOff: the mesh file points at image files beside it (Blender: a textures folder)." };
        embedToggle.SetValueWithoutNotify(owner.plan.embedTextures);
        // Embedding is saved as a preference and also asks the owner to Refresh. The weld, rig and
        // orientation toggles do not ask for a Refresh.
        embedToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.embedTextures = evt.newValue;
            UserPreferences.SaveExportEmbedTextures(evt.newValue);
            owner.Refresh();
        });
        ExportWindow.StyleToggle(embedToggle, win);
        CheckboxToggle.Attach(embedToggle, win.theme);
        embedRow.Add(embedToggle);
        root.Add(embedRow);

        weldRow = new VisualElement();
        weldRow.style.flexDirection = FlexDirection.Row;
        weldRow.style.alignItems = Align.Center;
        weldRow.style.marginTop = 2;
        weldToggle = new Toggle { label = "Weld points",
            tooltip = "OBJ and LWO only. On: vertices split only for a UV seam or a hard edge become one point again, so the model opens in other apps as one connected surface. Gaps you left on purpose stay open, unless a UV seam runs exactly along the gap.\nOff: nothing is joined. Every piece you left unwelded stays separate; UV seams open as edges too. A 3D print is still watertight - slicers join points that touch." };
        weldToggle.SetValueWithoutNotify(owner.plan.weldPoints);
        // Saved as a preference only. No other part of this section depends on the weld choice, so
        // nothing here is re-synced.
        weldToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.weldPoints = evt.newValue;
            UserPreferences.SaveExportWeldPoints(evt.newValue);
        });
        ExportWindow.StyleToggle(weldToggle, win);
        CheckboxToggle.Attach(weldToggle, win.theme);
        weldRow.Add(weldToggle);
        root.Add(weldRow);

        originalRow = new VisualElement();
        // A column, so the scale and orientation toggles stack. SyncRig shows or hides the whole
        // group together.
        originalRow.style.flexDirection = FlexDirection.Column;
        originalRow.style.marginTop = 2;
        originalScaleToggle = new Toggle { label = "Use original scale",
            tooltip = "On: the file is the size the model was imported at, in its own units. JalnoNor's auto-fit, Scale and Resize are left out.\nOff: the Resize size if one is set, else the size on screen." };
        originalScaleToggle.SetValueWithoutNotify(owner.plan.useOriginalScale);
        // The scale line's text depends on useOriginalScale in both its terrain and measured
        // cases, so it is rebuilt on every change.
        originalScaleToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.useOriginalScale = evt.newValue;
            UserPreferences.SaveExportOriginalScale(evt.newValue);
            SyncScaleLine();
        });
        ExportWindow.StyleToggle(originalScaleToggle, win);
        CheckboxToggle.Attach(originalScaleToggle, win.theme);
        originalRow.Add(originalScaleToggle);
        originalOrientationToggle = new Toggle { label = "Use original orientation",
            tooltip = "On: the rotation and pivot placement the model was imported with. Mesh Orientation turns, screen spin and grounding are left out.\nOff: the model as it sits on screen." };
        originalOrientationToggle.SetValueWithoutNotify(owner.plan.useOriginalOrientation);
        originalOrientationToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.useOriginalOrientation = evt.newValue;
            // Orientation affects no label in this section, so it only updates the plan and the
            // saved preference.
            UserPreferences.SaveExportOriginalOrientation(evt.newValue);
        });
        ExportWindow.StyleToggle(originalOrientationToggle, win);
        CheckboxToggle.Attach(originalOrientationToggle, win.theme);
        originalRow.Add(originalOrientationToggle);
        root.Add(originalRow);

        // Empty and hidden until SyncScaleLine decides whether a terrain or measured-scale note
        // applies.
        scaleLine = new Label("");
        scaleLine.style.fontSize = 10;
        scaleLine.style.color = win.textDimColor;
        scaleLine.style.whiteSpace = WhiteSpace.Normal;
        scaleLine.style.marginTop = 2;
        scaleLine.style.display = DisplayStyle.None;
        root.Add(scaleLine);

        // Filled and shown only by SyncBlendLine, and only while BLEND is the chosen format.
        blendLine = new Label("");
        blendLine.style.fontSize = 10;
        blendLine.style.color = win.textDimColor;
        blendLine.style.whiteSpace = WhiteSpace.Normal;
        blendLine.style.marginTop = 2;
        blendLine.style.display = DisplayStyle.None;
        root.Add(blendLine);

        // Blend only, and only when the import left its file behind. On: patch the original
        // in place; off: what is on screen now, turned into a fresh .blend.
        fromOriginalRow = new VisualElement();
        fromOriginalRow.style.flexDirection = FlexDirection.Row;
        fromOriginalRow.style.alignItems = Align.Center;
        fromOriginalRow.style.marginTop = 2;
        fromOriginalRow.style.display = DisplayStyle.None;
        fromOriginalToggle = new Toggle
        {
            label = "Start from the original .blend",
            tooltip = "On: the .blend this model came from is the base. Only the painted materials change; rig, lights, cameras, modifiers and other scenes are kept. If the original has moved, the copy stored in the project is used.\nOff: a new .blend built from the model as JalnoNor has it (snow, cables and other added geometry included)."
        };
        fromOriginalToggle.SetValueWithoutNotify(owner.plan.blendFromOriginal);
        // The sentence about which base file is used depends on this choice, so the Blender line
        // is rebuilt straight away.
        fromOriginalToggle.RegisterValueChangedCallback(evt =>
        {
            owner.plan.blendFromOriginal = evt.newValue;
            SyncBlendLine();
        });
        ExportWindow.StyleToggle(fromOriginalToggle, win);
        CheckboxToggle.Attach(fromOriginalToggle, win.theme);
        fromOriginalRow.Add(fromOriginalToggle);
        root.Add(fromOriginalRow);

        // These run only after every row exists, because they set each row's visibility. SyncRig
        // also runs SyncBlendLine, so all three status areas start correct.
        SyncRig();
        SyncScaleLine();
        parent.Add(root);
    }

    /// <summary>
    /// Pushes the current plan into every control, then recomputes which rows and lines are shown.
    /// SyncRig here also refreshes the Blender line.
    /// </summary>
    public void Sync()
    {
        if (formatSeg != null) formatSeg.SetValue(Key(owner.plan.meshFormat));
        CheckboxToggle.Set(rigToggle, owner.plan.includeSceneRig, owner.theme);
        CheckboxToggle.Set(embedToggle, owner.plan.embedTextures, owner.theme);
        CheckboxToggle.Set(weldToggle, owner.plan.weldPoints, owner.theme);
        CheckboxToggle.Set(fromOriginalToggle, owner.plan.blendFromOriginal, owner.theme);
        CheckboxToggle.Set(originalScaleToggle, owner.plan.useOriginalScale, owner.theme);
        CheckboxToggle.Set(originalOrientationToggle, owner.plan.useOriginalOrientation, owner.theme);
        SyncRig();
        SyncScaleLine();
    }

    /// <summary>
    /// Fills the scale note in one of two ways, checked in order: terrain first, then a measured
    /// scale. If neither applies, or the format is None, the line is hidden.
    /// </summary>
    public void SyncScaleLine()
    {
        if (scaleLine == null || owner == null) return;
        // A terrain handles its own scale, so it gets its own line.
        if (owner.plan.meshFormat != MeshExportFormat.None
            && ExportTransformChoice.TerrainMeters(owner.measureState, owner.plan.useOriginalScale))
        {
            scaleLine.style.display = DisplayStyle.Flex;
            var t = TerrainBuilderExportScale.Instance;
            // Blend is passed to the terrain scale as GLB; per the format tips, both are written
            // in meters. This sets state on the shared TerrainBuilderExportScale instance before
            // Describe reads it.
            t.exportFormat = (int)(owner.plan.meshFormat == MeshExportFormat.Blend ? MeshExportFormat.Glb : owner.plan.meshFormat);
            // Roads only follow the terrain's frame under a model scale; otherwise they keep
            // their real width.
            var scaled = t.modelScale != null && !t.modelScale.IsRealSize();
            // When no model scale is applied, "its real size, " is added before the description.
            // The road sentence is appended only when a road was recorded, meaning
            // lastWidestRoadMeters is above zero.
            scaleLine.text = "Terrain: exported at " + (scaled ? "" : "its real size, ") + t.Describe()
                + " (Terrain > More... > TERRAIN SIZE / MODEL SCALE)."
                + (t.lastWidestRoadMeters > 0f
                    ? (scaled ? " Roads and rail come out at the same scale." : " Roads come out their real width.")
                    : "");
            // Returning here keeps the measured-scale text below from replacing the terrain note.
            return;
        }
        // A measured note needs both a mesh format and a measurement in measureState. Without
        // either, the line is hidden and left unchanged.
        bool show = owner.plan.meshFormat != MeshExportFormat.None
            && ExportMeasuredScale.HasMeasure(owner.measureState);
        scaleLine.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (!show) return;
        float mm = ExportMeasuredScale.MmPerUnit(owner.measureState);
        string src = ExportMeasuredScale.SourceName(owner.measureState);
        // With original scale on, the measurement is still reported, but as not applied. Example:
        // 0.5 mm per unit gives "(0.5 mm per unit) is not applied".
        if (owner.plan.useOriginalScale)
        {
            scaleLine.text = src + " (" + mm.ToString("0.###") + " mm per unit) is not applied: Use original scale is on.";
            return;
        }
        // The "0.###" format keeps at most three decimals and drops trailing zeros. So 1.23456
        // prints as 1.235, and 2 prints as 2.
        scaleLine.text = "At measured size: " + mm.ToString("0.###") + " mm per unit, from " + src + ".";
    }

    public void SetAdvisory(bool show)
    {
        // The null check makes this a no-op before Build has created the label.
        if (advisory != null) advisory.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Sets the visibility of every format-dependent row. The rig row shows only for FBX. Embed and
    /// weld follow ExportPlan's per-format checks. The original scale and orientation group shows
    /// for any format but None.
    /// </summary>
    private void SyncRig()
    {
        if (rigRow != null) rigRow.style.display = owner.plan.meshFormat == MeshExportFormat.Fbx ? DisplayStyle.Flex : DisplayStyle.None;
        if (embedRow != null) embedRow.style.display = ExportPlan.CanEmbedTextures(owner.plan.meshFormat) ? DisplayStyle.Flex : DisplayStyle.None;
        if (weldRow != null) weldRow.style.display = ExportPlan.CanWeldPoints(owner.plan.meshFormat) ? DisplayStyle.Flex : DisplayStyle.None;
        if (originalRow != null) originalRow.style.display = owner.plan.meshFormat == MeshExportFormat.None ? DisplayStyle.None : DisplayStyle.Flex;
        // The Blender line and the start-from-original row also depend on the format, so they are
        // updated from here too.
        SyncBlendLine();
    }

    // Blend only: Blender's status, and which base the build uses - the file the import
    // left behind, or the copy in the project when that original has moved.
    public void SyncBlendLine()
    {
        if (blendLine == null || owner == null) return;
        bool blend = owner.plan.meshFormat == MeshExportFormat.Blend;
        blendLine.style.display = blend ? DisplayStyle.Flex : DisplayStyle.None;

        // An empty path means the import left no source .blend. In that case the
        // start-from-original row stays hidden, even with BLEND chosen.
        string path = BlendSourceFile.Current(owner.modelImporter);
        if (fromOriginalRow != null)
        {
            fromOriginalRow.style.display = blend && path.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Both visibilities are set before this return, so switching away from BLEND hides the
        // line and the toggle row.
        if (!blend) return;
        string install;
        // On a device where Blender cannot run, the scene is not searched for a loader at all.
        if (!BlenderHeadlessRunner.IsSupported)
        {
            install = "Blender cannot be run on this device, so a .blend cannot be made here.";
        }
        else
        {
            // Passing true makes the search include inactive objects. With no loader, or when
            // Locate finds nothing, the message instead says that Export will ask for Blender's
            // location.
            var loader = UnityEngine.Object.FindObjectOfType<BlendBridgeLoader>(true);
            var res = loader != null ? loader.Locate() : null;
            install = res != null ? "Made by Blender " + (res.version.Length > 0 ? res.version : "") + " in the background (" + res.executable + ")."
                : "Blender was not found. Export asks where it is (blender.exe, Blender.app or blender).";
        }
        // Three outcomes: start from the source file or its stored copy, build a new file while
        // naming the source, or, with no source path, show only the Blender status.
        if (path.Length > 0 && owner.plan.blendFromOriginal)
        {
            var orig = BlendSourceFile.OriginalPath(owner.modelImporter);
            // When the stored copy is used, the name shown comes from OriginalPath rather than
            // from the current path.
            install += BlendSourceFile.UsingStoredCopy(owner.modelImporter)
                ? " Starts from the copy of " + System.IO.Path.GetFileName(orig) + " stored in this project (the original is gone)."
                : " Starts from " + System.IO.Path.GetFileName(path) + "; only the painted materials change.";
        }
        else if (path.Length > 0)
        {
            install += " Builds a new .blend; nothing from " + System.IO.Path.GetFileName(path) + " but the model is carried over.";
        }
        blendLine.text = install;
    }

    /// <summary>
    /// Shorthand for one segment of the format strip. The value is the string Parse reads back.
    /// </summary>
    private static SegmentedControl.Option Opt(string value, string label, string tip) => new SegmentedControl.Option { value = value, label = label, tooltip = tip };

    /// <summary>
    /// The reverse of Parse for the six file formats. None, and any value not listed, maps to
    /// "none".
    /// </summary>
    public static string Key(MeshExportFormat f)
    {
        switch (f)
        {
            case MeshExportFormat.Fbx: return "fbx";
            case MeshExportFormat.Glb: return "glb";
            case MeshExportFormat.Obj: return "obj";
            case MeshExportFormat.Stl: return "stl";
            case MeshExportFormat.Lwo: return "lwo";
            case MeshExportFormat.Blend: return "blend";
            default: return "none";
        }
    }

    /// <summary>
    /// Any string not listed, including null, which falls to the default case, yields None.
    /// Parse(Key(f)) returns f for all seven listed formats.
    /// </summary>
    public static MeshExportFormat Parse(string key)
    {
        switch (key)
        {
            case "fbx": return MeshExportFormat.Fbx;
            case "glb": return MeshExportFormat.Glb;
            case "obj": return MeshExportFormat.Obj;
            case "stl": return MeshExportFormat.Stl;
            case "lwo": return MeshExportFormat.Lwo;
            case "blend": return MeshExportFormat.Blend;
            default: return MeshExportFormat.None;
        }
    }
}
