using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Holds the PBR material the brush paints with. While a material is armed, strokes take each
/// channel's texture as their stencil (the material's Albedo for the colour, its other maps
/// fanned out to the channel layers). The first stroke with an online material records its
/// credit.
/// </summary>
public class MaterialBrushController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public OnlineMaterialCredits credits;

    /// <summary>The armed material, or null.</summary>
    public OnlineMaterialSet activeSet;

    /// <summary>Why the last ArmMaterial did not arm; "" after one that did.</summary>
    public string ArmRefusal = "";

    /// <summary>Raised after a material is armed or disarmed.</summary>
    public event Action OnActiveMaterialChanged;

    bool credited;

    public bool IsActive { get { return activeSet != null && activeSet.Count > 0; } }

    public string ActiveMaterialName
    {
        get
        {
            if (activeSet == null) return "";
            if (activeSet.asset != null && !string.IsNullOrEmpty(activeSet.asset.title)) return activeSet.asset.title;
            return "the material";
        }
    }

    public void ArmMaterial(OnlineMaterialSet set)
    {
        if (set == null || set.Count == 0)
        {
            ArmRefusal = "That material has no maps to paint with.";
            return;
        }
        if (!set.Has(PaintChannel.Albedo))
        {
            ArmRefusal = "That material has no Color map, so there is nothing for the brush to lay down.";
            return;
        }
        ArmRefusal = "";
        activeSet = set;
        credited = false;
        Changed();
    }

    public void Disarm()
    {
        if (activeSet == null) return;
        activeSet = null;
        credited = false;
        Changed();
    }

    /// <summary>Whether the armed material carries a map for the channel.</summary>
    public bool Supplies(PaintChannel channel)
    {
        return IsActive && activeSet.Has(channel);
    }

    /// <summary>The stencil a stroke into this channel uses: the armed material's map for it,
    /// or null when none is armed or it has no such map.</summary>
    public Texture2D StencilFor(PaintManager albedoPm, PaintChannel channel)
    {
        if (!IsActive || albedoPm == null) return null;
        return activeSet.Map(channel);
    }

    /// <summary>The channels besides Albedo a stroke fans out to, in channel order, filled into
    /// (and returning) the given list.</summary>
    public List<PaintChannel> StrokeChannels(List<PaintChannel> into)
    {
        if (into == null) into = new List<PaintChannel>();
        into.Clear();
        if (!IsActive) return into;
        foreach (PaintChannel ch in Enum.GetValues(typeof(PaintChannel)))
        {
            if (ch == PaintChannel.Albedo) continue;
            if (activeSet.Has(ch)) into.Add(ch);
        }
        return into;
    }

    /// <summary>Records the armed online material in the credits on its first stroke.</summary>
    public void NoteStrokeCredit()
    {
        if (credited || !IsActive || activeSet.asset == null) return;
        if (credits == null) credits = FindObjectOfType<OnlineMaterialCredits>(true);
        if (credits == null) return;
        credits.Record(activeSet.asset, activeSet.resolution);
        credited = true;
    }

    void Changed()
    {
        if (OnActiveMaterialChanged != null) OnActiveMaterialChanged();
    }
}
