using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using JalnoNor.PBR;

/// Layer stack operations for JalnoNor's multi-submesh model.
public partial class LayerManager : MonoBehaviour
{
    /// Clear one layer across every visible paintable submesh.
    public void ClearLayerAllSubmeshes(int index)
    {
        // Returning here opens no undo group.
        if (paintEngine == null || !IsValidIndex(index)) return;

        paintEngine.BeginUndoGroup(true);
        try
        {
            // Coalesce this clear (plus its channel clears) into ONE undo frame
            // instead of one per affected layer.
            paintEngine.BeginUndoCoalesce("clearLayer");
            // The loop index is the positional submesh index. Hidden-state checks and channel
            // stacks are keyed by it, so activePaintManagers order must match submesh positions.
            for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            {
                PaintManager pm = paintEngine.activePaintManagers[i];
                if (pm == null || !pm.Initialized || pm.LayersController == null)
                    continue;
                if (IsPositionalSubmeshHidden(i) || paintEngine.IsSubmeshPaintBlocked(pm))
                    continue;

                XDPaint.Core.Layers.ILayersController layers = pm.LayersController;
                // Submeshes whose stack has fewer layers than index are skipped, not treated as
                // errors.
                if (layers.Layers == null || index >= layers.Layers.Count)
                    continue;
                XDPaint.Core.Layers.ILayer layer = layers.Layers[index];
                if (layer != null && layer.RenderTexture != null)
                {
                    RenderTexture rt = layer.RenderTexture;
                    // Touch comes before the texture is overwritten and CommitLayer after it. This
                    // is the same bracket FillLayerWithTexture uses.
                    FillWrite().Touch(pm, rt);
                    FillRenderTexture(rt, Color.clear);
                    FillWrite().CommitLayer(pm, layer, null, 0);
                }

                // Grouped: wipe THIS submesh's targeted members. Otherwise wipe
                // every non-albedo channel stack paired with this submesh.
                if (channelTargeting != null && layerGroups != null && channelLayers != null)
                    ClearChannelMembersOfLayer(pm, i, index);
                else
                    ClearPbrChannelsForSubmesh(pm);
            }
        }
        finally
        {
            // The ends run in reverse order of the begins inside finally. A throw during any
            // submesh still closes the coalesce and the group.
            paintEngine.EndUndoCoalesce();
            paintEngine.EndUndoGroup(true);
        }

        // This runs once after the undo group closes, and only when the loop completed without
        // throwing.
        RenderAll();
        RaiseChanged();
    }

    /// Clear the material members of the multi-map group that contains this
    /// submesh's own layer at albedoIndex. Visible submeshes sharing the group
    /// clear their own same-named targeted members.
    private void ClearChannelMembersOfLayer(PaintManager albedoPm, int positional, int albedoIndex)
    {
        if (channelTargeting == null || layerGroups == null || channelLayers == null) return;
        if (albedoPm == null || positional < 0 || albedoIndex < 0) return;
        // A negative result means the albedo layer belongs to no group, and nothing is cleared.
        int groupIdx = layerGroups.GroupOfAlbedoIndex(albedoIndex);
        if (groupIdx < 0) return;
        foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
        {
            if (!channelLayers.HasStack(positional, ch)) continue;
            // A negative member index means this channel has no member in the group, so the
            // channel is skipped.
            int mi = channelTargeting.MemberIndex(positional, ch, groupIdx);
            if (mi < 0) continue;
            PaintManager chPm = channelLayers.ManagerFor(positional, ch);
            if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;
            XDPaint.Core.Layers.ILayersController chL = chPm.LayersController;
            if (chL.Layers == null || mi >= chL.Layers.Count) continue;
            XDPaint.Core.Layers.ILayer chLayer = chL.Layers[mi];
            if (chLayer == null || chLayer.RenderTexture == null) continue;
            RenderTexture rt = BeginTapeGuard(chLayer.RenderTexture);
            // Channels are refilled with their own blank colour, not transparent, because each map
            // has its own neutral value.
            FillRenderTexture(chLayer.RenderTexture, PaintEngine.GetChannelBlankColor(ch));
            EndTapeGuard(chPm, rt, chLayer.RenderTexture);
            // Store the cleared state, re-render the manager and rebuild the composite.
            chLayer.SaveState();
            chPm.Render();
            // The composite is rebuilt only after the manager has rendered the cleared layer.
            channelLayers.Recomposite(positional, ch);
        }
    }

    /// Clear every non-albedo PBR channel stack paired with this submesh's
    /// layer, restoring its neutral blank fill.
    private void ClearPbrChannelsForSubmesh(PaintManager albedoPm)
    {
        if (paintEngine == null || albedoPm == null) return;

        // Every channel is visited. Unlike the grouped path, every layer of each stack is wiped,
        // not just the one at the albedo index.
        foreach (PaintChannel ch in (PaintChannel[])Enum.GetValues(typeof(PaintChannel)))
        {
            if (ch == PaintChannel.Albedo) continue; // albedo is cleared above
            PaintManager chPm = paintEngine.ChannelManagerFor(albedoPm, ch);
            if (chPm == null || !chPm.Initialized || chPm.LayersController == null) continue;
            XDPaint.Core.Layers.ILayersController chLayers = chPm.LayersController;
            if (chLayers.Layers == null) continue;
            Color blank = PaintEngine.GetChannelBlankColor(ch);
            bool cleared = false;
            for (int l = 0; l < chLayers.Layers.Count; l++)
            {
                XDPaint.Core.Layers.ILayer chLayer = chLayers.Layers[l];
                if (chLayer == null || chLayer.RenderTexture == null) continue;
                FillRenderTexture(chLayer.RenderTexture, blank);
                chLayer.SaveState();
                cleared = true;
            }
            // Render is called only when at least one layer was actually filled.
            if (cleared) chPm.Render();
        }
    }

    /// <summary>
    /// Clear every layer of one visible, paintable submesh and drop the undo history.
    /// </summary>
    public void ClearAllLayersForSubmesh(int positional)
    {
        if (paintEngine == null) return;
        // Hidden submeshes are rejected before any manager lookup.
        if (IsPositionalSubmeshHidden(positional)) return;

        PaintManager pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null || !pm.Initialized || pm.LayersController == null) return;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return;

        XDPaint.Core.Layers.ILayersController layers = pm.LayersController;
        if (layers.Layers == null) return;

        for (int i = 0; i < layers.Layers.Count; i++)
        {
            XDPaint.Core.Layers.ILayer layer = layers.Layers[i];
            if (layer == null || layer.RenderTexture == null) continue;
            FillRenderTexture(layer.RenderTexture, Color.clear);
        }

        // Renders once after all layers are filled, not once per layer.
        pm.Render();
        // No undo frame is recorded for this clear. The whole history is dropped, so the clear
        // cannot be undone.
        paintEngine.ClearUndoHistory();
        RenderAll();
        RaiseChanged();
    }

    /// <summary>
    /// Fill the active material layer with the active texture pattern, modulated by
    /// the tint, bounded to the surface by tri-planar projection.
    /// </summary>
    public void FillLayerWithTexture(int index, Texture pattern, Color tint, float tileSize,
                                     TextureFillMode mode, Vector3 axis)
    {
        if (paintEngine == null || !IsValidIndex(index) || pattern == null) return;

        if (triplanarFillMaterial == null)
        {
            Shader fillShader = triplanarFillShader != null ? triplanarFillShader
                : Shader.Find("Hidden/SMP/TriplanarFill");
            if (fillShader == null)
            {
                Debug.LogError("[LayerManager] Shader 'Hidden/SMP/TriplanarFill' not found. Ensure " +
                               "Assets/Shaders/TriplanarFill.shader exists and is in the build.");
                return;
            }
            triplanarFillMaterial = new Material(fillShader) { hideFlags = HideFlags.HideAndDontSave };
        }

        // Repeat sampling preserves seamless edges for tiling procedural textures. UV mode is
        // intentionally different: the shader ignores tri-planar sampling there and samples each
        // submesh's own [0,1] UVs directly, so wrapping must be off. Only touches Texture2D
        // importer settings; other texture types keep their authored wrap mode.
        Texture2D pattern2D = pattern as Texture2D;
        // This assigns to the texture object itself, so the Repeat mode persists for every later
        // user of that texture.
        if (mode != TextureFillMode.UV && pattern2D != null && pattern2D.wrapMode != TextureWrapMode.Repeat)
            pattern2D.wrapMode = TextureWrapMode.Repeat;

        // Zero or negative tile sizes are clamped, so the 1 / scale below never divides by zero.
        float scale = Mathf.Max(0.0001f, tileSize);

        // Source colours are authored opaque; coverage always composites at full strength.
        Color fillTint = new Color(tint.r, tint.g, tint.b, 1f);

        // A near-zero axis falls back to up for cylindrical fills and right otherwise. Any other
        // axis is normalized.
        Vector3 dir = axis.sqrMagnitude > 1e-6f ? axis.normalized
                                                : (mode == TextureFillMode.Cylindrical ? Vector3.up : Vector3.right);

        triplanarFillMaterial.SetTexture("_MainTex", pattern);
        triplanarFillMaterial.SetColor("_Tint", fillTint);
        // The shader receives repeats per world unit: tileSize 0.5 gives 2.
        triplanarFillMaterial.SetFloat("_TileScale", 1f / scale);
        triplanarFillMaterial.SetFloat("_BlendSharpness", Mathf.Max(0.0001f, triplanarBlendSharpness));
        triplanarFillMaterial.SetFloat("_Mode", (float)mode);
        triplanarFillMaterial.SetVector("_GrainAxis", new Vector4(dir.x, dir.y, dir.z, 0f));
        // A whole-layer fill always starts at zero offset. ConfigureTriplanarMaterial takes the
        // offset as a parameter.
        triplanarFillMaterial.SetVector("_TileOffset", Vector4.zero);
        SetTileAnchor(triplanarFillMaterial);

        // Cylindrical only: axis = the fill direction, centre = model bounds centre.
        // Wrap count is rounded so the seam joins seamlessly.
        if (mode == TextureFillMode.Cylindrical)
        {
            Bounds mb = ComputeModelWorldBounds();
            Vector3 e = mb.extents;
            // Radius is the mean of the two extents across the fill axis: extents (2,3,1) with dir
            // = up give 0.5 * (6 - 3) = 1.5. For a tilted dir this is only an estimate.
            float radius = 0.5f * (Vector3.Dot(e, Vector3.one) - Mathf.Abs(Vector3.Dot(e, dir)));
            // The wrap count is the circumference divided by tile size, rounded so the pattern
            // meets itself at the seam. Radius 1.5 with tileSize 2 gives 9.42 / 2 = 4.71, so 5
            // wraps. It is never below 1.
            float grid = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI *
                Mathf.Max(0.0001f, radius) / scale));
            triplanarFillMaterial.SetVector("_CylinderAxis", new Vector4(dir.x, dir.y, dir.z, 0f));
            triplanarFillMaterial.SetVector("_CylinderCenter",
                new Vector4(mb.center.x, mb.center.y, mb.center.z, 0f));
            triplanarFillMaterial.SetFloat("_WrapsAround", grid);
        }

        int filled = 0;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (IsPositionalSubmeshHidden(i)) continue;                 // hidden submesh: no paint
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;        // read-only submesh: no paint

            XDPaint.Core.Layers.ILayersController layers = pm.LayersController;
            if (layers.Layers == null || index >= layers.Layers.Count) continue;
            XDPaint.Core.Layers.ILayer layer = layers.Layers[index];
            if (layer == null || layer.RenderTexture == null) continue;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            RenderTexture layerRT = layer.RenderTexture;
            // The submesh index is clamped into the posed mesh's range. A mesh with a single
            // submesh always draws submesh 0.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 objectMatrix = pm.gameObject.transform.localToWorldMatrix;

            FillWrite().Touch(pm, layerRT);
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture.active = layerRT;
            // SetPass binds the material's current properties, so it must follow every Set call
            // and directly precede the draw.
            triplanarFillMaterial.SetPass(0);
            Graphics.DrawMeshNow(mesh, objectMatrix, sub);
            // Restores the caller's render target after each draw.
            RenderTexture.active = previousActive;

            // Commit receives the dilation mesh built for this posed mesh.
            FillWrite().CommitLayer(pm, layer, MeshGhoster.DilateMeshFor(mesh), UserPreferences.GetSeamFixSize());
            filled++;
        }

        // Nothing is raised when no submesh qualified.
        if (filled > 0) RaiseChanged();
    }

    /// <summary>
    /// Drops the cached component-mask mesh so the next mask fill rebuilds it.
    /// Call whenever the authoritative mesh instance itself is replaced.
    /// </summary>
    public void InvalidateComponentMaskMesh()
    {
        // With the source reset, the next mask fill always recopies vertices, UVs and normals.
        componentMaskSource = null;
    }

    /// <summary>
    /// The fill's authoritative mesh with its triangle list swapped to the
    /// given component's triangles. Cached behind a scratch mesh; vertices,
    /// UVs and normals are copied only when the source instance, pose or
    /// vertex count changes.
    /// </summary>
    private Mesh GetComponentMaskMesh(Mesh src, List<int> triVertexIndices)
    {
        if (componentMaskMesh == null)
        {
            componentMaskMesh = new Mesh { name = "SMP_ComponentMaskScratch" };
            componentMaskMesh.hideFlags = HideFlags.HideAndDontSave;
            componentMaskMesh.MarkDynamic();
        }

        // Without a snapshot instance the pose is always 0, so only an instance or vertex-count
        // change forces a copy.
        int pose = SkinnedMeshSnapshot.Instance != null ? SkinnedMeshSnapshot.Instance.poseVersion : 0;
        // The cached vertex data is rebuilt when the source instance, the skinned pose version or
        // the vertex count changes. Other edits to the same instance are not detected.
        if (componentMaskSource != src || componentMaskPoseVersion != pose ||
            componentMaskMesh.vertexCount != src.vertexCount)
        {
            // The mesh is cleared before new vertices are assigned, so no old triangles are left
            // indexing past the new vertex count.
            componentMaskMesh.Clear();
            // 32-bit indices allow sources with more than 65535 vertices.
            componentMaskMesh.indexFormat = IndexFormat.UInt32;
            componentMaskMesh.vertices = src.vertices;
            // UVs go through a reused list to avoid allocating a new array on each rebuild.
            src.GetUVs(0, componentMaskUVs);
            componentMaskMesh.SetUVs(0, componentMaskUVs);
            Vector3[] normals = src.normals;
            // Normals are copied only when there is one per vertex. Otherwise the scratch mesh has
            // none after Clear.
            if (normals != null && normals.Length == src.vertexCount)
                componentMaskMesh.normals = normals;
            componentMaskSource = src;
            componentMaskPoseVersion = pose;
        }
        // Triangles are replaced on every call, even on a cache hit. Bounds are not recalculated
        // from them.
        componentMaskMesh.SetTriangles(triVertexIndices, 0, calculateBounds: false);
        return componentMaskMesh;
    }

    /// <summary>
    /// The paint manager that renders the given submesh of the renderer's
    /// object, else any initialized manager on that object.
    /// </summary>
    private XDPaint.PaintManager FindComponentPaintManager(Renderer rend, int submesh)
    {
        if (paintEngine == null || rend == null) return null;
        XDPaint.PaintManager fallback = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != rend.gameObject) continue;
            // An exact submesh match returns at once. Otherwise the first initialized manager on
            // the same object, in list order, is used.
            if (pm.SubMesh == submesh) return pm;
            if (fallback == null) fallback = pm;
        }
        return fallback;
    }

    /// <summary>Lazily creates the flat-colour fill material; false if its shader is missing.</summary>
    private bool EnsureSolidColorFillMaterial()
    {
        // HideAndDontSave materials are neither saved with the scene nor freed by unused-asset
        // cleanup; they live until destroyed explicitly. The assigned shader field wins over
        // Shader.Find, which only finds shaders included in the build.
        if (solidColorFillMaterial != null) return true;
        Shader s = solidColorFillShader != null ? solidColorFillShader
            : Shader.Find("Hidden/SMP/SolidColorFill");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/SolidColorFill' not found.");
            return false;
        }
        solidColorFillMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the gradient fill material; false if its shader is missing.</summary>
    private bool EnsureGradientFillMaterial()
    {
        if (gradientFillMaterial != null) return true;
        Shader s = gradientFillShader != null ? gradientFillShader
            : Shader.Find("Hidden/SMP/GradientFill");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/GradientFill' not found.");
            return false;
        }
        gradientFillMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the triplanar pattern fill material.</summary>
    private bool EnsureTriplanarFillMaterial()
    {
        if (triplanarFillMaterial != null) return true;
        Shader s = triplanarFillShader != null ? triplanarFillShader
            : Shader.Find("Hidden/SMP/TriplanarFill");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/TriplanarFill' not found.");
            return false;
        }
        triplanarFillMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the region fill material.</summary>
    private bool EnsureRegionFillMaterial()
    {
        if (regionFillMaterial != null) return true;
        Shader s = regionFillShader != null ? regionFillShader : Shader.Find("Hidden/SMP/RegionFill");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFill' not found.");
            return false;
        }
        regionFillMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the region mask material.</summary>
    private bool EnsureRegionMaskMaterial()
    {
        if (regionMaskMaterial != null) return true;
        Shader s = regionFillMaskShader != null ? regionFillMaskShader : Shader.Find("Hidden/SMP/RegionFillMask");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillMask' not found.");
            return false;
        }
        regionMaskMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the stencil region mask material.</summary>
    private bool EnsureRegionMaskStencilMaterial()
    {
        if (regionMaskStencilMaterial != null) return true;
        Shader s = regionFillMaskStencilShader != null ? regionFillMaskStencilShader
            : Shader.Find("Hidden/SMP/RegionFillMaskStencil");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillMaskStencil' not found.");
            return false;
        }
        regionMaskStencilMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the gradient region mask material.</summary>
    private bool EnsureRegionMaskGradientMaterial()
    {
        if (regionMaskGradientMaterial != null) return true;
        Shader s = regionFillMaskGradientShader != null ? regionFillMaskGradientShader
            : Shader.Find("Hidden/SMP/RegionFillMaskGradient");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillMaskGradient' not found.");
            return false;
        }
        regionMaskGradientMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the triplanar region mask material.</summary>
    private bool EnsureRegionMaskTriplanarMaterial()
    {
        if (regionMaskTriplanarMaterial != null) return true;
        Shader s = regionFillMaskTriplanarShader != null ? regionFillMaskTriplanarShader
            : Shader.Find("Hidden/SMP/RegionFillMaskTriplanar");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillMaskTriplanar' not found.");
            return false;
        }
        regionMaskTriplanarMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the overlay region fill material.</summary>
    private bool EnsureRegionFillOverlayMaterial()
    {
        if (regionFillOverlayMaterial != null) return true;
        Shader s = regionFillOverlayShader != null ? regionFillOverlayShader : Shader.Find("Hidden/SMP/RegionFillOverlay");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillOverlay' not found.");
            return false;
        }
        regionFillOverlayMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Lazily creates the triplanar region fill material.</summary>
    private bool EnsureRegionFillTriplanarMaterial()
    {
        if (regionFillTriplanarMaterial != null) return true;
        Shader s = regionFillTriplanarShader != null ? regionFillTriplanarShader : Shader.Find("Hidden/SMP/RegionFillTriplanar");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillTriplanar' not found.");
            return false;
        }
        regionFillTriplanarMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// Lazily creates the gradient region fill material; false if its shader is missing.
    /// </summary>
    private bool EnsureRegionFillGradientMaterial()
    {
        if (regionFillGradientMaterial != null) return true;
        Shader s = regionFillGradientShader != null ? regionFillGradientShader : Shader.Find("Hidden/SMP/RegionFillGradient");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillGradient' not found.");
            return false;
        }
        regionFillGradientMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>Depth-map rasteriser shader (distance-from-camera encoding).</summary>
    private bool EnsureRegionDepthMaterial()
    {
        if (regionDepthMaterial != null) return true;
        Shader s = regionDepthShader != null ? regionDepthShader : Shader.Find("Hidden/SMP/RegionDepth");
        if (s == null)
        {
            Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionDepth' not found.");
            return false;
        }
        regionDepthMaterial = new Material(s) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// Renders the visible model from the given camera into a temporary depth
    /// render texture. Returns false if the depth shader is missing.
    /// </summary>
    private bool BuildRegionDepthMap(Matrix4x4 camVP, Vector3 camForward, Rect viewportRect)
    {
        if (!EnsureRegionDepthMaterial()) return false;

        // Size follows the viewport, and each side is at least 1 pixel.
        int w = Mathf.Max(1, Mathf.RoundToInt(viewportRect.width));
        int h = Mathf.Max(1, Mathf.RoundToInt(viewportRect.height));
        // The previous temporary is returned first, so at most one depth map is held at a time.
        ReleaseRegionDepthMap();
        // Single-channel float with no depth buffer; the distance is written as a colour value.
        regionDepthRT = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RFloat);
        // Point filtering keeps lookups from blending distances across silhouette edges.
        regionDepthRT.filterMode = FilterMode.Point;

        Bounds wb = ComputeModelWorldBounds();
        // The bias scales with the model's bounds diagonal. Size (3,4,0) gives 5, and a fraction
        // of 0.002 gives 0.01. It is never below 0.0001, even when the fraction is zero or
        // negative.
        regionDepthBias = Mathf.Max(0.0001f, wb.size.magnitude *
            Mathf.Max(0f, regionOcclusionBiasFraction));

        regionDepthMaterial.SetMatrix("_CamVP", camVP);
        regionDepthMaterial.SetVector("_CamForward",
            new Vector4(camForward.x, camForward.y, camForward.z, 0f));

        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = regionDepthRT;
        // The red channel holds distance. 1e9 marks texels that no submesh covers as infinitely
        // far, so they never occlude.
        GL.Clear(true, true, new Color(1e9f, 0f, 0f, 0f)); // far-away "nothing here"
        // One SetPass serves every draw below, because the camera uniforms are already set and
        // nothing per-submesh changes.
        regionDepthMaterial.SetPass(0);
        // Only visible submeshes occlude.
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            XDPaint.PaintManager pm = paintEngine.activePaintManagers[i];
            // Only hidden submeshes are skipped here. Paint-blocked submeshes still draw, so
            // read-only parts still occlude region fills.
            if (pm == null || !pm.Initialized || IsPositionalSubmeshHidden(i)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Graphics.DrawMeshNow(mesh, pm.gameObject.transform.localToWorldMatrix, sub);
        }
        // Restores the caller's render target.
        RenderTexture.active = previous;
        return true;
    }

    private void ReleaseRegionDepthMap()
    {
        if (regionDepthRT != null)
        {
            RenderTexture.ReleaseTemporary(regionDepthRT);
            regionDepthRT = null;
        }
    }

    /// <summary>Wire the depth map into a shield material (or disable it).</summary>
    private void BindRegionOcclusion(Material mat, bool occlude)
    {
        // Occlusion is turned off whenever no depth map has been built, even if it was requested.
        if (occlude && regionDepthRT != null)
        {
            mat.SetTexture("_DepthTex", regionDepthRT);
            mat.SetFloat("_OccludeOn", 1f);
            mat.SetFloat("_DepthBias", regionDepthBias);
            mat.SetFloat("_DepthFlipY", regionOcclusionFlipY ? 1f : 0f);
        }
        else
            mat.SetFloat("_OccludeOn", 0f);
    }

    private void ConfigureTriplanarFillMaterial(Texture pattern, Color tint, float tileSize,
                                                TextureFillMode mode, Vector3 axis,
                                                Vector2 tileOffset, float opacity)
    {
        ConfigureTriplanarMaterial(triplanarFillMaterial, pattern, tint, tileSize, mode,
                                   axis, tileOffset, opacity);
    }

    /// <summary>Configures any pattern material through the shared texture-fill modes.</summary>
    public void ConfigurePatternMaterial(Material mat, Texture pattern, Color tint, float tileSize,
                                         TextureFillMode mode, Vector3 axis, Vector2 tileOffset,
                                         float opacity)
    {
        ConfigureTriplanarMaterial(mat, pattern, tint, tileSize, mode, axis, tileOffset, opacity);
    }

    private void ConfigureTriplanarMaterial(Material mat, Texture pattern, Color tint, float tileSize,
                                            TextureFillMode mode, Vector3 axis, Vector2 tileOffset,
                                            float opacity)
    {
        if (mat == null) return;
        Texture2D pattern2D = pattern as Texture2D;
        if (mode != TextureFillMode.UV && pattern2D != null && pattern2D.wrapMode != TextureWrapMode.Repeat)
            pattern2D.wrapMode = TextureWrapMode.Repeat;
        float scale = Mathf.Max(0.0001f, tileSize);
        // Opacity is clamped to [0,1] and carried in the tint's alpha.
        Color fillTint = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(opacity));
        Vector3 dir = axis.sqrMagnitude > 1e-6f ? axis.normalized
                                                : (mode == TextureFillMode.Cylindrical ? Vector3.up : Vector3.right);
        mat.SetTexture("_MainTex", pattern);
        mat.SetColor("_Tint", fillTint);
        mat.SetFloat("_TileScale", 1f / scale);
        mat.SetFloat("_BlendSharpness", Mathf.Max(0.0001f, triplanarBlendSharpness));
        mat.SetFloat("_Mode", (float)mode);
        mat.SetVector("_GrainAxis", new Vector4(dir.x, dir.y, dir.z, 0f));
        // The caller's offset shifts the tiling; z and w are unused and set to zero.
        mat.SetVector("_TileOffset", new Vector4(tileOffset.x, tileOffset.y, 0f, 0f));
        SetTileAnchor(mat);
        if (mode == TextureFillMode.Cylindrical)
        {
            Bounds mb = ComputeModelWorldBounds();
            Vector3 e = mb.extents;
            // Same radius estimate as FillLayerWithTexture: extents (2,3,1) along up give 1.5.
            float radius = 0.5f * (Vector3.Dot(e, Vector3.one) - Mathf.Abs(Vector3.Dot(e, dir)));
            // Rounded whole wraps, at least 1, so the cylinder seam joins. Circumference 9.42 with
            // tileSize 2 gives 5.
            float grid = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI *
                Mathf.Max(0.0001f, radius) / scale));
            mat.SetVector("_CylinderAxis", new Vector4(dir.x, dir.y, dir.z, 0f));
            mat.SetVector("_CylinderCenter",
                new Vector4(mb.center.x, mb.center.y, mb.center.z, 0f));
            mat.SetFloat("_WrapsAround", grid);
        }
    }

    /// <summary>
    /// Sets the material's tile anchor: <see cref="tileAnchorOverride"/> when the
    /// override is on, else <see cref="TileAnchorPoint"/>. No-op without a material.
    /// </summary>
    private void SetTileAnchor(Material mat)
    {
        if (mat == null) return;
        // When the override flag is on it wins regardless of anchorTilesToModelBounds.
        Vector3 anchor = tileAnchorOverrideOn ? tileAnchorOverride : TileAnchorPoint();
        mat.SetVector("_TileAnchor", new Vector4(anchor.x, anchor.y, anchor.z, 0f));
    }

    /// <summary>
    /// The world point applied patterns tile from: the model bounds' min corner
    /// by default, or zero when anchoring is turned off or nothing is loaded.
    /// </summary>
    public Vector3 TileAnchorPoint()
    {
        // Zero is returned when anchoring is off or there is no engine, so patterns tile from the
        // world origin.
        if (!anchorTilesToModelBounds || paintEngine == null) return Vector3.zero;
        return ComputeModelWorldBounds().min;
    }

    /// <summary>
    /// The largest dimension (world units) of the model's world-space bounds —
    /// the tile size of a single-repeat pattern fill. 0 when nothing is loaded.
    /// </summary>
    public float FitTileSizeForModel()
    {
        if (paintEngine == null) return 0f;

        Bounds model = ComputeModelWorldBounds();
        Vector3 size = model.size;
        float maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // Bounds under 0.0001 count as nothing loaded. Callers passing the 0 on to a fill get the
        // 0.0001 minimum tile size.
        return maxDim > 0.0001f ? maxDim : 0f;
    }
}
