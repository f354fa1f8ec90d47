/*
 * Shows a modal overlay that asks whether an oversized panorama may be opened at a smaller fitted
 * size, and runs the caller's callback only if the user accepts. Initialize must run first to find
 * where the overlay goes. Without it, Show records the offered size, logs a warning and returns
 * without ever calling back. Accept, Dismiss and CancelIfShowing all clear IsShowing and the
 * stored callback and remove the overlay, but only Accept invokes the callback.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.SpherePainter
{
    /// <summary>Decide whether to open a panoramic image that is larger than one JalnoNor layer.
    ///
    /// The photo is never resized silently: the dialog offers the fitted size and only asks.</summary>
    public class PanoramaFitDialog : MonoBehaviour
    {
        /// <summary>
        /// True from Show until the dialog is accepted, dismissed or cancelled.
        /// </summary>
        public bool IsShowing;

        /// <summary>The size the picture was last offered to become.</summary>
        public Vector2Int lastOfferedSize;

        VisualElement appRoot;
        VisualElement overlay;
        System.Action onAccepted;

        public void Initialize(UIDocument doc)
        {
            if (doc == null)
                return;

            var root = doc.rootVisualElement;
            // Uses the element with class "app" if there is one, otherwise the document's root
            // element.
            appRoot = root.Q(null, "app") ?? root;
        }

        /// <summary>Offers the fitted size; calls accepted only if you agree.</summary>
        public void Show(int sourceW, int sourceH, int fitW, int fitH, string costSentence,
                         System.Action accepted)
        {
            // Recorded before the UI check, so the offered size is kept even when no dialog can be
            // shown.
            lastOfferedSize = new Vector2Int(fitW, fitH);

            if (appRoot == null)
            {
                Debug.LogWarning("[PanoramaFitDialog] No UI available; the image was not opened " +
                                 "rather than resized without asking.");
                return;
            }

            onAccepted = accepted;
            IsShowing  = true;
            // BuildOverlay removes any existing overlay first, so a second Show replaces both the
            // earlier dialog and its callback.
            BuildOverlay(sourceW, sourceH, fitW, fitH, costSentence);
        }

        public void CancelIfShowing()
        {
            IsShowing  = false;
            onAccepted = null;
            RemoveOverlay();
        }

        void BuildOverlay(int sourceW, int sourceH, int fitW, int fitH, string costSentence)
        {
            RemoveOverlay();

            overlay = new VisualElement();
            overlay.AddToClassList("modal-overlay");
            // Needed so the overlay can receive the key events registered below.
            overlay.focusable = true;

            // Registered for the trickle-down phase, so the overlay sees keys before its focused
            // child button does. Return or keypad Enter accepts, and Escape or Cmd/Ctrl+Period
            // dismisses. StopPropagation keeps those keys from reaching any other handler.
            overlay.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    Accept();
                    evt.StopPropagation();
                }
                else if (evt.keyCode == KeyCode.Escape ||
                         (evt.keyCode == KeyCode.Period && (evt.commandKey || evt.ctrlKey)))
                {
                    Dismiss();
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            var box = new VisualElement();
            box.AddToClassList("modal-box");
            overlay.Add(box);

            var title = new Label("Panorama Is Larger Than The Canvas");
            title.AddToClassList("modal-title");
            box.Add(title);

            var msg = new Label(
                $"This image is {sourceW} x {sourceH}, which is more than JalnoNor will paint on.\n\n" +
                $"Open it at {fitW} x {fitH} instead? {costSentence}\n\n" +
                $"The image is resized once, on the way in. After that nothing is resampled, and the " +
                $"panorama you export comes back out at {fitW} x {fitH}.");
            msg.AddToClassList("modal-message");
            box.Add(msg);

            var buttons = new VisualElement();
            buttons.AddToClassList("modal-buttons");
            box.Add(buttons);

            var ok = new Button(() => Accept()) { text = $"Open at {fitW} x {fitH}" };
            ok.AddToClassList("modal-btn");
            ok.AddToClassList("modal-btn-default");
            buttons.Add(ok);

            var cancel = new Button(() => Dismiss()) { text = "Cancel" };
            cancel.AddToClassList("modal-btn");
            buttons.Add(cancel);

            appRoot.Add(overlay);
            overlay.BringToFront();
            // Puts keyboard focus inside the overlay, so Return accepts straight away.
            ok.Focus();
        }

        void Accept()
        {
            // The callback is taken into a local and the state is cleared before it runs. That
            // way, if the callback calls Show again, the new callback and overlay are not wiped
            // out.
            var action = onAccepted;
            IsShowing  = false;
            onAccepted = null;
            RemoveOverlay();
            action?.Invoke();
        }

        void Dismiss()
        {
            IsShowing  = false;
            onAccepted = null;
            RemoveOverlay();
        }

        void RemoveOverlay()
        {
            // The null check and reset make removal safe to call repeatedly, and every close path
            // relies on that.
            if (overlay != null)
            {
                overlay.RemoveFromHierarchy();
                overlay = null;
            }
        }
    }
}
