using System;
using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;

/// <summary>
/// One layer of a ChannelLayerManager stack, for one submesh and one PaintChannel.
/// Every captured index is kept (a null image is allowed) so the stack depth and the
/// active layer can be restored.
/// </summary>
[Serializable]
public class CanvasChannelRecord
{
    public int submesh;
    public PaintChannel channel;
    public int layerIndex;
    public string name;
    public float opacity;
    public bool visible;
    public int activeIndex;
    public Texture2D image;

    /// <summary>Drop the pixel data held for this level.</summary>
    public void Release()
    {
        if (image != null)
        {
            UnityEngine.Object.Destroy(image);
            image = null;
        }
    }
}

/// <summary>
/// Holds every albedo layer's pixels and every populated PBR channel layer from the current session.
///
/// <para>
/// The paint canvas's render textures do not survive the paint manager being torn down, so
/// their pixel contents are copied out into Texture2D images before the teardown and put back
/// into the rebuilt ones afterwards.
/// </para>
/// 
/// <para>
/// PBR channel layers are carried too: every (submesh, channel) stack the ChannelLayerManager
/// holds is read layer by layer, together with its name, opacity, visibility and active index.
/// </para>
/// </summary>
public class CanvasPixelSnapshot : MonoBehaviour
{
    /// <summary>
    /// The resolution of each painted submesh, in index order, read before the canvas changed.
    /// </summary>
    public List<Vector2Int> submeshResolutions = new();

    /// <summary>
    /// Every albedo layer, bottom first, with one image per painted submesh.
    /// </summary>
    public List<ModelSnapshotLayer> layers = new();

    /// <summary>
    /// Every captured PBR channel layer.
    /// </summary>
    public List<CanvasChannelRecord> channelLayers = new();

    /// <summary>
    /// When enabled (default), a channel whose stack has no covered pixel in any layer is left
    /// out of the capture entirely, so it is not restored either. Disable to capture every
    /// channel stack that exists.
    /// </summary>
    public bool skipEmptyChannels = true;

    /// <summary>False until a capture has been taken.</summary>
    public bool hasCapture;

    /// <summary>Submesh count in the older state this was captured from.</summary>
    public int submeshCount;

    /// <summary>The albedo layer that was active before the rebuild.</summary>
    public int activeLayerIndex;
    public int capturedImageCount;

    /// <summary>
    /// Channels left out of the last Capture() because their whole stack was empty
    /// (0 when skipEmptyChannels is off).
    /// </summary>
    public int lastSkippedEmptyChannels;

    /// <summary>
    /// Captures every submesh of every albedo layer from the paint engine.
    /// </summary>
    /// <param name="paintEngine">The engine holding the session.</param>
    /// <param name="layerManager">The albedo stack.</param>
    /// <param name="channels">The PBR channel layer stack.</param>
    /// <param name="error">Set when the capture could not be made.</param>
    public bool Capture(PaintEngine paintEngine, LayerManager layerManager, ChannelLayerManager channels, out string error)
    {
        error = null;
        // Clears any earlier capture first, so a failed capture leaves the snapshot empty with
        // hasCapture false rather than holding stale layers.
        Release();

        if (paintEngine == null || layerManager == null)
        {
            error = "Nothing is loaded to resize.";
            return false;
        }

        if (!layerManager.HasLayers())
        {
            error = "There is no paint canvas to resize yet.";
            return false;
        }

        submeshCount = paintEngine.GetSubmeshCount();
        if (submeshCount <= 0)
        {
            error = "This model has no paintable parts.";
            return false;
        }

        for (int m = 0; m < submeshCount; m++)
        {
            submeshResolutions.Add(paintEngine.GetSubmeshResolution(m));
        }

        // Read before the layers so the active albedo layer can be put back after the rebuild,
        // clamped to the restored count.
        activeLayerIndex = layerManager.GetActiveLayerIndex();

        int layerCount = layerManager.GetLayerCount();
        for (int l = 0; l < layerCount; l++)
        {
            ModelSnapshotLayer layer = new ModelSnapshotLayer();
            layer.name = layerManager.GetLayerName(l);
            layer.opacity = layerManager.GetLayerOpacity(l);
            layer.blendingMode = layerManager.GetLayerBlendingMode(l);
            layer.visible = layerManager.IsLayerVisible(l);
            // Every layer gets an array of submeshCount entries even when some reads return null,
            // so GetImage(l, s) lines up by submesh index.
            layer.images = new Texture2D[submeshCount];

            for (int m = 0; m < submeshCount; m++)
            {
                Vector2Int size = submeshResolutions[m];
                // A submesh reporting no size is read at 1024 wide; a missing height follows the
                // width, so a 0 x 0 submesh is read as 1024 x 1024.
                int width = size.x > 0 ? size.x : 1024;
                int height = size.y > 0 ? size.y : width;

                layer.images[m] = layerManager.ReadLayerTexture(l, m, width, height);
                if (layer.images[m] != null)
                    capturedImageCount++;
            }

            layers.Add(layer);
        }

        // Runs after the albedo loop so capturedImageCount ends up counting both albedo and
        // channel images.
        CaptureChannels(paintEngine, channels);

        hasCapture = true;
        Debug.Log("[CanvasPixelSnapshot] Captured " + layers.Count + " layers x " + submeshCount + " parts"
            + " (" + capturedImageCount + " albedo images) plus " + channelLayers.Count
            + " PBR channel layers" + (lastSkippedEmptyChannels > 0 ? " (" + lastSkippedEmptyChannels + " empty channel(s) left out)" : "") + ".");
        return true;
    }

    /// <summary>
    /// Reads the live per-channel stacks out of the ChannelLayerManager. For every submesh and
    /// every channel that has a stack, each layer with a render texture is copied to a CPU
    /// Texture2D together with its name, opacity, visibility and the stack's active index.
    /// </summary>
    private void CaptureChannels(PaintEngine paintEngine, ChannelLayerManager channels)
    {
        if (channels == null)
            return;

        // Walks every PaintChannel value, so a channel added to the enum is picked up without
        // changes here; None is never a real stack.
        PaintChannel[] allChannels = (PaintChannel[])Enum.GetValues(typeof(PaintChannel));

        for (int submesh = 0; submesh < submeshCount; submesh++)
        {
            for (int i = 0; i < allChannels.Length; i++)
            {
                PaintChannel channel = allChannels[i];
                if (channel == PaintChannel.None)
                    continue;

                if (!channels.HasStack(submesh, channel))
                    continue;

                int depth = channels.GetLayerCount(submesh, channel);
                List<CanvasChannelRecord> captured = new List<CanvasChannelRecord>(depth);
                bool hasAnyCoverage = false;

                // A layer without a render texture is skipped, so captured layerIndex values can
                // have gaps; restore sorts by layerIndex and needs index 0 present.
                for (int w = 0; w < depth; w++)
                {
                    RenderTexture rt = channels.GetLayerRenderTexture(submesh, channel, w);
                    if (rt == null)
                        continue;

                    CanvasChannelRecord record = new CanvasChannelRecord();
                    record.submesh = submesh;
                    record.channel = channel;
                    record.layerIndex = w;
                    record.name = channels.GetLayerName(submesh, channel, w);
                    record.opacity = channels.GetLayerOpacity(submesh, channel, w);
                    record.visible = channels.IsLayerVisible(submesh, channel, w);
                    // The stack's active index is stored on every record of the stack; restore
                    // reads it from the base record only.
                    record.activeIndex = channels.GetActiveLayerIndex(submesh, channel);
                    record.image = ReadRenderTexture(rt);

                    // One covered pixel in any layer keeps the whole stack, so an empty upper
                    // layer over a painted base is still restored.
                    if (!hasAnyCoverage && HasAnyCoverage(record.image))
                        hasAnyCoverage = true;

                    captured.Add(record);
                }

                // If no layer of the channel's stack has a covered pixel, drop all of its
                // records, so the channel is not restored.
                if (skipEmptyChannels && !hasAnyCoverage)
                {
                    // Released records are never added to channelLayers, so their images are
                    // destroyed here and are not counted in capturedImageCount.
                    for (int r = 0; r < captured.Count; r++)
                        captured[r].Release();

                    // Counts a stack only when it had at least one readable layer, so a stack of
                    // null render textures is not reported as skipped.
                    if (captured.Count > 0)
                        lastSkippedEmptyChannels++;
                }
                else
                {
                    for (int c = 0; c < captured.Count; c++)
                    {
                        if (captured[c].image != null)
                            capturedImageCount++;
                        channelLayers.Add(captured[c]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true when at least one pixel of the Texture2D has non-zero alpha.
    /// </summary>
    public static bool HasAnyCoverage(Texture2D image)
    {
        if (image == null)
            return false;

        // Reads the pixels as Color32, which matches the RGBA32 images ReadRenderTexture makes; a
        // non-zero alpha anywhere counts as coverage.
        Unity.Collections.NativeArray<Color32> pixels = image.GetPixelData<Color32>(0);
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads a whole RenderTexture out as an RGBA32 Texture2D.
    /// </summary>
    private static Texture2D ReadRenderTexture(RenderTexture rt)
    {
        if (rt == null || rt.width <= 0 || rt.height <= 0)
            return null;

        // ReadPixels reads from RenderTexture.active, so the render texture is made active for the
        // read and the previous one is put back afterwards.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D image = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        image.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
        // Apply uploads the read pixels so the Texture2D can later be used as a source texture; no
        // mipmaps are built.
        image.Apply(false);
        RenderTexture.active = previous;
        return image;
    }

    /// <summary>
    /// Returns the captured image for a layer on a submesh, or null.
    /// </summary>
    public Texture2D GetImage(int layerIndex, int submesh)
    {
        if (layerIndex < 0 || layerIndex >= layers.Count)
            return null;

        ModelSnapshotLayer layer = layers[layerIndex];
        if (layer == null || layer.images == null)
            return null;

        if (submesh < 0 || submesh >= layer.images.Length)
            return null;

        return layer.images[submesh];
    }

    /// <summary>
    /// Drop the data held for one submesh (whose paint manager is going away for good).
    /// </summary>
    public void RemoveSubmesh(int s)
    {
        // Out-of-range indices are ignored, so submeshCount and the arrays stay in step.
        if (s < 0 || s >= submeshCount)
            return;

        for (int l = 0; l < layers.Count; l++)
        {
            ModelSnapshotLayer layer = layers[l];
            if (layer == null || layer.images == null || s >= layer.images.Length)
                continue;

            // Each layer's array is rebuilt one shorter with later submeshes shifted down one, for
            // example removing 1 from [A, B, C] gives [A, C].
            Texture2D[] shrunk = new Texture2D[layer.images.Length - 1];
            int dst = 0;
            for (int src = 0; src < layer.images.Length; src++)
            {
                if (src == s)
                {
                    if (layer.images[src] != null)
                    {
                        Destroy(layer.images[src]);
                        // Keeps capturedImageCount equal to the number of live images held.
                        capturedImageCount--;
                    }
                    continue;
                }
                shrunk[dst++] = layer.images[src];
            }
            layer.images = shrunk;
        }

        // Walks backwards so RemoveAt does not skip the record after a removed one.
        for (int i = channelLayers.Count - 1; i >= 0; i--)
        {
            CanvasChannelRecord record = channelLayers[i];
            if (record == null)
                continue;

            if (record.submesh == s)
            {
                if (record.image != null)
                    capturedImageCount--;
                record.Release();
                channelLayers.RemoveAt(i);
            }
            else if (record.submesh > s)
            {
                // Records of later submeshes move down one index to match the shrunk albedo
                // arrays.
                record.submesh--;
            }
        }

        if (s < submeshResolutions.Count)
            submeshResolutions.RemoveAt(s);

        submeshCount--;
    }

    /// <summary>
    /// Copy one submesh's per-layer pixels and channel layers into a brand new slot at the end
    /// of the submesh list (on every layer), leaving the other submeshes' data untouched.
    /// </summary>
    /// <returns>The slot the copy was placed in, or -1.</returns>
    public int DuplicateSubmeshToEnd(int s)
    {
        if (s < 0 || s >= submeshCount)
            return -1;

        // The copy always goes in slot submeshCount, one past the last submesh, so existing
        // indices keep their data.
        int newIndex = submeshCount;

        for (int l = 0; l < layers.Count; l++)
        {
            ModelSnapshotLayer layer = layers[l];
            if (layer == null)
                continue;

            Texture2D[] current = layer.images ?? new Texture2D[0];
            Texture2D[] grown = new Texture2D[newIndex + 1];
            // Copies at most newIndex entries, so a layer whose array was shorter leaves the extra
            // slots null.
            for (int k = 0; k < current.Length && k < newIndex; k++)
                grown[k] = current[k];

            Texture2D source = s < current.Length ? current[s] : null;
            if (source != null)
            {
                // Instantiate makes an independent copy, so releasing the source or the copy does
                // not destroy the other.
                grown[newIndex] = Instantiate(source);
                capturedImageCount++;
            }

            layer.images = grown;
        }

        // The count is taken before the loop so the duplicates appended to channelLayers are not
        // themselves duplicated.
        int channelRecordCount = channelLayers.Count;
        for (int i = 0; i < channelRecordCount; i++)
        {
            CanvasChannelRecord record = channelLayers[i];
            if (record != null && record.submesh == s)
            {
                CanvasChannelRecord duplicate = new CanvasChannelRecord();
                duplicate.submesh = newIndex;
                duplicate.channel = record.channel;
                duplicate.layerIndex = record.layerIndex;
                duplicate.name = record.name;
                duplicate.opacity = record.opacity;
                duplicate.visible = record.visible;
                duplicate.activeIndex = record.activeIndex;
                if (record.image != null)
                {
                    duplicate.image = Instantiate(record.image);
                    capturedImageCount++;
                }
                channelLayers.Add(duplicate);
            }
        }

        // A submesh without a recorded resolution adds Vector2Int.zero, which Capture-style reads
        // treat as 1024 and planning treats as a square of the target.
        submeshResolutions.Add(s < submeshResolutions.Count ? submeshResolutions[s] : Vector2Int.zero);
        submeshCount++;
        return newIndex;
    }

    /// <summary>
    /// Drop every image held by this snapshot.
    /// </summary>
    public void Release()
    {
        for (int l = 0; l < layers.Count; l++)
        {
            if (layers[l] != null)
                layers[l].Release();
        }
        layers.Clear();

        for (int i = 0; i < channelLayers.Count; i++)
        {
            if (channelLayers[i] != null)
                channelLayers[i].Release();
        }
        channelLayers.Clear();

        submeshResolutions.Clear();
        submeshCount = 0;
        activeLayerIndex = 0;
        capturedImageCount = 0;
        lastSkippedEmptyChannels = 0;
        hasCapture = false;
    }

    void OnDestroy()
    {
        // Destroys any images still held when the component goes away, so a dropped snapshot does
        // not keep textures alive.
        Release();
    }
}
