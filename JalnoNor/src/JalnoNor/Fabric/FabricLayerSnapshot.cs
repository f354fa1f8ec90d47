using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    /// <summary>One saved layer: its own picture, its name, and whether its eye was open.</summary>
    public class FabricLayerCopy
    {
        public string name;
        public bool visible;
        public Texture2D pixels;
    }

    /// <summary>
    /// Layers as pictures you can hold, rather than as numbers you can lose.
    ///
    /// Rebuilding the cloth creates its layers fresh and empty, and RenderTextures do not survive
    /// that rebuild. So we keep Texture2D copies, which outlast it, and put them back afterwards.
    ///
    /// Layer 0 is never copied.
    /// </summary>
    public static class FabricLayerSnapshot
    {
        /// <summary>
        /// Capture every layer above layer 0, bottom first, top LAST. A layer that cannot be read
        /// is skipped rather than aborting the whole capture.
        /// </summary>
        public static List<FabricLayerCopy> Capture(LayerManager layers)
        {
            List<FabricLayerCopy> copies = new List<FabricLayerCopy>();
            // With no layers an empty list comes back, so Restore adds nothing.
            if (layers == null || !layers.HasLayers()) return copies;

            // top LAST, as Restore adds them bottom-up: the last added sits on top, so any other
            // order would repaint the stack upside down.
            for (int i = 1; i < layers.GetLayerCount(); i++)
            {
                RenderTexture rt = layers.GetLayerRenderTexture(i);
                if (rt == null) continue;
                // The pixels are read at the render texture's own size, so every copy keeps its
                // layer's resolution.
                Texture2D px = layers.ReadLayerTexture(i, 0, rt.width, rt.height);
                if (px == null) continue;
                FabricLayerCopy c = new FabricLayerCopy();
                c.name = layers.GetLayerName(i);
                c.visible = layers.IsLayerVisible(i);
                c.pixels = px;
                copies.Add(c);
            }
            return copies;
        }

        /// <summary>
        /// Put the captured layers back onto a freshly-built cloth, in the same order, with the same
        /// names and visibility. Returns how many were added.
        /// </summary>
        public static int Restore(LayerManager layers, List<FabricLayerCopy> copies)
        {
            if (layers == null || copies == null) return 0;
            int added = 0;
            for (int i = 0; i < copies.Count; i++)
            {
                FabricLayerCopy c = copies[i];
                if (c == null || c.pixels == null) continue;
                // A failed add is skipped without being counted, so the return value can be lower
                // than the number of copies.
                if (layers.AddLayerWithTexture(c.name, c.pixels, false) < 0) continue;
                // The new layer is taken to be the last one, which holds only because layers are
                // added one by one here.
                int idx = layers.GetLayerCount() - 1;
                if (!c.visible) layers.SetLayerVisible(idx, false);
                added++;
            }
            return added;
        }

        /// <summary>Destroy the snapshot's pictures once they have been restored.</summary>
        public static void Release(List<FabricLayerCopy> copies)
        {
            if (copies == null) return;
            for (int i = 0; i < copies.Count; i++)
                if (copies[i] != null && copies[i].pixels != null) Object.Destroy(copies[i].pixels);
            copies.Clear();
        }
    }
}
