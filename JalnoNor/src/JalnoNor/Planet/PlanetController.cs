using System.Diagnostics;
using JalnoNor.AssetForge;
using TriLibCore;
using TriLibCore.General;
using UnityEngine;
using XDPaint.Controllers;
using XDPaint.Utils;
using Debug = UnityEngine.Debug;

namespace JalnoNor.Planet
{
    /// <summary>
    /// The Planet Generator: a wizard like the terrain's (which it borrows). The plane becomes a round world of layered rock, the options panel offers the ground and atmosphere settings, then paint begins. Changing the ground repaints the same world in place; new roll and new look rebuild it.
    /// Its paint targets tell XD Paint about the new geometry on every rebuild.
    /// </summary>
    public class PlanetController : AssetStarterController
    {
        /// <summary>The layer name of the baked ground, so other tools recognise this world as a planet instead of a stray plane.</summary>
        public const string SurfaceLayerName = "Planet Surface";

        public PlanetSettings settings;
        public PlanetAtmosphere atmosphere;
        public PlanetOptionsPanel optionsPanel;
        public ToolsPanel toolsPanel;

        public PlanetGrid grid;
        public Mesh mesh;
        public int craters;
        public int buildMs;
        public int bakeMs;
        public int vertexCount;
        public int seamWelds;
        public int opens;
        public string lastReport = "";

        /// <summary>Height drags recompose the position layers and reposition the live mesh in place (same vertex count, same topology); the paint targets and atmosphere are refreshed once the drag has rested for settleSeconds. New roll and new look stay on the full rebuild path.</summary>
        public bool liveDirty;
        public bool settlePending;
        public float settleAt;
        public float settleSeconds = 0.35f;
        public int liveUpdates;
        public int lastLiveMs;
        public int lastXdPaintRefreshes;

        /// <summary>The editable collider just had its positions replaced in place, so XD Paint's cached collider mesh is refreshed the same way the terrains do it: bake a fresh copy for XD Paint's raycast, and refresh the wireframe when one is present.</summary>
        public ColliderBaker colliderBaker;
        public Mesh colliderCopy;

        /// <summary>
        /// Fixes the layer names, resolution and messages before base.Start runs, so the starter
        /// sees the planet's values rather than its defaults; settings falls back to a component on
        /// the same object.
        /// </summary>
        protected override void Start()
        {
            paintLayerName = "Paint";
            guideLayerName = SurfaceLayerName;
            addGuideLayer = true;
            forcedResolution = 2048;
            askResolution = false;
            readyMessage = "Planet ready - the ground is on the Planet Surface layer; paint on the Paint layer above it.";
            if (settings == null) settings = GetComponent<PlanetSettings>();
            base.Start();
        }

        /// <summary>True once a planet is loaded, which is how the options panel shows itself on a reopened project.</summary>
        public bool IsPlanetLoaded()
        {
            return loaded && mesh != null;
        }

        /// <summary>Builds the planet from the settings that are already there. After the first open it rolls the next seed unless the seed is kept.</summary>
        public void OpenPlanet()
        {
            // Reports and bails without touching opens, so a later successful open still counts as
            // the first and keeps the stored seed.
            if (settings == null) { Report("Planet: not wired (needs PlanetSettings).", error: true); return; }
            // Only the first open reuses the stored seed; every later open steps it by one unless
            // keepSeed is set, so reopening twice from seed 7 yields 7, then 8.
            if (opens > 0 && !settings.keepSeed) settings.seed++;
            opens++;
            // Saved before RunStarter so the seed and look that the build reads are the ones
            // persisted.
            settings.Save();
            // The texture size comes from the settings on every path, so askResolution stays off
            // and the starter never prompts.
            forcedResolution = settings.Texture();
            RunStarter();
        }

        /// <summary>New roll: the next seed with the given look preset (a look switch uses this too).</summary>
        public void NewPlanet(int lookIndex)
        {
            if (settings == null) return;
            // Clamped, so an out-of-range index lands on the first or last preset instead of
            // throwing in PlanetLooks.Get.
            settings.look = PlanetLooks.Clamp(lookIndex);
            settings.seed++;
            opens++;
            settings.Save();
            forcedResolution = settings.Texture();
            RunStarter();
        }

        /// <summary>Modify: rebuild the current settings in place, the settings the option rows just changed among them.</summary>
        public void Rebuild()
        {
            if (settings == null) return;
            opens++;
            settings.Save();
            forcedResolution = settings.Texture();
            RunStarter();
        }

        /// <summary>Next look preset, a new world.</summary>
        public void NextLook()
        {
            if (settings == null) return;
            // Wraps from the last preset back to index 0.
            NewPlanet((settings.look + 1) % PlanetLooks.Count);
        }

        /// <summary>A radius drag is the live heightmap workflow: move the geometry, keep XD Paint attached, and refresh the targets only when the gesture settles.</summary>
        public void LiveHeight()
        {
            // Only sets a flag; the work runs once per frame in Update, however many drag events
            // arrived that frame.
            if (!IsPlanetLoaded()) return;
            liveDirty = true;
        }

        void Update()
        {
            // The flag is cleared before the apply, so a drag event raised during the apply
            // schedules one more pass.
            if (liveDirty)
            {
                liveDirty = false;
                ApplyLiveHeight();
            }
            // Unscaled time, so the settle still fires while the game is paused or time-scaled;
            // every live apply pushes settleAt forward, so the refresh runs once after the last
            // move.
            if (settlePending && Time.unscaledTime >= settleAt)
            {
                settlePending = false;
                RefreshPaintTargets();
                BuildAtmosphere();
            }
        }

        private MeshFilter LiveFilter()
        {
            GameObject model = (appManager != null && appManager.modelImporter != null) ? appManager.modelImporter.currentModel : null;
            return model != null ? model.GetComponentInChildren<MeshFilter>() : null;
        }

        /// <summary>Recomposes the position-dependent layers from the kept fields and writes the new surface into the loaded mesh in place. If the mesh no longer matches the grid the user is asked to rebuild.</summary>
        public void ApplyLiveHeight()
        {
            // Works on grid and settings from the last full build, and silently does nothing
            // before one.
            if (grid == null || settings == null) return;
            MeshFilter filter = LiveFilter();
            if (filter == null || filter.sharedMesh == null) return;
            Stopwatch watch = Stopwatch.StartNew();
            PlanetBuilder.Compose(grid, settings);
            // Writes into the same shared mesh the renderer and collider already hold; the radius
            // gets the same 0.01 floor as BuildSurface so both paths place the surface alike.
            if (!PlanetMeshBuilder.UpdatePositions(filter.sharedMesh, grid, Mathf.Max(0.01f, settings.radius)))
            {
                // Leaves settlePending untouched, so no paint refresh runs against a mesh that was
                // not updated.
                Report("Planet: the loaded mesh does not match the planet - press Rebuild.", error: true);
                return;
            }
            mesh = filter.sharedMesh;
            liveUpdates++;
            lastLiveMs = (int)watch.ElapsedMilliseconds;
            settlePending = true;
            settleAt = Time.unscaledTime + settleSeconds;
        }

        /// <summary>Keeps paint tools, the collider copy, and wireframe overlays tied to the current shared mesh after a position-only change.</summary>
        public void RefreshPaintTargets()
        {
            MeshFilter filter = LiveFilter();
            if (filter == null || filter.sharedMesh == null) return;
            Mesh liveMesh = filter.sharedMesh;
            MeshCollider liveCollider = filter.GetComponent<MeshCollider>();
            if (liveCollider != null)
            {
                if (colliderBaker == null) colliderBaker = FindObjectOfType<ColliderBaker>(true);
                // The collider gets its own copy of the moved mesh; the live mesh itself is not
                // handed to the collider again.
                Mesh newCopy = Instantiate(liveMesh);
                newCopy.name = liveMesh.name + " (Collider)";
                // The previous copy is destroyed only after the new one is in place; with the
                // baker that happens in its callback, and only when the copy has not changed again
                // in between.
                Mesh oldCopy = colliderCopy;
                colliderCopy = newCopy;
                if (colliderBaker != null)
                    colliderBaker.BakeSingleCollider(liveCollider, newCopy, delegate { if (oldCopy != null && oldCopy != colliderCopy) Destroy(oldCopy); });
                else
                {
                    ColliderBaker.ApplyPaintTargetOptions(liveCollider);
                    // Clearing sharedMesh first forces the collider to rebuild even if the
                    // reference were unchanged.
                    liveCollider.sharedMesh = null;
                    liveCollider.sharedMesh = newCopy;
                    if (oldCopy != null) Destroy(oldCopy);
                }
            }
            RaycastController raycast = Singleton<RaycastController>.Instance;
            // Zero when no RaycastController exists; otherwise the count that call returns.
            lastXdPaintRefreshes = raycast != null ? raycast.JalnoNorRefreshVertices(filter.transform, liveMesh) : 0;
            WireframeOverlay overlay = FindObjectOfType<WireframeOverlay>();
            if (overlay != null) overlay.RefreshVertices(liveMesh);
        }

        public override GameObject BuildSurface()
        {
            Stopwatch watch = Stopwatch.StartNew();
            PlanetLook look = PlanetLooks.Get(settings.look);
            // Falls back to 2048 when no forced resolution is set.
            int size = forcedResolution > 0 ? forcedResolution : 2048;
            // The grid is kept on the controller because live height edits and the guide bake both
            // reuse it.
            grid = PlanetBuilder.Build(settings, out craters);
            mesh = PlanetMeshBuilder.Make(grid, Mathf.Max(0.01f, settings.radius), size, "Planet");
            vertexCount = mesh.vertexCount;
            seamWelds = PlanetMeshBuilder.lastSeamWelds;
            buildMs = (int)watch.ElapsedMilliseconds;

            GameObject root = new GameObject("Planet " + look.name);
            GameObject target = new GameObject("Planet");
            target.transform.SetParent(root.transform, false);
            target.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material material = QuadMeshFactory.BuildMaterial();
            material.name = "Planet";
            target.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider starts on the render mesh itself; colliderCopy is reset in
            // OnSurfaceReady, so the first settle afterwards leaves nothing of its own to destroy.
            target.AddComponent<MeshCollider>().sharedMesh = mesh;
            return root;
        }

        public override Texture2D BuildGuideTexture(int size)
        {
            // Returns null before any build, meaning no guide texture.
            if (grid == null || settings == null) return null;
            Texture2D tex = PlanetColorBaker.Bake(grid, settings, size, SurfaceLayerName);
            bakeMs = PlanetColorBaker.lastMs;
            return tex;
        }

        protected override void OnSurfaceReady()
        {
            PlanetLook look = PlanetLooks.Get(settings.look);
            lastReport = "[PlanetController] look=" + look.name + " seed=" + settings.seed + " verts=" + vertexCount + " craters=" + craters + " seamWelds=" + seamWelds + " buildMs=" + buildMs + " bakeMs=" + bakeMs + " tex=" + forcedResolution;
            UnityEngine.Debug.Log(lastReport);
            // Forgets the copy from the previous world without destroying it, so a rebuild never
            // frees a mesh that a new collider might share.
            colliderCopy = null;
            BuildAtmosphere();
            // Opens the options panel directly only when no tools panel is wired.
            if (toolsPanel != null) toolsPanel.SelectPlanet();
            else if (optionsPanel != null) optionsPanel.Open();
        }

        public void BuildAtmosphere()
        {
            if (atmosphere == null || settings == null) return;
            PlanetLook look = settings.Resolved();
            atmosphere.density = look.atmosphere;
            atmosphere.dayColor = look.airDay;
            atmosphere.sunsetColor = look.airSunset;
            GameObject model = (appManager != null && appManager.modelImporter != null) ? appManager.modelImporter.currentModel : null;
            MeshFilter filter = model != null ? model.GetComponentInChildren<MeshFilter>() : null;
            // MaxRelief lets the atmosphere shell clear the highest ground; it reads only the
            // grid's height layer.
            atmosphere.Build(filter != null ? filter.transform : null, Mathf.Max(0.01f, settings.radius), MaxRelief());
        }

        public float MaxRelief()
        {
            if (grid == null) return 0f;
            float max = 0f;
            // Largest positive value of the height layer, or 0 when everything sits at or below
            // the datum.
            for (int f = 0; f < grid.height.Length; f++)
            {
                float[] h = grid.height[f];
                for (int i = 0; i < h.Length; i++) if (h[i] > max) max = h[i];
            }
            return max;
        }
    }
}
