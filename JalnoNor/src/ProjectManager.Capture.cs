// The project's save half of ProjectManager: fills ProjectData from the session and writes the layer images, and the mesh where the source file can't rebuild it, into the staging folder.
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using JalnoNor.PBR;
using JalnoNor.SpaceMetal;
using JalnoNor.SpherePainter;
using UnityEngine;

public partial class ProjectManager
{
    /// <summary>
    /// Components this capture reads from. Any left unset is found in the scene by Wire.
    /// </summary>
    public AppManager appManager;
    public ModelImporter modelImporter;
    public LayerManager layerManager;
    public CanvasResizer canvasResizer;
    public ChannelLayerManager channelLayers;
    public ChannelLayerProjectIO channelLayerIO;
    public LayerGroups layerGroups;
    public LayerEffectsRegistry layerEffects;
    public SourceGeometryGuard sourceGuard;
    public MeasureState measureState;
    public IdealTexelCalibrator idealTexels;
    public LiveRegionsStore liveRegions;
    public TextureExportLink textureExportLink;
    public ExportPlanLink exportPlanLink;
    public ReferenceImageController referenceImages;
    public RobloxAvatarController robloxAvatar;
    public PolytoriaAvatarController polytoriaAvatar;
    public SphericalPainterController sphericalPainter;
    public SelectionStore selectionStore;
    public SavedViewStore savedViews;
    public TextureLibraryManager textureLibrary;
    public OnlineMaterialCredits onlineCredits;
    public SymmetrySettings symmetry;
    public ModelOpacityController modelOpacity;
    public SubmeshBaseMaterialController baseMaterial;
    public SpaceMetalController spaceMetal;
    public ExportShareGroups shareGroups;
    public ExportTargetSettings exportTarget;

    /// <summary>Fills the pieces nobody assigned from the scene.</summary>
    private void Wire()
    {
        // appManager is resolved first because modelImporter and paintEngine take its references
        // before falling back to a scene search. Only null fields are filled, so inspector
        // assignments stay, and searches include inactive objects.
        if (appManager == null) appManager = FindObjectOfType<AppManager>(true);
        if (modelImporter == null) modelImporter = appManager != null ? appManager.modelImporter : FindObjectOfType<ModelImporter>(true);
        if (paintEngine == null) paintEngine = appManager != null ? appManager.paintEngine : FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        if (canvasResizer == null) canvasResizer = FindObjectOfType<CanvasResizer>(true);
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (channelLayerIO == null) channelLayerIO = FindObjectOfType<ChannelLayerProjectIO>(true);
        if (layerGroups == null) layerGroups = FindObjectOfType<LayerGroups>(true);
        if (layerEffects == null) layerEffects = FindObjectOfType<LayerEffectsRegistry>(true);
        if (sourceGuard == null) sourceGuard = FindObjectOfType<SourceGeometryGuard>(true);
        if (measureState == null) measureState = FindObjectOfType<MeasureState>(true);
        if (idealTexels == null) idealTexels = FindObjectOfType<IdealTexelCalibrator>(true);
        if (liveRegions == null) liveRegions = FindObjectOfType<LiveRegionsStore>(true);
        if (textureExportLink == null) textureExportLink = FindObjectOfType<TextureExportLink>(true);
        if (exportPlanLink == null) exportPlanLink = FindObjectOfType<ExportPlanLink>(true);
        if (referenceImages == null) referenceImages = FindObjectOfType<ReferenceImageController>(true);
        if (robloxAvatar == null) robloxAvatar = FindObjectOfType<RobloxAvatarController>(true);
        if (polytoriaAvatar == null) polytoriaAvatar = FindObjectOfType<PolytoriaAvatarController>(true);
        if (sphericalPainter == null) sphericalPainter = FindObjectOfType<SphericalPainterController>(true);
        if (seamMarks == null) seamMarks = FindObjectOfType<UVSeamMarks>(true);
        if (selectionStore == null) selectionStore = FindObjectOfType<SelectionStore>(true);
        if (savedViews == null) savedViews = FindObjectOfType<SavedViewStore>(true);
        if (textureLibrary == null) textureLibrary = FindObjectOfType<TextureLibraryManager>(true);
        if (onlineCredits == null) onlineCredits = FindObjectOfType<OnlineMaterialCredits>(true);
        if (symmetry == null) symmetry = FindObjectOfType<SymmetrySettings>(true);
        if (modelOpacity == null) modelOpacity = FindObjectOfType<ModelOpacityController>(true);
        if (baseMaterial == null) baseMaterial = FindObjectOfType<SubmeshBaseMaterialController>(true);
        if (spaceMetal == null) spaceMetal = FindObjectOfType<SpaceMetalController>(true);
        if (shareGroups == null) shareGroups = FindObjectOfType<ExportShareGroups>(true);
        if (exportTarget == null) exportTarget = FindObjectOfType<ExportTargetSettings>(true);
    }

    /// <summary>Replaces <see cref="data"/> with the session as it stands and writes its files into <paramref name="dir"/>.</summary>
    private void CaptureSession(string dir)
    {
        // Wire runs on every capture, so components created since the last save are picked up.
        Wire();
        // A new ProjectData is filled and only assigned to data at the end, so if a step throws,
        // the previous data stays in place.
        ProjectData d = new ProjectData();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model != null)
        {
            d.modelPosition = model.transform.localPosition;
            d.modelRotation = model.transform.localRotation;
            d.modelScale = model.transform.localScale;
            // A null path is stored as "", so the path field is never null.
            d.sourceModelPath = modelImporter.currentFilePath ?? "";
            d.sourceModelFileName = Path.GetFileName(d.sourceModelPath);
        }
        // With no paint engine the count is 0, so the per-canvas loop below, which uses
        // paintEngine directly, never runs.
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        d.submeshCount = count;
        if (paintEngine != null)
        {
            // The built resolution is used when it is positive; otherwise the override is
            // recorded.
            d.paintResolution = paintEngine.builtPaintResolution > 0 ? paintEngine.builtPaintResolution : paintEngine.paintResolutionOverride;
            d.brushColor = paintEngine.brushColor;
            d.brushSize = paintEngine.brushSize;
            d.brushHardness = paintEngine.brushHardness;
            d.brushOpacity = paintEngine.brushOpacity;
            d.stampMode = paintEngine.stampMode;
            d.submeshDisplayNames.AddRange(paintEngine.submeshDisplayNameOverrides);
            d.onDemandParts = paintEngine.GetOnDemandOrderForSave();
        }
        // used makes file base names unique regardless of case. On a clash, "_" plus the canvas
        // index is added, as many times as needed. Two canvases both named "Body" become "Body"
        // and "Body_1", and "body" would clash with "Body" too.
        var used = new HashSet<string>();
        for (int i = 0; i < count; i++)
        {
            d.canvasSizes.Add(paintEngine.GetSubmeshResolution(i));
            string name = paintEngine.GetSubmeshDisplayName(i);
            d.meshNames.Add(name);
            string file = SafeName(name).Replace(' ', '_');
            while (!used.Add(file.ToLowerInvariant())) file += "_" + i;
            d.submeshFileBaseNames.Add(file);
        }
        // The project-wide canvas size mirrors the first canvas.
        if (count > 0)
        {
            d.canvasWidth = d.canvasSizes[0].x;
            d.canvasHeight = d.canvasSizes[0].y;
        }
        // Must run after the base names are set, because every layer PNG and OBJ path is built
        // from submeshFileBaseNames.
        CaptureLayers(d, dir, count);
        // The mesh is written only when there is a model with canvases and the source file can't
        // rebuild it.
        if (model != null && count > 0 && NeedsProjectMesh(d)) WriteProjectMesh(d, dir, model);
        CaptureOwners(d, dir, model);
        CaptureStores(d, dir);
        data = d;
    }

    /// <summary>Every albedo layer (one image per canvas) and every painted channel layer, written through <see cref="ProjectPaths"/>.</summary>
    private void CaptureLayers(ProjectData d, string dir, int count)
    {
        // With no layer manager, no canvases or no layers, d.layers stays empty and no PNGs are
        // written.
        if (layerManager == null || count == 0 || !layerManager.HasLayers()) return;
        // The snapshot is a temporary component. The finally block releases and destroys it on
        // every path, including the early return after a failed capture.
        CanvasPixelSnapshot snap = gameObject.AddComponent<CanvasPixelSnapshot>();
        try
        {
            string error;
            if (!snap.Capture(paintEngine, layerManager, channelLayers, out error))
            {
                Debug.LogWarning("[ProjectManager] layers not saved: " + error);
                // A failed capture logs a warning and skips all layer data, but the rest of the
                // save still runs.
                return;
            }
            d.activeLayer = snap.activeLayerIndex;
            string albedo = ChannelLayerManager.ChannelToken(PaintChannel.Albedo);
            // Each albedo layer gets one LayerInfo and one PNG per canvas. The file name carries
            // the layer index l, which matches the LayerInfo's position in d.layers.
            for (int l = 0; l < snap.layers.Count; l++)
            {
                ModelSnapshotLayer layer = snap.layers[l];
                d.layers.Add(new ProjectData.LayerInfo
                {
                    name = layer.name,
                    opacity = layer.opacity,
                    blend = (int)layer.blendingMode,
                    visible = layer.visible,
                    group = layerGroups != null ? layerGroups.GroupOfAlbedoIndex(l) : -1,
                    effects = layerEffects != null ? layerEffects.Serialize(l) : "",
                });
                for (int s = 0; s < count; s++)
                    WritePng(snap.GetImage(l, s), ProjectPaths.ChannelLayerPngPathNamed(dir, d.submeshFileBaseNames[s], albedo, l));
            }
            foreach (CanvasChannelRecord r in snap.channelLayers)
            {
                // The albedo stack is the layer list above; only the PBR channels stack here.
                if (r.image == null || r.submesh >= count || r.channel == PaintChannel.Albedo) continue;
                string token = ChannelLayerManager.ChannelToken(r.channel);
                d.channelLayers.Add(new ProjectData.ChannelLayerInfo
                {
                    submesh = r.submesh,
                    channel = token,
                    layer = r.layerIndex,
                    name = r.name,
                    opacity = r.opacity,
                    visible = r.visible,
                    group = layerGroups != null ? layerGroups.GroupOfChannelIndex(r.submesh, r.channel, r.layerIndex) : -1,
                });
                // Uses the same naming scheme as the albedo PNGs, with this channel's token and
                // the record's layer index.
                WritePng(r.image, ProjectPaths.ChannelLayerPngPathNamed(dir, d.submeshFileBaseNames[r.submesh], token, r.layerIndex));
            }
        }
        finally
        {
            snap.Release();
            Destroy(snap);
        }
    }

    private static void WritePng(Texture2D image, string path)
    {
        // A null image writes nothing. An existing file at the path is overwritten.
        if (image != null) File.WriteAllBytes(path, image.EncodeToPNG());
    }

    /// <summary>The source file rebuilds the model only while it exists and the geometry is still what was loaded from it.</summary>
    private bool NeedsProjectMesh(ProjectData d)
    {
        // Evaluated left to right, so File.Exists runs only when a path is present and the guard
        // is consulted only when the file exists.
        return string.IsNullOrEmpty(d.sourceModelPath) || !File.Exists(d.sourceModelPath)
            || (sourceGuard != null && sourceGuard.GeometryChangedSinceLoad());
    }

    /// <summary>One OBJ per canvas, "&lt;file base name&gt;.obj", in the model root's space.</summary>
    private void WriteProjectMesh(ProjectData d, string dir, GameObject model)
    {
        // A canvas whose paint manager has no mesh is skipped, so the OBJ files may not cover
        // every canvas.
        for (int i = 0; i < d.submeshCount; i++)
        {
            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            // Maps the painted object's local space to world space, then into the model root's
            // local space. This keeps the saved OBJs independent of where the model sits in the
            // scene.
            Matrix4x4 toRoot = model.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix;
            // A failed write is logged with the exporter's last error, and the loop goes on to the
            // next canvas.
            if (!ProjectMeshIO.WriteSubmeshObj(mesh, pm.SubMesh, toRoot, ProjectObjPath(dir, d, i), null,
                    d.submeshFileBaseNames[i], true, SourcePolygons.SizesUnder(model, mesh, pm.SubMesh)))
                Debug.LogWarning("[ProjectManager] mesh " + i + " not saved: " + ProjectMeshIO.LastError);
        }
    }

    private static string ProjectObjPath(string dir, ProjectData d, int submesh)
    {
        // Each OBJ shares its canvas's base name with the layer PNGs, so a canvas's files stay
        // paired.
        return Path.Combine(dir, d.submeshFileBaseNames[submesh] + ".obj");
    }

    /// <summary>The state whose owners write it themselves, and the reference pictures.</summary>
    private void CaptureOwners(ProjectData d, string dir, GameObject model)
    {
        // These owners write their own fields into d.
        if (measureState != null) measureState.SaveTo(d);
        if (idealTexels != null) idealTexels.SaveTo(d);
        if (liveRegions != null) liveRegions.SaveTo(d);
        if (seamMarks != null) d.uvSeamMarks = UVSeamMarkStore.ToText(seamMarks, model);
        OrbitCamera cam = appManager != null ? appManager.orbitCamera : null;
        // The orthographic fields are written only when GetViewState reports success. The out
        // parameters are assigned either way, because the language requires it.
        if (cam != null && cam.GetViewState(out d.camOffset, out d.camDistance, out d.camYaw, out d.camPitch))
        {
            d.camOrtho = cam.orthographic;
            d.camOrthoSize = cam.GetOrthoSize();
        }
        // Export link fields are filled only when a target is set; otherwise exportLinked keeps
        // its default.
        if (textureExportLink != null && textureExportLink.HasTarget())
        {
            d.exportLinked = true;
            d.exportFolder = textureExportLink.folder;
            d.exportStem = textureExportLink.stem;
            d.exportFormat = (int)textureExportLink.format;
            d.exportAllSubmeshes = textureExportLink.allSubmeshes;
            d.exportMerge = textureExportLink.merge;
            d.exportShared = textureExportLink.shared;
        }
        if (exportPlanLink != null && exportPlanLink.HasPlan()) CapturePlan(d, exportPlanLink.plan);
        // Only one avatar kind is recorded, with the first loaded one in this order winning. If
        // none is loaded, avatarKind keeps its default.
        if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded()) d.avatarKind = "roblox";
        else if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded()) d.avatarKind = "polytoria";
        else if (sphericalPainter != null && sphericalPainter.IsSphericalLoaded()) d.avatarKind = "spherical";
        // Reference pictures come last in this method, so returning early here skips nothing else.
        if (referenceImages == null) return;
        for (int i = 0; i < referenceImages.windows.Count; i++)
        {
            ReferenceImageWindow win = referenceImages.windows[i];
            // Windows without a texture are skipped. Numbering follows d.references.Count, so
            // files have no gaps: textured windows 0 and 2 become reference_0 and reference_1.
            if (win == null || win.texture == null) continue;
            var r = new ProjectData.ReferenceInfo
            {
                fileName = "reference_" + d.references.Count + ".png",
                posX = win.posX, posY = win.posY, width = win.width, height = win.height,
                zoom = win.zoom, panX = win.panX, panY = win.panY, rotationDeg = win.rotationDeg,
                tiled = win.tiled, hidden = win.hidden, detailMode = win.detailMode, detailThreshold = win.detailThreshold,
                active = win == referenceImages.activeOverlayWindow,
            };
            CameraRelationship rel = win.GetComponent<CameraRelationship>();
            // A window with a camera relationship adds that state to the same record.
            if (rel != null) rel.WriteProjectState(r);
            WritePng(win.texture, Path.Combine(dir, r.fileName));
            d.references.Add(r);
        }
    }

    /// <summary>The project's lists and settings kept by the app's stores and controllers.</summary>
    private void CaptureStores(ProjectData d, string dir)
    {
        // Each store's items are appended to the lists in the new ProjectData.
        if (appManager != null && appManager.notesStore != null) d.notes.AddRange(appManager.notesStore.items);
        if (appManager != null && appManager.guidesStore != null) d.guides.AddRange(appManager.guidesStore.guides);
        if (appManager != null && appManager.hairLinesStore != null) d.hairLines.AddRange(appManager.hairLinesStore.items);
        if (appManager != null && appManager.textPathStore != null) d.textPaths.AddRange(appManager.textPathStore.items);
        if (selectionStore != null) d.selections.AddRange(selectionStore.items);
        if (savedViews != null) d.savedViews = savedViews.SnapshotForSave();
        // Material favorites and null entries are left out, and null gradient stops are stored as
        // "".
        if (colorFavorites != null)
            foreach (ColorFavoritesController.Favorite f in colorFavorites.favorites)
                if (f != null && !f.IsMaterial)
                    d.favorites.Add(new ProjectData.FavoriteInfo
                    {
                        color = f.color, preserveColor = f.preserveColor, stampIndex = f.stampIndex, hasGradient = f.hasGradient,
                        gradientStart = f.gradientStart, gradientEnd = f.gradientEnd, gradientFillMode = f.gradientFillMode,
                        isAuto = f.isAuto, gradientStops = f.gradientStops ?? "",
                    });
        if (jarSwatches != null)
        {
            // Positions are synced first, so normX and normY are current when read.
            jarSwatches.SyncPositions();
            foreach (JarSwatch j in jarSwatches.jars)
                d.jars.Add(new ProjectData.JarInfo { brand = j.brand, line = j.line, code = j.code, paintName = j.paintName, hex = j.hex, color = j.color, normX = j.normX, normY = j.normY });
        }
        if (paintUseLog != null)
            foreach (PaintUseLog.Entry e in paintUseLog.entries)
                d.paintUses.Add(new ProjectData.PaintUseInfo { brand = e.brand, line = e.line, code = e.code, paintName = e.paintName, hex = e.hex, color = e.color, strokes = e.uses, used = e.uses > 0 });
        ReferenceMeshLoader refLoader = referencePanel != null ? referencePanel.loader : null;
        // Reference mesh fields are filled only when a reference is loaded. It counts as visible
        // when there is no ghost.
        if (refLoader != null && refLoader.HasReference())
        {
            Transform r = refLoader.reference.transform;
            d.referenceMeshPath = refLoader.referencePath;
            d.referenceMeshVisible = referencePanel.ghost == null || referencePanel.ghost.visible;
            d.referenceFitScale = r.localScale.x;
            d.referenceFitX = r.localPosition.x;
            d.referenceFitY = r.localPosition.y;
            d.referenceFitZ = r.localPosition.z;
            // Angles come from localEulerAngles, so they are in degrees in the 0..360 range.
            d.referenceFitPitch = r.localEulerAngles.x;
            d.referenceFitYaw = r.localEulerAngles.y;
            d.referenceFitRoll = r.localEulerAngles.z;
        }
        if (textureLibrary != null)
        {
            for (int i = 0; i < textureLibrary.textures.Count; i++)
            {
                Texture2D t = textureLibrary.textures[i];
                // Every library entry gets a TextureInfo at its own index. Only non-built-in
                // textures are written, as texture_<index>.png, so built-in entries have no file
                // and the numbering skips them. linear is true when the texture is not sRGB data.
                var info = new ProjectData.TextureInfo { name = t != null ? t.name : "", builtIn = textureLibrary.IsBuiltIn(t), linear = t != null && !t.isDataSRGB };
                if (!info.builtIn) WritePng(t, Path.Combine(dir, info.fileName = "texture_" + i + ".png"));
                d.libraryTextures.Add(info);
            }
            // The selection is stored as an index into the saved library order.
            d.selectedTexture = textureLibrary.currentTextureIndex;
        }
        if (onlineCredits != null)
            foreach (OnlineMaterialCredit c in onlineCredits.credits)
                d.onlineCredits.Add(new ProjectData.OnlineCreditInfo { provider = c.provider, assetId = c.assetId, title = c.title, authors = c.authors, license = c.license, sourceUrl = c.sourceUrl, resolution = c.resolution, fetchedUtc = c.fetchedUtc });
        if (symmetry != null)
        {
            d.symmetryEnabled = symmetry.enabled;
            // The axis enum is stored as its integer value.
            d.symmetryAxis = (int)symmetry.axis;
            d.symmetryPlane = symmetry.planeWorldCoord;
        }
        if (modelOpacity != null)
        {
            d.transparentSubmeshes = modelOpacity.TransparentIndices();
            d.cutoutSubmeshes = modelOpacity.CutoutIndices();
        }
        if (baseMaterial != null)
            foreach (int i in baseMaterial.TrackedIndices())
            {
                BaseMaterialValues v = baseMaterial.PeekValues(i);
                d.baseMatIndices.Add(i);
                d.baseMatAlbedo.Add(v.albedo);
                d.baseMatMetallic.Add(v.metallic);
                d.baseMatRough.Add(v.rough);
                d.baseMatAO.Add(v.ao);
                d.baseMatHeight.Add(v.height);
            }
        if (spaceMetal != null) d.spaceMetal = SpaceMetalSerializer.ToText(spaceMetal);
        if (appManager != null && appManager.uvChannelSwapper != null) d.uvChannelSwaps = appManager.uvChannelSwapper.RecordString();
        if (shareGroups != null) d.uvShareLetters = shareGroups.ToTextForCurrent();
        // The target is stored by its enum name.
        if (exportTarget != null) d.exportTarget = exportTarget.GetTarget().ToString();
        // The .blend the model came from goes along, so Blender can still be run on it when the original is gone.
        string blend = BlendSourceFile.Current(modelImporter);
        // The recorded path comes from OriginalPath, while the copy is made from Current. If the
        // current file is gone, the names are still recorded but nothing is copied; an existing
        // copy in dir is overwritten.
        if (blend.Length > 0)
        {
            d.blendSourcePath = BlendSourceFile.OriginalPath(modelImporter);
            d.blendSourceFileName = Path.GetFileName(blend);
            if (File.Exists(blend)) File.Copy(blend, Path.Combine(dir, d.blendSourceFileName), true);
        }
    }

    /// <summary>
    /// Marks the plan as linked and copies its settings into flat fields, with enums stored as
    /// integers.
    /// </summary>
    private static void CapturePlan(ProjectData d, ExportPlan p)
    {
        d.exportPlanLinked = true;
        d.exportPlanMesh = (int)p.meshFormat;
        d.exportPlanSceneRig = p.includeSceneRig;
        d.exportPlanOrigScale = p.useOriginalScale;
        d.exportPlanOrigOrient = p.useOriginalOrientation;
        d.exportPlanEmbed = p.embedTextures;
        d.exportPlanBlendOriginal = p.blendFromOriginal;
        d.exportPlanWeld = p.weldPoints;
        d.exportPlanTextures = p.exportTextures;
        d.exportPlanPbr = p.pbrSet;
        d.exportPlanFormat = (int)p.format;
        d.exportPlanMerge = p.merge;
        d.exportPlanAll = p.allSubmeshes;
        d.exportPlanShared = p.sharedTexture;
        d.exportPlanNaming = (int)p.naming;
        d.exportPlanFolder = p.folder;
        d.exportPlanStem = p.stem;
    }
}
