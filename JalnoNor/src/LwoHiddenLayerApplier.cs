/*
 * Hides the paint submeshes whose LightWave layer was flagged hidden in the file, once per layer.
 * Initialize hooks ApplyHiddenLayers to the paint engine's ready event. That method walks submesh
 * indices, finds the LwoLayerMarker above each painted object, and asks the visibility controller
 * to hide that index.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

public class LwoHiddenLayerApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;

    public void Initialize()
    {
        if (paintEngine != null)
            paintEngine.OnPaintReady += ApplyHiddenLayers;
    }

    void OnDestroy()
    {
        if (paintEngine != null)
            paintEngine.OnPaintReady -= ApplyHiddenLayers;
    }

    public void ApplyHiddenLayers()
    {
        if (paintEngine == null || submeshVisibility == null) return;

        List<LwoLayerMarker> markers = new List<LwoLayerMarker>();
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            PaintManager manager = paintEngine.GetPaintManagerByIndex(i);
            if (manager == null || manager.ObjectForPainting == null) continue;

            LwoLayerMarker marker = manager.ObjectForPainting.GetComponentInParent<LwoLayerMarker>();
            if (marker == null || !marker.lightwaveHidden || marker.startHiddenApplied) continue;

            submeshVisibility.SetHidden(i, true);
            if (!markers.Contains(marker))
                markers.Add(marker);
        }

        // Markers are flagged only after the loop, so every submesh under one marker is hidden
        // first. A later ready event then skips those layers.
        for (int i = 0; i < markers.Count; i++)
            markers[i].startHiddenApplied = true;
    }
}
