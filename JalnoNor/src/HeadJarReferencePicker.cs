/*
 * Adds an "Or use" row whose dropdown lists the open reference image windows that hold a texture;
 * picking one passes a copy of that texture and its name to onPicked. Attach is the entry point
 * and builds the row into the given page. Entry 0 of the dropdown is always a non-pickable prompt
 * or empty message, so entry n maps to rows[n-1]. The list is rebuilt on each pointer press on the
 * dropdown, so windows opened or closed since the last build show up. CopyOf makes the copy
 * through a temporary RenderTexture and a ReadPixels into a new texture that the caller then owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class HeadJarReferencePicker
{
    public ReferenceImageController references;
    public VisualElement row;
    public DarkDropdown dropdown;
    public Action<Texture2D, string> onPicked;

    public const string PromptRow = "Reference image...";
    public const string EmptyRow = "No reference images open";

    /// <summary>
    /// Kept in step with the dropdown's choices, offset by one for the header entry.
    /// </summary>
    public List<ReferenceImageWindow> rows = new List<ReferenceImageWindow>();

    public static HeadJarReferencePicker Attach(VisualElement page, ReferenceImageController references, UIThemeController theme, Action<Texture2D, string> onPicked)
    {
        var r = new HeadJarReferencePicker { references = references, onPicked = onPicked };
        r.Build(page, theme);
        return r;
    }

    void Build(VisualElement page, UIThemeController theme)
    {
        row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);
        row.style.marginTop = 6f;
        var lab = HeadJarWidgets.FieldLabel("Or use");
        lab.style.marginRight = 6f;
        row.Add(lab);
        dropdown = HeadJarWidgets.Dropdown(new List<string>(), 0,
            "Use a picture from a reference image window that is already open, instead of picking a file off disk.",
            theme, OnIndexPicked);
        dropdown.style.flexGrow = 1f;
        row.Add(dropdown);

        // Registered for the trickle-down phase, so the list is rebuilt before the press reaches
        // the dropdown itself.
        dropdown.RegisterCallback<PointerDownEvent>(delegate { Refresh(); }, TrickleDown.TrickleDown);
        Refresh();

        if (page != null) page.Add(row);
    }

    public void Refresh()
    {
        rows.Clear();
        List<string> choices = new List<string>();
        if (references != null && references.windows != null)
        {
            for (int i = 0; i < references.windows.Count; i++)
            {
                ReferenceImageWindow w = references.windows[i];
                if (w == null || w.texture == null) continue;
                rows.Add(w);
                // rows.Count is the window's 1-based place in the list, which matches the row + 1
                // used in OnIndexPicked.
                choices.Add(NameOf(w, rows.Count));
            }
        }

        List<bool> pickable = new List<bool>();
        if (rows.Count == 0)
        {
            // With no usable windows the list is just ["No reference images open"] with pickable
            // [false].
            choices.Insert(0, EmptyRow);
            pickable.Add(false);
        }
        else
        {
            choices.Insert(0, PromptRow);
            pickable.Add(false);
            for (int i = 0; i < rows.Count; i++) pickable.Add(true);
        }

        if (dropdown == null) return;
        dropdown.SetChoices(choices);
        dropdown.SetPickable(pickable);
        // Every refresh resets the selection to the header entry.
        dropdown.SetIndex(0);
    }

    public static string NameOf(ReferenceImageWindow w, int ordinal)
    {
        // Uses the window's title when it has text; otherwise a fallback such as "Reference 3" for
        // the third listed window.
        if (w != null && w.titleLabel != null && !string.IsNullOrEmpty(w.titleLabel.text)) return w.titleLabel.text;
        return "Reference " + ordinal;
    }

    void OnIndexPicked(int index)
    {
        // Index 0 is the header, so e.g. index 2 selects rows[1].
        int row = index - 1;
        if (row < 0 || row >= rows.Count) return;

        ReferenceImageWindow w = rows[row];
        // The window or its texture went away after the list was built, so the list is rebuilt
        // instead of using it.
        if (w == null || w.texture == null) { Refresh(); return; }

        Texture2D copy = CopyOf(w.texture);
        if (copy == null) return;
        copy.name = NameOf(w, row + 1);

        if (onPicked != null) onPicked(copy, NameOf(w, row + 1));
        // The selection returns to the prompt after each pick.
        dropdown.SetIndex(0);
    }

    public void ClosePopup()
    {
        if (dropdown != null) dropdown.ClosePopup();
    }

    public static Texture2D CopyOf(Texture2D src)
    {
        if (src == null) return null;

        // ARGB32 with no depth buffer, at the source's size.
        RenderTexture rt = RenderTexture.GetTemporary(
            src.width, src.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);

        // The active target is saved so the finally block can restore it.
        RenderTexture previous = RenderTexture.active;
        Texture2D copy = null;
        try
        {
            // Blit draws the source on the GPU, so the copy does not need the source's pixels to
            // be readable on the CPU.
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;

            copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            // ReadPixels reads from RenderTexture.active, which is why rt was made active first.
            copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0, false);
            // makeNoLongerReadable false keeps the copy's pixels readable on the CPU.
            copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            copy.wrapMode = TextureWrapMode.Clamp;
            copy.filterMode = FilterMode.Bilinear;
            return copy;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("HeadJarReferencePicker: could not copy reference image. " + ex.Message);
            // A half-made copy is destroyed so it does not leak when an exception occurs.
            if (copy != null) UnityEngine.Object.Destroy(copy);
            return null;
        }
        finally
        {
            // Runs on success and failure alike, restoring the previous target and returning the
            // temporary texture.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
