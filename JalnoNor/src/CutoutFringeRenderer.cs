using System.Collections.Generic;
using UnityEngine;
using XDPaint;

// Gives cutout-alpha submeshes a soft fringe along the edge of the hole.
//
// For each painted manager whose submesh is a cutout (and not already transparent), the
// posed mesh is drawn a second time each LateUpdate with a transparent copy of the live
// material. The live material's _Cutoff is raised to the solid cutoff, so the opaque body
// keeps only its solid regions and the transparent copy blends the partial alpha around
// the cut edge.
//
// The copy only exists while the live material uses the PBR shader and a posed mesh is
// available; otherwise the live material keeps the plain threshold as its cutoff.
public class CutoutFringeRenderer : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelOpacityController modelOpacity;
    public bool fringeEnabled = true;

    // _Cutoff clamps to [threshold, solidCutoff] while the fringe draws.
    public float solidCutoff = 0.98f;

    // read-only meters for the tooling
    public int lastDrawn;
    public string lastWhy = "";

    // One transparent material copy per painted manager, reused between frames.
    // They exist only while a cutout submesh is drawn, and are destroyed on release.
    public List<Material> fringeMaterials = new List<Material>();

    private MaterialPropertyBlock emptyProps;
    private Shader pbrShader;
    private readonly List<Material> slotScratch = new List<Material>();

    private static readonly int SurfaceId = Shader.PropertyToID("_Surface");
    private static readonly int BlendId = Shader.PropertyToID("_Blend");
    private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
    private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
    private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
    private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");

    private void OnDisable()
    {
        ReleaseMaterials();
    }

    // Destroys every fringe material copy.
    public void ReleaseMaterials()
    {
        for (int i = 0; i < fringeMaterials.Count; i++)
        {
            if (fringeMaterials[i] != null) Destroy(fringeMaterials[i]);
        }
        fringeMaterials.Clear();
    }

    private void LateUpdate()
    {
        lastDrawn = 0;
        if (paintEngine == null || modelOpacity == null) { lastWhy = "not wired"; return; }
        // With no cutout meshes, the copies are destroyed at once rather than kept for later.
        if (modelOpacity.CutoutCount == 0) { if (fringeMaterials.Count > 0) ReleaseMaterials(); lastWhy = "no cutout mesh"; return; }
        if (pbrShader == null)
        {
            pbrShader = paintEngine.smpPbrShader != null ? paintEngine.smpPbrShader : Shader.Find("SMP/PBR");
        }
        if (emptyProps == null) emptyProps = new MaterialPropertyBlock();

        int managerCount = paintEngine.activePaintManagers.Count;
        while (fringeMaterials.Count < managerCount) fringeMaterials.Add(null);

        float threshold = Mathf.Clamp01(modelOpacity.cutoutThreshold);
        // solidCutoff is clamped to [threshold, 1], so raising the cutoff can only remove pixels;
        // for example, threshold 0.5 and solidCutoff 0.98 give 0.98.
        float cutoffBoost = Mathf.Clamp(solidCutoff, threshold, 1f);
        lastWhy = "nothing to draw";

        for (int pm = 0; pm < managerCount; pm++)
        {
            // only cutout submeshes that are not already transparent get a fringe
            if (!modelOpacity.IsSubmeshCutout(pm)) continue;
            if (modelOpacity.IsSubmeshTransparent(pm)) continue;
            XDPaint.PaintManager pmgr = paintEngine.activePaintManagers[pm];
            if (pmgr == null || pmgr.ObjectForPainting == null) continue;
            Renderer src = pmgr.ObjectForPainting.GetComponent<Renderer>();
            if (src == null || !src.enabled || !pmgr.ObjectForPainting.activeInHierarchy) continue;
            src.GetSharedMaterials(slotScratch);
            int sub = pmgr.SubMesh;
            if (sub < 0 || sub >= slotScratch.Count) continue;
            Material live = slotScratch[sub];
            if (live == null) continue;
            bool pbr = pbrShader != null && live.shader == pbrShader;

            Mesh posed = (fringeEnabled && pbr) ? PaintEngine.GetPaintManagerPosedMesh(pmgr) : null;
            bool atParity = posed != null;

            // keep the live material's cutoff in step with whether the fringe draws
            if (live.HasProperty(AlphaClipId) && live.HasProperty(CutoffId) && live.GetFloat(AlphaClipId) > 0.5f)
            {
                // When the fringe cannot draw, the cutoff falls back to the plain threshold, so
                // the edge stays a hard cut instead of vanishing.
                float wanted = atParity ? cutoffBoost : threshold;
                // The 0.0005 tolerance avoids writing the same float to the shared material every
                // frame.
                if (Mathf.Abs(live.GetFloat(CutoffId) - wanted) > 0.0005f) live.SetFloat(CutoffId, wanted);
            }
            if (!atParity) { lastWhy = !fringeEnabled ? "fringe off" : (!pbr ? "PBR display off (hard cut)" : "no mesh"); continue; }

            Material fringeMat = fringeMaterials[pm];
            // The copy is rebuilt when the live shader changes, since copying properties across
            // shaders is not enough.
            if (fringeMat == null || fringeMat.shader != live.shader)
            {
                if (fringeMat != null) Destroy(fringeMat);
                fringeMat = new Material(live);
                fringeMat.name = "CutoutFringe_" + pm;
                fringeMat.hideFlags = HideFlags.HideAndDontSave;
                fringeMaterials[pm] = fringeMat;
            }
            // Properties are copied again every frame so the copy follows live paint and texture
            // changes before the transparent overrides go on top.
            fringeMat.CopyPropertiesFromMaterial(live);
            fringeMat.SetOverrideTag("RenderType", "Transparent");
            fringeMat.SetFloat(SurfaceId, 1f);
            fringeMat.SetFloat(BlendId, 0f);
            fringeMat.SetFloat(SrcBlendId, 5f);                 // SrcAlpha
            fringeMat.SetFloat(DstBlendId, 10f);                // OneMinusSrcAlpha
            fringeMat.SetFloat(ZWriteId, 0f);
            // Clipping stays on at the boosted cutoff for the fringe copy.
            fringeMat.SetFloat(AlphaClipId, 2f);
            fringeMat.SetFloat(CutoffId, cutoffBoost);
            fringeMat.DisableKeyword("_ALPHATEST_ON");
            fringeMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 is the transparent queue, so the fringe draws after the opaque body it
            // blends over.
            fringeMat.renderQueue = 3000;

            // The clamp keeps the submesh index valid for a posed mesh that has fewer submeshes.
            int drawSub = Mathf.Clamp(pmgr.SubMesh, 0, posed.subMeshCount - 1);
            Graphics.DrawMesh(posed, pmgr.ObjectForPainting.transform.localToWorldMatrix,
                fringeMat, pmgr.ObjectForPainting.layer, null, drawSub, emptyProps,
                false, false);                       // no shadows cast or received
            lastDrawn++;
            lastWhy = "ok";
        }
    }
}
