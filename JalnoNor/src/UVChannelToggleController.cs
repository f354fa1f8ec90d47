// The UV0 | UV1 | ... toggle over the UV preview: picks which of the current mesh's UV channels is shown.

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Builds one button per UV channel into the "uv-channel-toggle" element and shows only the channels the
/// current mesh has. The chosen channel goes to the UV preview and to OnChannelChanged; a channel the mesh
/// no longer has falls back to UV0.
/// </summary>
public class UVChannelToggleController : MonoBehaviour
{
    public const int MaxChannels = 8;

    public PaintEngine paintEngine;
    public UVPreviewPanel preview;
    public int shownChannel;

    public event Action<int> OnChannelChanged;

    private VisualElement row;
    private readonly List<Button> buttons = new List<Button>();

    public void Initialize(VisualElement root)
    {
        if (root == null) return;
        row = root.Q("uv-channel-toggle");
        if (row == null) return;
        row.Clear();
        buttons.Clear();
        for (int c = 0; c < MaxChannels; c++)
        {
            int channel = c;
            var button = new Button(() => SetChannel(channel));
            button.text = "UV" + c;
            button.tooltip = "Show UV channel " + c + " of this mesh.";
            button.AddToClassList("tbtn");
            row.Add(button);
            buttons.Add(button);
        }
        Refresh();
    }

    public void SetChannel(int channel)
    {
        int c = Mathf.Clamp(channel, 0, MaxChannels - 1);
        bool changed = c != shownChannel;
        shownChannel = c;
        if (preview != null) preview.SetUVChannel(c);
        Refresh();
        if (changed) OnChannelChanged?.Invoke(c);
    }

    /// <summary>Re-reads which channels the current mesh has and marks the shown one.</summary>
    public void Refresh()
    {
        Mesh mesh = CurrentMesh();
        if (shownChannel > 0 && (mesh == null || !MeshUVChannelSwap.HasChannel(mesh, shownChannel)))
        {
            shownChannel = 0;
            if (preview != null) preview.SetUVChannel(0);
            OnChannelChanged?.Invoke(0);
        }
        for (int c = 0; c < buttons.Count; c++)
        {
            bool present = c == 0 || (mesh != null && MeshUVChannelSwap.HasChannel(mesh, c));
            buttons[c].style.display = present ? DisplayStyle.Flex : DisplayStyle.None;
            if (c == shownChannel) buttons[c].AddToClassList("selected");
            else buttons[c].RemoveFromClassList("selected");
        }
        if (row != null) row.style.display = mesh != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>The paint manager of the submesh the preview shows, else the first active one.</summary>
    public PaintManager CurrentPaintManager()
    {
        if (paintEngine == null) return null;
        PaintManager pm = preview != null ? paintEngine.GetPaintManagerForSubmesh(preview.currentSubmeshIndex) : null;
        if (pm == null && paintEngine.activePaintManagers.Count > 0) pm = paintEngine.activePaintManagers[0];
        return pm;
    }

    private Mesh CurrentMesh()
    {
        PaintManager pm = CurrentPaintManager();
        return pm != null && pm.ObjectForPainting != null ? UVChannelSwapper.MeshOn(pm.ObjectForPainting.transform) : null;
    }
}
