using UnityEngine;
using XDPaint;

// Paints a sandstorm brush dab onto the model's color layers. The GPU renders the special shader into this stroke's
// own "coverage" texture per layer, then composites it over the layer's grabbed start, so overlapping dabs in one
// stroke never build up.
public class SandstormPainter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PaintMask paintMask;

    public StatusBarController statusBar;

    // The guarded door for texture and undo writes.
    public LayerWrite guard = new LayerWrite();

    /// <summary>
    /// Copies the current references into the guard on every call, so the guard always writes
    /// through whatever is assigned on this component now.
    /// </summary>
    public LayerWrite Guard()
    {
        guard.layerManager = layerManager;
        guard.paintMask = paintMask;
        guard.statusBar = statusBar;
        return guard;
    }

    private Material mat;
    public string lastProblem = "";

    private readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> starts
        = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    private readonly System.Collections.Generic.Dictionary<PaintManager, RenderTexture> covs
        = new System.Collections.Generic.Dictionary<PaintManager, RenderTexture>();
    private readonly System.Collections.Generic.List<PaintManager> touched = new System.Collections.Generic.List<PaintManager>();

    public bool strokeOpen;
    public int touchedParts;
    public int dabs;

    public bool EnsureMaterial()
    {
        if (mat != null) return true;
        var sh = Shader.Find("Hidden/SMP/SandstormBrushProject");
        if (sh == null) sh = Resources.Load<Shader>("Shaders/SandstormBrushProject");
        if (sh == null)
        {
            lastProblem = "Shader Hidden/SMP/SandstormBrushProject not found";
            Debug.LogError("[SandstormPainter] " + lastProblem);
            return false;
        }
        mat = new Material(sh);
        mat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    public void BeginStroke()
    {
        // A second BeginStroke during an open stroke is ignored, so the guard is begun only once
        // and the dab count is not reset mid-stroke.
        if (strokeOpen) return;
        Guard().Begin();
        strokeOpen = true;
        dabs = 0;
    }

    public void SetSpatter(bool side, float density, float gritFreq, float seed)
    {
        if (!EnsureMaterial()) return;
        mat.SetFloat("_SideMode", side ? 1f : 0f);
        mat.SetFloat("_Density", Mathf.Clamp01(density));
        mat.SetFloat("_GritFreq", Mathf.Max(0.001f, gritFreq));
        mat.SetFloat("_Seed", seed);
    }

    public void SetDab(Camera cam, Vector2 screenPos, float radiusPx, float hardness,
        Vector3 dir, float angle, float soft)
    {
        if (!EnsureMaterial() || cam == null) return;
        // World to clip only; the model matrix comes per draw through DrawCoverage's objToWorld.
        var vp = cam.projectionMatrix * cam.worldToCameraMatrix; // plain VP for the portable world->clip in the VS
        Rect pr = cam.pixelRect;
        mat.SetMatrix("_CamVP", vp);
        mat.SetVector("_ViewportRect", new Vector4(pr.x, pr.y, pr.width, pr.height));
        mat.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0, 0));
        mat.SetFloat("_BrushRadius", radiusPx);
        // Hardness is kept off exactly 0 and 1, to 0.01-0.99.
        mat.SetFloat("_BrushHardness", Mathf.Clamp(hardness, 0.01f, 0.99f));
        mat.SetVector("_CamForward", (Vector4)cam.transform.forward);
        SetDirection(dir, angle, soft);
        // A dab always turns off the Fill All mode, so a brush dab after a Fill All covers only
        // the brush area.
        mat.SetFloat("_AllTops", 0f);
    }

    // Switches the shader to covering every facing top at once ("Fill All") instead of the brush dab.
    public void SetAllTops(Vector3 dir, float angle, float soft)
    {
        if (!EnsureMaterial()) return;
        SetDirection(dir, angle, soft);
        mat.SetFloat("_AllTops", 1f);
    }

    private void SetDirection(Vector3 dir, float angle, float soft)
    {
        // A zero direction falls back to straight up.
        Vector3 d = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
        mat.SetVector("_StormDir", new Vector4(d.x, d.y, d.z, 0f));
        // Angle is kept to 0-180 and softness to zero or more.
        mat.SetFloat("_Angle", Mathf.Clamp(angle, 0f, 180f));
        mat.SetFloat("_Soft", Mathf.Max(0f, soft));
    }

    // Render the special shader into one layer's coverage through this mesh renderer. Returns false on unpaintable input.
    public bool DrawCoverage(PaintManager pm, Mesh mesh, Matrix4x4 objToWorld)
    {
        if (pm == null || mesh == null || layerManager == null || !EnsureMaterial()) return false;
        RenderTexture layerRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (layerRT == null) return false;
        RenderTexture cov;
        // A coverage texture exists only for layers already drawn this stroke; the first draw per
        // PaintManager snapshots the layer and registers it with the guard before anything is
        // written.
        if (!covs.TryGetValue(pm, out cov) || cov == null)
        {
            // First dab on this layer this stroke: grab the start, allocate the coverage.
            Guard().Touch(pm, layerRT);
            RenderTexture start = RenderTexture.GetTemporary(layerRT.descriptor);
            start.wrapMode = TextureWrapMode.Clamp;
            // The start copy is what Composite blends over, so the layer is rebuilt from it each
            // time and overlapping dabs do not stack.
            Graphics.Blit(layerRT, start);
            starts[pm] = start;
            // One channel half-float coverage in linear space, the same size as the layer, so the
            // coverage maps onto the layer's texels one to one.
            cov = RenderTexture.GetTemporary(layerRT.width, layerRT.height, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
            cov.wrapMode = TextureWrapMode.Clamp;
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = cov;
            GL.Clear(false, true, Color.clear); // the coverage starts empty
            RenderTexture.active = prev;
            covs[pm] = cov;
            touched.Add(pm);
            touchedParts = touched.Count;
        }
        // Clamps the submesh into the mesh's range: with 3 submeshes and SubMesh 5 it draws slot
        // 2; with 0 submeshes it draws slot 0.
        int slot = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
        RenderTexture prevRT = RenderTexture.active;
        RenderTexture.active = cov;
        // SetPass must come right before DrawCoverage draws, as DrawMeshNow uses the pass that is
        // currently set; pass 0 is coverage, pass 1 the composite.
        mat.SetPass(0);
        Graphics.DrawMeshNow(mesh, objToWorld, slot);
        RenderTexture.active = prevRT;
        dabs++;
        return true;
    }

    // One composite per touched texture: the sand colour over the grabbed start by the coverage.
    public void Composite(Color color, float opacity)
    {
        if (!EnsureMaterial()) return;
        mat.SetColor("_Color", new Color(color.r, color.g, color.b, 1f));
        mat.SetFloat("_Opacity", Mathf.Clamp01(opacity));
        for (int i = 0; i < touched.Count; i++)
        {
            PaintManager pm = touched[i];
            if (pm == null || layerManager == null) continue;
            RenderTexture layerRT = layerManager.GetActiveLayerRenderTexture(pm);
            RenderTexture start, cov;
            if (layerRT == null || !starts.TryGetValue(pm, out start) || !covs.TryGetValue(pm, out cov)) continue;
            mat.SetTexture("_CovTex", cov);
            Graphics.Blit(start, layerRT, mat, 1);
            // Regenerates mips after the blit so lower mip levels match the new texels.
            if (layerRT.useMipMap) layerRT.GenerateMips();
            // Uninitialised managers get the texture written but are not restored or rendered.
            if (pm.Initialized)
            {
                Guard().RestoreLive(pm);
                pm.Render();
            }
        }
    }

    // Commits each touched layer (optionally dilating its seams first), then releases the stroke.
    public void Commit(bool seamFix)
    {
        for (int i = 0; i < touched.Count; i++)
        {
            PaintManager pm = touched[i];
            if (layerManager == null || pm == null) continue;
            // Dilation runs before the guard commits, so the widened seams are part of the same
            // undo entry.
            if (seamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && mesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize(), pm.SubMesh);
            }
            Guard().Commit(pm);
        }
        // Releases temporaries even if some layers were skipped, so a stroke never leaves textures
        // pooled.
        ReleaseStroke();
    }

    public bool TouchedAny
    {
        get { return touched.Count > 0; }
    }

    // Return the stroke's temporaries to the pool, forget them and close the stroke. Safe to call repeatedly.
    public void ReleaseStroke()
    {
        foreach (RenderTexture t in starts.Values) if (t != null) RenderTexture.ReleaseTemporary(t);
        foreach (RenderTexture c in covs.Values) if (c != null) RenderTexture.ReleaseTemporary(c);
        starts.Clear();
        covs.Clear();
        touched.Clear();
        touchedParts = 0;
        // Uses the field directly rather than Guard(), so no references are reassigned while
        // tearing down.
        guard.Release();
        strokeOpen = false;
    }

    // "Fill All": commits any open stroke first, then covers every facing top of each visible part in one stroke and
    // commits it as one undo entry. Returns the parts filled.
    public int PaintAllTops(Vector3 dir, float angle, float soft, Color color, float opacity, bool seamFix)
    {
        if (paintEngine == null || layerManager == null || !EnsureMaterial()) return 0;
        // Fill All is refused while the guard reports tape authoring, and nothing is begun or
        // committed.
        if (Guard().TapeAuthoring())
        {
            guard.NoteRefusal("Sand");
            return 0;
        }
        // Commits an open stroke first so its layers and undo entry stay separate from the fill.
        if (strokeOpen) Commit(seamFix);
        BeginStroke();
        SetAllTops(dir, angle, soft);
        int n = paintEngine.GetSubmeshCount();
        for (int s = 0; s < n; s++)
        {
            // Hidden or blocked parts and parts without a painting object or mesh are skipped and
            // not counted.
            if (layerManager.IsPositionalSubmeshHidden(s)) continue;
            PaintManager pm = paintEngine.GetPaintManagerByIndex(s);
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (paintEngine.submeshVisibility != null && paintEngine.submeshVisibility.IsPaintManagerBlocked(pm)) continue;
            Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
            if (mesh == null) continue;
            DrawCoverage(pm, mesh, pm.ObjectForPainting.transform.localToWorldMatrix);
        }
        // Counted before Commit, because Commit releases the stroke and clears the touched list.
        int parts = touched.Count;
        Composite(color, opacity);
        Commit(seamFix);
        return parts;
    }

    private void OnDestroy()
    {
        ReleaseStroke();
        if (mat != null) Destroy(mat);
    }
}
