using System.Runtime.CompilerServices;
using JalnoNor.PBR;
using XDPaint.Core.Layers;
using UnityEngine;

public class ChannelLayerAmountState
{
    public float amount = 1f;
    public float written = 1f;
    public float colorOpacity = 1f;
}

/// <summary>
/// Runs before default-order scripts, so amount state is resolved before other components read
/// layer opacity in a frame.
/// </summary>
[DefaultExecutionOrder(-15)]
public class ChannelLayerAmounts : MonoBehaviour
{
    // Channel layer amount: weight is a two-level stack.
    // A linked channel layer's stored opacity is colorOpacity * amount,
    // where colorOpacity is the owning albedo layer's weight.
    // Unlinked channel layers remain plain channel layers.
    // The amount state lives in a conditional table keyed by the channel
    // stack's own ILayer, so entries die with their layer.

    [Header("Channel Layer Amount")]
    public bool enableAmounts = true;

    [Header("Dependencies")]
    public ChannelLayerManager channelLayers;
    public LayerChannelLink channelLink;
    public LayerManager layerManager;

    // written opacities within epsilon count as unchanged
    public float epsilon = 0.0005f;

    // layer -> amount state, weak: removal of the layer drops the state
    private readonly ConditionalWeakTable<ILayer, ChannelLayerAmountState> states =
        new ConditionalWeakTable<ILayer, ChannelLayerAmountState>();

    // counters for diagnostics
    public int statesMade;
    public int amountsReadBack;
    public float lastAmountSet;
    public float lastColorOpacity;
    public float lastWritten;

    public bool IsWired()
    {
        return channelLayers != null && channelLink != null && layerManager != null;
    }

    // linked = owned by an albedo layer; colorOpacity is that layer's weight
    public bool IsLinked(int part, PaintChannel ch, int index, out float colorOpacity)
    {
        colorOpacity = 1f;
        if (!IsWired() || !channelLink.IsWired()) return false;
        int albedoIdx = channelLink.AlbedoIndexFor(part, ch, index);
        if (albedoIdx < 0 || albedoIdx >= layerManager.GetLayerCount()) return false;
        colorOpacity = layerManager.GetLayerOpacity(albedoIdx);
        return true;
    }

    // stored opacity == colorOpacity * amount when both levels are present
    public float Resolve(ILayer l, float colorOpacity)
    {
        if (!enableAmounts || l == null) return colorOpacity;
        ChannelLayerAmountState s = StateFor(l, colorOpacity);
        float expected = colorOpacity * s.amount;
        // A mismatch can come from a colour-opacity change or from an outside write; only the
        // latter changes the amount.
        if (Mathf.Abs(l.Opacity - expected) > epsilon)
        {
            // an external writer changed the stored value
            bool storedMoved = Mathf.Abs(l.Opacity - s.written) > epsilon;
            bool factorSame = Mathf.Abs(colorOpacity - s.colorOpacity) <= epsilon;
            // An outside edit is taken as the amount only when the colour factor is unchanged; if
            // both moved, the amount is kept and the stored value is overwritten.
            if (storedMoved && factorSame && colorOpacity > epsilon)
            {
                // adopt the new stored value as the amount
                s.amount = AmountFrom(l.Opacity, colorOpacity);
                expected = colorOpacity * s.amount;
                ++amountsReadBack;
            }
        }
        // Recording what was returned lets the next call tell its own write apart from an external
        // one.
        s.written = expected;
        s.colorOpacity = colorOpacity;
        return expected;
    }

    private ChannelLayerAmountState StateFor(ILayer l, float colorOpacity)
    {
        ChannelLayerAmountState s;
        if (states.TryGetValue(l, out s)) return s;
        s = new ChannelLayerAmountState();
        // A first-seen layer derives its amount from its current opacity, so the stored weight is
        // not changed at that moment.
        s.amount = AmountFrom(l.Opacity, colorOpacity);
        s.written = l.Opacity;
        s.colorOpacity = colorOpacity;
        states.Add(l, s);
        ++statesMade;
        return s;
    }

    private float AmountFrom(float layerOpacity, float colorOpacity)
    {
        // Dividing by a near-zero colour opacity would blow up, so the amount falls back to full.
        if (colorOpacity <= epsilon) return 1f; // no owner colour to divide by
        return Mathf.Clamp01(layerOpacity / colorOpacity);
    }

    // amount currently assigned for a channel layer (its opacity when unlinked)
    public float GetAmount(int part, PaintChannel ch, int index)
    {
        if (channelLayers == null) return 1f;
        float opacity = channelLayers.GetLayerOpacity(part, ch, index);
        float c;
        if (!enableAmounts || !IsLinked(part, ch, index, out c)) return opacity;
        ILayer l = channelLayers.GetLayerHandle(part, ch, index) as ILayer;
        if (l == null) return opacity;
        ChannelLayerAmountState s;
        if (states.TryGetValue(l, out s)) return s.amount;
        // With no recorded state, the amount is derived without creating one, so reading has no
        // side effect.
        return AmountFrom(opacity, c);
    }

    // assign the amount; linked layers get colorOpacity * amount stored.
    // unlinked layers store the amount
    public void SetAmount(int part, PaintChannel ch, int index, float value)
    {
        if (channelLayers == null) return;
        value = Mathf.Clamp01(value);
        float c;
        ILayer l = channelLayers.GetLayerHandle(part, ch, index) as ILayer;
        if (!enableAmounts || l == null || !IsLinked(part, ch, index, out c))
        {
            channelLayers.SetLayerOpacity(part, ch, index, value);
            return;
        }
        ChannelLayerAmountState s = StateFor(l, c);
        s.amount = value;
        // Colour 0.8 and amount 0.5 store 0.4.
        s.written = c * value;
        s.colorOpacity = c;
        lastAmountSet = value;
        lastColorOpacity = c;
        lastWritten = s.written;
        channelLayers.SetLayerOpacity(part, ch, index, s.written);
    }

    // keeps the amount state in sync with a new colour value and returns
    // the scaled weight (colour value * amount)
    public float ScaledFor(int part, PaintChannel ch, int index, float colorValue)
    {
        if (!enableAmounts || channelLayers == null) return colorValue;
        ILayer l = channelLayers.GetLayerHandle(part, ch, index) as ILayer;
        if (l == null) return colorValue;
        ChannelLayerAmountState s;
        // Unlike StateFor, a new state here starts at amount 1 and does not derive it from the
        // current opacity.
        if (!states.TryGetValue(l, out s))
        {
            // layer has no state yet -> full amount
            s = new ChannelLayerAmountState();
            states.Add(l, s);
            ++statesMade;
        }
        s.written = colorValue * s.amount;
        s.colorOpacity = colorValue;
        return s.written;
    }
}
