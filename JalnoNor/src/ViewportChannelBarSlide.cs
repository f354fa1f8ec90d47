/*
 * Animates the channel bar's width between a collapsed and a full size, and fades and shrinks the
 * registered PBR columns along with it. SetTarget picks open or closed. Update then moves a shared
 * 0-to-1 progress value toward that goal each frame, and Apply eases it and writes the bar and
 * column styles.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

// Slides the channel bar between its full width and a collapsed width as the
// PBR columns open and close. Holds with no target until the first SetTarget
// call, so until then the bar stays as built.
public class ViewportChannelBarSlide : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time for a full slide; zero or less makes each frame jump straight to
    /// the goal.
    /// </summary>
    public float duration = 0.25f;
    public float fullWidth = 424f;
    public float collapsedWidth = 146f;
    public float columnMargin = 2f;

    public List<VisualElement> pbrColumns = new List<VisualElement>();

    public bool hasTarget;
    public bool targetOpen = true;
    /// <summary>
    /// Raw, uneased position of the slide: 1 is fully open, 0 fully collapsed.
    /// </summary>
    public float progress = 1f;

    public VisualElement bar;

    public void SetBar(VisualElement b)
    {
        bar = b;
    }

    public void AddPbrColumn(VisualElement col)
    {
        if (col == null || pbrColumns.Contains(col))
        {
            return;
        }
        // Clips the column's contents while flexGrow and margins shrink it toward zero.
        col.style.overflow = Overflow.Hidden;
        pbrColumns.Add(col);
    }

    public void SetTarget(bool open)
    {
        if (!hasTarget)
        {
            hasTarget = true;
            targetOpen = open;
            // The first target snaps straight to its end state, with no slide.
            progress = open ? 1f : 0f;
            Apply();
            return;
        }
        if (open == targetOpen)
        {
            return;
        }
        // A reversal mid-slide continues from the current progress rather than restarting.
        targetOpen = open;
    }

    private void Update()
    {
        if (!hasTarget)
        {
            return;
        }
        float goal = targetOpen ? 1f : 0f;
        if (Mathf.Approximately(progress, goal))
        {
            return;
        }
        // With duration 0.25 and a 60 fps frame (dt ≈ 0.0167), each step is about 0.067, so a full
        // slide takes about 15 frames.
        float step = duration <= 0f ? 1f : (Time.unscaledDeltaTime / duration);
        progress = Mathf.MoveTowards(progress, goal, step);
        Apply();
    }

    public float Eased()
    {
        float p = Mathf.Clamp01(progress);
        // Smoothstep ease: p = 0.25 gives 0.0625 × 2.5 = 0.15625, and p = 0.5 gives 0.5.
        return p * p * (3f - 2f * p);
    }

    public void Apply()
    {
        float p = Eased();
        if (bar != null)
        {
            // At eased 0.5 with the defaults: 146 + 0.5 × (424 − 146) = 285 px.
            bar.style.width = Mathf.Lerp(collapsedWidth, fullWidth, p);
        }
        // These end checks use raw progress, so columns are hidden only at exactly 0 and their
        // opacity is cleared only at exactly 1.
        bool atCollapsed = progress <= 0f;
        bool atOpen = progress >= 1f;
        for (int i = 0; i < pbrColumns.Count; i++)
        {
            IStyle s = pbrColumns[i].style;
            s.display = atCollapsed ? DisplayStyle.None : DisplayStyle.Flex;
            s.flexGrow = p;
            s.marginLeft = columnMargin * p;
            s.marginRight = columnMargin * p;
            if (atOpen)
            {
                // Clearing the inline opacity when fully open lets the stylesheet's value apply
                // again.
                s.opacity = StyleKeyword.Null;
            }
            else
            {
                s.opacity = p;
            }
        }
    }
}
