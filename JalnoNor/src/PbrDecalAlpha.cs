/*
 * Keeps one see-through texture per paint part in step with the decal store. LateUpdate compares
 * the store revision, the part count, a hash of decal layer visibility and the auto-transparency
 * flag with their values from the last rebuild, and calls Rebuild only when one of them differs.
 * Rebuild blits each see-through decal's coverage into the part textures through a multiply
 * material. It then sets part transparency and re-renders the affected parts. AlphaFor hands the
 * textures to the TransparencyMaskApplier, which WireLate finds and links to this component.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Decal see-through. Builds a multiply-alpha texture per paint part from the current decals; the paint material
/// multiplies it into the paint mask, so what lies behind shows through. Painted content and channels stay intact;
/// hiding a decal's layer restores its alpha. While auto-transparency is on, an opaque part that gets an alpha is
/// switched to transparent and switched back once it no longer needs it; otherwise the first such part is named
/// in the status bar.
/// </summary>
public class PbrDecalAlpha : MonoBehaviour {
    public PbrDecalStore store;
    public PbrDecalBaker baker;
    public PbrDecalTool tool;
    public PaintEngine paintEngine;
    public StatusBarController statusBar;
    public ModelOpacityController modelOpacity;
    public AutoTransparentPaint autoTransparent;
    public TransparencyMaskApplier applier;

    public bool enableDecalAlpha = true;

    /// <summary>
    /// Indexed by position in paintEngine.activePaintManagers and kept the same length as
    /// partHasAlpha; a slot stays null until EnsureRT first needs it.
    /// </summary>
    public List<RenderTexture> rts = new List<RenderTexture>();
    public List<bool> partHasAlpha = new List<bool>();
    /// <summary>
    /// Parts this component switched to transparent; only these are ever switched back, so a part
    /// the user made transparent stays untouched.
    /// </summary>
    public List<int> flippedParts = new List<int>();
    public bool anyAlpha;
    public bool lastAutoFlip;
    public int lastStoreRevision = -1;
    /// <summary>
    /// Starts at -1, which no list count can equal, so the first LateUpdate always rebuilds.
    /// </summary>
    public int lastPartCount = -1;
    public int lastVisibility = -1;
    public int lastDecals;
    public string lastProblem = "";
    public int rebuilds;

    private Material mulMat;
    private float nextWireTry;

    private void OnDestroy() {
        ReleaseAll();
        if (mulMat != null) Destroy(mulMat);
    }

    /// <summary>
    /// Null means no see-through for that part: the index is out of range, or no decal reached the
    /// part in the last rebuild.
    /// </summary>
    public RenderTexture AlphaFor(int index) {
        if (index < 0 || index >= rts.Count || index >= partHasAlpha.Count) return null;
        return partHasAlpha[index] ? rts[index] : null;
    }

    private void LateUpdate() {
        if (store == null || paintEngine == null) return;
        WireLate();
        int partCount = paintEngine.activePaintManagers.Count;
        int vis = VisibilitySignature();
        bool auto = autoTransparent != null && autoTransparent.enableAutoTransparent;
        if (store.revision == lastStoreRevision && partCount == lastPartCount && vis == lastVisibility && auto == lastAutoFlip) return;
        lastStoreRevision = store.revision; lastPartCount = partCount; lastVisibility = vis; lastAutoFlip = auto;
        Rebuild();
    }

    /// <summary>
    /// Only see-through decals count, so hiding a layer that holds only opaque decals does not
    /// force a rebuild. For a visible then a hidden see-through decal: h = (17*31+1)*31+2 = 16370.
    /// Without a baker or store it returns a constant 1.
    /// </summary>
    public int VisibilitySignature() {
        if (baker == null || store == null) return 1;
        int h = 17;
        for (int i = 0; i < store.items.Count; i++) {
            PbrDecalData d = store.items[i];
            if (d == null || d.seeThrough >= 0.999f) continue;
            h = h * 31 + (baker.GroupVisible(d) ? 1 : 2);
        }
        return h;
    }

    public bool DecalsLayerVisible(PbrDecalData d) {
        // Without a baker every decal counts as visible.
        return baker == null || baker.GroupVisible(d);
    }

    public void Rebuild() {
        rebuilds++;
        lastProblem = "";
        int partCount = paintEngine != null ? paintEngine.activePaintManagers.Count : 0;
        // A change in part count drops every texture, because slots are matched to parts by index.
        if (rts.Count != partCount) { ReleaseAll(); while (rts.Count < partCount) { rts.Add(null); partHasAlpha.Add(false); } }
        // Snapshot taken before the reset, so parts that lose their alpha are still re-rendered at
        // the end.
        bool[] previousHas = partHasAlpha.ToArray();
        for (int i = 0; i < partHasAlpha.Count; i++) partHasAlpha[i] = false;

        List<PbrDecalData> active = new List<PbrDecalData>();
        if (enableDecalAlpha) {
            for (int i = 0; i < store.items.Count; i++) {
                PbrDecalData d = store.items[i];
                // seeThrough at or above 0.999 counts as fully opaque and adds nothing to the
                // alpha.
                if (d != null && d.seeThrough < 0.999f && DecalsLayerVisible(d)) active.Add(d);
            }
        }
        lastDecals = active.Count;
        Transform root = tool != null ? tool.ModelRoot() : null;
        if (active.Count > 0 && root != null && baker != null && EnsureMaterial()) {
            for (int d = 0; d < active.Count; d++) {
                PbrDecalData data = active[d];
                for (int p = 0; p < partCount; p++) {
                    PaintManager pm = paintEngine.activePaintManagers[p];
                    // Skipped parts keep partHasAlpha false, so AlphaFor returns null for them.
                    if (pm == null || !pm.Initialized || paintEngine.IsSubmeshPaintBlocked(pm)) continue;
                    RenderTexture final = EnsureRT(p, pm);
                    if (final == null) continue;
                    RenderTexture coverage = baker.DrawColorCoverage(data, pm, root, final.width, final.height);
                    if (coverage == null) continue;
                    // The first decal to reach a part clears its texture to white. Later decals on
                    // the same part blit into the same texture, so their effects combine.
                    if (!partHasAlpha[p]) { ClearWhite(final); partHasAlpha[p] = true; }
                    mulMat.SetFloat("_SeeThrough", Mathf.Clamp01(data.seeThrough));
                    Graphics.Blit(coverage, final, mulMat);
                    // Coverage is handed back to the temporary pool right after its blit, so none
                    // build up across decals and parts.
                    RenderTexture.ReleaseTemporary(coverage);
                }
            }
            RenderTexture.active = null;
        }
        anyAlpha = false;
        for (int i = 0; i < partHasAlpha.Count; i++) if (partHasAlpha[i]) anyAlpha = true;
        bool auto = autoTransparent != null && autoTransparent.enableAutoTransparent;
        int firstBlockedByLock = -1;
        // Opaque parts that now have alpha are made transparent when auto is on. When auto is off,
        // only the first of them is remembered for the status message. Parts this component
        // flipped earlier are restored once they lose alpha or auto turns off.
        for (int p = 0; p < partCount; p++) {
            if (modelOpacity == null) break;
            bool clickTransparent = modelOpacity.IsSubmeshTransparent(p);
            if (partHasAlpha[p] && !clickTransparent) {
                if (auto) { modelOpacity.SetSubmeshTransparentQuiet(p, true); if (!flippedParts.Contains(p)) flippedParts.Add(p); }
                else if (firstBlockedByLock < 0) firstBlockedByLock = p;
            } else if (!partHasAlpha[p] || !auto) {
                if (flippedParts.Contains(p)) { modelOpacity.SetSubmeshTransparentQuiet(p, false); flippedParts.Remove(p); }
            }
        }
        if (firstBlockedByLock >= 0 && statusBar != null) {
            // The message numbers meshes from 1, so part index 0 is reported as mesh 1.
            statusBar.SetStatus("Decal see-through: mesh " + (firstBlockedByLock + 1) + " is Opaque. Turn on its Transparent chip in the MESHES list to see through the window.");
        }
        // Parts whose alpha appeared, changed or vanished are re-rendered so the paint mask picks
        // up the new texture.
        for (int p = 0; p < partCount; p++) {
            if ((p < previousHas.Length && previousHas[p]) || partHasAlpha[p]) {
                PaintManager pm = paintEngine.activePaintManagers[p];
                if (pm != null && pm.Initialized) pm.Render();
            }
        }
    }

    private void WireLate() {
        // Once all three references are set this returns at once. Otherwise the scene is searched,
        // inactive objects included, at most once per unscaled second.
        if (applier != null && modelOpacity != null && autoTransparent != null) return;
        if (Time.unscaledTime < nextWireTry) return;
        nextWireTry = Time.unscaledTime + 1.0f;
        if (applier == null) applier = FindObjectOfType<TransparencyMaskApplier>(true);
        if (applier != null && applier.decalAlpha != this) applier.decalAlpha = this;
        if (modelOpacity == null) modelOpacity = FindObjectOfType<ModelOpacityController>(true);
        if (autoTransparent == null) autoTransparent = FindObjectOfType<AutoTransparentPaint>(true);
        // Clearing the cached revision forces a rebuild now that the applier and the opacity
        // controller exist.
        if (applier != null && modelOpacity != null) lastStoreRevision = -1;
    }

    private RenderTexture EnsureRT(int p, PaintManager pm) {
        RenderTexture res = pm.GetResultRenderTexture();
        // Without a result texture the alpha texture falls back to 1024 x 1024.
        int w = res != null ? res.width : 1024, h = res != null ? res.height : 1024;
        RenderTexture rt = rts[p];
        // A size change destroys the old texture and marks the part as having no alpha, so the
        // next write clears the new one to white first.
        if (rt != null && rt.width == w && rt.height == h) return rt;
        if (rt != null) { rt.Release(); Destroy(rt); }
        rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
        rt.name = "SMP_DecalAlpha_" + p;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.Create();
        rts[p] = rt;
        partHasAlpha[p] = false;
        return rt;
    }

    private static void ClearWhite(RenderTexture rt) {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, Color.white);
        RenderTexture.active = prev;
    }

    private bool EnsureMaterial() {
        if (mulMat != null) return true;
        Shader sh = Resources.Load<Shader>("Shaders/DecalSeeThroughMul");
        if (sh == null) sh = Shader.Find("Hidden/SMP/DecalSeeThroughMul");
        // With no shader, Rebuild draws nothing and all parts end up without alpha.
        if (sh == null) { lastProblem = "see-through shader missing"; return false; }
        mulMat = new Material(sh);
        // Kept out of the scene and out of saves; OnDestroy destroys it.
        mulMat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    public void ReleaseAll() {
        for (int i = 0; i < rts.Count; i++) { if (rts[i] != null) { rts[i].Release(); Destroy(rts[i]); } }
        rts.Clear();
        partHasAlpha.Clear();
        anyAlpha = false;
    }
}
