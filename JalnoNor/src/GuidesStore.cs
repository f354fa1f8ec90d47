using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The view guides of the current model: straight horizontal and vertical lines at a fraction of
/// the viewport, kept with the project. Whether they show is a user preference. OnChanged fires
/// on every change of the list or of their visibility.
/// </summary>
public class GuidesStore : MonoBehaviour
{
    public List<GuideData> guides = new List<GuideData>();
    public bool visible = true;
    public int revision;

    public event Action OnChanged;

    private void Awake()
    {
        visible = UserPreferences.GetGuidesVisible(visible);
    }

    public int Count { get { return guides.Count; } }

    public GuideData Add(bool horizontal, float position)
    {
        GuideData g = new GuideData { horizontal = horizontal, position = Mathf.Clamp01(position) };
        guides.Add(g);
        Raise();
        return g;
    }

    public void Move(GuideData g, float position)
    {
        if (g == null) return;
        g.position = Mathf.Clamp01(position);
        Raise();
    }

    public void Remove(GuideData g)
    {
        if (g != null && guides.Remove(g)) Raise();
    }

    public void Clear()
    {
        if (guides.Count == 0) return;
        guides.Clear();
        Raise();
    }

    /// <summary>Adopts a project's guides as they are; null entries are skipped.</summary>
    public void ReplaceAll(List<GuideData> list)
    {
        guides.Clear();
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null) guides.Add(list[i]);
        Raise();
    }

    public void SetVisible(bool on)
    {
        if (visible == on) return;
        visible = on;
        UserPreferences.SaveGuidesVisible(on);
        Raise();
    }

    private void Raise()
    {
        revision++;
        if (OnChanged != null) OnChanged();
    }
}
