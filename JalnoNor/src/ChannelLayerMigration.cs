using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;
using JalnoNor.PBR;
using UnityEngine;

// Periodically renames the base layer of each channel stack from "Paint" to
// "Imported", so it is recognised (and protected) as the imported base layer.
public class ChannelLayerMigration : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ChannelLayerManager channelLayers;

    // Name of a channel base layer not yet marked as imported.
    public const string UnmigratedBaseName = "Paint";

    // Seconds between sweeps. 0 or less disables the sweep.
    public float sweepInterval = 2.0f;

    public int migratedCount;
    float nextSweep;

    void Update()
    {
        // Zero or negative stops the periodic sweep; Sweep can still be called directly.
        if (sweepInterval <= 0f) return;          // continuous sweep disabled
        if (Time.unscaledTime < nextSweep) return;
        // Unscaled time keeps sweeping while Time.timeScale is 0.
        nextSweep = Time.unscaledTime + sweepInterval;
        Sweep();
    }

    public int Sweep()
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return 0;
        int renamed = 0;
        for (int p = 0; p < paintEngine.activePaintManagers.Count; ++p)
        {
            PaintManager albedo = paintEngine.activePaintManagers[p];
            if (albedo == null || !albedo.Initialized) continue;
            foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
            {
                PaintManager cm = paintEngine.ChannelManagerFor(albedo, ch);
                if (cm == null || !cm.Initialized) continue;
                ILayersController c = cm.LayersController;
                if (c == null || c.Layers == null || c.Layers.Count == 0) continue;
                // Only index 0 is renamed; a "Paint" layer elsewhere in the stack is left alone,
                // and already-renamed stacks are skipped so repeat sweeps rename nothing.
                ILayer base0 = c.Layers[0];
                if (base0 != null && base0.Name == UnmigratedBaseName)
                {
                    base0.Name = ChannelLayerManager.ImportedLayerName;
                    renamed++;
                }
            }
        }
        if (renamed > 0)
        {
            migratedCount += renamed;
            Debug.Log("[ChannelLayerMigration] named " + renamed + " channel base layer(s) 'Imported'.");
        }
        return renamed;
    }
}
