/*
 * Handles four editing features on layer render textures: gradient fills into the active layer, a
 * region erase session, writes to the transparency mask, and capturing the active layer's view.
 * Region erase works as a session: a Begin call sets the mode flags, each Preview or Commit first
 * restores every target from its snapshot and then redraws the erase, and Commit, Cancel, Abandon
 * or Discard end the session. Screen-mask gradient fills use a three-step order:
 * BeginScreenMaskGradientChannel sets the uniforms and the depth map, ScreenMaskGradientChannelOne
 * draws once per paint manager, and EndScreenMaskGradientChannel releases the map. Mask fills are
 * bracketed by BeginMaskFill and EndMaskFill, so one history state covers all the writes in
 * between.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

public partial class LayerManager : MonoBehaviour
{
    /// <summary>
    /// Returns the axis-aligned bounds of the points; for example, (1,5) and (4,2) give min (1,2)
    /// and max (4,5). An empty list leaves the min values at MaxValue and the max values at
    /// MinValue, so the rect comes out inverted.
    /// </summary>
    private static Rect ScreenBox(IList<Vector2> pts)
    {
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < pts.Count; i ++)
        {
            Vector2 p = pts[i];
            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.y < minY) minY = p.y;
            if (p.y > maxY) maxY = p.y;
        }
        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Projects the renderer's world bounds to viewport pixels and tests them against the box. It
    /// returns true, counting as an overlap, when there is no Renderer or when any corner is at or
    /// behind the camera, because those cases can't be projected.
    /// </summary>
    private static bool PartOverlapsScreenBox(PaintManager pm, Matrix4x4 camVP, Rect viewportRect, Rect box)
    {
        var rend = pm.gameObject.GetComponent<Renderer>();
        if (rend == null) return true;

        var b = rend.bounds;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;

        for (int i = 0; i < 8; i ++)
        {
            // The low three bits of i choose min or max on each axis, so i=0 is the min corner,
            // i=7 is the max corner, and the eight values cover every corner.
            Vector3 corner = new Vector3(
                (i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y,
                (i & 4) == 0 ? b.min.z : b.max.z);
            Vector4 clip = camVP * new Vector4(corner.x, corner.y, corner.z, 1f);
            if (clip.w <= 1e-5f) return true;
            // Maps NDC from -1..1 to 0..1 and then into the viewport. For example, with x=100 and
            // width=800, an NDC x of 0 gives 100 + 0.5*800 = 500.
            float sx = viewportRect.x + (clip.x / clip.w * 0.5f + 0.5f) * viewportRect.width;
            float sy = viewportRect.y + (clip.y / clip.w * 0.5f + 0.5f) * viewportRect.height;
            if (sx < minX) minX = sx;
            if (sx > maxX) maxX = sx;
            if (sy < minY) minY = sy;
            if (sy > maxY) maxY = sy;
        }
        // The edges are inclusive, so boxes that only touch still count as overlapping.
        return maxX >= box.xMin && minX <= box.xMax && maxY >= box.yMin && minY <= box.yMax;
    }

    /// <summary>
    /// Creates both gradient materials on first use, preferring the assigned shader fields over
    /// Shader.Find. If the second shader is missing it returns false, but the first material stays
    /// cached.
    /// </summary>
    private bool EnsureChannelGradientMaterials()
    {
        if (channelGradientFillMaterial == null)
        {
            Shader gradShader = gradientFillShader != null
                ? gradientFillShader
                : Shader.Find("Hidden/SMP/GradientFill");
            if (gradShader == null)
            {
                Debug.LogError("[LayerManager] Shader 'Hidden/SMP/GradientFill' not found.");
                return false;
            }
            channelGradientFillMaterial = new Material(gradShader) { hideFlags = HideFlags.HideAndDontSave };
        }
        if (channelMaskGradientMaterial == null)
        {
            Shader mgShader = regionFillMaskGradientShader != null
                ? regionFillMaskGradientShader
                : Shader.Find("Hidden/SMP/RegionFillMaskGradient");
            if (mgShader == null)
            {
                Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionFillMaskGradient' not found.");
                return false;
            }
            channelMaskGradientMaterial = new Material(mgShader) { hideFlags = HideFlags.HideAndDontSave };
        }
        return true;
    }

    /// <summary>
    /// Sets the uniforms shared by both gradient materials. Any mode other than 1 is sent as 0, the
    /// radius is floored at 0.0001 so it is never zero, and a negative scale becomes 0.
    /// </summary>
    private static void SetChannelGradientUniforms(Material m, Matrix4x4 camVP, Rect viewportRect,
                                                   Color startColor, Color endColor, int mode,
                                                   Vector2 p0, Vector2 p1, float radiusPx, float scale)
    {
        m.SetMatrix("_CamVP", camVP);
        m.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        m.SetVector("_GradA", new Vector4(startColor.r, startColor.g, startColor.b, startColor.a));
        m.SetVector("_GradB", new Vector4(endColor.r, endColor.g, endColor.b, endColor.a));
        m.SetFloat("_GradMode", mode == 1 ? 1f : 0f);
        m.SetVector("_GradP0", new Vector4(p0.x, p0.y, 0f, 0f));
        m.SetVector("_GradP1", new Vector4(p1.x, p1.y, Mathf.Max(0.0001f, radiusPx), 0f));
        m.SetFloat("_GradAlpha", 1f);
        m.SetFloat("_ChannelRaw", 1f);
        m.SetFloat("_ChannelScale", Mathf.Max(0f, scale));
    }

    /// <summary>
    /// Draws a mesh built from the given triangle indices into the active layer with the channel
    /// gradient material. It needs at least three indices, and the write sits between
    /// FillWrite().Touch and Commit.
    /// </summary>
    public bool FillComponentGradientOn(PaintManager pm, Renderer rend, Mesh mesh, List<int> tris,
                                        Color startColor, Color endColor, int mode,
                                        Matrix4x4 camVP, Rect viewportRect,
                                        Vector2 p0, Vector2 p1, float radiusPx,
                                        float scale, bool seamFix)
    {
        if (paintEngine == null || pm == null || rend == null || mesh == null) return false;
        if (tris == null || tris.Count < 3) return false;
        if (!EnsureChannelGradientMaterials()) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;

        var active = GetActiveLayer(pm);
        if (active == null || active.RenderTexture == null) return false;

        Material m = channelGradientFillMaterial;
        SetChannelGradientUniforms(m, camVP, viewportRect, startColor, endColor, mode, p0, p1, radiusPx, scale);
        // Colour uses source-over blending, while alpha adds the source to the destination scaled
        // by (1 - source alpha), so repeated fills build up coverage.
        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_SrcBlendA", (float)UnityEngine.Rendering.BlendMode.One);
        m.SetFloat("_DstBlendA", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

        var compMask = GetComponentMaskMesh(mesh, tris);

        FillWrite().Touch(pm, active.RenderTexture);
        // DrawMeshNow draws into RenderTexture.active using the pass chosen by SetPass, so the
        // caller's target is saved here and put back after the draw.
        var prev = RenderTexture.active;
        RenderTexture.active = active.RenderTexture;
        m.SetPass(0);
        Graphics.DrawMeshNow(compMask, rend.transform.localToWorldMatrix, 0);
        RenderTexture.active = prev;
        FillWrite().Commit(pm, seamFix);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Sets every uniform and the optional depth map once for the whole batch.
    /// ScreenMaskGradientChannelOne only issues draws, and it returns false while the material has
    /// never been created.
    /// </summary>
    public bool BeginScreenMaskGradientChannel(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                                               Vector3 camForward, float maxAngleCos,
                                               Vector3 cullRefDir,
                                               Color startColor, Color endColor, int mode,
                                               Vector2 p0, Vector2 p1, float radiusPx, float scale,
                                               float maskThreshold, bool maskFlipY, bool occlude)
    {
        if (paintEngine == null) return false;
        if (!EnsureChannelGradientMaterials()) return false;

        // A near-zero cull reference falls back to the direction facing the camera, which is
        // -camForward.
        Vector3 refDirS = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;

        Material m = channelMaskGradientMaterial;
        // When there is no mask, _UseMask is 0 and the texture bound earlier is left as it was.
        m.SetFloat("_UseMask", mask != null ? 1f : 0f);
        if (mask != null) m.SetTexture("_MaskTex", mask);
        m.SetFloat("_MaxAngleCos", maxAngleCos);
        m.SetVector("_CullRefDir", new Vector4(refDirS.x, refDirS.y, refDirS.z, 0f));
        m.SetFloat("_MaskThreshold", Mathf.Clamp01(maskThreshold));
        m.SetFloat("_MaskFlipY", maskFlipY ? 1f : 0f);
        m.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        SetChannelGradientUniforms(m, camVP, viewportRect, startColor, endColor, mode, p0, p1, radiusPx, scale);

        // The depth map is built only when occlude is set, and BindRegionOcclusion is told whether
        // building it succeeded.
        bool depthUsed = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(m, depthUsed);
        return true;
    }

    /// <summary>
    /// Draws the posed mesh of one paint manager into its active layer, using the uniforms left by
    /// BeginScreenMaskGradientChannel.
    /// </summary>
    public bool ScreenMaskGradientChannelOne(PaintManager pm, bool seamFix)
    {
        if (paintEngine == null || pm == null || channelMaskGradientMaterial == null) return false;
        if (!pm.Initialized || pm.LayersController == null) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;

        var active = GetActiveLayer(pm);
        if (active == null || active.RenderTexture == null) return false;
        Mesh paintMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (paintMesh == null) return false;

        RenderTexture rt = active.RenderTexture;
        // Keeps the submesh index in range; for example, SubMesh 5 on a mesh with 3 submeshes
        // gives 2, a negative value gives 0, and a mesh with no submeshes gives 0.
        int subIdx = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, paintMesh.subMeshCount - 1));
        Matrix4x4 model = pm.gameObject.transform.localToWorldMatrix;

        FillWrite().Touch(pm, rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        channelMaskGradientMaterial.SetPass(0);
        Graphics.DrawMeshNow(paintMesh, model, subIdx);
        RenderTexture.active = prev;
        FillWrite().Commit(pm, seamFix);
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Call this after the last ScreenMaskGradientChannelOne call so the depth map built in Begin
    /// is released.
    /// </summary>
    public void EndScreenMaskGradientChannel()
    {
        ReleaseRegionDepthMap();
    }

    /// <summary>
    /// Searches the scene only once, inactive objects included. The searched flag stops repeated
    /// searches even when nothing was found, so a mask added later is never picked up.
    /// </summary>
    public ChannelWriteMask ResolveRegionEraseChannelMask()
    {
        if (regionEraseChannelMask == null && !regionEraseMaskSearched)
        {
            regionEraseMaskSearched = true;
            regionEraseChannelMask = FindObjectOfType<ChannelWriteMask>(true);
        }
        return regionEraseChannelMask;
    }

    public bool RegionEraseInProgress => regionEraseActive;

    /// <summary>
    /// Creates the erase material on first use, and it is reused until ReleaseRegionEraseResources
    /// destroys it.
    /// </summary>
    private bool EnsureRegionEraseMaterial()
    {
        if (regionEraseMaterial != null) return true;
        Shader sh = regionEraseShader != null ? regionEraseShader : Shader.Find("Hidden/SMP/RegionErase");
        if (sh == null) { Debug.LogError("[LayerManager] Shader 'Hidden/SMP/RegionErase' not found."); return false; }
        regionEraseMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    public void BeginRegionErase()
    {
        BeginRegionErase(false);
    }

    /// <summary>
    /// Does nothing while a session is active, so the snapshots taken earlier survive. Otherwise it
    /// clears the old snapshots and chooses whether the channel write mask filters targets.
    /// </summary>
    public void BeginRegionErase(bool obeyChannelMask)
    {
        if (regionEraseActive) return;
        ReleaseRegionEraseSnapshots();
        regionEraseObeysChannels = obeyChannelMask;
        regionEraseAllChannels = false;
        regionEraseActive = true;
    }

    /// <summary>
    /// All-channels mode erases albedo and every channel in regionEraseChannels, ignoring the
    /// channel write mask.
    /// </summary>
    public void BeginRegionEraseAllChannels()
    {
        if (regionEraseActive) return;
        ReleaseRegionEraseSnapshots();
        regionEraseObeysChannels = false;
        regionEraseAllChannels = true;
        regionEraseActive = true;
    }

    /// <summary>
    /// A preview draws without an undo group, seam dilation or SaveState. Because each run first
    /// restores from the snapshots, previews replace one another instead of piling up.
    /// </summary>
    public int PreviewRegionErase(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                  Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                  float strength, float featherPx, bool invert, bool occlude)
    {
        return RunRegionErase(polyScreen, camVP, viewportRect, camForward, maxAngleCos, cullRefDir,
                              strength, featherPx, invert, occlude, false, false);
    }

    /// <summary>
    /// Ends the session whether or not anything was erased, and raises the change event only when
    /// at least one target was drawn.
    /// </summary>
    public int CommitRegionErase(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                 Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                                 float strength, float featherPx, bool invert, bool occlude, bool seamFix)
    {
        int n = RunRegionErase(polyScreen, camVP, viewportRect, camForward, maxAngleCos, cullRefDir,
                               strength, featherPx, invert, occlude, true, seamFix);
        regionEraseActive = false;
        ReleaseRegionEraseSnapshots();
        if (n > 0) RaiseChanged();
        return n;
    }

    /// <summary>
    /// When no session is active it only frees the snapshots. Otherwise it copies each snapshot
    /// back over its layer and redraws it.
    /// </summary>
    public void CancelRegionErase()
    {
        if (!regionEraseActive)
        {
            ReleaseRegionEraseSnapshots();
            return;
        }
        foreach (var kv in regionEraseSnapshots)
        {
            PaintManager pm = kv.Key;
            if (pm == null || kv.Value == null) continue;
            RestoreRegionEraseTarget(pm, kv.Value);
        }
        regionEraseActive = false;
        ReleaseRegionEraseSnapshots();
    }

    /// <summary>
    /// Skips targets that undo or redo has touched, so the old snapshot doesn't overwrite what the
    /// undo system restored.
    /// </summary>
    public void AbandonRegionEraseAfterUndo()
    {
        foreach (var kv in regionEraseSnapshots)
        {
            PaintManager pm = kv.Key;
            if (pm == null || kv.Value == null) continue;
            if (paintEngine != null && paintEngine.UndoRedoTouched(pm)) continue;
            RestoreRegionEraseTarget(pm, kv.Value);
        }
        regionEraseActive = false;
        ReleaseRegionEraseSnapshots();
    }

    /// <summary>
    /// Ends the session and keeps the current pixels, without restoring them.
    /// </summary>
    public void DiscardRegionErase()
    {
        regionEraseActive = false;
        ReleaseRegionEraseSnapshots();
    }

    /// <summary>
    /// Ends the session and also destroys the erase material, so the next erase has to create it
    /// again.
    /// </summary>
    private void ReleaseRegionEraseResources()
    {
        regionEraseActive = false;
        ReleaseRegionEraseSnapshots();
        if (regionEraseMaterial != null)
        {
            Destroy(regionEraseMaterial);
            regionEraseMaterial = null;
        }
    }

    /// <summary>
    /// The four dictionaries are keyed by the same PaintManager and are cleared together; the
    /// snapshots are temporary textures and must be returned to the pool.
    /// </summary>
    private void ReleaseRegionEraseSnapshots()
    {
        foreach (var kv in regionEraseSnapshots)
        {
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        }
        regionEraseSnapshots.Clear();
        regionEraseLayers.Clear();
        regionEraseChannelPositional.Clear();
        regionEraseChannelOf.Clear();
    }

    /// <summary>
    /// Restores into the layer recorded when the snapshot was taken, falling back to the current
    /// active layer only if none was recorded.
    /// </summary>
    private void RestoreRegionEraseTarget(PaintManager pm, RenderTexture snap)
    {
        XDPaint.Core.Layers.ILayer layer;
        if (!regionEraseLayers.TryGetValue(pm, out layer) || layer == null)
            layer = GetActiveLayer(pm);
        if (layer == null || layer.RenderTexture == null) return;
        Graphics.Blit(snap, layer.RenderTexture);
        RenderRegionEraseTarget(pm);
    }

    /// <summary>
    /// Only channel-stack targets have a positional index and channel recorded, so they are
    /// recomposited through channelLayers. Albedo targets fall back to pm.Render.
    /// </summary>
    private void RenderRegionEraseTarget(PaintManager pm)
    {
        int pos;
        PaintChannel ch;
        if (channelLayers != null && regionEraseChannelPositional.TryGetValue(pm, out pos)
            && regionEraseChannelOf.TryGetValue(pm, out ch))
            channelLayers.Recomposite(pos, ch);
        else
            pm.Render();
    }

    /// <summary>
    /// Returns the number of targets drawn, counting albedo and each channel stack separately.
    /// Fewer than three polygon points, or a missing material, gives 0.
    /// </summary>
    private int RunRegionErase(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                               Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                               float strength, float featherPx, bool invert, bool occlude,
                               bool commit, bool seamFix)
    {
        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3) return 0;
        if (!EnsureRegionEraseMaterial()) return 0;

        // Polygons longer than RegionMaxPolyPoints are cut off, and _PolyCount tells the shader
        // how many entries of the buffer are valid.
        int n = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < n; i ++) regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Vector3 refDirS = cullRefDir.sqrMagnitude > 1e-8f ? cullRefDir.normalized : -camForward;
        regionEraseMaterial.SetMatrix("_CamVP", camVP);
        regionEraseMaterial.SetVector("_ViewportRect",
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        regionEraseMaterial.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        regionEraseMaterial.SetVector("_CullRefDir", new Vector4(refDirS.x, refDirS.y, refDirS.z, 0f));
        regionEraseMaterial.SetFloat("_MaxAngleCos", maxAngleCos);
        regionEraseMaterial.SetInt("_PolyCount", n);
        regionEraseMaterial.SetVectorArray("_Poly", regionPolyBuffer);
        regionEraseMaterial.SetFloat("_Feather", Mathf.Max(0f, featherPx));
        regionEraseMaterial.SetFloat("_Invert", invert ? 1f : 0f);
        regionEraseMaterial.SetFloat("_Strength", Mathf.Clamp01(strength));

        // The depth map is released at the end of every run, so with occlude set each preview
        // builds it again.
        bool depthUsed = occlude && BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(regionEraseMaterial, depthUsed);

        int erased = 0;
        // A commit wraps every target in one undo group, so the whole erase undoes in one step.
        if (commit) paintEngine.BeginUndoGroup(true);

        // Target rules: all-channels mode writes albedo and all stacks. With a channel mask found,
        // albedo follows writeAlbedo and each stack follows IsWriting. Without a mask, only albedo
        // is written.
        ChannelWriteMask cwm = regionEraseObeysChannels ? ResolveRegionEraseChannelMask() : null;
        bool writeAlbedo = regionEraseAllChannels || cwm == null || cwm.writeAlbedo;
        bool writeStacks = regionEraseAllChannels || cwm != null;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; p ++)
        {
            PaintManager pm = paintEngine.activePaintManagers[p];
            if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            // The hidden check uses the list index p, which is also passed on as the positional
            // index for channel targets.
            if (IsPositionalSubmeshHidden(p)) continue;

            Mesh posed = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (posed == null) continue;
            int subIdx = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, posed.subMeshCount - 1));
            Matrix4x4 model = pm.gameObject.transform.localToWorldMatrix;

            if (writeAlbedo)
            {
                XDPaint.Core.Layers.ILayer albedoLayer;
                // Reuses the layer recorded on the first run, so a session keeps erasing the same
                // layer even if the active layer changes.
                if (!regionEraseLayers.TryGetValue(pm, out albedoLayer) || albedoLayer == null)
                    albedoLayer = GetActiveLayer(pm);
                if (RegionEraseOneTarget(pm, pm, albedoLayer, -1, PaintChannel.Albedo, posed, model, subIdx, commit, seamFix))
                    erased ++;
            }

            if (writeStacks)
            {
                for (int c = 0; c < regionEraseChannels.Length; c ++)
                {
                    PaintChannel ch = regionEraseChannels[c];
                    if (!regionEraseAllChannels && (cwm == null || !cwm.IsWriting(ch))) continue;
                    PaintManager stackPm = paintEngine.ChannelManagerFor(pm, ch);
                    // Skips a channel that has no separate manager, or whose manager is the albedo
                    // manager itself.
                    if (stackPm == null || stackPm == pm) continue;
                    if (!stackPm.Initialized || stackPm.LayersController == null) continue;
                    XDPaint.Core.Layers.ILayer stackLayer;
                    if (!regionEraseLayers.TryGetValue(stackPm, out stackLayer) || stackLayer == null)
                    {
                        // channelTargeting can veto a stack only before it has been recorded; once
                        // snapshotted, the stack stays in the session.
                        if (channelTargeting != null && !channelTargeting.TargetExistingMember(pm, ch))
                        {
                            continue;
                        }
                        stackLayer = GetActiveLayer(stackPm);
                    }
                    // Stack targets are drawn with the albedo manager's posed mesh, transform and
                    // submesh.
                    if (RegionEraseOneTarget(stackPm, pm, stackLayer, p, ch, posed, model, subIdx, commit, seamFix))
                        erased ++;
                }
            }
        }

        if (commit) paintEngine.EndUndoGroup(true);
        ReleaseRegionDepthMap();
        return erased;
    }

    /// <summary>
    /// On the first run for a target, it copies the texture into a temporary with the same
    /// descriptor and records the layer and, for channel stacks, the channel. Later runs copy that
    /// snapshot back first, so each draw starts from the pixels before the erase.
    /// </summary>
    private bool RegionEraseOneTarget(PaintManager targetPm, PaintManager albedoPm,
                                      XDPaint.Core.Layers.ILayer layer, int channelPositional,
                                      PaintChannel ch, Mesh mesh, Matrix4x4 model,
                                      int submesh, bool commit, bool seamFix)
    {
        if (targetPm == null || layer == null || layer.RenderTexture == null) return false;

        RenderTexture rt = layer.RenderTexture;
        RenderTexture snap;
        if (!regionEraseSnapshots.TryGetValue(targetPm, out snap) || snap == null)
        {
            snap = RenderTexture.GetTemporary(rt.descriptor);
            Graphics.Blit(rt, snap);
            regionEraseSnapshots[targetPm] = snap;
            regionEraseLayers[targetPm] = layer;
            if (channelPositional >= 0)
            {
                regionEraseChannelPositional[targetPm] = channelPositional;
                regionEraseChannelOf[targetPm] = ch;
            }
        }
        else Graphics.Blit(snap, rt);

        // The copy taken here before the draw is handed to RestoreFillMask with the erased
        // texture, after any seam dilation.
        RenderTexture before = SnapshotForMask(rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        regionEraseMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, model, submesh);
        RenderTexture.active = prev;

        // Seam dilation runs only on commit with seamFix, using the albedo manager's submesh even
        // for channel targets.
        if (commit && seamFix) PaintIn3D.CwDilate.Dilate(rt, MeshGhoster.DilateMeshFor(mesh), 0, UserPreferences.GetSeamFixSize(), albedoPm.SubMesh);
        RestoreFillMask(targetPm, before, rt);
        // Only a commit saves layer state; previews leave nothing behind beyond the snapshots.
        if (commit) layer.SaveState();
        RenderRegionEraseTarget(targetPm);
        return true;
    }

    /// <summary>
    /// Sends a fill to the transparency mask only for a transparent fill with a mask and a
    /// non-negative index. With those met, alpha below 1 always routes to the mask, for example 0.5
    /// gives true, while full alpha routes only if the mask already has transparency.
    /// </summary>
    public bool FillRoutesToMask(int p, bool transparent, float alpha)
    {
        if (!transparent || transparencyMask == null || p < 0) return false;
        if (alpha < 1f) return true;
        return transparencyMask.hasTransparency;
    }

    /// <summary>
    /// Resets the touched flag so the first write of this fill captures a baseline and EndMaskFill
    /// knows whether to push history.
    /// </summary>
    public void BeginMaskFill()
    {
        maskFillTouched = false;
    }
    /// <summary>
    /// The baseline is captured on the first write only, and only if the history is empty.
    /// </summary>
    private void MaskFillFirstTouch()
    {
        if (maskFillTouched) return;
        maskFillTouched = true;
        if (transparencyMask.history != null) transparencyMask.history.CaptureBaselineIfEmpty();
    }

    /// <summary>
    /// Writes white with the clamped alpha over the masked mesh into mask p, then dilates the mask
    /// if seamFix is set.
    /// </summary>
    public void WriteSolidFillToMask(int p, Mesh masked, Matrix4x4 model, float alpha, bool seamFix)
    {
        if (masked == null || !EnsureSolidColorFillMaterial()) return;
        RenderTexture maskRt = transparencyMask.GetMaskRTByIndex(p);
        if (maskRt == null) return;
        MaskFillFirstTouch();
        solidColorFillMaterial.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
        var prev = RenderTexture.active;
        RenderTexture.active = maskRt;
        solidColorFillMaterial.SetPass(0);
        Graphics.DrawMeshNow(masked, model, 0);
        RenderTexture.active = prev;

        if (seamFix) transparencyMask.DilateMask(p);
    }

    /// <summary>
    /// Only the alpha and the blend state are set here, so the other gradient uniforms are whatever
    /// the material already holds. One/Zero blending overwrites the mask texels instead of blending
    /// into them.
    /// </summary>
    public void WriteGradientFillToMask(int p, Mesh masked, Matrix4x4 model, float alpha, bool seamFix)
    {
        if (masked == null || gradientFillMaterial == null) return;
        RenderTexture maskRt = transparencyMask.GetMaskRTByIndex(p);
        if (maskRt == null) return;
        MaskFillFirstTouch();
        gradientFillMaterial.SetFloat("_GradAlpha", Mathf.Clamp01(alpha));
        gradientFillMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        gradientFillMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        gradientFillMaterial.SetFloat("_SrcBlendA", (float)UnityEngine.Rendering.BlendMode.One);
        gradientFillMaterial.SetFloat("_DstBlendA", (float)UnityEngine.Rendering.BlendMode.Zero);
        var prev = RenderTexture.active;
        RenderTexture.active = maskRt;
        gradientFillMaterial.SetPass(0);
        Graphics.DrawMeshNow(masked, model, 0);
        RenderTexture.active = prev;

        if (seamFix) transparencyMask.DilateMask(p);
    }


    /// <summary>
    /// Fills the whole mask texture with white at the clamped alpha, with no mesh limiting the
    /// area.
    /// </summary>
    public void WriteFullFillToMask(int p, float alpha)
    {
        RenderTexture maskRt = transparencyMask.GetMaskRTByIndex(p);
        if (maskRt == null) return;
        MaskFillFirstTouch();
        FillRenderTexture(maskRt, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
    }

    /// <summary>
    /// Does nothing unless a write happened. Otherwise it pushes one history state for the whole
    /// fill, marks the transparency as changed and re-renders everything.
    /// </summary>
    public void EndMaskFill()
    {
        if (!maskFillTouched || transparencyMask == null) return;
        maskFillTouched = false;
        if (transparencyMask.history != null) transparencyMask.history.PushState();
        transparencyMask.MarkTransparencyChanged();
        RenderAll();
    }

    /// <summary>
    /// Creates the capture material on first use, preferring the assigned shader over Shader.Find.
    /// </summary>
    private bool EnsureLayerViewCaptureMaterial()
    {
        if (layerViewCaptureMaterial != null) return true;
        Shader sh = layerViewCaptureShader != null ? layerViewCaptureShader : Shader.Find("Hidden/SMP/LayerViewCapture");
        if (sh == null) { Debug.LogError("[LayerManager] Shader 'Hidden/SMP/LayerViewCapture' not found."); return false; }
        layerViewCaptureMaterial = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// The albedo case of CaptureActiveLayerChannelView, which also fills cropRect.
    /// </summary>
    public RenderTexture CaptureActiveLayerView(IList<Vector2> polyScreen, Matrix4x4 camVP, Rect viewportRect,
                                                Vector3 camForward, out Rect cropRect)
    {
        return CaptureActiveLayerChannelView(polyScreen, camVP, viewportRect, camForward, PaintChannel.Albedo, out cropRect);
    }
}
