/*
 * Drives the realtime renderer's window. The renderer pushes its output through SetTexture and its
 * step counts through UpdateProgress. WireButtons routes Refresh and Close back to the renderer
 * and Maximize to ToggleMaximize. ToggleMaximize saves the window's anchors and offsets before
 * stretching it over its parent, and the resize grips read its isMaximized flag to leave a
 * maximised window alone. ResizeDirection names the eight grips those handles can be.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalsaVo
{
    /// <summary>
    /// The realtime view window built by JalsaVoRealtime.SetupCanvasUI: shows the render,
    /// the progress of the progressive render, and wires the header buttons (Refresh, Maximize,
    /// Close) to the renderer.
    /// </summary>
    public class JalsaVoViewUI : MonoBehaviour
    {
        public enum ResizeDirection { Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

        public JalsaVoRealtime realtimeRenderer;
        public RectTransform windowRect;
        public RectTransform headerRect;
        public Text titleText;
        public Button refreshButton;
        public Button maximizeButton;
        public Button closeButton;
        public Slider progressBar;
        public Image progressFillImage;
        public RawImage viewRawImage;
        public Text statusText;

        /// <summary>
        /// Only ToggleMaximize flips this; the resize handles check it and refuse to resize while
        /// it is set.
        /// </summary>
        public bool isMaximized;

        /// <summary>
        /// The buttons that already have listeners. Comparing against them stops repeated
        /// WireButtons calls from adding the same callback twice, while a newly assigned button
        /// still gets wired.
        /// </summary>
        Button wiredRefresh, wiredMaximize, wiredClose;
        /// <summary>
        /// The window layout from before maximising, which is restored when the window is toggled
        /// back.
        /// </summary>
        Vector2 savedAnchorMin, savedAnchorMax, savedOffsetMin, savedOffsetMax;

        /// <summary>
        /// Fill colour while steps accumulate or denoising runs. DoneColor replaces it once the
        /// step target is reached and denoising is over.
        /// </summary>
        static readonly Color RenderingColor = new Color(0.20f, 0.60f, 1.00f, 0.95f);
        static readonly Color DoneColor = new Color(0.30f, 0.80f, 0.40f, 0.95f);

        public void SetTexture(RenderTexture texture)
        {
            // Skips the assignment when the image already shows this texture; with no image
            // assigned, nothing happens.
            if (viewRawImage != null && viewRawImage.texture != texture) viewRawImage.texture = texture;
        }

        /// <summary>Attaches the header buttons' callbacks once per button.</summary>
        public void WireButtons()
        {
            if (refreshButton != null && refreshButton != wiredRefresh)
            {
                wiredRefresh = refreshButton;
                refreshButton.onClick.AddListener(() => { if (realtimeRenderer != null) realtimeRenderer.ForceRefresh(); });
            }
            if (maximizeButton != null && maximizeButton != wiredMaximize)
            {
                wiredMaximize = maximizeButton;
                maximizeButton.onClick.AddListener(ToggleMaximize);
            }
            if (closeButton != null && closeButton != wiredClose)
            {
                wiredClose = closeButton;
                closeButton.onClick.AddListener(() => { if (realtimeRenderer != null) realtimeRenderer.SetRealtimeActive(false); });
            }
        }

        /// <summary>Fills the window's parent, or puts it back where it was.</summary>
        public void ToggleMaximize()
        {
            if (windowRect == null) return;
            if (!isMaximized)
            {
                savedAnchorMin = windowRect.anchorMin;
                savedAnchorMax = windowRect.anchorMax;
                savedOffsetMin = windowRect.offsetMin;
                savedOffsetMax = windowRect.offsetMax;
                windowRect.anchorMin = Vector2.zero;
                windowRect.anchorMax = Vector2.one;
                windowRect.offsetMin = Vector2.zero;
                windowRect.offsetMax = Vector2.zero;
            }
            else
            {
                windowRect.anchorMin = savedAnchorMin;
                windowRect.anchorMax = savedAnchorMax;
                windowRect.offsetMin = savedOffsetMin;
                windowRect.offsetMax = savedOffsetMax;
            }
            isMaximized = !isMaximized;
        }

        /// <summary>Shows how far the progressive render has come and what it is doing.</summary>
        public void UpdateProgress(int currentSteps, int finalSteps, float previewBalance, bool active, bool denoising, bool denoised)
        {
            // With finalSteps 0 the fraction is 0 and the render never counts as done, which also
            // avoids dividing by zero. Example: 32 of 128 steps gives 0.25, and 200 of 128 clamps
            // to 1.
            float fraction = finalSteps > 0 ? Mathf.Clamp01((float)currentSteps / finalSteps) : 0f;
            bool done = finalSteps > 0 && currentSteps >= finalSteps;
            if (progressBar != null) progressBar.value = fraction;
            if (progressFillImage != null) progressFillImage.color = done && !denoising ? DoneColor : RenderingColor;
            if (statusText == null) return;
            string status;
            // Checked in priority order: paused beats denoising, and denoising beats the finished
            // states. While rendering, previewBalance 0.5 reads as "preview 50%".
            if (!active) status = "Paused";
            else if (denoising) status = "Denoising...";
            else if (denoised) status = "Done (denoised)";
            else if (done) status = "Done";
            else status = "Rendering " + currentSteps + " / " + finalSteps + " (preview " + Mathf.RoundToInt(previewBalance * 100f) + "%)";
            statusText.text = status;
        }
    }
}
