/*
 * Collects the fixed sizes, names, user messages and preference keys for the sphere panorama
 * canvas and its loop variant.
 */
using UnityEngine;
using XDPaint;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// The numbers and messages behind the sphere panorama canvas.
    /// </summary>
    public static class SphereCanvasMap
    {
        public const float Radius = 5f;
        public const string CanvasName = "Panorama";
        /// <summary>
        /// The default mesh has twice as many slices as stacks, 192 against 96.
        /// </summary>
        public const int DefaultStacks = 96;
        public const int DefaultSlices = 192;
        /// <summary>
        /// Each default lies inside its Min/Max pair: 96 within 8-512, and 192 within 16-1024.
        /// </summary>
        public const int MinStacks = 8, MaxStacks = 512;
        public const int MinSlices = 16, MaxSlices = 1024;
        public const string PaintLayerName = "Paint";
        public const string GuideLayerName = "Panorama Guide";
        public const string ReadyMessage =
            "Panorama ready - drag to look around, Alt (or Cmd) + scroll to zoom a little in and out, and paint straight onto the image.";

        /// <summary>Shown once a loop panorama is ready.</summary>
        public const string LoopReadyMessage =
            "Loop panorama ready - it goes all the way round but not over your head. Drag to look around, Alt (or Cmd) + scroll to zoom, and paint straight onto the image.";
        /// <summary>
        /// The loop variant's canvas name, kept apart from CanvasName.
        /// </summary>
        public const string LoopCanvasName = "Panorama Loop";
        public const string CanceledMessage = "No panorama was opened.";
        /// <summary>
        /// The preference keys are separate strings, one per setting: stacks, slices and resize on
        /// export.
        /// </summary>
        public const string PrefKeyStacks = "smp.sphere.stacks";
        public const string PrefKeySlices = "smp.sphere.slices";
        public const string PrefKeyResizeOnExport = "smp.sphere.resizeexport";
    }
}
