using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using JalnoNor.PBR;

/// <summary>
/// Turns the PBR display ON for a painted model, once, so the first view already carries the paint.
///
/// It decides exactly ONCE per loaded model, runs the cascade, and never touches the switch
/// again, so it cannot fight the user.
/// </summary>
public class PbrDisplayDefault : MonoBehaviour
{
    /// <summary>Turn it off to leave the display as it is.</summary>
    public bool enableByDefault = true;

    /// <summary>Last outcome of the cascade.</summary>
    public string lastNote = "";

    /// <summary>
    /// The PBR channels whose painted stacks count as something to show; albedo is judged by source
    /// texture instead.
    /// </summary>
    private static readonly PaintChannel[] PbrChannels = new PaintChannel[] { PaintChannel.Normal, PaintChannel.Metallic,
        PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height };

    public AppManager appManager;
    public PaintEngine paintEngine;
    public PbrViewCascade cascade;
    public LayerManager layerManager;
    public ChannelLayerManager channelLayers;
    public SubmeshBaseMaterialController baseMaterial;

    /// <summary>
    /// One decision per model load; reset when a different model arrives or the model goes.
    /// </summary>
    public bool decidedForThisModel;

    /// <summary>
    /// When set, no decision is made.
    /// </summary>
    public bool suppressed;

    private bool subscribed;
    private GameObject lastSeenModel;
    private bool repairedThisModel;

    /// <summary>
    /// Guards the one-frame deferral below, so only one is pending at a time.
    /// </summary>
    private bool decidePending;

    /// <summary>
    /// The Texture Tool's PBR paint mode, located on first use.
    /// </summary>
    public PbrPaintMode pbrPaintMode;

    public void Initialize()
    {
        if (subscribed) return;
        subscribed = true;

        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandleModelGone;
            paintEngine.OnSmpPbrDisplayChanged += HandleDisplayChanged;
        }
        if (layerManager != null)
        {
            layerManager.OnLayersChanged += HandleLayersChanged;
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandleModelGone;
            paintEngine.OnSmpPbrDisplayChanged -= HandleDisplayChanged;
        }
        if (layerManager != null)
        {
            layerManager.OnLayersChanged -= HandleLayersChanged;
        }
    }

    private void HandlePaintReady()
    {
        // A different model than the last one gets its own decision and its own repair.
        GameObject current = CurrentModel();
        // A repeated OnPaintReady for the same model keeps the earlier decision, so a restore does
        // not re-enable a display the user turned off.
        if (current != lastSeenModel)
        {
            lastSeenModel = current;
            decidedForThisModel = false;
            lastNote = "";
            repairedThisModel = false;
        }

        // Once per model, not per restore.
        if (!repairedThisModel)
        {
            // Set before repairing, so an exception in the repair is not retried on every ready
            // event.
            repairedThisModel = true;
            RepairTangents();
        }

        // The evaluation waits one frame, so it does not decide before the textures are in place.
        if (!decidePending && isActiveAndEnabled)
        {
            // Several ready events in one frame collapse into a single evaluation.
            decidePending = true;
            StartCoroutine(DecideNextFrame());
        }
    }

    private IEnumerator DecideNextFrame()
    {
        yield return null;
        decidePending = false;
        Evaluate();
    }

    private void HandleModelGone()
    {
        lastSeenModel = null;
        decidedForThisModel = false;
        repairedThisModel = false;
        lastNote = "";
    }

    private GameObject CurrentModel()
    {
        if (appManager == null || appManager.modelImporter == null) return null;
        return appManager.modelImporter.currentModel;
    }

    private void HandleDisplayChanged()
    {
        // Someone already chose for this model.
        decidedForThisModel = true;
    }

    /// <summary>
    /// The layers changed, so there may now be something to display.
    /// </summary>
    private void HandleLayersChanged()
    {
        Evaluate();
    }

    // ------------------------------------------------------------------
    // The evaluation
    // ------------------------------------------------------------------

    public void Evaluate()
    {
        if (!enableByDefault || decidedForThisModel || suppressed) return;
        if (cascade == null || paintEngine == null) return;
        if (!HasModel()) return; // retried when the state reaches Painting

        // Already on counts as decided, so the cascade never runs twice.
        if (paintEngine.useSmpPbrDisplay)
        {
            decidedForThisModel = true;
            return;
        }
        // With the paint mode off, the decision is made as "leave it off" and not revisited for
        // this model.
        if (PbrModeOff())
        {
            decidedForThisModel = true;
            return;
        }
        // Nothing to show leaves the decision open, so a later layer change can still switch the
        // display on.
        if (!HasSomethingToShow()) return;

        // Set before the cascade runs, so a display-changed event it raises does not cause a
        // second run.
        decidedForThisModel = true;
        lastNote = cascade.Run();
        if (baseMaterial != null) baseMaterial.RaiseChanged();
    }

    /// <summary>
    /// True when the PBR paint mode exists and is switched off.
    /// </summary>
    public bool PbrModeOff()
    {
        // Looked up once and cached; while none exists, the search repeats on each call.
        if (pbrPaintMode == null)
            pbrPaintMode = FindAnyObjectByType<PbrPaintMode>();
        return pbrPaintMode != null && !pbrPaintMode.on;
    }

    private bool HasModel()
    {
        return appManager != null
            && appManager.modelImporter != null
            && appManager.modelImporter.currentModel != null
            && (appManager.currentState == AppManager.AppState.Viewing
                || appManager.currentState == AppManager.AppState.Painting);
    }

    /// <summary>
    /// True when any part has a source texture, or any part has painted PBR channels.
    /// </summary>
    private bool HasSomethingToShow()
    {
        List<PaintManager> paintManagers = paintEngine.activePaintManagers;
        if (paintManagers == null || paintManagers.Count == 0) return false;

        for (int i = 0; i < paintManagers.Count; i++)
        {
            PaintManager pm = paintManagers[i];
            if (pm != null && !paintEngine.HasNoSourceTexture(pm))
                return true;
        }
        return HasPaintedPbrChannels(paintManagers.Count);
    }

    private bool HasPaintedPbrChannels(int submeshCount)
    {
        if (channelLayers == null) return false;
        for (int j = 0; j < submeshCount; j++)
        {
            for (int channel = 0; channel < PbrChannels.Length; channel++)
            {
                if (channelLayers.HasStack(j, PbrChannels[channel]))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Repairs damaged vertex tangents on the imported model.
    /// </summary>
    private void RepairTangents()
    {
        if (appManager == null || appManager.modelImporter == null) return;
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null) return;

        int n = ImportedMeshTangentRepair.RepairModel(model);
        if (n > 0)
            Debug.Log("[PbrDisplayDefault] Repaired " + n + " damaged vertex tangents on the imported model. They would have shaded wrongly under the PBR display and correctly with it off.");
    }
}
