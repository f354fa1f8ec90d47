// The project's save half of ProjectManager: fills ProjectData from the session and writes the layer images, and the mesh where the source file can't rebuild it, into the staging folder.
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using JalnoNor.PBR;
using JalnoNor.SpherePainter;
using UnityEngine;

public partial class ProjectManager
{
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

    /// <summary>Fills the pieces nobody assigned from the scene.</summary>
    private void Wire()
    {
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
    }

    /// <summary>Replaces <see cref="data"/> with the session as it stands and writes its files into <paramref name="dir"/>.</summary>
    private void CaptureSession(string dir)
    {
        Wire();
        ProjectData d = new ProjectData();
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (model != null)
        {
            d.modelPosition = model.transform.localPosition;
            d.modelRotation = model.transform.localRotation;
            d.modelScale = model.transform.localScale;
            d.sourceModelPath = modelImporter.currentFilePath ?? "";
            d.sourceModelFileName = Path.GetFileName(d.sourceModelPath);
        }
        int count = paintEngine != null ? paintEngine.GetSubmeshCount() : 0;
        d.submeshCount = count;
        if (paintEngine != null)
        {
            d.paintResolution = paintEngine.builtPaintResolution > 0 ? paintEngine.builtPaintResolution : paintEngine.paintResolutionOverride;
            d.brushColor = paintEngine.brushColor;
            d.brushSize = paintEngine.brushSize;
            d.brushHardness = paintEngine.brushHardness;
            d.brushOpacity = paintEngine.brushOpacity;
            d.stampMode = paintEngine.stampMode;
            d.submeshDisplayNames.AddRange(paintEngine.submeshDisplayNameOverrides);
            d.onDemandParts = paintEngine.GetOnDemandOrderForSave();
        }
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
        if (count > 0)
        {
            d.canvasWidth = d.canvasSizes[0].x;
            d.canvasHeight = d.canvasSizes[0].y;
        }
        CaptureLayers(d, dir, count);
        if (model != null && count > 0 && NeedsProjectMesh(d)) WriteProjectMesh(d, dir, model);
        CaptureOwners(d, dir, model);
        data = d;
    }

    /// <summary>Every albedo layer (one image per canvas) and every painted channel layer, written through <see cref="ProjectPaths"/>.</summary>
    private void CaptureLayers(ProjectData d, string dir, int count)
    {
        if (layerManager == null || count == 0 || !layerManager.HasLayers()) return;
        CanvasPixelSnapshot snap = gameObject.AddComponent<CanvasPixelSnapshot>();
        try
        {
            string error;
            if (!snap.Capture(paintEngine, layerManager, channelLayers, out error))
            {
                Debug.LogWarning("[ProjectManager] layers not saved: " + error);
                return;
            }
            d.activeLayer = snap.activeLayerIndex;
            string albedo = ChannelLayerManager.ChannelToken(PaintChannel.Albedo);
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
        if (image != null) File.WriteAllBytes(path, image.EncodeToPNG());
    }

    /// <summary>The source file rebuilds the model only while it exists and the geometry is still what was loaded from it.</summary>
    private bool NeedsProjectMesh(ProjectData d)
    {
        return string.IsNullOrEmpty(d.sourceModelPath) || !File.Exists(d.sourceModelPath)
            || (sourceGuard != null && sourceGuard.GeometryChangedSinceLoad());
    }

    /// <summary>One OBJ per canvas, "&lt;file base name&gt;.obj", in the model root's space.</summary>
    private void WriteProjectMesh(ProjectData d, string dir, GameObject model)
    {
        for (int i = 0; i < d.submeshCount; i++)
        {
            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            Matrix4x4 toRoot = model.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix;
            if (!ProjectMeshIO.WriteSubmeshObj(mesh, pm.SubMesh, toRoot, ProjectObjPath(dir, d, i), null,
                    d.submeshFileBaseNames[i], true, SourcePolygons.SizesUnder(model, mesh, pm.SubMesh)))
                Debug.LogWarning("[ProjectManager] mesh " + i + " not saved: " + ProjectMeshIO.LastError);
        }
    }

    private static string ProjectObjPath(string dir, ProjectData d, int submesh)
    {
        return Path.Combine(dir, d.submeshFileBaseNames[submesh] + ".obj");
    }

    /// <summary>The state whose owners write it themselves, and the reference pictures.</summary>
    private void CaptureOwners(ProjectData d, string dir, GameObject model)
    {
        if (measureState != null) measureState.SaveTo(d);
        if (idealTexels != null) idealTexels.SaveTo(d);
        if (liveRegions != null) liveRegions.SaveTo(d);
        if (seamMarks != null) d.uvSeamMarks = UVSeamMarkStore.ToText(seamMarks, model);
        OrbitCamera cam = appManager != null ? appManager.orbitCamera : null;
        if (cam != null && cam.GetViewState(out d.camOffset, out d.camDistance, out d.camYaw, out d.camPitch))
        {
            d.camOrtho = cam.orthographic;
            d.camOrthoSize = cam.GetOrthoSize();
        }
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
        if (robloxAvatar != null && robloxAvatar.IsRobloxAvatarLoaded()) d.avatarKind = "roblox";
        else if (polytoriaAvatar != null && polytoriaAvatar.IsPolytoriaAvatarLoaded()) d.avatarKind = "polytoria";
        else if (sphericalPainter != null && sphericalPainter.IsSphericalLoaded()) d.avatarKind = "spherical";
        if (referenceImages == null) return;
        for (int i = 0; i < referenceImages.windows.Count; i++)
        {
            ReferenceImageWindow win = referenceImages.windows[i];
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
            if (rel != null) rel.WriteProjectState(r);
            WritePng(win.texture, Path.Combine(dir, r.fileName));
            d.references.Add(r);
        }
    }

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
