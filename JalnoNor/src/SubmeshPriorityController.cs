using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-submesh paint priority: a paint-texture resolution multiplier for one
/// submesh -- Low 0.5x, Normal 1x, High 2x of the base resolution. Multiplier,
/// not absolute: base 2048 gives 1024 / 2048 / 4096. This controller only
/// decides which submesh gets the base and which a multiple of it; it never
/// sizes a texture itself.
///
/// PRIORITY ORDER ONLY, never a mask or an enable switch -- a Low submesh is
/// still paintable, just at a smaller resolution.
///
/// Keyed by submesh index. An unset entry reads Normal.
/// </summary>
public class SubmeshPriorityController : MonoBehaviour
{
    public enum Priority
    {
        Low,
        Normal,
        High,
    }

    public PaintEngine paintEngine;

    public float lowMultiplier = 0.5f;
    public float normalMultiplier = 1f;
    public float highMultiplier = 2f;

    // ApplyToResolution clamps here -- keeps a High on a 4096-base submesh at
    // 4096 instead of 8192.
    public int minResolution = 128;
    public int maxResolution = 4096;

    // Sparse: only explicitly-set submeshes occupy an entry.
    private readonly Dictionary<int, Priority> byIndex = new Dictionary<int, Priority>();

    private bool subscribed;

    // Fires once per actual change (never on a no-op SetPriority).
    public event Action OnChanged;

    // Subscribes (once) to the engine's paint-cleared signal, which resets
    // every priority.
    public void Initialize(PaintEngine engine)
    {
        paintEngine = engine;
        // The flag keeps a second Initialize from adding ResetAll twice; a later call with another
        // engine only replaces the reference, and the handler stays on the first engine.
        if (paintEngine != null && !subscribed)
        {
            paintEngine.OnPaintCleared += ResetAll;
            subscribed = true;
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes from whichever engine the field holds now, which is the subscribed one only
        // if Initialize was not called again with another engine.
        if (paintEngine != null && subscribed)
            paintEngine.OnPaintCleared -= ResetAll;
    }

    public Priority GetPriority(int submeshIndex)
    {
        Priority p;
        return byIndex.TryGetValue(submeshIndex, out p) ? p : Priority.Normal;
    }

    public void SetPriority(int submeshIndex, Priority priority)
    {
        // Comparing against the read value means setting Normal on an unset index fires nothing
        // and adds no entry.
        if (GetPriority(submeshIndex) == priority) return;
        byIndex[submeshIndex] = priority;
        if (OnChanged != null) OnChanged();
    }

    public void CyclePriority(int submeshIndex)
    {
        Priority p = GetPriority(submeshIndex);
        // Cycle order is Low to Normal to High and back to Low.
        SetPriority(submeshIndex, p == Priority.Low ? Priority.Normal
                                 : p == Priority.Normal ? Priority.High
                                 : Priority.Low);
    }

    // Multiplier alone, for any caller that assigns the base resolution itself.
    public float GetResolutionMultiplier(int submeshIndex)
    {
        Priority p = GetPriority(submeshIndex);
        return p == Priority.Low ? lowMultiplier
             : p == Priority.High ? highMultiplier
             : normalMultiplier;
    }

    // Base * this submesh's multiplier, rounded and clamped -- never forward the
    // raw multiple without a cap.
    public int ApplyToResolution(int submeshIndex, int baseResolution)
    {
        // Zero or negative bases are returned unchanged, not raised to minResolution.
        if (baseResolution <= 0) return baseResolution;
        float scaled = baseResolution * GetResolutionMultiplier(submeshIndex);
        // Example: base 300 Low gives 150; base 100 Low gives 50, raised to 128; base 4096 High
        // gives 8192, capped at 4096.
        return Mathf.Clamp(Mathf.RoundToInt(scaled), minResolution, maxResolution);
    }

    // Shared label, so the same values carry the same text everywhere.
    public static string ShortLabel(Priority p)
    {
        switch (p)
        {
            case Priority.Low:  return "Low";
            case Priority.High: return "High";
            default:            return "Norm";
        }
    }

    // Paint-cleared hook, wired by the one subscription in Initialize.
    public void ResetAll()
    {
        // An empty map returns early, so clearing paint with no priorities set does not fire
        // OnChanged.
        if (byIndex.Count == 0) return;
        byIndex.Clear();
        if (OnChanged != null) OnChanged();
    }
}
