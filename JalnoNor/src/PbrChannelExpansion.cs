// The project's accordion state for the PBR channel list: which channels are open to show their layers.
using System;
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// An accordion: opening a channel closes the one that was open. Listeners rebuild on
/// <see cref="OnExpansionChanged"/>, raised only when the open set actually changes.
/// </summary>
public class PbrChannelExpansion : MonoBehaviour
{
    /// <summary>When false, several channels may be open at once.</summary>
    public bool singleOpen = true;

    public event Action OnExpansionChanged;

    private readonly HashSet<PaintChannel> open = new HashSet<PaintChannel>();

    public bool IsExpanded(PaintChannel ch)
    {
        return open.Contains(ch);
    }

    public void Expand(PaintChannel ch)
    {
        if (open.Contains(ch) && (!singleOpen || open.Count == 1)) return;
        if (singleOpen) open.Clear();
        open.Add(ch);
        Changed();
    }

    public void Collapse(PaintChannel ch)
    {
        if (open.Remove(ch)) Changed();
    }

    public void Toggle(PaintChannel ch)
    {
        if (open.Contains(ch)) Collapse(ch);
        else Expand(ch);
    }

    public void CollapseAll()
    {
        if (open.Count == 0) return;
        open.Clear();
        Changed();
    }

    private void Changed()
    {
        if (OnExpansionChanged != null) OnExpansionChanged();
    }
}
