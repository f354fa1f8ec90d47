/*
 * Builds three segmented controls (on/off, aspect ratio, wide/tall) for a viewport framing guide
 * and keeps them and a summary label in step with the guide. Each control's change handler writes
 * to the guide and then forces a resync. Update also polls the guide's visible, aspectIndex and
 * vertical fields every frame, so changes made elsewhere show up too. SyncFromGuide caches the
 * last values it showed and redraws only when one of them differs or a redraw is forced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.Skybox;

// Panel for the viewport framing guide. Three choices: whether it shows,
// which shape, and which way round it stands.
public class ViewportGuideSettingsPanel : MonoBehaviour
{
    public SkyboxViewportGuide viewportGuide;
    public UIThemeController theme;

    private SegmentedControl onOffSeg;
    private SegmentedControl ratioSeg;
    private SegmentedControl orientSeg;
    private Label summary;

    private bool syncedVisible;
    /// <summary>
    /// Starts at -1 so the cache never matches a real index before the first sync.
    /// </summary>
    private int syncedAspect = -1;
    private bool syncedVertical;

    public void Initialize(UIDocument doc, SkyboxViewportGuide guide)
    {
        // The guide is stored before the document check, so Update can still poll it when no UI is
        // built.
        viewportGuide = guide;

        if (doc == null || doc.rootVisualElement == null)
        {
            return;
        }
        if (theme == null)
        {
            // The true argument includes inactive objects in the search.
            theme = FindObjectOfType<UIThemeController>(true);
        }

        VisualElement root = doc.rootVisualElement;

        BuildOnOff(root);
        BuildRatio(root);
        BuildOrientation(root);

        summary = root.Q<Label>("viewport-guide-summary");

        // Forced so that labels and the summary are filled in even when the guide matches the
        // cached defaults.
        SyncFromGuide(true);
    }

    private void BuildOnOff(VisualElement root)
    {
        VisualElement host = root.Q("viewport-guide-onoff-seg");
        if (host == null)
        {
            return;
        }
        onOffSeg = new SegmentedControl(theme);
        onOffSeg.onChange = delegate(string v)
        {
            if (viewportGuide != null)
            {
                viewportGuide.SetVisible(v == "on");
            }
            // Forced so that the summary and orientation labels redraw even if the guide ignored
            // the request.
            SyncFromGuide(true);
        };
        host.Add(onOffSeg.Build(
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "off", label = "Off" },
                new SegmentedControl.Option { value = "on", label = "On" }
            },
            GuideVisible() ? "on" : "off"));
    }

    // Landscape names only; the orientation toggle gives the portrait form.
    private void BuildRatio(VisualElement root)
    {
        VisualElement host = root.Q("viewport-guide-ratio-seg");
        if (host == null)
        {
            return;
        }
        // Each option's value is its index as a string, which the change handler parses back into
        // an aspect index.
        string[] landscape = SkyboxMap.AspectNames;
        var ratioOptions = new List<SegmentedControl.Option>();
        for (int i = 0; i < landscape.Length; i++)
        {
            ratioOptions.Add(new SegmentedControl.Option
            {
                value = i.ToString(),
                label = landscape[i]
            });
        }
        ratioSeg = new SegmentedControl(theme);
        ratioSeg.onChange = delegate(string v)
        {
            int idx;
            // A value that does not parse is ignored and leaves the guide unchanged.
            if (!int.TryParse(v, out idx))
            {
                return;
            }
            if (viewportGuide != null)
            {
                viewportGuide.SetAspectIndex(idx);
            }
            SyncFromGuide(true);
        };
        host.Add(ratioSeg.Build(ratioOptions, CurrentAspect().ToString()));
    }

    private void BuildOrientation(VisualElement root)
    {
        VisualElement host = root.Q("viewport-guide-orient-seg");
        if (host == null)
        {
            return;
        }
        orientSeg = new SegmentedControl(theme);
        orientSeg.onChange = delegate(string v)
        {
            if (viewportGuide != null)
            {
                viewportGuide.SetVertical(v == "v");
            }
            SyncFromGuide(true);
        };
        host.Add(orientSeg.Build(
            new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "h", label = "Wide" },
                new SegmentedControl.Option { value = "v", label = "Tall" }
            },
            CurrentVertical() ? "v" : "h"));
    }

    private void Update()
    {
        if (viewportGuide == null)
        {
            return;
        }

        // Catches changes made to the guide by other code; the comparison is repeated inside
        // SyncFromGuide, which is harmless.
        if (syncedVisible != viewportGuide.visible
            || syncedAspect != viewportGuide.aspectIndex
            || syncedVertical != viewportGuide.vertical)
        {
            SyncFromGuide(false);
        }
    }

    public void SyncFromGuide(bool force)
    {
        bool vis = GuideVisible();
        int aspect = CurrentAspect();
        bool vert = CurrentVertical();

        // Without force, the call returns early when nothing shown has changed.
        if (!force && vis == syncedVisible && aspect == syncedAspect && vert == syncedVertical)
        {
            return;
        }

        syncedVisible = vis;
        syncedAspect = aspect;
        syncedVertical = vert;

        if (onOffSeg != null)
        {
            onOffSeg.SetValue(vis ? "on" : "off");
        }
        if (ratioSeg != null)
        {
            ratioSeg.SetValue(aspect.ToString());
        }
        if (orientSeg != null)
        {
            // Name the result, so the toggle shows what switching it will give.
            orientSeg.SetLabel("h", LandscapeName(aspect));
            // SetValue comes after both labels are set, so the selected segment shows the new
            // text.
            orientSeg.SetLabel("v", PortraitName(aspect));
            orientSeg.SetValue(vert ? "v" : "h");
        }

        if (summary != null)
        {
            summary.text = SummaryText(aspect, vert, vis);
        }
    }

    public string LandscapeName(int aspectIndex)
    {
        string[] names = SkyboxMap.AspectNames;
        // Any index outside the names array, including the 0 used when no guide exists and the
        // names array is empty, gives "?".
        if (aspectIndex < 0 || aspectIndex >= names.Length)
        {
            return "?";
        }
        return names[aspectIndex];
    }

    // The transpose of a landscape ratio: 2:1 becomes 1:2.
    public string PortraitName(int aspectIndex)
    {
        string land = LandscapeName(aspectIndex);
        int colon = land.IndexOf(':');
        // For "16:9" the colon is at 2, so the result is "9" + ":" + "16". A name with no colon,
        // or with a colon at either end (such as "?"), is returned unchanged.
        if (colon <= 0 || colon >= land.Length - 1)
        {
            return land;
        }
        return land.Substring(colon + 1) + ":" + land.Substring(0, colon);
    }

    private string SummaryText(int aspect, bool vert, bool vis)
    {
        // The shape shown always matches the current orientation, whether or not the guide is
        // visible.
        string shape = vert ? PortraitName(aspect) : LandscapeName(aspect);
        if (!vis)
        {
            return "Guide off. Shape: " + shape + ".";
        }
        return "Framing " + shape + (vert ? " (tall)." : " (wide).");
    }

    private bool GuideVisible()
    {
        return viewportGuide != null && viewportGuide.visible;
    }

    private int CurrentAspect()
    {
        // Falls back to index 0 when no guide is assigned.
        return viewportGuide != null ? viewportGuide.aspectIndex : 0;
    }

    private bool CurrentVertical()
    {
        return viewportGuide != null && viewportGuide.vertical;
    }
}
