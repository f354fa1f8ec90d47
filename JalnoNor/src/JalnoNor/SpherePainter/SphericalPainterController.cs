using System;
using System.Collections;
using JalnoNor.AssetForge;
using UnityEngine;

namespace JalnoNor.SpherePainter
{
    /// <summary>
    /// Spherical Panorama Painter = equirectangular image -> sphere centred on the camera -> paintable.
    /// 
    /// Opening a panorama peeks its size first, offers a resize through the fit dialog when it is too
    /// large, decodes it, checks its aspect (ordinary 2:1 equirect, or a wider loop panorama) and its
    /// memory footprint, then builds the sphere or loop surface and enters it from the middle.
    /// </summary>
    public class SphericalPainterController : AssetStarterController
    {
        public SphereCanvasBuilder builder;
        public PanoramaFitDialog fitDialog;
        public OrbitCamera orbitCamera;
        public PanoramaFlatView flatView;
        public bool enterInteriorOnLoad = true;       // inspector checkbox: start painting from the middle
        public bool allowInteriorZoom = true;         // inspector checkbox: zoom on the panorama view
        public bool allowInteriorGrabDrag = true;      // inspector checkbox: grab-drag on the panorama view
        public bool allowLoopPanoramas = true;        // inspector checkbox: allow wider loop panoramas
        public bool logCanvasSize = true;

        public bool openedAsLoop;
        public Vector2Int lastSourceSize;             // what the image was at open
        public Vector2Int lastCanvasSize;             // what the paint database actually got

        private Texture2D panorama;
        private bool loadInFlight;

        protected override void Start()
        {
            guideLayerName = "Panorama Guide";
            paintLayerName = "Paint";
            forcedResolution = 0;
            // Zero and no prompt hand the canvas size to the image itself, so the paint canvas can
            // match the panorama's own size.
            askResolution = false;    // nobody wants to choose texels of an equirect layout
            addGuideLayer = true;
            readyMessage = "Panorama ready - drag to look around, Alt (or Cmd) + scroll to zoom a little in and out, and paint straight onto the image.";

            base.Start();

            if (paintEngine != null)
            {
                // Unsubscribed in OnDestroy, so a destroyed controller never receives a clear
                // event.
                paintEngine.OnPaintCleared += HandleSphericalPaintCleared;
            }
        }

        protected override void OnDestroy()
        {
            if (paintEngine != null)
            {
                paintEngine.OnPaintCleared -= HandleSphericalPaintCleared;
            }
            // The panorama texture belongs to this controller and is destroyed with it.
            ReleasePanorama();
            base.OnDestroy();
        }

        // ==== Open ====================================================================================

        /// <summary>File > Spherical Panorama > Open Panorama…</summary>
        public void OpenSphericalPainter()
        {
            if (builder == null || appManager == null || paintEngine == null)
            {
                Report("Panorama: not wired up (needs a SphereCanvasBuilder, an AppManager and a PaintEngine).", true);
                return;
            }

            PanoramaImage.PickPath("Choose a Panorama", OpenPanoramaPath);
        }

        /// <summary>
        /// After confirmation from the fit dialog: decode and downscale to the chosen fit size.
        /// </summary>
        private void OpenResized(string path, int fitW, int fitH)
        {
            OpenDecoded(path, fitW, fitH);
        }

        /// <summary>
        /// Open an equirect panorama from disk. When a header peek shows it needs a fit, the fit dialog
        /// offers a resize first; otherwise it is decoded as it is.
        /// </summary>
        public void OpenPanoramaPath(string path)
        {
            if (path == null) { Report("No panorama was opened.", false); return; }

            // First: a HEADER peek - no full decode - so a too-large panorama can OFFER a resize.
            // Undecodable files fall through to LoadFromPath's full decode below, which raises the
            // precise diagnostic.
            int srcW;
            int srcH;
            int suggestW;
            int suggestH;
            // The fit branch is taken only when the header can be read and a fit size is
            // suggested; otherwise the file goes straight to a full decode.
            if (PanoramaImage.PeekSize(path, out srcW, out srcH) && PanoramaImage.SuggestedFitSize(srcW, srcH, out suggestW, out suggestH))
            {
                // Un-fittable massive inputs are a hard refusal.
                string tooBig;
                // Checked before the dialog, so the user is never offered a resize that could not
                // be decoded.
                if (PanoramaImage.ExceedsDecodableSize(srcW, srcH, out tooBig))
                {
                    Report(tooBig, true);
                    return;
                }

                if (fitDialog == null)
                {
                    // no dialog wired: say exactly what is wrong
                    string why;
                    // The return value is ignored; only the message is used for the report.
                    PanoramaImage.ExceedsCanvasLimits(srcW, srcH, out why);
                    Report(why, true);
                    return;
                }

                // Copy the suggested size into locals so the lambda uses the size that was shown
                // in the dialog.
                int w = suggestW;
                int h = suggestH;
                fitDialog.Show(srcW, srcH, suggestW, suggestH, PanoramaImage.CostSentence(suggestW, suggestH), () => OpenResized(path, w, h));
                // Nothing is opened until the user confirms; cancelling leaves the current
                // panorama as it is.
                return;
            }

            OpenDecoded(path, 0, 0);
        }

        /// <summary>
        /// Decode the file (downscaled when a fit size is given), check its aspect and memory budget, then
        /// take ownership of it and run the starter.
        /// </summary>
        private void OpenDecoded(string path, int fitW, int fitH)
        {
            // Zero for either size means the image is opened at its own size.
            bool resize = fitW > 0 && fitH > 0;
            string openError;
            Texture2D open = PanoramaImage.LoadFromPath(path, resize, out openError);
            if (open == null)
            {
                // An empty error means nothing was picked, which is reported as information, not
                // as an error.
                Report(string.IsNullOrEmpty(openError) ? "No panorama was opened." : openError, !string.IsNullOrEmpty(openError));
                return;
            }

            // A loop aspect is built as a seamless 360-degree wall rather than refused.
            bool isLoop = allowLoopPanoramas && PanoramaImage.IsLoopAspect(open.width, open.height);
            string why;
            if (!isLoop && !PanoramaImage.IsPanoramaAspect(open.width, open.height))
            {
                string message = PanoramaImage.AspectError(open.width, open.height, path);
                // Every early return destroys the decoded texture, because nothing else holds it
                // yet.
                UnityEngine.Object.Destroy(open);
                Report(message, true);
                return;
            }

            if (resize)
            {
                int srcW = open.width, srcH = open.height;
                Texture2D resized = PanoramaImage.Downscale(open, fitW, fitH);
                // The full-size decode is freed as soon as the smaller copy exists, or as soon as
                // the resize fails.
                UnityEngine.Object.Destroy(open);
                if (resized == null)
                {
                    Report("JalnoNor could not resize this panorama to " + fitW + " x " + fitH + ". Nothing was opened.", true);
                    return;
                }
                open = resized;
                Report("Opened at " + fitW + " x " + fitH + " (resized once from " + srcW + " x " + srcH + "; nothing is resampled from here on).", false);
            }

            // Final floor under whatever produced the open.
            if (!PanoramaImage.FitsMemoryBudget(open.width, open.height, out why))
            {
                UnityEngine.Object.Destroy(open);
                Report(why, true);
                return;
            }
            // A passing check can still return a message, which is shown as a note rather than an
            // error.
            if (!string.IsNullOrEmpty(why)) Report(why, false);

            // Release the old image only after the new one has passed every check, so a failed
            // open keeps the current panorama.
            ReleasePanorama();
            panorama = open;
            lastSourceSize = new Vector2Int(open.width, open.height);
            // Cleared here and filled in by OnSurfaceReady from the paint engine.
            lastCanvasSize = Vector2Int.zero;
            openedAsLoop = isLoop;
            readyMessage = isLoop
                ? "Loop panorama ready - it goes all the way round but not over your head. Drag to look around, Alt (or Cmd) + scroll to zoom, and paint straight onto the image."
                : "Panorama ready - drag to look around, Alt (or Cmd) + scroll to zoom a little in and out, and paint straight onto the image.";

            if (flatView != null) flatView.Apply();

            // Armed before RunStarter so the PaintCleared fired during the rebuild does not
            // release the new panorama.
            loadInFlight = true;
            RunStarter();
        }

        // ==== AssetStarterController hooks ============================================================

        /// <summary>The sphere, or the loop for a loop panorama. The panorama is the only input.</summary>
        public override GameObject BuildSurface()
        {
            if (builder == null || panorama == null) return null;
            // The aspect decided at open time chooses the shape.
            return openedAsLoop ? builder.BuildLoop(panorama) : builder.BuildSphere(panorama);
        }

        /// <summary>
        /// No guide data is supplied, and none is needed.
        /// </summary>
        public override Texture2D BuildGuideTexture(int size)
        {
            return null;
        }

        protected override void OnSurfaceReady()
        {
            // The load has finished, so a later PaintCleared is a real clear and releases the
            // panorama.
            loadInFlight = false;

            if (paintEngine != null)
                lastCanvasSize = paintEngine.GetSubmeshResolution(0);

            if (logCanvasSize)
            {
                // A mismatch means the paint canvas did not keep the image's own size.
                bool exact = lastCanvasSize.x == lastSourceSize.x && lastCanvasSize.y == lastSourceSize.y;
                Debug.Log("[SphericalPainterController] Canvas " + lastCanvasSize.x + "x" + lastCanvasSize.y
                          + " from an image of " + lastSourceSize.x + "x" + lastSourceSize.y
                          + " - " + (exact ? "MATCH (native size preserved)" : "MISMATCH (the canvas was resized)")
                          + (openedAsLoop && builder != null
                                ? " - LOOP, radius " + builder.radius + ", height " + builder.lastLoopHeight.ToString("0.00")
                                : " - SPHERE"));
            }

            if (flatView != null)
            {
                flatView.Apply();
                Debug.Log(flatView.lastReport);
            }

            GoInside();

            // and again after this frame's layout
            StartCoroutine(FinishInteriorNextFrame());
        }

        private IEnumerator FinishInteriorNextFrame()
        {
            yield return null;
            // Skipped when the panorama was cleared during the frame in between.
            if (loaded)
            {
                GoInside();
                if (flatView != null) flatView.Apply();
            }
        }

        /// <summary>Recentres the runtime copy on its own bounds and, when enabled, switches the camera into
        /// interior mode. Safe to call again.</summary>
        public void GoInside()
        {
            GameObject surface = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel
                : null;

            if (surface == null) return;

            // The camera is the pivot: move the displayed copy so its centre sits at the origin.
            Vector3 center;
            // Moves the surface by minus its bounds centre, so a second call finds the centre at
            // the origin and moves nothing.
            if (TryGetBoundsCenter(surface, out center))
                surface.transform.position -= center;

            if (!enterInteriorOnLoad || orbitCamera == null) return;

            orbitCamera.interiorZoomEnabled = allowInteriorZoom;
            orbitCamera.interiorGrabDrag = allowInteriorGrabDrag;

            Vector3 camHere;
            if (!TryGetBoundsCenter(surface, out camHere))
                camHere = surface.transform.position;
            orbitCamera.EnterInterior(camHere);
        }

        private bool TryGetBoundsCenter(GameObject root, out Vector3 center)
        {
            center = Vector3.zero;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            // With no renderers there are no bounds to combine, and the caller keeps the object
            // where it is.
            if (renderers == null || renderers.Length == 0) return false;

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

            center = bounds.center;
            return true;
        }

        /// <summary>Whether a panorama is loaded.</summary>
        public bool IsSphericalLoaded()
        {
            return loaded;
        }

        /// <summary>
        /// When the paint is cleared: leave the interior, and unless a load is in flight, release the
        /// panorama and restore the flat view.
        /// </summary>
        private void HandleSphericalPaintCleared()
        {
            if (orbitCamera != null)
            {
                orbitCamera.ExitInterior();
                orbitCamera.interiorZoomEnabled = false;
                orbitCamera.interiorGrabDrag = false;
            }

            // An internal rebuild also fires PaintCleared with loadInFlight already armed; restoring then
            // would undo the very Open being applied.
            if (loadInFlight) return;

            ReleasePanorama();
            if (flatView != null) flatView.Restore();
        }

        /// <summary>
        /// Hook for a Project Load: re-derive the interior treatment from the restored canvas.
        /// </summary>
        public bool RestoreFromProject()
        {
            GameObject surface = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel
                : null;
            if (surface == null) return false;

            // A loaded project needs at least one submesh, since the canvas size is read from
            // submesh 0.
            if (paintEngine == null || paintEngine.GetSubmeshCount() < 1) return false;

            loaded = true;
            lastCanvasSize = paintEngine.GetSubmeshResolution(0);
            // The shape is worked out from the saved canvas aspect, because the source image is
            // not reloaded here.
            openedAsLoop = PanoramaImage.IsLoopAspect(lastCanvasSize.x, lastCanvasSize.y);
            // The source size is unknown after a project load, so the canvas size is used for it.
            lastSourceSize = lastCanvasSize;

            if (flatView != null) flatView.Apply();

            // A restored surface may come back with URP/Lit materials, so they are switched to
            // unlit as a fresh open would have.
            MakeSurfaceUnlit(surface);

            // The same recentre + camera enter that a fresh Open performs.
            GoInside();
            StartCoroutine(FinishInteriorNextFrame());

            if (logCanvasSize)
                Debug.Log("[SphericalPainterController] Restored from project at " + lastCanvasSize.x + "x" + lastCanvasSize.y
                          + (openedAsLoop
                                ? " (wider than 2.4:1 - a LOOP panorama)"
                                : lastCanvasSize.x == 2 * lastCanvasSize.y
                                    ? " (2:1, as an equirect should be)"
                                    : " - NOT 2:1, so the saved canvas size did not survive"));
            return true;
        }

        /// <summary>
        /// Switch every URP/Lit material on the model to URP/Unlit, keeping its textures: the panorama's
        /// pixels are a final image and must not be re-lit.
        /// </summary>
        public int MakeSurfaceUnlit(GameObject model)
        {
            // Obeys the builder's unlit setting, so a lit canvas stays lit after a project load.
            if (model == null || builder == null || !builder.useUnlitMaterial) return 0;

            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (unlit == null || lit == null) return 0;

            int changed = 0;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in renderers)
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    // Only URP/Lit materials are changed; any other shader is left as it is.
                    if (m == null || m.shader != lit) continue;

                    m.shader = unlit;
                    // _BaseColor goes to white so the texture is shown without a tint.
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                    if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);                  // opaque
                    if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 2f);
                    m.SetShaderPassEnabled("ShadowCaster", false);
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>Close ownership of the source image.</summary>
        public void ReleasePanorama()
        {
            if (panorama != null)
            {
                UnityEngine.Object.Destroy(panorama);
                panorama = null;
            }
        }
    }
}
