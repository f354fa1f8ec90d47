/*
 * Hides each submesh whose object or nearest parent carries a BlendObjectMarker flagged
 * blenderHidden, once the paint engine reports painting ready. Each such marker is then flagged as
 * applied, so later ready events don't hide those submeshes again. Initialize must be called to
 * subscribe.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

public class BlendHiddenObjectApplier : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SubmeshVisibilityController submeshVisibility;

    public void Initialize()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= ApplyHiddenObjects;
            paintEngine.OnPaintReady += ApplyHiddenObjects;
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= ApplyHiddenObjects;
        }
    }

    public void ApplyHiddenObjects()
    {
        if (paintEngine == null || submeshVisibility == null)
        {
            return;
        }

        List<BlendObjectMarker> applied = new List<BlendObjectMarker>();

        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            if (pm == null || pm.ObjectForPainting == null)
            {
                continue;
            }

            BlendObjectMarker marker = pm.ObjectForPainting.GetComponentInParent<BlendObjectMarker>();
            if (marker == null || !marker.blenderHidden || marker.startHiddenApplied)
            {
                continue;
            }

            submeshVisibility.SetHidden(i, true);

            if (!applied.Contains(marker))
            {
                applied.Add(marker);
            }
        }

        // Markers are flagged only after the loop because several submeshes can share one marker;
        // flagging it at once would skip the rest of them.
        for (int i = 0; i < applied.Count; i++)
        {
            applied[i].startHiddenApplied = true;
        }
    }
}
