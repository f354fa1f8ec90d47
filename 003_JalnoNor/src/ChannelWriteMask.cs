using System;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Which PBR channels a stroke writes, one flag per channel (colour is writeAlbedo). "Colour only"
/// means no channel other than colour writes. Changes made through the methods raise OnChanged.
/// </summary>
public class ChannelWriteMask : MonoBehaviour
{
    public static readonly PaintChannel[] AllChannels = (PaintChannel[])Enum.GetValues(typeof(PaintChannel));

    public bool writeAlbedo = true;
    public bool writeNormal = true;
    public bool writeMetallic = true;
    public bool writeRough = true;
    public bool writeAO = true;
    public bool writeHeight = true;
    public bool writeEmissive = true;
    public bool writeOpacity = true;

    private bool[] beforeColorOnly;

    public event Action OnChanged;

    public static string ShortNameOf(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return "Color";
            case PaintChannel.Metallic: return "Metal";
            case PaintChannel.Rough: return "Rough";
            case PaintChannel.Emissive: return "Emit";
            default: return ch.ToString();
        }
    }

    public bool IsWriting(PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return writeAlbedo;
            case PaintChannel.Normal: return writeNormal;
            case PaintChannel.Metallic: return writeMetallic;
            case PaintChannel.Rough: return writeRough;
            case PaintChannel.AO: return writeAO;
            case PaintChannel.Height: return writeHeight;
            case PaintChannel.Emissive: return writeEmissive;
            case PaintChannel.Opacity: return writeOpacity;
            default: return false;
        }
    }

    void Write(PaintChannel ch, bool on)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: writeAlbedo = on; break;
            case PaintChannel.Normal: writeNormal = on; break;
            case PaintChannel.Metallic: writeMetallic = on; break;
            case PaintChannel.Rough: writeRough = on; break;
            case PaintChannel.AO: writeAO = on; break;
            case PaintChannel.Height: writeHeight = on; break;
            case PaintChannel.Emissive: writeEmissive = on; break;
            case PaintChannel.Opacity: writeOpacity = on; break;
        }
    }

    /// <summary>True when some channel other than colour writes.</summary>
    public bool AnyChannelWriting()
    {
        foreach (PaintChannel ch in AllChannels)
        {
            if (ch != PaintChannel.Albedo && IsWriting(ch)) return true;
        }
        return false;
    }

    /// <summary>True when any channel, colour included, writes.</summary>
    public bool AnyWriting()
    {
        return writeAlbedo || AnyChannelWriting();
    }

    /// <summary>Colour is switched off while other channels still write.</summary>
    public bool AlbedoSuppressed()
    {
        return !writeAlbedo && AnyChannelWriting();
    }

    public void Set(PaintChannel ch, bool on)
    {
        if (IsWriting(ch) == on) return;
        Write(ch, on);
        Changed();
    }

    public void Toggle(PaintChannel ch)
    {
        Set(ch, !IsWriting(ch));
    }

    /// <summary>This channel on, every other off.</summary>
    public void Solo(PaintChannel ch)
    {
        foreach (PaintChannel c in AllChannels) Write(c, c == ch);
        Changed();
    }

    /// <summary>On: colour alone (the channel set is remembered). Off: the remembered set, or every channel.</summary>
    public void SetColorOnly(bool on)
    {
        if (on == !AnyChannelWriting()) return;
        if (on)
        {
            beforeColorOnly = new bool[AllChannels.Length];
            for (int i = 0; i < AllChannels.Length; i++)
            {
                beforeColorOnly[i] = IsWriting(AllChannels[i]);
                if (AllChannels[i] != PaintChannel.Albedo) Write(AllChannels[i], false);
            }
            writeAlbedo = true;
        }
        else
        {
            for (int i = 0; i < AllChannels.Length; i++)
            {
                if (AllChannels[i] != PaintChannel.Albedo)
                    Write(AllChannels[i], beforeColorOnly == null || beforeColorOnly[i]);
            }
            if (!AnyChannelWriting())
                foreach (PaintChannel c in AllChannels) Write(c, true);
        }
        Changed();
    }

    void Changed()
    {
        if (OnChanged != null) OnChanged();
    }
}
