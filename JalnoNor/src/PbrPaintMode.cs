// The project's model-wide PBR painting switch: when on, strokes write the PBR channels as well as colour.
using System;
using UnityEngine;

/// <summary>
/// One switch for the whole model. Listeners (channel bar, mask row, tabs) refresh on
/// <see cref="OnChanged"/>, raised only when the state actually changes.
/// </summary>
public class PbrPaintMode : MonoBehaviour
{
    public bool on;

    public event Action OnChanged;

    public void SetOn(bool value)
    {
        if (on == value) return;
        on = value;
        if (OnChanged != null) OnChanged();
    }

    public void Toggle()
    {
        SetOn(!on);
    }
}
