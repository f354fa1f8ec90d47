/*
 * Gathers opaque samples from all visible layers into one list and splits it by median cut into at
 * most maxSwatches boxes. Each box's mean becomes a swatch, largest box first, and a mean too
 * close to one already kept is skipped. Generate runs the whole pass on each call, sharing only
 * lastCount, and the button wired in Initialize calls it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// AutoSwatch: reads the colours actually painted on the visible layers and puts the main ones
/// into the Colors row as "auto" swatches (replacing the previous autos, never the user's own).
/// The palette is found by median cut over a downsampled read of the layers, biggest share first.
/// </summary>
public class AutoSwatchController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public ColorFavoritesController favorites;
    /// <summary>
    /// Caps the number of boxes; the distinctness check can leave fewer swatches than this.
    /// </summary>
    [Range(1, 12)] public int maxSwatches = 8;
    [Tooltip("Swatches closer than this (RGB distance) to a kept one are dropped, so every swatch is distinct.")]
    public float minDistance = 0.08f;
    /// <summary>
    /// Each visible layer adds at most sampleSize squared samples (64 gives 4096), whatever its
    /// resolution.
    /// </summary>
    public int sampleSize = 64;

    public int lastCount;

    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        Button button = doc.rootVisualElement.Q<Button>("color-autoswatch-btn");
        if (button != null) button.clicked += () => Generate();
    }

    /// <summary>Replaces the auto swatches with the painted palette; returns how many were added.</summary>
    public int Generate()
    {
        lastCount = 0;
        // Returns before ClearAuto, so the existing auto swatches stay.
        if (favorites == null || layerManager == null || !layerManager.HasLayers()) return 0;
        List<Color> pixels = new List<Color>();
        for (int l = 0; l < layerManager.GetLayerCount(); l++)
        {
            if (!layerManager.IsLayerVisible(l)) continue;
            Read(layerManager.GetLayerRenderTexture(l), pixels);
        }
        // Fully transparent layers also end here, leaving the old autos untouched.
        if (pixels.Count == 0) return 0;
        List<List<Color>> boxes = new List<List<Color>> { pixels };
        while (boxes.Count < maxSwatches)
        {
            int widest = -1, axis = 0;
            // A box splits only if some channel spans more than 0.02, so near-flat colour stays as
            // one box.
            float best = 0.02f;
            for (int b = 0; b < boxes.Count; b++)
            {
                if (boxes[b].Count < 2) continue;
                for (int a = 0; a < 3; a++)
                {
                    float min = 1f, max = 0f;
                    foreach (Color c in boxes[b])
                    {
                        min = Mathf.Min(min, c[a]);
                        max = Mathf.Max(max, c[a]);
                    }
                    if (max - min > best)
                    {
                        best = max - min;
                        widest = b;
                        axis = a;
                    }
                }
            }
            // No box is wide enough to split, so the loop ends with fewer boxes than maxSwatches.
            if (widest < 0) break;
            List<Color> box = boxes[widest];
            int ax = axis;
            // Sorting on the widest channel and cutting at the middle index is the median split;
            // seven colours become boxes of 3 and 4.
            box.Sort((x, y) => x[ax].CompareTo(y[ax]));
            int half = box.Count / 2;
            boxes[widest] = box.GetRange(0, half);
            boxes.Add(box.GetRange(half, box.Count - half));
        }
        // Biggest first, so a dominant colour is kept and a smaller, similar box is the one
        // dropped.
        boxes.Sort((x, y) => y.Count.CompareTo(x.Count));
        favorites.ClearAuto();
        List<Color> kept = new List<Color>();
        foreach (List<Color> box in boxes)
        {
            Color sum = Color.clear;
            foreach (Color c in box) sum += c;
            Color mean = sum / box.Count;
            bool distinct = true;
            foreach (Color k in kept)
            {
                // Distance is measured in RGB space. Means of (0.5, 0.5, 0.5) and (0.55, 0.5, 0.5)
                // are 0.05 apart, under 0.08, so the later one is dropped.
                if (new Vector3(k.r - mean.r, k.g - mean.g, k.b - mean.b).magnitude < minDistance) distinct = false;
            }
            if (!distinct) continue;
            kept.Add(mean);
            favorites.AddAuto(mean);
            lastCount++;
        }
        return lastCount;
    }

    void Read(RenderTexture rt, List<Color> into)
    {
        if (rt == null) return;
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active RenderTexture; the previous one is restored right
        // after.
        RenderTexture.active = rt;
        Texture2D full = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        full.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        full.Apply();
        RenderTexture.active = prev;
        for (int y = 0; y < sampleSize; y++)
        {
            for (int x = 0; x < sampleSize; x++)
            {
                // Samples at cell centres with bilinear filtering, so any texture size maps onto
                // the same grid.
                Color c = full.GetPixelBilinear((x + 0.5f) / sampleSize, (y + 0.5f) / sampleSize);
                // Keeps samples with alpha over 0.5 and forces alpha to 1, so the means ignore
                // transparency.
                if (c.a > 0.5f) into.Add(new Color(c.r, c.g, c.b, 1f));
            }
        }
        // The full-size copy is temporary and is destroyed on every read.
        Destroy(full);
    }
}
