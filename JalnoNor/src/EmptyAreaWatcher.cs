using UnityEngine;
using UnityEngine.UIElements;

// Drives the "No data" corner badge: while a press of one of the watched
// brush tools is held, the active layer's RenderTexture alpha under the brush
// footprint is sampled at a low rate. The badge shows while that window holds
// no measurable alpha. A small linger keeps it from strobing as the brush
// crosses gaps. Nothing is written; the readback goes through a small scratch
// target.
public class EmptyAreaWatcher : MonoBehaviour
{
    [Header("Refs (auto-found if empty)")]
    public BrushCornerBadge badge;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;
    public PaintInputBlocker inputBlocker;
    public HiddenLayerPaintGate hiddenGate;
    public OrbitCamera orbitCamera;
    public UIDocument uiDocument;
    // Paint tools this badge is allowed to watch.
    public BlurBrushController blurBrush;
    public SharpenBrushController sharpenBrush;
    public ThinBrushController thinBrush;
    public SmudgeBrushController smudgeBrush;
    public StreakBrushController streakBrush;

    [Header("Tuning")]
    public bool watchEnabled = true;
    public float sampleInterval = 0.12f;   // seconds between readbacks (~8/s)
    public float lingerSeconds = 0.6f;     // keep badge up across short gaps
    public float minAlpha = 0.02f;         // "empty" = window max alpha below this
    public int gridPixels = 32;            // readback resolution (square)

    [Header("Debug (inspect only)")]
    public bool lastEmpty;
    public float lastUvRadius;
    public string lastReport = "";

    // Press edge gating.
    private bool pressLive;
    private bool pressWasHeld;
    private float nextSampleTime;
    private float lingerUntil;

    private RenderTexture sampleRT;
    private Texture2D sampleTex;
    private int sampleSize;

    // Mesh data cache (only refreshed when the mesh changes).
    private Mesh cachedMesh;
    private int cachedVertexCount;
    private int[] cachedTris;
    private Vector3[] cachedVerts;
    private Vector2[] cachedUvs;

    void Update()
    {
        bool show = false;
        if (badge != null && watchEnabled)
        {
            show = Tick();
        }
        if (badge != null) badge.showNoData = show;
    }

    void OnDisable()
    {
        if (badge != null) badge.showNoData = false;
    }

    // Returns whether the "no data under the brush" state is live this frame.
    private bool Tick()
    {
        FindToolsIfMissing();
        bool toolActive = ToolActive();

        bool blurHeld = blurBrush != null && blurBrush.quickBlurHeld;

        // Any disarm, missing pointer or dormant state resets the press edge and linger, so a
        // later press starts fresh instead of reusing an old verdict.
        if (!toolActive || !PointerInput.HasDevice() ||
            (inputBlocker != null && inputBlocker.ToolsDormant))
        {
            pressLive = false;
            pressWasHeld = false;
            lingerUntil = 0f;
            return false;
        }

        // Quick blur is a hold, not a drag - the stroke is the hold itself.
        bool held = PointerInput.IsPressed() || blurHeld;
        Vector2 screenPos = PointerInput.Position();
        // Press edge: the over-UI test runs only on the frame the hold begins, so a stroke that
        // starts on the canvas keeps sampling even if it drifts over UI, and one that starts on UI
        // never samples.
        if (held && !pressWasHeld)
        {
            bool overUI = IsPointerOverUI(screenPos) ||
                          (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos));
            pressLive = !overUI;
            // Zero forces a readback on the first held frame rather than waiting a full interval.
            nextSampleTime = 0f;
            // Clearing here stops the previous stroke's "empty" from flashing up before the first
            // new sample lands.
            lastEmpty = false;
        }
        pressWasHeld = held;

        if (!held)
        {
            pressLive = false;
            // Release: hold the last verdict through the linger.
            return lastEmpty && Time.unscaledTime < lingerUntil;
        }

        if (!pressLive) return false;
        if (hiddenGate != null && hiddenGate.IsBlocking()) return false;

        if (Time.unscaledTime >= nextSampleTime)
        {
            nextSampleTime = Time.unscaledTime + sampleInterval;
            bool known;
            bool empty = AreaIsEmpty(screenPos, out known);
            // An unknown result (miss, no mesh, no layer texture) keeps the previous verdict
            // instead of clearing it, so brief misses do not toggle the badge.
            if (known) lastEmpty = empty;
        }

        // The linger deadline is pushed forward every held frame while empty, so it only counts
        // down after release or after a sample reports paint.
        if (lastEmpty) lingerUntil = Time.unscaledTime + lingerSeconds;
        return lastEmpty;
    }

    // True while one of the watched brush tools is armed (quick blur counts
    // while it is held).
    private bool ToolActive()
    {
        if (blurBrush != null && (blurBrush.blurActive || blurBrush.quickBlurHeld))
            return true;
        if (sharpenBrush != null && sharpenBrush.sharpenActive) return true;
        if (thinBrush != null && thinBrush.thinActive) return true;
        if (smudgeBrush != null && smudgeBrush.smudgeActive) return true;
        if (streakBrush != null && streakBrush.streakActive) return true;
        return false;
    }

    private void FindToolsIfMissing()
    {
        if (brushSettings == null) brushSettings = FindObjectOfType<DecalSettings>(true);
        if (blurBrush == null) blurBrush = FindObjectOfType<BlurBrushController>(true);
        if (sharpenBrush == null) sharpenBrush = FindObjectOfType<SharpenBrushController>(true);
        if (thinBrush == null) thinBrush = FindObjectOfType<ThinBrushController>(true);
        if (smudgeBrush == null) smudgeBrush = FindObjectOfType<SmudgeBrushController>(true);
        if (streakBrush == null) streakBrush = FindObjectOfType<StreakBrushController>(true);
    }

    public bool AreaIsEmpty(Vector2 screenPos, out bool known)
    {
        known = false;
        if (layerManager == null) return false;
        Camera cam = ViewCamera();
        if (cam == null) return false;

        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!ok || hit.triangleIndex < 0 || hit.collider == null) return false;

        Mesh mesh = PaintGate.HitMesh(hit);
        if (mesh == null) return false;
        int submesh = PaintGate.SubmeshOf(mesh, hit.triangleIndex);
        XDPaint.PaintManager pm = PaintGate.ResolveQuiet(paintEngine, hit.collider.gameObject, submesh);
        if (pm == null) return false;

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null || rt.width <= 0 || rt.height <= 0) return false;

        // Window = brush footprint on THIS layer in this surface's uv space.
        float radiusUv = (brushSettings != null ? brushSettings.radius : 0.25f) * UvPerWorld(mesh, hit);
        // Floor: at least ~2 texels so a tiny brush still gets a window.
        float minUv = 2f / Mathf.Max(rt.width, rt.height);
        // The 0.5 cap keeps the window at most the full 0..1 uv span wide.
        radiusUv = Mathf.Clamp(radiusUv, minUv, 0.5f);
        lastUvRadius = radiusUv;

        float maxAlpha = SampleWindowMaxAlpha(rt, hit.textureCoord, radiusUv);
        known = true;
        bool empty = maxAlpha < minAlpha;
        // Debug text only; the verdict does not depend on it.
        lastReport = "uv (" + hit.textureCoord.x.ToString("0.000") + ", " + hit.textureCoord.y.ToString("0.000")
                   + ") uvR " + radiusUv.ToString("0.0000") + " maxA " + maxAlpha.ToString("0.000")
                   + (empty ? " EMPTY" : " has paint");
        return empty;
    }

    // Uv units per world unit at the hit, via the hit triangle's area ratio
    // (uv area / world area). Mesh data is cached until the mesh changes.
    private float UvPerWorld(Mesh mesh, RaycastHit hit)
    {
        if (!mesh.isReadable) return 0.2f; // fallback scale
        // The vertex count check also catches a mesh edited in place, where the reference stays
        // the same.
        if (mesh != cachedMesh || mesh.vertexCount != cachedVertexCount)
        {
            cachedMesh = mesh;
            cachedVertexCount = mesh.vertexCount;
            cachedTris = mesh.triangles;
            cachedVerts = mesh.vertices;
            cachedUvs = mesh.uv;
        }
        // Each triangle takes three entries in the index array, so triangle n starts at 3n.
        int t = hit.triangleIndex * 3;
        // Missing or short arrays fall back to the fixed scale rather than indexing out of range.
        if (cachedTris == null || cachedUvs == null || cachedUvs.Length == 0 || t + 2 >= cachedTris.Length)
            return 0.2f;

        int ia = cachedTris[t], ib = cachedTris[t + 1], ic = cachedTris[t + 2];
        Transform tr = hit.collider.transform;
        Vector3 pa = tr.TransformPoint(cachedVerts[ia]);
        Vector3 pb = tr.TransformPoint(cachedVerts[ib]);
        Vector3 pc = tr.TransformPoint(cachedVerts[ic]);
        float worldArea = Vector3.Cross(pb - pa, pc - pa).magnitude * 0.5f;
        Vector2 ua = cachedUvs[ia], ub = cachedUvs[ib], uc = cachedUvs[ic];
        Vector2 e1 = ub - ua, e2 = uc - ua;
        float uvArea = Mathf.Abs(e1.x * e2.y - e1.y * e2.x) * 0.5f;
        // Degenerate triangles (zero world or uv area) would divide by zero or give zero, so they
        // use the fallback.
        if (worldArea <= 1e-12f || uvArea <= 1e-12f) return 0.2f;
        // Square root turns the area ratio into a length ratio. Example: uv area 0.0004 over world
        // area 0.01 gives ratio 0.04, so 0.2 uv per world unit.
        float uvPerUnit = Mathf.Sqrt(uvArea / worldArea); // uv units per world unit
        return uvPerUnit;
    }

    private float SampleWindowMaxAlpha(RenderTexture rt, Vector2 uv, float r)
    {
        EnsureSampleTargets();
        // Blit src uv window [uv-r, uv+r] into the scratch RT.
        Vector2 scale = new Vector2(2 * r, 2 * r);
        Vector2 offset = new Vector2(uv.x - r, uv.y - r);
        Graphics.Blit(rt, sampleRT, scale, offset);

        // ReadPixels reads from RenderTexture.active, so the scratch target is made active and the
        // previous one restored afterwards.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = sampleRT;
        sampleTex.ReadPixels(new Rect(0, 0, sampleSize, sampleSize), 0, 0, false);
        sampleTex.Apply(false);
        RenderTexture.active = prev;

        Color32[] px = sampleTex.GetPixels32();
        // Only the maximum matters: a single painted texel in the window counts as "has paint".
        byte max = 0;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a > max) max = px[i].a;
        }
        // Byte alpha back to 0..1, so 5 of 255 is about 0.0196, just under the default 0.02
        // threshold.
        return max / 255f;
    }

    private void EnsureSampleTargets()
    {
        // Readback size is clamped to 4..128, so a bad inspector value cannot make a zero-size or
        // very large readback.
        int size = Mathf.Clamp(gridPixels, 4, 128);
        // The targets are rebuilt only when the clamped size changes.
        if (sampleRT != null && sampleSize == size) return;
        ReleaseSampleTargets();
        sampleSize = size;
        // Small linear ARGB32 scratch target, only ever read back.
        sampleRT = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // Point filtering keeps each texel's own alpha, so no neighbouring values are blended in.
        sampleRT.filterMode = FilterMode.Point;
        sampleRT.Create();
        sampleTex = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
    }

    private void ReleaseSampleTargets()
    {
        if (sampleRT != null)
        {
            sampleRT.Release();
            Destroy(sampleRT);
            sampleRT = null;
        }
        if (sampleTex != null)
        {
            Destroy(sampleTex);
            sampleTex = null;
        }
    }

    void OnDestroy() { ReleaseSampleTargets(); }

    private Camera ViewCamera()
    {
        // Prefers the orbit camera's own Camera component and falls back to Camera.main.
        if (orbitCamera != null)
        {
            var cam = orbitCamera.GetComponent<Camera>();
            if (cam != null) return cam;
        }
        return Camera.main;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Input position has its origin at the bottom left and the panel at the top left, so y is
        // flipped before converting.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any pickable element under the point counts as UI.
        return panel.Pick(panelPos) != null;
    }
}
