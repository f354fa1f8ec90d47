using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Sets Base Material Metallic and Roughness from the Blender materials'
/// Principled BSDF values, for the inputs that are not driven by a texture.
/// </summary>
public class BlendScalarApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public JalnoNor.PBR.SubmeshBaseMaterialController baseMaterial;

    /// <summary>The restore's claims. When something is restored, this
    /// component steps back: the restore is the newer decision.</summary>
    public ChannelRestoreClaims restoreClaims;

    /// <summary>How many overrides the last pass applied.</summary>
    public int lastApplied;

    bool pending;

    public bool applyEnabled = true;

    public void Initialize()
    {
        // Removing the handler before adding it keeps repeated Initialize calls from subscribing
        // twice.
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintReady += HandlePaintReady;
        }
    }

    void OnDestroy()
    {
        if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
    }

    /// <summary>
    /// OnPaintReady may fire several times in a frame; pending collapses these into one pass on the
    /// next frame, after the paint setup has settled.
    /// </summary>
    void HandlePaintReady()
    {
        if (pending || !isActiveAndEnabled) return;
        pending = true;
        StartCoroutine(ApplyNextFrame());
    }

    IEnumerator ApplyNextFrame()
    {
        yield return null;
        pending = false;
        ApplyNow();
    }

    public void ApplyNow()
    {
        lastApplied = 0;
        if (!applyEnabled || paintEngine == null || baseMaterial == null) return;
        // Restored channel data is newer than the .blend: applying the scalars
        // here would re-corrupt what the restore just put back. It is skipped,
        // not failed, and the markers stay unconsumed for when restores are off.
        if (restoreClaims != null && restoreClaims.HasAny) return;

        var markers = new List<BlendObjectMarker>();

        int count = paintEngine.GetSubmeshCount();
        for (int s = 0; s < count; s++)
        {
            var mgr = paintEngine.GetPaintManagerByIndex(s);
            if (mgr == null || mgr.ObjectForPainting == null) continue;

            var mk = mgr.ObjectForPainting.GetComponent<BlendObjectMarker>();
            // scalarsApplied makes each marker apply once, so later paint-ready events do not
            // overwrite user edits.
            if (mk == null || mk.scalarsApplied) continue;

            int submesh = mgr.SubMesh;

            if (submesh >= 0 && submesh < mk.metallicScalar.Length)
            {
                float m = mk.metallicScalar[submesh];
                // Values within 0.005 of the defaults (metallic 0, roughness 0.5) are skipped as
                // no-ops. Only real overrides count toward lastApplied.
                if (!float.IsNaN(m) && Mathf.Abs(m) > 0.005f)
                {
                    baseMaterial.SetMetallic(s, m);
                    lastApplied++;
                }
            }
            if (submesh >= 0 && submesh < mk.roughnessScalar.Length)
            {
                float r = mk.roughnessScalar[submesh];
                if (!float.IsNaN(r) && Mathf.Abs(r - 0.5f) > 0.005f)
                {
                    baseMaterial.SetRough(s, r);
                    lastApplied++;
                }
            }

            // Several submeshes share one marker; each is collected once and flagged only after
            // all of them are processed.
            if (!markers.Contains(mk)) markers.Add(mk);
        }

        // Only marked by a pass that got this far. A pass that returns early,
        // because a restore had claimed the material, must leave the values
        // recoverable: a later pass is the one with authority to apply them.
        foreach (var mk in markers) mk.scalarsApplied = true;

        if (lastApplied > 0)
            Debug.Log("[BlendScalarApplier] Set " + lastApplied + " Base Material value(s) from the Blender materials' Metallic / Roughness.");
    }
}
