/*
 * Turns an image file, either picked by the user or given as a path, into a new layer of one
 * channel on the selected submesh. LoadFile resolves missing references, decodes the file through
 * LoadTexture in the colour space that IsLinear picks, and hands the texture to the channel layer
 * stack before destroying it. Every outcome is reported through Say. OnChannelFileLoaded fires
 * only after a layer was added.
 */
using System;
using System.IO;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Loads one image file as a new layer of a PBR channel (normal, roughness, metal...) on the
/// submesh being shown. Colour channels are decoded as sRGB, data channels as linear values.
/// </summary>
public class ChannelMapFileLoader : MonoBehaviour
{
    public ChannelLayerManager channelLayers;
    public SubmeshSelectionController submeshSelection;
    public StatusBarController statusBar;

    public static readonly string[] Extensions = { "png", "jpg", "jpeg", "tga", "bmp", "exr", "tif", "tiff" };

    /// <summary>Raised with the channel after a file became a layer of it.</summary>
    public event Action<PaintChannel> OnChannelFileLoaded;

    public string lastError = "";

    public void ChooseAndLoad(PaintChannel channel)
    {
        var items = NativeDialogs.OpenFilePanel("Load " + ChannelLayerManager.DisplayName(channel) + " Map", "",
            new[] { new TriLibCore.SFB.ExtensionFilter("Images", Extensions) }, false);
        // A cancelled dialog or an empty name loads nothing, and only the first item is used
        // because multi-select is off.
        if (items == null || items.Count == 0 || items[0] == null || string.IsNullOrEmpty(items[0].Name)) return;
        LoadFile(items[0].Name, channel);
    }

    public bool LoadFile(string path, PaintChannel channel)
    {
        if (channelLayers == null) channelLayers = FindObjectOfType<ChannelLayerManager>(true);
        if (submeshSelection == null) submeshSelection = FindObjectOfType<SubmeshSelectionController>(true);
        // A selection index below zero falls back to submesh 0.
        int positional = submeshSelection != null ? Mathf.Max(0, submeshSelection.SelectedIndex) : 0;
        Texture2D tex = LoadTexture(path, IsLinear(channel), out lastError);
        if (tex == null || channelLayers == null)
        {
            Say(tex == null ? lastError : "Channel layers are not available.");
            return false;
        }
        string name = Path.GetFileNameWithoutExtension(path);
        int index = channelLayers.AddImageLayerUndoable(positional, channel, name, tex);
        // The loaded texture is destroyed once the add returns, whether the add succeeded or not.
        Destroy(tex);
        // A negative index is the layer stack's failure result.
        if (index < 0)
        {
            Say("The " + ChannelLayerManager.DisplayName(channel) + " map could not be added (no room for another layer?).");
            return false;
        }
        Say("Loaded " + Path.GetFileName(path) + " into " + ChannelLayerManager.DisplayName(channel) + ".");
        if (OnChannelFileLoaded != null) OnChannelFileLoaded(channel);
        return true;
    }

    public static bool IsLinear(PaintChannel channel)
    {
        // Only Albedo and Emissive are decoded as sRGB, and every other channel is read as linear
        // data.
        return channel != PaintChannel.Albedo && channel != PaintChannel.Emissive;
    }

    public static Texture2D LoadTexture(string path, bool linear, out string error)
    {
        // error stays empty on success and holds a readable message on every null return, so a
        // caller can show it directly.
        error = "";
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            error = "Could not read " + Path.GetFileName(path) + ": " + e.Message;
            return null;
        }
        // The 2x2 size is a placeholder: LoadImage replaces it with the image's own size, and the
        // last argument sets the linear or sRGB colour space.
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
        if (!tex.LoadImage(bytes))
        {
            // A texture that fails to decode is destroyed here before null is returned.
            Destroy(tex);
            error = Path.GetFileName(path) + " is not an image JalnoNor can read.";
            return null;
        }
        tex.name = Path.GetFileNameWithoutExtension(path);
        return tex;
    }

    void Say(string message)
    {
        Debug.Log("[ChannelMapFileLoader] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
