// The project's viewport display of the reference mesh: shows or hides the reference's renderers, and keeps them out of captures.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The reference stays visible in the viewport for alignment. <see cref="SetCaptureHidden"/>
/// switches its renderers off for a screenshot and back to what they were afterwards.
/// </summary>
public class ReferenceMeshRenderer : MonoBehaviour
{
    public ReferenceMeshLoader loader;
    public bool visible = true;

    bool captureHidden;
    readonly List<Renderer> hiddenForCapture = new List<Renderer>();

    void Awake()
    {
        if (loader == null) loader = FindObjectOfType<ReferenceMeshLoader>(true);
    }

    public void SetVisible(bool show)
    {
        visible = show;
        if (!captureHidden) Apply(show);
    }

    public void SetCaptureHidden(bool hidden)
    {
        if (hidden == captureHidden) return;
        captureHidden = hidden;
        if (hidden)
        {
            hiddenForCapture.Clear();
            foreach (Renderer r in Renderers())
            {
                if (!r.enabled) continue;
                r.enabled = false;
                hiddenForCapture.Add(r);
            }
        }
        else
        {
            foreach (Renderer r in hiddenForCapture)
                if (r != null) r.enabled = true;
            hiddenForCapture.Clear();
        }
    }

    void Apply(bool show)
    {
        foreach (Renderer r in Renderers()) r.enabled = show;
    }

    Renderer[] Renderers()
    {
        if (loader == null || loader.reference == null) return new Renderer[0];
        return loader.reference.GetComponentsInChildren<Renderer>(true);
    }
}
