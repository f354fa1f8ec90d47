// The project's open half of ProjectManager: rebuilds the model from its source file or the project's own OBJs, then the canvases, layer pixels and the state of the restore hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Export;
using JalnoNor.PBR;
using JalnoNor.SpaceMetal;
using UnityEngine;

public partial class ProjectManager
{
    /// <summary>Seconds the open waits for the rebuilt model to be paintable.</summary>
    public float restoreTimeoutSeconds = 120f;

    /// <summary>
    /// Runs with <see cref="busy"/> set from start to end: rebuilds the model (unless the project
    /// has none), waits until its canvases exist, puts the layers and the saved state back, and
    /// only then makes the file current and raises "Opened".
    /// </summary>
    private IEnumerator RestoreSession(string path, ProjectData p)
    {
        Wire();
        // Rebuilding happens only when the project has canvases or names a source file; a project
        // with neither skips straight to the owners and stores below and never runs
        // RestoreCanvases.
        string dir = DataDirFor(path);
        bool fromObjs = false;
        if (p.submeshCount > 0 || !string.IsNullOrEmpty(p.sourceModelPath))
        {
            // The project's own OBJs win over the source file, but only when every one of them is
            // present.
            fromObjs = HasProjectMesh(dir, p);
            // The open fails only when both sources are missing; an empty source path is treated
            // as not found, which gives the message "is not in the project" instead of naming a
            // path.
            if (!fromObjs && !File.Exists(p.sourceModelPath))
            {
                FailOpen(path, "its model " + (string.IsNullOrEmpty(p.sourceModelPath) ? "is not in the project" : p.sourceModelPath + " was not found") + ".");
                yield break;
            }
            // These four are used without further null checks from here to the end of the model
            // branch, so the open stops before anything is changed.
            if (appManager == null || modelImporter == null || paintEngine == null || layerManager == null)
            {
                FailOpen(path, "the paint session is not set up.");
                yield break;
            }
            // The engine settings are staged before the load starts so the build that the load
            // triggers picks them up.
            PrepareEngine(p, fromObjs);
            if (fromObjs)
            {
                // The OBJ route hands over a ready-built root with an empty path, while the other
                // route lets the app import the source file itself.
                ClearCurrentProject();
                modelImporter.SetExternallyLoadedModel(BuildProjectModel(dir, p), "");
            }
            else
            {
                appManager.LoadModelFromPath(p.sourceModelPath);
            }
            // Real time is used so the wait is unaffected by time scale; with the default 120 the
            // open gives up two minutes after the load is started.
            float deadline = Time.realtimeSinceStartup + restoreTimeoutSeconds;
            while (!SessionReady())
            {
                // An import that has stopped loading without producing a model fails at once
                // rather than waiting out the full timeout.
                if (Time.realtimeSinceStartup > deadline || (!modelImporter.isLoading && modelImporter.currentModel == null))
                {
                    // If the app already reached painting, the message ends with "."; otherwise it
                    // ends with " in time.", for example "the model did not load in time.".
                    FailOpen(path, "the model did not load" + (appManager.currentState == AppManager.AppState.Painting ? "." : " in time."));
                    yield break;
                }
                // Polls once per frame until every readiness condition holds.
                yield return null;
            }
            // One more frame, so the systems that watch the model see the new one before "Opened".
            yield return null;
            RestoreCanvases(dir, p, fromObjs);
        }
        // Owners and stores are restored even for a project without a model, with the guards in
        // those methods covering absent components.
        RestoreOwners(dir, p);
        RestoreStores(dir, p);
        // Only a successful open replaces the data, path and name, marks the project saved and
        // adds it to the recent list; every failure returns before this point.
        data = p;
        currentProjectFilePath = path;
        currentProjectName = Path.GetFileNameWithoutExtension(path);
        MarkAsSaved();
        RecentProjectFiles.Add(path);
        // busy is cleared before the event is raised, so handlers of "Opened" see the manager
        // idle.
        busy = false;
        Raise(true, "Opened " + currentProjectName);
    }

    private void FailOpen(string path, string why)
    {
        busy = false;
        lastError = why;
        Raise(false, "Could not open " + Path.GetFileName(path) + ": " + why);
    }

    /// <summary>
    /// Ready means the import is finished with a model, the app is painting, at least one layer
    /// exists and the engine reports at least one canvas; all five must hold in the same frame.
    /// </summary>
    private bool SessionReady()
    {
        return modelImporter.currentModel != null && !modelImporter.isLoading
            && appManager.currentState == AppManager.AppState.Painting
            && layerManager.HasLayers() && paintEngine.GetSubmeshCount() > 0;
    }

    private static bool HasProjectMesh(string dir, ProjectData p)
    {
        // A count of zero, or fewer base names than canvases (for example 3 canvases but 2 names),
        // rules the OBJs out before any file is checked.
        if (p.submeshCount <= 0 || p.submeshFileBaseNames.Count < p.submeshCount) return false;
        for (int i = 0; i < p.submeshCount; i++)
            if (!File.Exists(ProjectObjPath(dir, p, i))) return false;
        return true;
    }

    /// <summary>The saved canvas sizes and resolution are used by the next build instead of asking.</summary>
    private void PrepareEngine(ProjectData p, bool fromObjs)
    {
        // A saved resolution of zero or less leaves the engine's current override as it is.
        if (p.paintResolution > 0) paintEngine.paintResolutionOverride = p.paintResolution;
        // The size list is replaced, not appended to, so sizes from an earlier load cannot leak
        // into this one.
        paintEngine.nextCanvasSizes.Clear();
        paintEngine.nextCanvasSizes.AddRange(p.canvasSizes);
        paintEngine.pendingOnDemandOrder.Clear();
        // The on-demand order is staged only for a source-file load; an OBJ load leaves it empty.
        if (!fromObjs) paintEngine.pendingOnDemandOrder.AddRange(p.onDemandParts);
        // The saved resolution is used without prompting the user.
        appManager.askResolutionOnNextLoad = false;
        if (channelLayerIO != null) channelLayerIO.RegisterClaims(p);
        if (appManager.uvChannelSwapper != null)
        {
            // The pending swaps are paired with the source path they belong to.
            appManager.uvChannelSwapper.pendingSwaps = p.uvChannelSwaps;
            appManager.uvChannelSwapper.pendingForPath = p.sourceModelPath;
        }
    }

    /// <summary>One object per saved canvas OBJ, under one root, in canvas order.</summary>
    private GameObject BuildProjectModel(string dir, ProjectData p)
    {
        // The root takes the project's name, or "Project" when that is empty.
        GameObject root = new GameObject(string.IsNullOrEmpty(p.projectName) ? "Project" : p.projectName);
        for (int i = 0; i < p.submeshCount; i++)
        {
            // Child i comes from OBJ i, so the children's order matches the saved canvas order;
            // each file is read with its X axis flipped.
            GameObject part = FastObjImporter.Load(ProjectObjPath(dir, p, i), modelImporter.fastObjMaterial, false,
                FastObjImporter.AxisConversion.FlipX, false);
            // Passing false keeps each part's local transform as imported, under the root.
            part.transform.SetParent(root.transform, false);
        }
        return root;
    }

    /// <summary>Model pose, part names, albedo layers with their pixels, groups and effects, then the channel stacks.</summary>
    private void RestoreCanvases(string dir, ProjectData p, bool fromObjs)
    {
        // This is the model that SessionReady confirmed, so it is not null here.
        GameObject model = modelImporter.currentModel;
        model.transform.localPosition = p.modelPosition;
        model.transform.localRotation = p.modelRotation;
        model.transform.localScale = p.modelScale;
        if (sourceGuard != null) sourceGuard.openedFromProjectObjs = fromObjs;
        paintEngine.SetSubmeshDisplayNameOverrides(p.submeshDisplayNames);
        int count = paintEngine.GetSubmeshCount();
        // Undo recording is off while the restore writes pixels and layers; the finally block
        // clears whatever history exists and turns recording back on even if a step throws, so the
        // opened state cannot be undone away.
        paintEngine.SetUndoRecordingEnabled(false);
        try
        {
            // Albedo pixels are restored only when the project has layers and a resizer exists to
            // rebuild them.
            if (p.layers.Count > 0 && canvasResizer != null) RestoreAlbedoLayers(dir, p, count);
            // The loop stops at whichever is smaller, the saved layer count or the live layer
            // count, so saved layers beyond what was rebuilt get no effects or group.
            for (int l = 0; l < p.layers.Count && l < layerManager.GetLayerCount(); l++)
            {
                if (layerEffects != null) layerEffects.Restore(l, p.layers[l].effects);
                // A negative group index means the layer belongs to no group.
                if (layerGroups != null && p.layers[l].group >= 0)
                    layerGroups.RegisterAlbedoMember(layerManager.GetLayerHandle(l), p.layers[l].group);
            }
            // A single notification after all layers' effects are set, instead of one per layer.
            if (layerEffects != null) layerEffects.NotifyChanged(true);
            // Channel stacks are read with the same file base names and canvas count as the albedo
            // layers.
            if (channelLayerIO != null) channelLayerIO.Restore(dir, p, p.submeshFileBaseNames, count);
        }
        finally
        {
            paintEngine.ClearUndoHistory();
            paintEngine.SetUndoRecordingEnabled(true);
        }
        // The camera is restored outside the undo guard; duration 0 makes the move immediate, and
        // the ortho size is applied only after the projection has been switched to ortho.
        if (appManager.orbitCamera != null)
        {
            appManager.orbitCamera.SetProjection(p.camOrtho);
            appManager.orbitCamera.AnimateToView(p.camOffset, p.camDistance, p.camYaw, p.camPitch, 0f);
            if (p.camOrtho) appManager.orbitCamera.SetOrthoSize(p.camOrthoSize);
        }
    }

    /// <summary>Reads the layer images back into a pixel snapshot and hands it to the resizer's restore.</summary>
    private void RestoreAlbedoLayers(string dir, ProjectData p, int count)
    {
        // The snapshot is a temporary component on this object; the finally block releases and
        // destroys it even if loading an image throws.
        CanvasPixelSnapshot snap = gameObject.AddComponent<CanvasPixelSnapshot>();
        try
        {
            snap.submeshCount = count;
            string albedo = ChannelLayerManager.ChannelToken(PaintChannel.Albedo);
            // One snapshot layer per saved layer; each holds one image slot per canvas, and slots
            // whose PNG is missing stay null.
            for (int l = 0; l < p.layers.Count; l++)
            {
                ProjectData.LayerInfo info = p.layers[l];
                // The saved blend value is cast directly to the paint library's blending mode.
                var layer = new ModelSnapshotLayer
                {
                    name = info.name,
                    opacity = info.opacity,
                    blendingMode = (XDPaint.Core.BlendingMode)info.blend,
                    visible = info.visible,
                    images = new Texture2D[count],
                };
                // Bounded by both the live canvas count and the saved base names, so a list with
                // fewer names leaves the remaining slots empty.
                for (int s = 0; s < count && s < p.submeshFileBaseNames.Count; s++)
                {
                    // The path is built from the canvas's base name, the albedo channel token and
                    // the layer index.
                    string png = ProjectPaths.ChannelLayerPngPathNamed(dir, p.submeshFileBaseNames[s], albedo, l);
                    if (File.Exists(png)) layer.images[s] = ImageFileLoader.Load(png, false, false);
                }
                snap.layers.Add(layer);
            }
            // The resizer receives the saved layer count and which layer was active.
            canvasResizer.RestoreAlbedoLayers(snap, p.layers.Count, p.activeLayer);
        }
        finally
        {
            snap.Release();
            Destroy(snap);
        }
    }

    /// <summary>The state whose owners read it themselves, the links, the avatar kind and the reference pictures.</summary>
    private void RestoreOwners(string dir, ProjectData p)
    {
        // Each owner reads its own fields from the project data, and any absent owner is simply
        // skipped.
        if (measureState != null) measureState.LoadFrom(p);
        if (idealTexels != null) idealTexels.LoadFrom(p);
        if (liveRegions != null) liveRegions.LoadFrom(p);
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        if (seamMarks != null)
        {
            // A non-empty note from restoring the seam marks is only logged as a warning; the open
            // carries on.
            string note = UVSeamMarkStore.FromText(seamMarks, model, p.uvSeamMarks);
            if (!string.IsNullOrEmpty(note)) Debug.LogWarning("[ProjectManager] " + note);
        }
        if (paintEngine != null)
        {
            paintEngine.SetBrushColor(p.brushColor);
            paintEngine.SetBrushSize(p.brushSize);
            paintEngine.SetBrushHardness(p.brushHardness);
            paintEngine.SetBrushOpacity(p.brushOpacity);
            paintEngine.SetStampMode(p.stampMode);
        }
        if (textureExportLink != null)
        {
            textureExportLink.RestoreFromProject(p.exportLinked, p.exportFolder, p.exportStem, p.exportAllSubmeshes,
                p.exportMerge, (TextureFileFormat)p.exportFormat);
            // The shared flag is applied only when the link ends up armed after its restore.
            if (textureExportLink.armed) textureExportLink.shared = p.exportShared;
        }
        // An unlinked plan restores as null.
        if (exportPlanLink != null) exportPlanLink.RestoreFromProject(p.exportPlanLinked ? PlanOf(p) : null);
        // The avatar kind is matched exactly; any other value, including empty, restores no
        // avatar.
        if (p.avatarKind == "roblox" && robloxAvatar != null) robloxAvatar.RestoreFromProject();
        if (p.avatarKind == "polytoria" && polytoriaAvatar != null) polytoriaAvatar.RestoreFromProject();
        if (p.avatarKind == "spherical" && sphericalPainter != null) sphericalPainter.RestoreFromProject();
        // This return skips only the reference pictures, which are the last step.
        if (referenceImages == null) return;
        // The pictures of the session being replaced go; the project's own come back.
        for (int i = referenceImages.windows.Count - 1; i >= 0; i--) referenceImages.CloseWindow(referenceImages.windows[i]);
        for (int i = 0; i < p.references.Count; i++)
        {
            ProjectData.ReferenceInfo r = p.references[i];
            // Picture files are resolved inside the project's data folder; a picture that fails to
            // load is skipped without stopping the loop.
            ReferenceImageWindow win = referenceImages.LoadReferenceFromFile(Path.Combine(dir, r.fileName));
            if (win == null) continue;
            // Placement is applied first, and hiding or activating comes after it.
            win.ApplyRelationshipState(r.posX, r.posY, r.width, r.height, r.rotationDeg, r.zoom, r.panX, r.panY);
            win.tiled = r.tiled;
            win.detailMode = r.detailMode;
            win.detailThreshold = r.detailThreshold;
            if (r.hidden) referenceImages.HideWindow(win);
            if (r.active) referenceImages.SetActiveOverlay(win);
            // The camera relationship is optional on a window and is read only when present.
            CameraRelationship rel = win.GetComponent<CameraRelationship>();
            if (rel != null) rel.ReadProjectState(r);
        }
    }

    /// <summary>The project's lists and settings back into the app's stores and controllers, replacing the session's.</summary>
    private void RestoreStores(string dir, ProjectData p)
    {
        // Each store is replaced wholesale, and only when both the app manager and that store
        // exist.
        if (appManager != null && appManager.notesStore != null) appManager.notesStore.ReplaceAll(p.notes);
        if (appManager != null && appManager.guidesStore != null) appManager.guidesStore.ReplaceAll(p.guides);
        if (appManager != null && appManager.hairLinesStore != null) appManager.hairLinesStore.ReplaceAll(p.hairLines);
        if (appManager != null && appManager.textPathStore != null) appManager.textPathStore.ReplaceAll(p.textPaths);
        if (selectionStore != null) selectionStore.ReplaceAll(p.selections);
        if (savedViews != null) savedViews.LoadFrom(p.savedViews);
        if (colorFavorites != null)
        {
            // Clearing first makes the favorites a replacement, not a merge; the jars below follow
            // the same pattern.
            colorFavorites.ClearAll();
            foreach (ProjectData.FavoriteInfo f in p.favorites)
                colorFavorites.AddRestored(f.color, f.stampIndex, f.preserveColor, f.hasGradient, f.gradientStart, f.gradientEnd,
                    f.gradientFillMode, f.isAuto, f.gradientStops);
        }
        if (jarSwatches != null)
        {
            jarSwatches.ClearAll();
            foreach (ProjectData.JarInfo j in p.jars)
                jarSwatches.AddRestored(j.brand, j.line, j.code, j.paintName, j.hex, j.color, j.normX, j.normY);
        }
        if (paintUseLog != null)
            paintUseLog.ReplaceAll(p.paintUses.ConvertAll(u => new PaintUseLog.Entry
                { brand = u.brand, line = u.line, code = u.code, paintName = u.paintName, hex = u.hex, color = u.color, uses = u.strokes }));
        ReferenceMeshLoader refLoader = referencePanel != null ? referencePanel.loader : null;
        if (refLoader != null)
        {
            // An empty path clears any reference mesh; otherwise the saved one is loaded.
            if (string.IsNullOrEmpty(p.referenceMeshPath)) refLoader.Clear();
            else refLoader.Load(p.referenceMeshPath);
            // The fit is applied only if a reference actually loaded: pitch, yaw and roll go to x,
            // y and z, and the scale is uniform on all three axes.
            if (refLoader.HasReference())
            {
                Transform r = refLoader.reference.transform;
                r.localPosition = new Vector3(p.referenceFitX, p.referenceFitY, p.referenceFitZ);
                r.localEulerAngles = new Vector3(p.referenceFitPitch, p.referenceFitYaw, p.referenceFitRoll);
                r.localScale = Vector3.one * p.referenceFitScale;
                // referencePanel is not null here, because refLoader was taken from it.
                if (referencePanel.ghost != null) referencePanel.ghost.SetVisible(p.referenceMeshVisible);
            }
        }
        if (textureLibrary != null)
        {
            textureLibrary.ClearAll();
            foreach (ProjectData.TextureInfo t in p.libraryTextures)
            {
                string png = Path.Combine(dir, t.fileName);
                // Built-in entries are never read from disk, and they are skipped along with
                // missing files; the rest repeat when tiled.
                Texture2D tex = !t.builtIn && File.Exists(png) ? ImageFileLoader.Load(png, t.linear) : null;
                if (tex == null) continue;
                tex.name = t.name;
                tex.wrapMode = TextureWrapMode.Repeat;
                textureLibrary.AddRestoredTexture(tex);
            }
            // A negative index leaves nothing selected.
            if (p.selectedTexture >= 0) textureLibrary.SelectTexture(p.selectedTexture);
        }
        if (onlineCredits != null)
        {
            onlineCredits.Clear();
            foreach (ProjectData.OnlineCreditInfo c in p.onlineCredits)
                onlineCredits.Add(new OnlineMaterialCredit { provider = c.provider, assetId = c.assetId, title = c.title, authors = c.authors,
                    license = c.license, sourceUrl = c.sourceUrl, resolution = c.resolution, fetchedUtc = c.fetchedUtc });
        }
        if (symmetry != null)
        {
            symmetry.planeWorldCoord = p.symmetryPlane;
            symmetry.SetEnabledAxis(p.symmetryEnabled, (SymmetrySettings.Axis)p.symmetryAxis);
        }
        if (modelOpacity != null)
        {
            modelOpacity.RestoreTransparentSet(p.transparentSubmeshes);
            // The cutout set is restored only when the project carries it; otherwise the current
            // one is left alone.
            if (p.hasCutoutKey) modelOpacity.RestoreCutoutSet(p.cutoutSubmeshes);
        }
        // The base-material lists are parallel: entry i of each value list belongs to index i.
        if (baseMaterial != null)
            for (int i = 0; i < p.baseMatIndices.Count; i++)
                baseMaterial.SetValues(p.baseMatIndices[i], new BaseMaterialValues
                {
                    albedo = p.baseMatAlbedo[i], metallic = p.baseMatMetallic[i], rough = p.baseMatRough[i], ao = p.baseMatAO[i], height = p.baseMatHeight[i],
                });
        // An empty space-metal block leaves the current settings untouched; a non-empty one is
        // applied and then announced.
        if (spaceMetal != null && p.spaceMetal.Length > 0)
        {
            SpaceMetalSerializer.Apply(spaceMetal, p.spaceMetal);
            spaceMetal.AfterExternalChange();
        }
        GameObject model = modelImporter != null ? modelImporter.currentModel : null;
        // Share letters are recorded against the current model and skipped when there is no model.
        if (shareGroups != null && model != null && p.uvShareLetters.Length > 0) shareGroups.RecordText(model, p.uvShareLetters);
        ExportTarget target;
        // An empty or unrecognized target name leaves the export target unchanged.
        if (exportTarget != null && Enum.TryParse(p.exportTarget, out target)) exportTarget.SetTarget(target);
        // A model load forgets the .blend and .lwo a project came from; the project's own come back.
        BlendSourceFile.RememberProjectBlend(p.blendSourcePath, p.blendSourceFileName.Length > 0 ? Path.Combine(dir, p.blendSourceFileName) : "");
        LwoContentSource.RememberProjectSource(p.sourceModelPath);
    }

    /// <summary>
    /// Copies the flat export-plan fields into one plan, casting their stored numbers back to the
    /// format, naming and mesh enums.
    /// </summary>
    private static ExportPlan PlanOf(ProjectData d)
    {
        return new ExportPlan
        {
            meshFormat = (MeshExportFormat)d.exportPlanMesh,
            includeSceneRig = d.exportPlanSceneRig,
            useOriginalScale = d.exportPlanOrigScale,
            useOriginalOrientation = d.exportPlanOrigOrient,
            embedTextures = d.exportPlanEmbed,
            blendFromOriginal = d.exportPlanBlendOriginal,
            weldPoints = d.exportPlanWeld,
            exportTextures = d.exportPlanTextures,
            pbrSet = d.exportPlanPbr,
            format = (TextureFileFormat)d.exportPlanFormat,
            merge = d.exportPlanMerge,
            allSubmeshes = d.exportPlanAll,
            sharedTexture = d.exportPlanShared,
            naming = (NamingConvention)d.exportPlanNaming,
            folder = d.exportPlanFolder,
            stem = d.exportPlanStem,
        };
    }
}
