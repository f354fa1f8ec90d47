using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Scene depth for occlusion: an offscreen pass renders every visible paintable model's posed
/// mesh into a shared depth map, from the view camera's current pose. The splat shaders compare
/// their own depth against it and discard what is behind a model in front of them.
///
/// No physics is involved; the posed mesh of each active PaintManager is drawn directly, and the
/// shaders read one texture for the whole scene.
/// </summary>
public class MultiverseOccluderDepth : MonoBehaviour
{
    public Camera viewCamera;          // usually the main/gallery camera; lazily Camera.main
    public PaintEngine paintEngine;    // source of the active PaintManagers

    public RenderTexture depthMap;          // linear eye-depth occluder map (camera view)
    public int lastOccluderCount;

    // Depth of every visible model rendered through the mirror reflection matrix.
    public RenderTexture mirrorDepthMap;
    public int lastMirrorOccluderCount;

    private Material depthMaterial;
    private Texture2D probePixel;

    // Whether the depth lookup must flip the vertical texture coordinate.
    public bool flipY;

    public bool flipCalibrated;

    /// <summary>
    /// Human-readable result of the last flip calibration.
    /// </summary>
    public string flipCalibrationNote = "not calibrated";

    public float depthBias = 0.002f;
    public float slopeBias = 0.01f;

    /// <summary>
    /// Calibrates <see cref="flipY"/> from a known world point at a screen position: the depth map
    /// is read at the position and at its vertically mirrored position, and whichever side matches
    /// the point's eye depth decides the flip.
    /// </summary>
    public bool CalibrateFlip(Vector2 screenPos, Vector3 worldPoint)
    {
        // Calibration runs at most once; both calibration methods share this flag.
        if (flipCalibrated) return true;

        if (viewCamera == null || depthMap == null) return false;
        Rect r = viewCamera.pixelRect;
        // Screen position is made relative to the camera's pixel rect; the Max guards against a
        // zero-sized rect.
        float u = (screenPos.x - r.x) / Mathf.Max(1f, r.width);
        float v = (screenPos.y - r.y) / Mathf.Max(1f, r.height);

        // Off-screen positions give no usable reading.
        if (u < 0f || u > 1f || v < 0f || v > 1f) return false;

        // Eye depth is the distance along the camera forward axis, the same quantity the map
        // stores.
        float eye = Vector3.Dot(worldPoint - viewCamera.transform.position, viewCamera.transform.forward);
        if (eye <= 0f) return false;

        float atV = ReadDepth(u, v);
        float atOppositeV = ReadDepth(u, 1f - v);

        // Tolerance is 2% of eye depth with a 5 cm floor, e.g. 0.05 at 2 m and 0.2 at 10 m.
        float tolerance = Mathf.Max(0.05f, eye * 0.02f);
        // Readings at or above the clear value mean nothing was drawn there and cannot match.
        bool nearAtV = atV < 99999999f && Mathf.Abs(atV - eye) <= tolerance;
        bool nearAtOppositeV = atOppositeV < 99999999f && Mathf.Abs(atOppositeV - eye) <= tolerance;

        // Only one side matching the expected depth is conclusive.
        if (nearAtV == nearAtOppositeV) return false;

        // The depth read at the mirrored v matched, so the map is stored upside down relative to
        // the screen coordinates.
        bool darkSideIsV = nearAtOppositeV;

        // flipY is set so that ShaderFlipValue reports the orientation that was actually measured,
        // rather than the platform's UV origin alone.
        bool flipYAlignedWithGpu = SystemInfo.graphicsUVStartsAtTop == darkSideIsV;

        bool changed = (flipY != !flipYAlignedWithGpu);
        flipY = !flipYAlignedWithGpu;

        flipCalibrated = true;
        flipCalibrationNote =
            "measured at " + eye.ToString("0.000") + " m: flipY = " + flipY
            + (changed ? " (CHANGED - the platform default was wrong here)" : " (matches the platform default)");

        if (changed)
        {
            Debug.Log("[MultiverseOccluderDepth] " + flipCalibrationNote
                + ". Occlusion was being applied upside down, so the brush could paint through the"
                + " model. Corrected for this session and every session.");
        }

        return true;
    }

    /// <summary>
    /// When false, the depth pass culls back faces; when true (the default), both sides are drawn.
    /// </summary>
    public bool twoSidedOccluders = true;

    /// <summary>
    /// The vertical flip value the shaders use for the depth lookup (1 = flipped, 0 = not).
    /// </summary>
    public float ShaderFlipValue()
    {
        bool coordinatesTopDown = SystemInfo.graphicsUVStartsAtTop;
        if (flipY) coordinatesTopDown = !coordinatesTopDown;
        return coordinatesTopDown ? 1f : 0f;
    }

    /// <summary>
    /// Calibrates <see cref="flipY"/> by rendering an off-centre marker quad into a small
    /// temporary target and checking whether it lands in the lower or upper half of the readback.
    /// </summary>
    public bool CalibrateFlipFromGeometry()
    {
        if (flipCalibrated) return true;
        if (viewCamera == null || depthMaterial == null) return false;

        RenderTexture previous = RenderTexture.active;
        RenderTexture target = null;
        Mesh marker = null;
        Texture2D readback = null;
        try
        {
            target = RenderTexture.GetTemporary(32, 32, 24, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            marker = new Mesh();
            // Depth is near plane plus at most 1 unit, and half the clip range when that is
            // smaller, e.g. near 0.3 and far 1000 give 1.3, so the marker is always inside the
            // frustum.
            float depth = viewCamera.nearClipPlane
                          + Mathf.Min(1f, (viewCamera.farClipPlane - viewCamera.nearClipPlane) * 0.5f);
            marker.vertices = new[]
            {
                viewCamera.ViewportToWorldPoint(new Vector3(0.125f, 0.125f, depth)),
                viewCamera.ViewportToWorldPoint(new Vector3(0.375f, 0.125f, depth)),
                viewCamera.ViewportToWorldPoint(new Vector3(0.375f, 0.375f, depth)),
                viewCamera.ViewportToWorldPoint(new Vector3(0.125f, 0.375f, depth))
            };
            marker.triangles = new[] { 0, 1, 2, 0, 2, 3 };

            // Culling is disabled only around this throwaway pass; the finally block restores it.
            depthMaterial.SetFloat("_OccCull", 0f);
            RenderTexture.active = target;
            // The clear value 1e9 in R is the "no hit" depth; any drawn surface writes a smaller
            // eye depth over it.
            GL.Clear(true, true, new Color(1e9f, 0f, 0f, 0f));
            // Returning here still runs the finally block, which restores culling, the active
            // target and frees the temporaries.
            if (!depthMaterial.SetPass(0)) return false;
            Graphics.DrawMeshNow(marker, Matrix4x4.identity);

            readback = new Texture2D(32, 32, TextureFormat.RFloat, false, true);
            readback.ReadPixels(new Rect(0f, 0f, 32f, 32f), 0, 0, false);
            readback.Apply(false);

            float eye = depth;
            float tolerance = Mathf.Max(0.001f, eye * 0.001f);
            bool lowerHitsMarker = Mathf.Abs(readback.GetPixel(8, 8).r - eye) < tolerance;
            bool upperHitsMarker = Mathf.Abs(readback.GetPixel(8, 24).r - eye) < tolerance;
            if (lowerHitsMarker == upperHitsMarker)
            {
                flipCalibrationNote = "marker orientation inconclusive";
                return false;
            }
            // The marker fills viewport 0.125..0.375 in both axes, so readback pixel (8,8) is
            // inside it and (8,24) is outside it when the readback is not vertically flipped;
            // upperHitsMarker means it landed flipped.
            flipY = SystemInfo.graphicsUVStartsAtTop != upperHitsMarker;
            flipCalibrated = true;
            flipCalibrationNote = "off-center GPU marker: lookup flip=" + ShaderFlipValue();
            Debug.Log($"[MultiverseOccluderDepth] {flipCalibrationNote}");
            return true;
        }
        finally
        {
            // Restores the cull mode that DrawOccluders uses, so the next regular pass is
            // unaffected by the marker pass.
            depthMaterial.SetFloat("_OccCull", twoSidedOccluders ? 0f : 1f);
            RenderTexture.active = previous;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            if (marker != null) Object.Destroy(marker);
            if (readback != null) Object.Destroy(readback);
        }
    }

    /// <summary>
    /// Depth map value at normalized screen position (u, v) (1e9 = no hit).
    /// </summary>
    public float ReadDepth(float u, float v)
    {
        // Returns 0 with no map, which callers cannot tell from a real near depth.
        if (depthMap == null) return 0f;
        if (probePixel == null)
        {
            probePixel = new Texture2D(1, 1, TextureFormat.RFloat, false, true) { hideFlags = HideFlags.HideAndDontSave };
        }

        // The normalized coordinate is clamped to a valid pixel, so u or v of exactly 1 reads the
        // last row or column.
        int x = Mathf.Clamp(Mathf.FloorToInt(u * depthMap.width), 0, depthMap.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(v * depthMap.height), 0, depthMap.height - 1);

        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = depthMap;
        // ReadPixels reads from the active render texture, so the map is made active and the
        // previous target restored right after.
        probePixel.ReadPixels(new Rect(x, y, 1, 1), 0, 0, false);
        probePixel.Apply(false);
        RenderTexture.active = previous;

        return probePixel.GetPixel(0, 0).r;
    }

    public bool Build()
    {
        lastOccluderCount = 0;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return false;
        if (!EnsureMaterial()) return false;

        Rect pr = viewCamera.pixelRect;
        // Map size follows the camera's pixel rect, clamped to 8..8192 per side; a changed size
        // recreates the map.
        int w = Mathf.Clamp(Mathf.CeilToInt(pr.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(pr.height), 8, 8192);
        if (!EnsureMap(w, h)) return false;

        lastOccluderCount = DrawOccluders(depthMap, Matrix4x4.identity, false);

        // Calibrate the flip from the GPU marker once real geometry has been drawn.
        if (!flipCalibrated && lastOccluderCount > 0) CalibrateFlipFromGeometry();
        return lastOccluderCount > 0;
    }

    /// <summary>
    /// Depth from the mirrored view: `reflect` maps a world point to its reflection through the
    /// mirror plane, so face culling is inverted for this pass.
    /// </summary>
    public bool BuildMirror(Matrix4x4 reflect)
    {
        lastMirrorOccluderCount = 0;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return false;
        if (!EnsureMaterial()) return false;

        Rect pr = viewCamera.pixelRect;
        int w = Mathf.Clamp(Mathf.CeilToInt(pr.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(pr.height), 8, 8192);
        if (!EnsureMapFor(ref mirrorDepthMap, w, h, "MultiverseOccluderDepth.Mirror")) return false;

        lastMirrorOccluderCount = DrawOccluders(mirrorDepthMap, reflect, true);
        return lastMirrorOccluderCount > 0;
    }

    /// <summary>
    /// Draws every visible paintable's posed mesh into `map` from the camera's pose, after
    /// applying worldPre (identity for the stage, the reflection for the mirror pass).
    /// `reflected` inverts cull handedness. Clears to "no hit" and returns the drawn count.
    /// </summary>
    private int DrawOccluders(RenderTexture map, Matrix4x4 worldPre, bool reflected)
    {
        // The GPU projection with renderIntoTexture true applies the platform's texture Y
        // convention for render targets.
        Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(viewCamera.projectionMatrix, true);
        // worldPre is applied before the view, so the mirror pass renders reflected geometry from
        // the real camera pose.
        Matrix4x4 view = viewCamera.worldToCameraMatrix * worldPre;
        depthMaterial.SetMatrix("_OccVP", gpuProjection * view);
        depthMaterial.SetMatrix("_CamV", view);
        depthMaterial.SetFloat("_OccCull", twoSidedOccluders ? 0f : 1f);

        int drawn = 0;
        RenderTexture previous = RenderTexture.active;
        bool previousInvert = GL.invertCulling;
        // A reflection reverses triangle winding, so culling is inverted for the pass and restored
        // afterwards.
        if (reflected) GL.invertCulling = !previousInvert;
        RenderTexture.active = map;
        GL.Clear(true, true, new Color(1e9f, 0f, 0f, 0f));

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || !IsVisibleOccluder(pm)) continue;

            Mesh paintMesh = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (paintMesh == null || pm.ObjectForPainting == null) continue;

            // The submesh index is clamped into the mesh's range, so an out-of-range SubMesh draws
            // the nearest valid submesh instead of failing.
            int slot = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, paintMesh.subMeshCount - 1));

            // SetPass is issued per draw so the pass state is current for every DrawMeshNow.
            depthMaterial.SetPass(0);
            Graphics.DrawMeshNow(paintMesh, pm.ObjectForPainting.transform.localToWorldMatrix, slot);
            drawn++;
        }

        RenderTexture.active = previous;
        GL.invertCulling = previousInvert;
        return drawn;
    }

    public bool IsVisibleOccluder(PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return false;
        if (!pm.ObjectForPainting.activeInHierarchy) return false;
        if (paintEngine != null && paintEngine.submeshVisibility != null
            && paintEngine.submeshVisibility.IsRendererSubmeshHidden(pm.gameObject, pm.SubMesh))
        {
            return false;
        }
        Renderer mr = pm.ObjectForPainting.GetComponent<Renderer>();
        return mr != null && mr.enabled;
    }

    private bool EnsureMap(int w, int h) { return EnsureMapFor(ref depthMap, w, h, "MultiverseOccluderDepth"); }

    private bool EnsureMapFor(ref RenderTexture map, int w, int h, string mapName)
    {
        // An existing map is reused only if it matches the size and its GPU resource still exists.
        if (map != null && map.width == w && map.height == h && map.IsCreated()) return true;
        ReleaseMapFor(ref map);

        // Single-channel 32-bit float, linear, point-sampled: the shader stores eye-space depth
        // in the R channel.
        map = new RenderTexture(w, h, 24, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
        {
            name = mapName,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        return map.Create();
    }

    private void ReleaseMap()
    {
        ReleaseMapFor(ref depthMap);
        ReleaseMapFor(ref mirrorDepthMap);
    }

    private void ReleaseMapFor(ref RenderTexture map)
    {
        if (map == null) return;
        map.Release();
        // Destroy is needed besides Release because the map is HideAndDontSave and would otherwise
        // outlive the component.
        Destroy(map);
        map = null;
    }

    private bool EnsureMaterial()
    {
        if (depthMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/MultiverseOccluderDepth");
        if (shader == null)
        {
            Debug.LogError("[MultiverseOccluderDepth] Shader 'Hidden/SMP/MultiverseOccluderDepth' not found. "
                + "Add Assets/Resources/Shaders/MultiverseOccluderDepth.shader to the build (Always Included Shaders).");
            return false;
        }
        depthMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    private void OnDestroy()
    {
        ReleaseMap();
        if (depthMaterial != null) Destroy(depthMaterial);
        if (probePixel != null) Destroy(probePixel);
    }
}
