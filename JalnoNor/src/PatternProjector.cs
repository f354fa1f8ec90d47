using UnityEngine;
using XDPaint;

/// <summary>
/// Pattern-fill stamper. Draws the mesh with a projection shader straight into the
/// paint target, tiling the pattern in camera space around the brush, with an
/// optional depth-map occlusion test against the model.
/// </summary>
public class PatternProjector : MonoBehaviour
{
    public Shader patternShader;

    /// <summary>
    /// Incidence fade. Supplies the maximum angle cosine the shader fades against.
    /// </summary>
    public BrushAngleCutoff brushAngle;

    /// <summary>
    /// Source of the depth maps the occlusion test reads. Null = resolved from the
    /// scene on first use.
    /// </summary>
    public MultiverseOccluderDepth occluder;

    /// <summary>
    /// Whether occlusion actually took effect for the last dab.
    /// </summary>
    public bool lastDabOccluded;

    /// <summary>Whether dabs request occlusion at all.</summary>
    public bool occludeDabs = true;

    /// <summary>
    /// Per-frame caches: the occlusion map is built at most once per frame, the mirror map once
    /// per frame and reflect.
    /// </summary>
    bool occValid;
    bool mirrorOccValid;
    int occFrame = -1;
    int mirrorOccFrame = -1;
    Matrix4x4 mirrorOccReflect;
    string occAnnounced = "";
    Material material;

    static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    static readonly int CamVPId = Shader.PropertyToID("_CamVP");
    static readonly int ViewportRectId = Shader.PropertyToID("_ViewportRect");
    static readonly int BrushPosId = Shader.PropertyToID("_BrushPos");
    static readonly int BrushRadiusId = Shader.PropertyToID("_BrushRadius");
    static readonly int BrushHardnessId = Shader.PropertyToID("_BrushHardness");
    static readonly int CamRightId = Shader.PropertyToID("_CamRight");
    static readonly int CamUpId = Shader.PropertyToID("_CamUp");
    static readonly int CamForwardId = Shader.PropertyToID("_CamForward");
    static readonly int TileScaleId = Shader.PropertyToID("_TileScale");
    static readonly int TileOffsetId = Shader.PropertyToID("_TileOffset");
    static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    static readonly int TintId = Shader.PropertyToID("_Tint");
    static readonly int ShapeTexId = Shader.PropertyToID("_ShapeTex");
    static readonly int UseShapeId = Shader.PropertyToID("_UseShape");
    static readonly int ShapeRotId = Shader.PropertyToID("_ShapeRot");
    static readonly int ShapeFlipXId = Shader.PropertyToID("_ShapeFlipX");
    static readonly int MaxAngleCosId = Shader.PropertyToID("_MaxAngleCos");
    static readonly int OccDepthId = Shader.PropertyToID("_OccDepth");
    static readonly int CamVId = Shader.PropertyToID("_CamV");
    static readonly int OccBiasId = Shader.PropertyToID("_OccBias");
    static readonly int OccSlopeBiasId = Shader.PropertyToID("_OccSlopeBias");
    static readonly int OccEnabledId = Shader.PropertyToID("_OccEnabled");
    static readonly int OccFlipYId = Shader.PropertyToID("_OccFlipY");

    /// <summary>
    /// Create the projection material on first use. A missing shader is logged
    /// rather than fatal: the dab is simply not drawn.
    /// </summary>
    public bool EnsureMaterial()
    {
        if (material != null) return true;

        if (patternShader == null) patternShader = Shader.Find("Hidden/SMP/PatternProject");
        if (patternShader == null)
        {
            Debug.LogError("[PatternProjector] Shader 'Hidden/SMP/PatternProject' not found. " +
                "Ensure Assets/Shaders/PatternProject.shader exists and is included in the build.");
            return false;
        }
        material = new Material(patternShader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    public bool RenderDab(
        RenderTexture target,
        Mesh mesh, Matrix4x4 modelMatrix, int submesh,
        Texture pattern, Texture shape, Camera cam,
        Vector2 brushScreenPos, float brushRadiusPx, float edgeHardness,
        float tileSize, Vector2 tileOffset, float patternAngleDeg,
        float opacity, Color tint)
    {
        if (cam == null) return false;
        // The view matrix is multiplied first so a point goes world to view to clip, and the raw
        // projection matrix is passed without any graphics API adjustment.
        Matrix4x4 camVpRaw = cam.projectionMatrix * cam.worldToCameraMatrix;

        return RenderDabCore(
            target, mesh, modelMatrix, submesh, pattern, shape,
            false, camVpRaw, cam.pixelRect, brushScreenPos, brushRadiusPx,
            cam.transform.right, cam.transform.up, cam.transform.forward,
            edgeHardness, tileSize, tileOffset, patternAngleDeg, opacity, tint,
            true, cam.worldToCameraMatrix);
    }

    /// <summary>
    /// Render one already-mirrored dab. <paramref name="reflect"/> is applied to the
    /// camera's view, and <paramref name="camRight"/>, <paramref name="camUp"/> and
    /// <paramref name="camForward"/> are the reflected camera axes. The shape is drawn
    /// flipped and occlusion reads the mirror depth map.
    /// </summary>
    public bool RenderDabMirrored(
        RenderTexture target,
        Mesh mesh, Matrix4x4 modelMatrix, int submesh,
        Texture pattern, Texture shape, Camera cam, Matrix4x4 reflect,
        Vector3 camRight, Vector3 camUp, Vector3 camForward,
        Vector2 brushScreenPos, float brushRadiusPx, float edgeHardness,
        float tileSize, Vector2 tileOffset, float patternAngleDeg,
        float opacity, Color tint)
    {
        if (cam == null) return false;

        // The reflection is applied to world positions before the view, so the mesh is projected
        // as its mirror image while the same camera supplies the viewport.
        Matrix4x4 camVpRaw = cam.projectionMatrix * cam.worldToCameraMatrix * reflect;
        return RenderDabCore(
            target, mesh, modelMatrix, submesh, pattern, shape,
            true, camVpRaw, cam.pixelRect, brushScreenPos, brushRadiusPx,
            camRight, camUp, camForward,
            edgeHardness, tileSize, tileOffset, patternAngleDeg, opacity, tint,
            true, cam.worldToCameraMatrix * reflect, true, reflect);
    }

    bool RenderDabCore(
        RenderTexture target,
        Mesh mesh, Matrix4x4 modelMatrix, int submesh,
        Texture pattern, Texture shape,
        bool mirrorFlip, Matrix4x4 camVP, Rect viewportRect,
        Vector2 brushScreenPos, float brushRadiusPx,
        Vector3 camRight, Vector3 camUp, Vector3 camForward,
        float edgeHardness,
        float tileSize, Vector2 tileOffset, float patternAngleDeg,
        float opacity, Color tint, bool occlude, Matrix4x4 camV,
        bool useMirrorMap = false, Matrix4x4 reflect = default(Matrix4x4))
    {
        // A dab with no target, mesh or pattern is skipped and reports false, which stays distinct
        // from a dab that was drawn unoccluded.
        if (target == null || mesh == null || pattern == null) return false;
        if (!EnsureMaterial()) return false;

        // Build the depth maps the occlusion test reads.
        if (occlude && occludeDabs)
        {
            // This runs before canOcclude is computed below, because that test reads occValid and
            // mirrorOccValid as set by these builds.
            EnsureOcclusionMap();
            // The mirror map is built only for mirrored dabs, and the plain map is built as well,
            // because the mirrored path calls both.
            if (useMirrorMap) EnsureMirrorOcclusionMap(reflect);
        }

        // Rotate right and up about the camera forward axis, so the frame stays
        // orthonormal and keeps its handedness.
        if (Mathf.Abs(patternAngleDeg) > 0.0001f)
        {
            // The twist axis is normalized because AngleAxis expects a unit axis, and a non-unit
            // forward would skew the rotation.
            Quaternion twist = Quaternion.AngleAxis(patternAngleDeg, camForward.normalized);
            camRight = twist * camRight;
            camUp = twist * camUp;
        }

        // Repeat must be on so the pattern tiles. This changes the caller's texture.
        Texture2D tex2d = pattern as Texture2D;
        // The wrap mode is only written when it differs, so textures already set to Repeat are not
        // touched on every dab.
        if (tex2d != null && tex2d.wrapMode != TextureWrapMode.Repeat)
            tex2d.wrapMode = TextureWrapMode.Repeat;

        // Set everything every dab, so no value survives from a previous dab.
        material.SetTexture(MainTexId, pattern);
        material.SetMatrix(CamVPId, camVP);
        material.SetVector(ViewportRectId,
            new Vector4(viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        material.SetVector(BrushPosId, new Vector4(brushScreenPos.x, brushScreenPos.y, 0f, 0f));
        // The radius is floored at 1 px so the shader never divides by a zero or negative radius.
        material.SetFloat(BrushRadiusId, Mathf.Max(1f, brushRadiusPx));
        // Hardness stops just below 1, likely so the soft falloff band never has zero width.
        material.SetFloat(BrushHardnessId, Mathf.Clamp(edgeHardness, 0f, 0.999f));
        material.SetVector(CamRightId, camRight);
        material.SetVector(CamUpId, camUp);
        material.SetVector(CamForwardId, camForward);
        // The shader gets the reciprocal of the tile size, floored at 1e-4, so a tile size of 0
        // gives a scale of 10000 rather than infinity.
        material.SetFloat(TileScaleId, 1f / Mathf.Max(1e-4f, tileSize));
        material.SetVector(TileOffsetId, new Vector4(tileOffset.x, tileOffset.y, 0f, 0f));
        material.SetFloat(OpacityId, Mathf.Clamp01(opacity));
        material.SetColor(TintId, tint);

        // Without a shape the white texture is bound and the flag is off.
        // _ShapeRot is in radians.
        bool hasShape = shape != null;
        material.SetFloat(UseShapeId, hasShape ? 1f : 0f);
        material.SetTexture(ShapeTexId, hasShape ? shape : Texture2D.whiteTexture);
        // The shape uses the same angle as the pattern twist above, so the shape and the tiles
        // turn together.
        material.SetFloat(ShapeRotId, patternAngleDeg * Mathf.Deg2Rad);
        material.SetFloat(ShapeFlipXId, mirrorFlip ? -1f : 1f);

        // Without an angle cutoff the value is 0, which is the cosine of 90 degrees.
        material.SetFloat(MaxAngleCosId, brushAngle != null ? brushAngle.MaxAngleCos() : 0f);

        // Occlusion is enabled only when a valid depth map exists for this dab.
        bool canOcclude = occlude && occludeDabs && occluder != null &&
            (useMirrorMap ? mirrorOccValid && occluder.mirrorDepthMap != null
                          : occValid && occluder.depthMap != null);
        // This records whether occlusion was applied, not only whether it was requested.
        lastDabOccluded = canOcclude;

        // Only non-mirrored dabs are announced, so mirrored copies cannot flip the message back
        // and forth inside one stroke.
        if (occlude && occludeDabs && !useMirrorMap)
        {
            // Report each change of occlusion state once, with its reason.
            string why = canOcclude
                ? "on (map " + occluder.depthMap.width + "x" + occluder.depthMap.height +
                  ", occluders " + occluder.lastOccluderCount + ")"
                : (occluder == null
                    ? "OFF - no MultiverseOccluderDepth found"
                    : (!occValid
                        ? "OFF - depth build failed (camera/engine unwired, or no visible submesh)"
                        : "OFF - depth map missing"));
            // Comparing the full message means a change in map size or occluder count logs again,
            // while repeated identical states stay silent.
            if (why != occAnnounced)
            {
                occAnnounced = why;
                if (canOcclude)
                    Debug.Log("[PatternProjector] Tiling occlusion " + why);
                else
                    Debug.LogWarning("[PatternProjector] Tiling occlusion " + why +
                        " - tiled dabs will paint THROUGH the model until this is resolved.");
            }
        }

        // White = "unoccluded" whenever occlusion is off, so the texture binding stays
        // valid.
        material.SetTexture(OccDepthId,
            canOcclude ? (useMirrorMap ? occluder.mirrorDepthMap : occluder.depthMap)
                       : (Texture)Texture2D.whiteTexture);
        material.SetMatrix(CamVId, camV);
        // These bias fallbacks are bound only while occlusion is off, so they keep the uniforms
        // defined and have no effect on the result.
        material.SetFloat(OccBiasId, occluder != null ? occluder.depthBias : 0.002f);
        material.SetFloat(OccSlopeBiasId, occluder != null ? occluder.slopeBias : 0.01f);
        material.SetFloat(OccEnabledId, canOcclude ? 1f : 0f);

        // Without an occluder the flip follows the platform UV origin, the same rule the
        // occluder's own flip value is expected to follow.
        material.SetFloat(OccFlipYId, occluder != null
            ? occluder.ShaderFlipValue()
            : (SystemInfo.graphicsUVStartsAtTop ? 1f : 0f));

        // The active render target is saved and restored, so the caller's binding survives the
        // draw.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = target;
        // SetPass must come right before DrawMeshNow, because DrawMeshNow draws with whatever pass
        // is current.
        material.SetPass(0);
        Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
        RenderTexture.active = previous;
        return true;
    }

    /// <summary>
    /// Build the depth map, at most once per frame.
    /// Resolves the shared <see cref="MultiverseOccluderDepth"/> when none is wired.
    /// </summary>
    public void EnsureOcclusionMap()
    {
        if (occluder == null) occluder = FindObjectOfType<MultiverseOccluderDepth>();
        if (occluder == null) { occValid = false; return; }
        // The frame check comes after the lookup, so a missing occluder is looked up again on each
        // call, and a failed build is not retried within the same frame.
        if (occFrame == Time.frameCount) return;
        occFrame = Time.frameCount;
        occValid = occluder.Build();
    }

    /// <summary>
    /// Build -- at most once per frame and reflect, and against
    /// the CURRENT dab's <paramref name="reflect"/> -- the per-copy MIRROR depth map.
    /// </summary>
    public void EnsureMirrorOcclusionMap(Matrix4x4 reflect)
    {
        if (occluder == null) { mirrorOccValid = false; return; }
        // The mirror map is reused only within one frame for the same reflect, so a mirrored dab
        // with a different reflect in the same frame rebuilds it.
        if (mirrorOccFrame == Time.frameCount && mirrorOccReflect == reflect) return;
        mirrorOccFrame = Time.frameCount;
        mirrorOccReflect = reflect;
        mirrorOccValid = occluder.BuildMirror(reflect);
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
