/*
 * Collects stroke segments per PaintManager, each with its own temporary RenderTexture that is
 * created and cleared by the first QueueSegment call. Flush sets the material-wide uniforms once.
 * It then packs each manager's segments into reused 64-slot arrays and draws the stored mesh into
 * that manager's buffer once per batch, then empties the segment list. Buffers survive across
 * flushes until ReleaseAll or OnDestroy. DiagnoseLastCoverage redraws the mesh, matrix, submesh
 * and size recorded by the last batch with a copy of the material under four variants and counts
 * covered pixels.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Flat per-stroke coverage buffer.
///
/// During a stroke the collector queues segments per PaintManager
/// (screenA, screenB, radAPx, radBPx, radAW, radBW, alphaA, alphaB, world
/// endpoints, color, forward, mirror flag) together with the stamp mesh, matrix
/// and submesh. On flush the queued segments are uploaded in batches of at most
/// 64 as shader arrays, and the stamp mesh is drawn into a running RenderTexture
/// with the segment shader, so the buffer holds the union of the stroke's
/// coverage instead of a sum of overlapping dabs.
///
/// Per-PaintManager state so multiple paintable objects don't clobber each
/// other.
/// </summary>
public class StrokeBufferRenderer : MonoBehaviour
{
    public Shader segmentShader;
    public PaintOccluderGate occluderGate;
    /// <summary>
    /// Flush clamps this to 1..64 because the segment arrays have 64 slots, so any larger value
    /// acts as 64.
    /// </summary>
    public int maxSegmentsPerDraw = 64;
    /// <summary>
    /// Goes to the shader as _AAPx with a floor of 0.5. It also widens every screen bound by max(2,
    /// value + 1) pixels, so 1.5 adds 2.5 pixels.
    /// </summary>
    public float edgeAAPixels = 1.5f;
    /// <summary>
    /// Number of DrawMeshNow calls in the last Flush. It is reset first, so it reads 0 when the
    /// material is missing or nothing was queued. 130 segments for one manager at 64 per draw gives
    /// 3.
    /// </summary>
    public int lastFlushDrawCount;
    /// <summary>
    /// Sent each flush as _GradA and _GradB without conversion to linear, unlike segment colors;
    /// _GradMode is 1 when gradientRadial is set.
    /// </summary>
    public Color gradientStart = Color.white;
    public Color gradientEnd = Color.black;
    public bool gradientRadial;
    private Material material;
    /// <summary>
    /// Overwritten by every batch draw in Flush, so these hold the last batch of the last manager
    /// drawn.
    /// </summary>
    private Mesh diagnosticMesh;
    private Matrix4x4 diagnosticMatrix;
    private int diagnosticSubmesh;
    private int diagnosticWidth;
    private int diagnosticHeight;

    private static readonly int CamVPId = Shader.PropertyToID("_CamVP");
    private static readonly int ViewportRectId = Shader.PropertyToID("_ViewportRect");
    private static readonly int HardnessId = Shader.PropertyToID("_Hardness");
    private static readonly int FalloffGammaId = Shader.PropertyToID("_FalloffGamma");
    private static readonly int AAPxId = Shader.PropertyToID("_AAPx");
    private static readonly int FacingCosId = Shader.PropertyToID("_FacingCos");
    private static readonly int FacingFadeId = Shader.PropertyToID("_FacingFade");
    private static readonly int WorldGateId = Shader.PropertyToID("_WorldGate");
    private static readonly int SegCountId = Shader.PropertyToID("_SegCount");
    private static readonly int SegScreenId = Shader.PropertyToID("_SegScreen");
    private static readonly int SegRadId = Shader.PropertyToID("_SegRad");
    private static readonly int SegBoundId = Shader.PropertyToID("_SegBound");
    private static readonly int SegWorldAId = Shader.PropertyToID("_SegWorldA");
    private static readonly int SegWorldBId = Shader.PropertyToID("_SegWorldB");
    private static readonly int SegColorId = Shader.PropertyToID("_SegColor");
    private static readonly int SegFwdId = Shader.PropertyToID("_SegFwd");
    private static readonly int SegRadWId = Shader.PropertyToID("_SegRadW");
    private static readonly int SurfaceModeId = Shader.PropertyToID("_SurfaceMode");
    private static readonly int GradModeId = Shader.PropertyToID("_GradMode");
    private static readonly int GradAId = Shader.PropertyToID("_GradA");
    private static readonly int GradBId = Shader.PropertyToID("_GradB");

    /// <summary>
    /// Allocated once by EnsureArrays and reused. Each batch rewrites only the first count entries,
    /// and the count goes to _SegCount.
    /// </summary>
    private Vector4[] segScreen;
    private Vector4[] segRad;
    private Vector4[] segRadW;
    private Vector4[] segBound;
    private Vector4[] segWorldA;
    private Vector4[] segWorldB;
    private Vector4[] segColor;
    private Vector4[] segFwd;

    public string DiagnoseLastCoverage()
    {
        // A diagnosis needs the material and at least one recorded draw from Flush.
        if (material == null || diagnosticMesh == null)
            return "Stroke coverage: no buffered stroke captured";
        Camera viewCamera = occluderGate != null ? occluderGate.viewCamera : Camera.main;
        if (viewCamera == null)
            viewCamera = Camera.main;
        // Any exact mismatch between the view-projection last given to Flush and the camera's
        // current one skips the redraw, because pixels would no longer line up.
        if (viewCamera == null || material.GetMatrix(CamVPId) != viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix)
            return "Stroke coverage: view changed since last stroke; comparison skipped";
        if (occluderGate != null)
            occluderGate.EnsureForFrame();
        // Saved so the finally block can restore the global after variant 1 overrides it.
        float restoreOccluder = Shader.GetGlobalFloat("_SmpOccOn");
        RenderTexture restoreRT = RenderTexture.active;
        RenderTexture canvas = null;
        Texture2D readback = null;
        Material test = null;
        System.Text.StringBuilder report = new System.Text.StringBuilder(
            "Stroke coverage mesh=" + diagnosticMesh.name);
        try
        {
            // Variants are drawn with a copy so the live material's settings stay untouched.
            test = new Material(material);
            canvas = RenderTexture.GetTemporary(diagnosticWidth, diagnosticHeight, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            readback = new Texture2D(diagnosticWidth, diagnosticHeight, TextureFormat.RGBA32, false, true);
            // Variant 1 turns the occluder global off, variant 2 sets the facing cosine to -1, and
            // variant 3 moves the world gate range to very large distances. Variant 0 draws
            // unchanged.
            string[] names = { "normal", "noOcclusion", "noFacing", "noWorldGate" };
            for (int i = 0; i < names.Length; i++)
            {
                // Recopied each pass so an override from the previous variant does not carry into
                // the next one.
                test.CopyPropertiesFromMaterial(material);
                Shader.SetGlobalFloat("_SmpOccOn", i == 1 ? 0f : restoreOccluder);
                if (i == 2) test.SetFloat(FacingCosId, -1f);
                if (i == 3) test.SetVector(WorldGateId, new Vector4(1e8f, 1e9f, 0f, 0f));
                RenderTexture.active = canvas;
                GL.Clear(false, true, Color.clear);
                test.SetPass(0);
                Graphics.DrawMeshNow(diagnosticMesh, diagnosticMatrix, diagnosticSubmesh);
                // Reads from the active RenderTexture, which is the canvas. A pixel counts as
                // covered when its alpha exceeds 8 of 255.
                readback.ReadPixels(new Rect(0, 0, diagnosticWidth, diagnosticHeight), 0, 0, false);
                int covered = 0;
                Color32[] pixels = readback.GetPixels32();
                for (int p = 0; p < pixels.Length; p++) if (pixels[p].a > 8) covered++;
                report.Append(' ').Append(names[i]).Append('=').Append(covered);
            }
        }
        catch (System.Exception error)
        {
            // Errors end up in the returned text instead of propagating, keeping whatever counts
            // were already appended.
            report.Append(" ERROR ").Append(error.Message);
        }
        finally
        {
            // Runs on success or error, restoring the global and the active target and freeing the
            // temporary objects.
            Shader.SetGlobalFloat("_SmpOccOn", restoreOccluder);
            RenderTexture.active = restoreRT;
            if (canvas != null) RenderTexture.ReleaseTemporary(canvas);
            if (readback != null) Object.Destroy(readback);
            if (test != null) Object.Destroy(test);
        }
        return report.ToString();
    }
    private readonly Dictionary<PaintManager, PmQueue> queues =
        new Dictionary<PaintManager, PmQueue>();

    /// <summary>
    /// The buffer is owned here until ReleaseAll. Mesh, matrix and submesh are overwritten by every
    /// QueueSegment call, so all segments in the queue are drawn with the last values given.
    /// </summary>
    private class PmQueue
    {
        public RenderTexture buffer;
        public Mesh mesh;
        public Matrix4x4 matrix;
        public int submesh;
        public readonly List<Seg> segs = new List<Seg>(128);
    }

    private struct Seg
    {
        public Vector2 screenA;
        public Vector2 screenB;
        public float radAPx;
        public float radBPx;
        public float radAW;
        public float radBW;
        public float alphaA;
        public float alphaB;
        public Vector3 worldA;
        public Vector3 worldB;
        public Color color;
        public Vector3 forward;
        public bool mirror;
    }

    /// <summary>
    /// Lazily find and instantiate the segment render material. Returns true
    /// once the material exists.
    /// </summary>
    public bool EnsureMaterial()
    {
        // After the first success the cached material is returned at once, so the shader lookup
        // happens only until it succeeds.
        if (material != null) return true;
        if (segmentShader == null)
            segmentShader = Shader.Find("Hidden/SMP/StrokeSegment");
        if (segmentShader == null)
        {
            Debug.LogError("[StrokeBufferRenderer] Shader 'Hidden/SMP/StrokeSegment' not found. Ensure Assets/Shaders/StrokeSegment.shader exists and is in Always Included Shaders.");
            return false;
        }
        // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes;
        // OnDestroy destroys it.
        material = new Material(segmentShader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    public bool HasQueued()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            // Null queues and queues emptied by Flush or ClearQueues do not count.
            if (kv.Value != null && kv.Value.segs.Count > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Queue one segment for the given PaintManager. The first segment for a
    /// manager allocates a cleared buffer sized like the layer RT. Radii are given
    /// in screen pixels (radAPx/radBPx) and world units (radAW/radBW) at each end;
    /// alphas are clamped to 0..1. Returns the manager's buffer, or null when an
    /// argument is missing.
    /// </summary>
    public RenderTexture QueueSegment(PaintManager pm, RenderTexture layerRT,
        Mesh mesh, Matrix4x4 matrix, int submesh,
        Vector2 screenA, Vector2 screenB,
        float radAPx, float radBPx,
        float radAW, float radBW,
        float alphaA, float alphaB,
        Vector3 worldA, Vector3 worldB,
        Color color, Vector3 forward,
        bool mirror = false)
    {
        // Nothing is queued in this case, and the null return tells the caller no buffer exists.
        if (pm == null || layerRT == null || mesh == null)
            return null;

        PmQueue q;
        // A missing queue, or one without a buffer, is replaced by a fresh queue, so any segments
        // held in the old entry are dropped.
        if (!queues.TryGetValue(pm, out q) || q == null || q.buffer == null)
        {
            q = new PmQueue();
            // Temporary textures come from a pool and may hold old contents, so the buffer is
            // cleared to transparent before first use.
            q.buffer = RenderTexture.GetTemporary(layerRT.descriptor);
            ClearBuffer(q.buffer);
            queues[pm] = q;
        }
        q.mesh = mesh;
        q.matrix = matrix;
        q.submesh = submesh;

        Seg s = new Seg
        {
            screenA = screenA,
            screenB = screenB,
            radAPx = radAPx,
            radBPx = radBPx,
            radAW = radAW,
            radBW = radBW,
            alphaA = Mathf.Clamp01(alphaA),
            alphaB = Mathf.Clamp01(alphaB),
            worldA = worldA,
            worldB = worldB,
            color = color,
            forward = forward,
            mirror = mirror
        };
        q.segs.Add(s);
        return q.buffer;
    }

    // Draws every queued segment into its manager's buffer and clears the queues.
    // facingCos / facingFade, the world gate range and surfaceMode are pushed once
    // per flush as material-wide settings. In surface mode the per-segment bound
    // is widened by 1.75x.
    public void Flush(Matrix4x4 camVP, Rect viewportRect, float hardness, float falloffGamma,
        float facingCos, float facingFade, float worldGateStart, float worldGateEnd, bool surfaceMode)
    {
        lastFlushDrawCount = 0;
        if (!EnsureMaterial())
        {
            // With no material, pending segments are still dropped so they do not pile up; buffers
            // are kept.
            ClearQueues();
            return;
        }

        int maxSegments = Mathf.Clamp(maxSegmentsPerDraw, 1, 64);
        EnsureArrays();

        if (occluderGate == null)
            occluderGate = PaintOccluderGate.Resolve(this);
        if (occluderGate != null)
            occluderGate.EnsureForFrame();

        material.SetMatrix(CamVPId, camVP);
        material.SetVector(ViewportRectId, new Vector4(
            viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));
        // Hardness stays below 1, gamma at least 0.05 and facing fade at least 0.0001.
        material.SetFloat(HardnessId, Mathf.Clamp(hardness, 0f, 0.999f));
        material.SetFloat(FalloffGammaId, Mathf.Max(0.05f, falloffGamma));
        material.SetFloat(AAPxId, Mathf.Max(0.5f, edgeAAPixels));
        material.SetFloat(FacingCosId, Mathf.Clamp(facingCos, -1f, 1f));
        material.SetFloat(FacingFadeId, Mathf.Max(0.0001f, facingFade));
        // The end is kept at least 0.0001 past the start, so start 2 and end 1 become (2, 2.0001).
        material.SetVector(WorldGateId, new Vector4(
            Mathf.Max(0f, worldGateStart),
            Mathf.Max(worldGateStart + 0.0001f, worldGateEnd), 0f, 0f));
        material.SetFloat(SurfaceModeId, surfaceMode ? 1f : 0f);
        material.SetFloat(GradModeId, gradientRadial ? 1f : 0f);
        material.SetVector(GradAId, new Vector4(
            gradientStart.r, gradientStart.g, gradientStart.b, gradientStart.a));
        material.SetVector(GradBId, new Vector4(
            gradientEnd.r, gradientEnd.g, gradientEnd.b, gradientEnd.a));

        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            PmQueue q = kv.Value;
            if (q == null || q.buffer == null || q.mesh == null || q.segs.Count == 0)
                continue;

            int i = 0;
            while (i < q.segs.Count)
            {
                // Batches split the list at maxSegments. For example, 150 segments with a limit of
                // 64 draw as 64, 64 and 22.
                int count = Mathf.Min(maxSegments, q.segs.Count - i);
                for (int j = 0; j < count; j++)
                {
                    Seg s = q.segs[i + j];
                    segScreen[j] = new Vector4(s.screenA.x, s.screenA.y, s.screenB.x, s.screenB.y);
                    segRad[j] = new Vector4(s.radAPx, s.radBPx, s.alphaA, s.alphaB);
                    segRadW[j] = new Vector4(s.radAW, s.radBW, 0f, 0f);
                    // Screen-space bound: midpoint, half-length + max radius + AA margin.
                    Vector2 bc = (s.screenA + s.screenB) * 0.5f;
                    // With A=(0,0), B=(10,0), radii 4 and 6 and AA 1.5, this is 5 + 6 + 2.5 =
                    // 13.5, stored as 182.25. Surface mode makes it 23.625, stored as about 558.1.
                    float bhalf = Vector2.Distance(s.screenA, s.screenB) * 0.5f
                        + Mathf.Max(s.radAPx, s.radBPx)
                        + Mathf.Max(2f, edgeAAPixels + 1f);
                    if (surfaceMode) bhalf *= 1.75f;
                    // Center plus squared half-extent.
                    segBound[j] = new Vector4(bc.x, bc.y, bhalf * bhalf, 0f);
                    segWorldA[j] = new Vector4(s.worldA.x, s.worldA.y, s.worldA.z, 0f);
                    segWorldB[j] = new Vector4(s.worldB.x, s.worldB.y, s.worldB.z, 0f);
                    // Color goes to linear space with alpha forced to 1, since per-end opacity is
                    // carried in the radius vector.
                    Color lc = s.color.linear;
                    segColor[j] = new Vector4(lc.r, lc.g, lc.b, 1f);
                    // The w component carries the mirror flag as 1 or 0.
                    segFwd[j] = new Vector4(s.forward.x, s.forward.y, s.forward.z,
                        s.mirror ? 1f : 0f);
                }
                material.SetInt(SegCountId, count);
                // The whole 64-entry arrays are uploaded on every batch.
                material.SetVectorArray(SegScreenId, segScreen);
                material.SetVectorArray(SegRadId, segRad);
                material.SetVectorArray(SegRadWId, segRadW);
                material.SetVectorArray(SegBoundId, segBound);
                material.SetVectorArray(SegWorldAId, segWorldA);
                material.SetVectorArray(SegWorldBId, segWorldB);
                material.SetVectorArray(SegColorId, segColor);
                material.SetVectorArray(SegFwdId, segFwd);

                // The caller's active target is restored after the draw, so the flush does not
                // change the current render target.
                RenderTexture saveRT = RenderTexture.active;
                RenderTexture.active = q.buffer;
                material.SetPass(0);
                Graphics.DrawMeshNow(q.mesh, q.matrix, q.submesh);
                diagnosticMesh = q.mesh;
                diagnosticMatrix = q.matrix;
                diagnosticSubmesh = q.submesh;
                diagnosticWidth = q.buffer.width;
                diagnosticHeight = q.buffer.height;
                RenderTexture.active = saveRT;
                lastFlushDrawCount++;
                i += count;
            }
            // Only the segment list is cleared; the buffer keeps its pixels, so a later flush
            // draws on top of them.
            q.segs.Clear();
        }
    }

    /// <summary>
    /// Returns every buffer to the pool and forgets all managers, so the next QueueSegment starts
    /// from a freshly cleared buffer.
    /// </summary>
    public void ReleaseAll()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            PmQueue q = kv.Value;
            if (q != null && q.buffer != null)
                RenderTexture.ReleaseTemporary(q.buffer);
        }
        queues.Clear();
    }
    private void ClearQueues()
    {
        foreach (KeyValuePair<PaintManager, PmQueue> kv in queues)
        {
            if (kv.Value != null)
                kv.Value.segs.Clear();
        }
    }
    private void EnsureArrays()
    {
        // All eight arrays are created together, so checking one is enough.
        if (segScreen != null) return;
        segScreen = new Vector4[64];
        segRad = new Vector4[64];
        segRadW = new Vector4[64];
        segBound = new Vector4[64];
        segWorldA = new Vector4[64];
        segWorldB = new Vector4[64];
        segColor = new Vector4[64];
        segFwd = new Vector4[64];
    }
    private void ClearBuffer(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Clears color only, to transparent black; the depth flag is false.
        GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
        RenderTexture.active = prev;
    }
    private void OnDestroy()
    {
        // Buffers are released before the material is destroyed; the material exists only if
        // EnsureMaterial ran.
        ReleaseAll();
        if (material != null) Destroy(material);
    }
}
