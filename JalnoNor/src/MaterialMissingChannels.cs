using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// While a material stroke lands, the part's channel layers the material has no map for are
/// painted with the channel's neutral value, so old roughness, metal or height does not show
/// through the new material. Which channels those are, and their neutral colours.
/// </summary>
public class MaterialMissingChannels : MonoBehaviour
{
    public PaintEngine paintEngine;
    /// <summary>Off leaves channels the material does not carry as they were.</summary>
    public bool enabledForStrokes = true;

    /// <summary>The part's existing channel layers (not Albedo) that <paramref name="carried"/>
    /// does not include, filled into (and returning) the given list.</summary>
    public List<PaintChannel> MissingChannels(PaintManager albedoPm, List<PaintChannel> carried, List<PaintChannel> into)
    {
        if (into == null) into = new List<PaintChannel>();
        into.Clear();
        if (!enabledForStrokes || albedoPm == null) return into;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (paintEngine == null) return into;
        foreach (PaintChannel ch in ChannelLayerManager.AllChannels)
        {
            if (ch == PaintChannel.Albedo || (carried != null && carried.Contains(ch))) continue;
            if (paintEngine.ChannelManagerFor(albedoPm, ch) != null) into.Add(ch);
        }
        return into;
    }

    /// <summary>The channel's neutral colour: a flat normal, the default scalar as grey
    /// (Height 0.5, AO and Opacity full, Metal and Roughness none), black emission.</summary>
    public Color ColorFor(PaintChannel ch)
    {
        if (ch == PaintChannel.Normal) return new Color(0.5f, 0.5f, 1f, 1f);
        if (ch == PaintChannel.Emissive) return Color.black;
        float v = PlainStrokeChannels.DefaultFor(ch);
        return new Color(v, v, v, 1f);
    }
}
