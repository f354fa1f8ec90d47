/*
 * Captures what a screen-space polygon selection covers on every painted submesh, taken from the
 * active layer of the requested channel. The polygon's bounding box is clamped to the viewport. A
 * layer is then picked for each positional submesh, and the first one found sets the output's
 * format. Each visible submesh is drawn through the camera, clipped to the polygon and
 * occlusion-tested, into a temporary full-viewport texture. Finally the crop is copied into a new
 * render texture that the caller owns. The method reuses regionPolyBuffer between calls and
 * records the crop in lastViewCaptureRect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using XDPaint.Tools.Raycast.Data;
using XDPaint.Tools.Image;
using JalnoNor.PBR;
using CW.Common;

public partial class LayerManager : MonoBehaviour
{
    public enum TextureFillMode { Triplanar = 0, Directional = 1, Cylindrical = 2, UV = 3 }
    public float triplanarBlendSharpness = 4f;
    public float regionOcclusionBiasFraction = 0.004f;

    /// <summary>
    /// Allocated once at the maximum size and reused on every call; only the first _PolyCount
    /// entries are meaningful to the shader.
    /// </summary>
    private readonly Vector4[] regionPolyBuffer = new Vector4[RegionMaxPolyPoints];

    private int componentMaskPoseVersion = -1;
    private readonly List<Vector2> componentMaskUVs = new List<Vector2>();
    private readonly Dictionary<PaintManager, RenderTexture> regionEraseSnapshots = new Dictionary<PaintManager, RenderTexture>();
    private readonly Dictionary<PaintManager, ILayer> regionEraseLayers = new Dictionary<PaintManager, ILayer>();
    private readonly Dictionary<PaintManager, int> regionEraseChannelPositional = new Dictionary<PaintManager, int>();
    private readonly Dictionary<PaintManager, PaintChannel> regionEraseChannelOf = new Dictionary<PaintManager, PaintChannel>();
    private static readonly PaintChannel[] regionEraseChannels = new PaintChannel[]
    {
        PaintChannel.Normal, PaintChannel.Metallic, PaintChannel.Rough,
        PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
    };

    /// <summary>
    /// Render the active layer (or the given channel's active layer) of every painted mesh clipped to a
    /// SCREEN polygon, occlusion-culled against a depth map, into a texture in the layer's format cropped
    /// to the polygon's bounding box. Submeshes with no layer render black.
    /// </summary>
    public RenderTexture CaptureActiveLayerChannelView(IList<Vector2> polyScreen, Matrix4x4 camVP,
        Rect viewportRect, Vector3 camForward, PaintChannel channel, out Rect cropRect)
    {
        cropRect = new Rect();
        // Albedo layers live on the base managers; every other channel is reached through
        // ChannelManagerFor.
        bool painting = channel == PaintChannel.Albedo;

        if (paintEngine == null || polyScreen == null || polyScreen.Count < 3)
            return null;
        if (!EnsureLayerViewCaptureMaterial())
            return null;

        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        for (int i = 0; i < polyScreen.Count; i++)
        {
            Vector2 point = polyScreen[i];
            if (point.x < minX) minX = point.x;
            if (point.x > maxX) maxX = point.x;
            if (point.y < minY) minY = point.y;
            if (point.y > maxY) maxY = point.y;
        }

        // Bounds are widened to whole pixels and then clamped to the viewport; for example, x
        // spanning 10.3 to 50.7 in a viewport ending at 40 gives minX 10 and maxX 40.
        minX = Mathf.Max(Mathf.Floor(minX), viewportRect.xMin);
        minY = Mathf.Max(Mathf.Floor(minY), viewportRect.yMin);
        maxX = Mathf.Min(Mathf.Ceil(maxX), viewportRect.xMax);
        maxY = Mathf.Min(Mathf.Ceil(maxY), viewportRect.yMax);
        // A crop under 2 pixels in either axis returns null with cropRect still empty.
        if (maxX - minX < 2f || maxY - minY < 2f)
            return null;
        cropRect = Rect.MinMaxRect(minX, minY, maxX, maxY);
        // This is recorded before layers are checked, so it changes even when the method later
        // returns null because no layer was found.
        lastViewCaptureRect = cropRect;

        int managerCount = paintEngine.activePaintManagers.Count;
        // Indexed by positional submesh so the drawing loop can look layers up by the same index;
        // entries left null render black.
        var layersPerPositional = new ILayer[managerCount];
        RenderTexture sourceFormatTemplate = null;
        for (int positional = 0; positional < managerCount; positional++)
        {
            PaintManager pm = paintEngine.activePaintManagers[positional];
            if (pm == null || !pm.Initialized) continue;

            ILayer layer = null;
            if (painting)
            {
                layer = GetActiveLayer(pm);
            }
            else
            {
                PaintManager channelPm = paintEngine.ChannelManagerFor(pm, channel);
                // A channel manager is used only when it is distinct from the base manager,
                // initialized and has layers, and when targeting (if present) accepts the existing
                // member.
                if (channelPm != null
                    && channelPm != pm
                    && channelPm.Initialized
                    && channelPm.LayersController != null
                    && (channelTargeting == null
                        || channelTargeting.TargetExistingMember(pm, channel)))
                {
                    layer = GetActiveLayer(channelPm);
                }
            }

            if (layer != null && layer.RenderTexture != null)
            {
                layersPerPositional[positional] = layer;
                // The first found layer fixes the format and sRGB flag of both the temporary and
                // the returned textures.
                if (sourceFormatTemplate == null)
                    sourceFormatTemplate = layer.RenderTexture;
            }
        }
        if (sourceFormatTemplate == null)
            return null;

        // Points beyond RegionMaxPolyPoints are dropped from the clip polygon.
        int polyCount = Mathf.Min(polyScreen.Count, RegionMaxPolyPoints);
        for (int i = 0; i < polyCount; i++)
            regionPolyBuffer[i] = new Vector4(polyScreen[i].x, polyScreen[i].y, 0f, 0f);

        Material mat = layerViewCaptureMaterial;
        Vector3 cullRef = -camForward;  // toward the viewer

        mat.SetMatrix("_CamVP", camVP);
        mat.SetVector("_ViewportRect", new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        mat.SetVector("_CamForward", new Vector4(camForward.x, camForward.y, camForward.z, 0f));
        mat.SetVector("_CullRefDir", new Vector4(cullRef.x, cullRef.y, cullRef.z, 0f));
        mat.SetFloat("_MaxAngleCos", 0f);
        mat.SetInt("_PolyCount", polyCount);
        mat.SetVectorArray("_Poly", regionPolyBuffer);

        // The depth map must exist while the meshes draw; it is released right after the loop.
        bool hasOcclusionMap = BuildRegionDepthMap(camVP, camForward, viewportRect);
        BindRegionOcclusion(mat, hasOcclusionMap);

        int screenW = Mathf.Max(1, Mathf.RoundToInt(viewportRect.width));
        int screenH = Mathf.Max(1, Mathf.RoundToInt(viewportRect.height));
        var rtFormat = sourceFormatTemplate.sRGB
            ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
        // Sized to the whole viewport so the camera matrix maps straight to pixels; point
        // filtering keeps pixel values unblended.
        RenderTexture screenTex = RenderTexture.GetTemporary(screenW, screenH, 0,
            sourceFormatTemplate.format, rtFormat);
        screenTex.filterMode = FilterMode.Point;
        // Restored after drawing so callers keep their render target.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = screenTex;
        GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));  // lift contributes nothing elsewhere
        for (int positional = 0; positional < paintEngine.activePaintManagers.Count; positional++)
        {
            PaintManager pm = paintEngine.activePaintManagers[positional];
            if (pm == null || !pm.Initialized) continue;
            if (IsPositionalSubmeshHidden(positional)) continue;  // absent part contributes nothing

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (mesh == null) continue;

            ILayer sourceLayer = layersPerPositional[positional];
            // Submeshes without a layer or with painting blocked are still drawn, with a black
            // texture and _Mask 0, instead of being skipped.
            bool expose = sourceLayer != null && sourceLayer.RenderTexture != null
                && !paintEngine.IsSubmeshPaintBlocked(pm);

            mat.SetTexture("_LayerTex", expose ? sourceLayer.RenderTexture : Texture2D.blackTexture);
            mat.SetFloat("_Mask", expose ? 1f : 0f);
            mat.SetPass(0);
            // Keeps the submesh index inside the mesh's range; for example, SubMesh 5 on a mesh
            // with 3 submeshes draws submesh 2.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Graphics.DrawMeshNow(mesh, pm.gameObject.transform.localToWorldMatrix, sub);
        }

        RenderTexture.active = previousActive;
        ReleaseRegionDepthMap();

        int cropWidth = Mathf.RoundToInt(cropRect.width);
        int cropHeight = Mathf.RoundToInt(cropRect.height);
        // A plain RenderTexture rather than a temporary one, so the caller owns it and must
        // release it.
        RenderTexture previewTex = new RenderTexture(cropWidth, cropHeight, 0,
            sourceFormatTemplate.format, rtFormat);
        previewTex.name = painting ? "SelectionLift" : "SelectionLift_" + channel.ToString();
        previewTex.filterMode = FilterMode.Bilinear;
        previewTex.wrapMode = TextureWrapMode.Clamp;
        previewTex.Create();

        // Maps the crop to viewport UVs; viewport (0,0,800,600) with crop (100,150,200,300) gives
        // scale (0.25,0.5) and offset (0.125,0.25).
        Vector2 scale = new Vector2(cropRect.width / viewportRect.width, cropRect.height / viewportRect.height);
        Vector2 offset = new Vector2((cropRect.x - viewportRect.x) / viewportRect.width,
            (cropRect.y - viewportRect.y) / viewportRect.height);
        Graphics.Blit(screenTex, previewTex, scale, offset);
        RenderTexture.ReleaseTemporary(screenTex);
        return previewTex;
    }
}
