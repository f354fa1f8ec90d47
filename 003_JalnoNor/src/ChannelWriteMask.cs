using System;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Which PBR channels a stroke writes. Colour (Albedo) is kept as writeAlbedo; the other channels
/// are flags. "Colour only" means no other channel writes. Every change raises OnChanged.
/// </summary>
public class ChannelWriteMask : MonoBehaviour
{
    public static readonly PaintChannel[] AllChannels = (PaintChannel[])Enum.GetValues(typeof(PaintChannel));

    public bool writeAlbedo = true;
    private readonly bool[] writing = AllOn();
    private bool[] beforeColorOnly;

    public event Action OnChanged;

    static bool[] AllOn()
    {
        bool[] a = new bool[AllChannels.Length];
        for (int i = 0; i < a.Length; i++) a[i] = true;
        return a;
    }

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
        if (ch == PaintChannel.Albedo) return writeAlbedo;
        int i = (int)ch;
        return i >= 0 && i < writing.Length && writing[i];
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

    /// <summary>Colour is switched off while other channels still write.</summary>
    public bool AlbedoSuppressed()
    {
        return !writeAlbedo && AnyChannelWriting();
    }

    public void Set(PaintChannel ch, bool on)
    {
        if (IsWriting(ch) == on) return;
        if (ch == PaintChannel.Albedo) writeAlbedo = on;
        else writing[(int)ch] = on;
        Changed();
    }

    public void Toggle(PaintChannel ch)
    {
        Set(ch, !IsWriting(ch));
    }

    /// <summary>This channel on, every other off.</summary>
    public void Solo(PaintChannel ch)
    {
        writeAlbedo = ch == PaintChannel.Albedo;
        for (int i = 0; i < writing.Length; i++) writing[i] = (PaintChannel)i == ch;
        Changed();
    }

    /// <summary>On: colour alone (the channel set is remembered). Off: the remembered set, or every channel.</summary>
    public void SetColorOnly(bool on)
    {
        if (on == !AnyChannelWriting()) return;
        if (on)
        {
            beforeColorOnly = (bool[])writing.Clone();
            for (int i = 0; i < writing.Length; i++) writing[i] = false;
            writeAlbedo = true;
        }
        else
        {
            for (int i = 0; i < writing.Length; i++)
                writing[i] = beforeColorOnly == null || beforeColorOnly[i];
            if (!AnyChannelWriting())
                for (int i = 0; i < writing.Length; i++) writing[i] = true;
        }
        writing[(int)PaintChannel.Albedo] = writeAlbedo;
        Changed();
    }

    void Changed()
    {
        writing[(int)PaintChannel.Albedo] = writeAlbedo;
        if (OnChanged != null) OnChanged();
    }
}
