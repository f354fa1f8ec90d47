/*
 * Converts the current photo mesh into a solid and loads it as the app's model. Once the paint
 * engine signals ready, it adds the source photo as a "Photo" layer and starts the UV rebake flow.
 * The running flag blocks overlapping conversions. pendingSetup marks the next OnPaintReady as
 * belonging to this conversion, and pendingAlbedo holds the photo copy until it is applied.
 * lastSolid and lastMaterial keep the previous outputs so they can be freed on the next run or on
 * destroy.
 */
using System;
using System.Collections;
using UnityEngine;

namespace JalnoNor.PBR
{
    public class PhotoMeshSolidifier : MonoBehaviour
    {
        public PhotoMeshBuilder meshBuilder;
        public AppManager appManager;
        public PaintEngine paintEngine;
        public LayerManager layerManager;
        public StatusBarController statusBar;
        public UVUnwrapController uvUnwrapController;

        /// <summary>
        /// The mesh and material from the previous conversion, freed by FreePrevious.
        /// </summary>
        private Mesh lastSolid;
        private Material lastMaterial;
        private bool pendingSetup;
        private Texture2D pendingAlbedo;

        private bool running;
        private float runningSince;

        /// <summary>
        /// Measured in realtime seconds, which are unaffected by time scale.
        /// </summary>
        private const float RunningStaleSeconds = 20.0f;

        public event Action OnSolidified;

        public bool CanSolidify()
        {
            // If the ready handshake never arrives, the lock is released after the timeout.
            // Clearing pendingSetup makes a late ready event be ignored.
            if (running && Time.realtimeSinceStartup - runningSince > RunningStaleSeconds)
            {
                Debug.LogWarning("[PhotoMeshSolid] The previous conversion never reported back (the paint handshake did not arrive). Releasing Convert To Solid.");
                running = false;
                pendingSetup = false;
            }

            return !running
                && meshBuilder != null
                && meshBuilder.HasMesh()
                && meshBuilder.GetLastMesh() != null
                && appManager != null
                && paintEngine != null;
        }

        public void Solidify()
        {
            // While a conversion is running, this returns silently with no status message.
            if (running) return;

            if (!CanSolidify())
            {
                Report("Generate a photo mesh first.", true);
                return;
            }

            Mesh front = meshBuilder.GetLastMesh();
            int gw = meshBuilder.lastGridWidth;
            int gh = meshBuilder.lastGridHeight;
            float depthScale = meshBuilder.GetEffectiveDepthScale();

            Mesh solid = PhotoMeshSolidGeometry.Build(front, gw, gh, depthScale);
            if (solid == null)
            {
                Report("JalnoNor could not close that mesh into a solid. Generate it again and retry.", true);
                return;
            }

            // The lock is taken only after a solid exists, so a failed build leaves Convert To
            // Solid available.
            running = true;
            runningSince = Time.realtimeSinceStartup;

            Material mat = QuadMeshFactory.BuildMaterial();
            GameObject go = new GameObject("Photo Mesh Solid");
            go.AddComponent<MeshFilter>().sharedMesh = solid;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<MeshCollider>().sharedMesh = solid;

            // This must run after the new mesh and material are created but before they are
            // stored, or it would destroy them. Along with the old material, it destroys that
            // material's main texture.
            FreePrevious();
            lastSolid = solid;
            lastMaterial = mat;

            // Subscribing and setting pendingSetup before LoadRebuiltModel means a ready event
            // raised during the load is still caught.
            EnsureSubscribed();
            pendingSetup = true;

            // Null when there is no source photo or it could not be read. FinishNextFrame reports
            // that case.
            pendingAlbedo = CopyPhoto(meshBuilder.sourcePhoto);

            paintEngine.paintResolutionOverride = meshBuilder.paintResolution;

            appManager.LoadRebuiltModel(go, "");

            Debug.Log("[PhotoMeshSolid] Closed " + gw + "x" + gh + " sheet at depth scale " + depthScale.ToString("F3") + " -> " + solid.vertexCount + " vertices, " + (solid.GetIndexCount(0) / 3) + " triangles.");
        }

        private void EnsureSubscribed()
        {
            if (paintEngine == null) return;
            // Removing before adding keeps a single subscription however many times this runs.
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintReady += HandlePaintReady;
        }

        /// <summary>
        /// Solidify resubscribes through EnsureSubscribed.
        /// </summary>
        private void OnDisable()
        {
            if (paintEngine != null) paintEngine.OnPaintReady -= HandlePaintReady;
        }

        private void HandlePaintReady()
        {
            // Only the first ready event after Solidify proceeds.
            if (!pendingSetup) return;

            pendingSetup = false;
            StartCoroutine(FinishNextFrame());
        }

        private IEnumerator FinishNextFrame()
        {
            // Waits one frame before touching layers.
            yield return null;

            if (layerManager == null)
            {
                Report("Solid built, but the photo could not be applied - no layer system.", true);
            }
            else if (pendingAlbedo != null)
            {
                // Undo is off while the layer is added and the history is cleared afterward, so
                // the photo layer is not an undo step.
                paintEngine.SetUndoRecordingEnabled(false);
                int idx = layerManager.AddLayerWithTexture("Photo", pendingAlbedo, false);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();

                if (idx < 0)
                    Report("Solid built, but the photo layer could not be added - the paint canvas was not ready.", true);
            }
            else
            {
                Report("Solid built, but the photo was gone by the time it was applied.", true);
            }

            // The photo copy is destroyed whichever branch ran.
            DestroyIfSet(pendingAlbedo);
            pendingAlbedo = null;

            // Waits one more frame before releasing the lock and starting the rebake.
            yield return null;

            running = false;

            if (uvUnwrapController != null)
            {
                Report("Solid built. Choose where to save the rebaked model.", false);
                uvUnwrapController.BeginFlow();
            }
            else
            {
                Report("Solid built, but the UV rebake is not available - use Meshes > Rebuild UVs... to finish it.", true);
            }

            if (OnSolidified != null) OnSolidified();
        }

        private Texture2D CopyPhoto(Texture2D src)
        {
            if (src == null) return null;

            try
            {
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false)
                {
                    name = src.name
                };
                copy.wrapMode = TextureWrapMode.Clamp;
                copy.filterMode = FilterMode.Bilinear;
                copy.SetPixels32(src.GetPixels32());
                copy.Apply(false);
                return copy;
            }
            catch (Exception e)
            {
                Report("JalnoNor could not read that photo to paint it on. Details: " + e.Message, true);
                return null;
            }
        }

        /// <summary>
        /// Null-checked destroy, used for textures that may never have been created.
        /// </summary>
        private static void DestroyIfSet(UnityEngine.Object o)
        {
            if (o != null) UnityEngine.Object.Destroy(o);
        }

        /// <summary>
        /// Destroys the previous mesh, then the material's main texture and the material itself.
        /// </summary>
        private void FreePrevious()
        {
            if (lastSolid != null)
            {
                Destroy(lastSolid);
                lastSolid = null;
            }

            if (lastMaterial != null)
            {
                if (lastMaterial.mainTexture != null) Destroy(lastMaterial.mainTexture);
                Destroy(lastMaterial);
                lastMaterial = null;
            }
        }

        /// <summary>
        /// Also frees a photo copy that was never applied.
        /// </summary>
        private void OnDestroy()
        {
            FreePrevious();
            DestroyIfSet(pendingAlbedo);
        }

        private void Report(string message, bool isError)
        {
            if (isError) Debug.LogWarning("[PhotoMeshSolid] " + message);
            else Debug.Log("[PhotoMeshSolid] " + message);

            if (statusBar != null) statusBar.SetStatus(message);
        }
    }
}
