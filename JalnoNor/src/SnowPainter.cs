using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;

/// Paints snow onto the active layer per submesh.
///
/// Each dab draws coverage into a per-PaintManager coverage target; the
/// composite pass blends the colour over the layer's stroke-start copy by
/// that coverage and writes the result to the layer. Commit optionally
/// dilates the layer across seams and hands it to the layer guard.
public class SnowPainter : MonoBehaviour
{
    public PaintEngine    paintEngine;
    public LayerManager   layerManager;
    public PaintMask      paintMask;
    public StatusBarController statusBar;
    /// Guards the layer writes of a stroke.
    public LayerWrite guard = new LayerWrite();

    /// Why the last paint call did nothing.
    public string lastProblem = "";

    public bool strokeOpen;
    public int  touchedParts;
    public int  dabs;

    Material mat;

    // Per stroke: the layer's stroke-start copy and the coverage target of
    // every PaintManager the stroke touched.
    readonly Dictionary<XDPaint.PaintManager, RenderTexture> starts =
        new Dictionary<XDPaint.PaintManager, RenderTexture>();
    readonly Dictionary<XDPaint.PaintManager, RenderTexture> covs =
        new Dictionary<XDPaint.PaintManager, RenderTexture>();
    readonly List<XDPaint.PaintManager> touched = new List<XDPaint.PaintManager>();

    /// The guard, wired to this painter's layer manager, mask and status bar.
    public LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    /// Creates the brush material on first use.
    public bool EnsureMaterial()
    {
        if (mat != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/SnowBrushProject");
        if (shader == null) shader = Resources.Load<Shader>("Shaders/SnowBrushProject");
        if (shader == null)
        {
            lastProblem = "Shader Hidden/SMP/SnowBrushProject not found";
            Debug.LogError("[SnowPainter] " + lastProblem);
            return false;
        }
        mat = new Material(shader);
        mat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// Opens a stroke; does nothing while one is already open.
    public void BeginStroke()
    {
        // The guard begins once per stroke. Nested calls keep the first start.
        if (strokeOpen) return;
        Guard().Begin();
        strokeOpen = true;
        dabs = 0;
    }

    /// Sets up a screen-space brush dab for the camera.
    public void SetDab(Camera cam, Vector2 screenPos, float radiusPx, float hardness,
                       Vector3 dir, float angle, float soft)
    {
        if (!EnsureMaterial() || cam == null) return;
        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        Rect rect = cam.pixelRect;
        mat.SetMatrix("_CamVP", vp);
        mat.SetVector("_ViewportRect", new Vector4(rect.x, rect.y, rect.width, rect.height));
        mat.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        mat.SetFloat("_BrushRadius", radiusPx);
        // Hardness is held inside (0, 1) so the shader's falloff never reaches an end value.
        mat.SetFloat("_BrushHardness", Mathf.Clamp(hardness, 0.01f, 0.99f));
        mat.SetVector("_CamForward", cam.transform.forward);
        SetDirection(dir, angle, soft);
        mat.SetFloat("_AllTops", 0f);
    }

    /// Covers every surface facing the snow direction, with no brush.
    public void SetAllTops(Vector3 dir, float angle, float soft)
    {
        if (!EnsureMaterial()) return;
        SetDirection(dir, angle, soft);
        mat.SetFloat("_AllTops", 1f);
    }

    void SetDirection(Vector3 dir, float angle, float soft)
    {
        // A zero direction falls back to straight up.
        Vector3 d = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
        mat.SetVector("_SnowDir", new Vector4(d.x, d.y, d.z, 0f));
        mat.SetFloat("_Angle", Mathf.Clamp(angle, 0f, 180f));
        mat.SetFloat("_Soft", Mathf.Max(0f, soft));
    }

    /// Draws the current dab's coverage for one submesh. The first draw on a
    /// PaintManager in a stroke takes the stroke-start copy and clears its
    /// coverage target.
    public bool DrawCoverage(XDPaint.PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (pm == null || mesh == null || layerManager == null || !EnsureMaterial()) return false;
        RenderTexture live = layerManager.GetActiveLayerRenderTexture(pm);
        if (live == null) return false;

        RenderTexture cov;
        // The first draw for this PaintManager in the stroke copies the layer before any coverage
        // is drawn. Composite always blends from this copy, so repeated dabs never stack colour
        // beyond the coverage.
        if (!covs.TryGetValue(pm, out cov) || cov == null)
        {
            // The guard is told about the layer before it is first changed.
            Guard().Touch(pm, live);
            RenderTexture start = RenderTexture.GetTemporary(live.descriptor);
            start.wrapMode = TextureWrapMode.Clamp;
            Graphics.Blit(live, start);
            starts[pm] = start;

            // One linear half-float channel holds the coverage. It is cleared to zero, so
            // untouched texels keep the start colour.
            cov = RenderTexture.GetTemporary(live.width, live.height, 0,
                RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
            cov.wrapMode = TextureWrapMode.Clamp;
            // The active target is put back so the caller's rendering state is unchanged.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = cov;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = prev;
            covs[pm] = cov;
            touched.Add(pm);
            touchedParts = touched.Count;
        }

        // Clamped so an out-of-range submesh index still draws a valid submesh.
        int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        RenderTexture keep = RenderTexture.active;
        RenderTexture.active = cov;
        // Pass 0 draws coverage and pass 1, used in Composite, blends colour.
        mat.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, sub);
        RenderTexture.active = keep;
        dabs++;
        return true;
    }

    /// Blends the colour over each touched layer's stroke-start copy by its
    /// coverage and writes the result to the live layer.
    public void Composite(Color color, float opacity)
    {
        if (!EnsureMaterial()) return;
        // Alpha is forced to 1. Strength comes only from opacity and coverage.
        mat.SetColor("_Color", new Color(color.r, color.g, color.b, 1f));
        mat.SetFloat("_Opacity", Mathf.Clamp01(opacity));
        for (int i = 0; i < touched.Count; i++)
        {
            XDPaint.PaintManager pm = touched[i];
            if (pm == null || layerManager == null) continue;
            RenderTexture live = layerManager.GetActiveLayerRenderTexture(pm);
            RenderTexture start, cov;
            if (live == null || !starts.TryGetValue(pm, out start) || !covs.TryGetValue(pm, out cov))
                continue;

            mat.SetTexture("_CovTex", cov);
            // The live layer is rewritten in full from the stroke-start copy each time, so calling
            // Composite again is idempotent for the same coverage.
            Graphics.Blit(start, live, mat, 1);
            // The layer was written directly, so its mips are out of date.
            if (live.useMipMap) live.GenerateMips();
            // Only an initialized PaintManager is restored and re-rendered.
            if (pm.Initialized)
            {
                Guard().RestoreLive(pm);
                pm.Render();
            }
        }
    }

    /// Commits every touched layer, dilating across seams first if asked,
    /// and closes the stroke.
    public void Commit(bool seamFix)
    {
        for (int i = 0; i < touched.Count; i++)
        {
            XDPaint.PaintManager pm = touched[i];
            if (layerManager == null || pm == null) continue;
            if (seamFix)
            {
                RenderTexture live = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (live != null && dilateMesh != null)
                    CwDilate.Dilate(live, dilateMesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        ReleaseStroke();
    }

    public bool TouchedAny
    {
        get { return touched.Count > 0; }
    }

    /// Frees the stroke's temporary targets and closes the stroke.
    public void ReleaseStroke()
    {
        // Temporary targets go back to the pool. The dictionaries are cleared after, so no entry
        // outlives its texture.
        foreach (RenderTexture rt in starts.Values)
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        foreach (RenderTexture rt in covs.Values)
            if (rt != null) RenderTexture.ReleaseTemporary(rt);
        starts.Clear();
        covs.Clear();
        touched.Clear();
        touchedParts = 0;
        guard.Release();
        strokeOpen = false;
    }

    /// Snows every visible, unblocked submesh in one stroke and commits it.
    /// Returns the number of PaintManagers painted.
    public int PaintAllTops(Vector3 dir, float angle, float soft, Color color, float opacity, bool seamFix)
    {
        if (paintEngine == null || layerManager == null || !EnsureMaterial()) return 0;
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Snow");
            return 0;
        }
        // An open stroke is committed first, so its start copies are not reused as this stroke's
        // starting point.
        if (strokeOpen) Commit(seamFix);

        BeginStroke();
        SetAllTops(dir, angle, soft);
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (paintEngine.submeshVisibility != null
                && paintEngine.submeshVisibility.IsPaintManagerBlocked(pm)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            DrawCoverage(pm, mesh, pm.ObjectForPainting.transform.localToWorldMatrix);
        }
        // Counted before Commit, which clears touched.
        int painted = touched.Count;
        Composite(color, opacity);
        Commit(seamFix);
        return painted;
    }

    void OnDestroy()
    {
        ReleaseStroke();
        // The material is hidden and not saved, so it is destroyed here.
        if (mat != null) Destroy(mat);
    }
}
