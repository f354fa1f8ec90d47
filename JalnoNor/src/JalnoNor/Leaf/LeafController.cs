/*
 * Drives the leaf starter as an AssetStarterController subclass. A photo is outlined and cropped,
 * and its dots and stem are stored in photo units; the twig follows the photo's stem or points
 * away from the leaf's centroid. Stamp chooses between a fresh load and a restamp that captures
 * the paint layers, then calls RunStarter; BuildSurface and BuildGuideTexture supply the mesh
 * object and the guide image. OnSurfaceReady restores carried layers and, after a new photo, opens
 * the window. Dot and twig edits are bracketed by BeginEdit and CommitEdit to form undo steps.
 * Update runs deferred rebuilds and the rebuild timeout, and shows or hides the window, backdrop
 * and settings button.
 */
using System.Collections.Generic;
using JalnoNor.Fabric;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.Leaf
{
    /// <summary>
    /// The leaf starter: a photo of a leaf is outlined (LeafDetection), the dots can be edited
    /// (LeafOutlineTool) and Stamp builds the two-sided leaf with its twig (LeafMeshBuilder) and
    /// loads it, the photo on both faces of the canvas (LeafAtlas). A new stamp carries the paint
    /// layers over: the atlas places the photo the same way whatever the outline.
    /// </summary>
    public class LeafController : AssetStarterController
    {
        public LeafSettings settings;
        public UIDocument uiDocument;
        public OrbitCamera orbitCamera;
        public LeafBackdrop backdrop;
        public LeafOutlineOverlay overlay;
        public LeafOutlineTool tool;

        public const string PhotoLayerName = "Leaf Photo";

        /// <summary>The photo cropped to the leaf; photo units run 0..aspect across, 0..1 up it.</summary>
        public Texture2D photo;
        /// <summary>
        /// Never empty once a photo is taken; it falls back to Leaf.
        /// </summary>
        public string photoName = "";
        /// <summary>How the last stamp placed the photo; also used to size the twig before a stamp.</summary>
        public LeafFrame frame;
        /// <summary>The dots, in photo units.</summary>
        public StrataShape outline;
        public LeafDetection detection;
        public LeafStampStats lastStats;

        /// <summary>
        /// Where the twig meets the leaf, in photo units. BuildSurface also builds the frame around
        /// this point.
        /// </summary>
        public Vector2 twigBase;
        /// <summary>Unit direction from the twig's base to its tip, in photo units.</summary>
        public Vector2 twigAim = new Vector2(0f, -1f);
        /// <summary>
        /// True when the twig copies the photo's stem curve (stemShape set), false for a straight
        /// twig.
        /// </summary>
        public bool twigFromPhoto;
        /// <summary>Bumped by every twig move, so an unstamped twig shows as dirty.</summary>
        public int twigRevision;

        public string lastStatus = "";
        /// <summary>
        /// True from Stamp until OnSurfaceReady, a null BuildSurface, lastWasError after
        /// RunStarter, or the timeout in Update. A Stamp call while it is true is deferred.
        /// </summary>
        public bool rebuilding;
        public bool rebuildPending;
        /// <summary>
        /// Measured in unscaled time and compared with Time.unscaledTime in Update.
        /// </summary>
        public float rebuildAt;
        /// <summary>
        /// Seconds of real time after which Update stops waiting for a rebuild.
        /// </summary>
        public float rebuildTimeout = 30f;

        public LeafWindow window;
        public VisualElement host;
        public Button settingsButton;

        public MeshFilter leafFilter;

        /// <summary>
        /// The detected stem points in photo units; at least two with a chord longer than zero let
        /// the twig copy the stem.
        /// </summary>
        List<Vector2> photoStem;
        float photoStemWidthPu;
        /// <summary>
        /// The detected leaf base in photo units, where a straight twig starts.
        /// </summary>
        Vector2 photoBase;
        /// <summary>
        /// Replaced by the detected stem colour and passed to LeafAtlas for the guide texture.
        /// </summary>
        Color twigColor = new Color(0.36f, 0.42f, 0.2f, 1f);
        // The photo's stem in a frame where its chord runs from (0,0) to (1,0); null for a straight twig.
        List<Vector2> stemShape;
        /// <summary>
        /// Paint layers captured by a restamp, held here until OnSurfaceReady restores them. Every
        /// path that drops the list calls Release first.
        /// </summary>
        List<FabricLayerCopy> carry;
        /// <summary>
        /// Set by a new photo so that the next ready surface opens the window, turns on editing and
        /// faces the leaf. Cleared once used or when the rebuild times out.
        /// </summary>
        bool openOnReady;
        /// <summary>
        /// Makes the next Stamp a fresh load that asks for a resolution, even when a leaf is
        /// already loaded.
        /// </summary>
        bool freshNext;
        float rebuildStart;
        /// <summary>
        /// The outline and twig revisions of the last successful BuildSurface. The -1 start means
        /// nothing counts as stamped before the first build.
        /// </summary>
        int stampedRevision = -1;
        int stampedTwig = -1;

        /// <summary>
        /// Capture and Restore copy the outline and stem list, so later edits cannot change a
        /// recorded undo step.
        /// </summary>
        class Snapshot
        {
            public StrataShape outline;
            public Vector2 twigBase, twigAim;
            public List<Vector2> stemShape;
            public bool twigFromPhoto;
        }
        /// <summary>
        /// The snapshot taken by BeginEdit; null when no edit is open.
        /// </summary>
        Snapshot editBefore;

        protected override void Start()
        {
            // The layer names and guide flag are set before base.Start, so it runs with them
            // already in place.
            paintLayerName = "Paint";
            guideLayerName = PhotoLayerName;
            addGuideLayer = true;
            if (settings == null) settings = GetComponent<LeafSettings>();
            base.Start();
        }

        public bool IsLeafLoaded()
        {
            // A loaded surface without a found MeshFilter or without a photo does not count as a
            // live leaf.
            return loaded && leafFilter != null && photo != null;
        }

        // ------------------------------------------------------------ photo ---

        /// <summary>Load Leaf Photo...: pick an image and start a new leaf from it.</summary>
        public void OpenLeaf()
        {
            if (settings == null)
            {
                Report("Leaf: not wired (needs LeafSettings).", true);
                return;
            }
            var filters = ImageFileExtensions.Filters("Leaf Photos");
            FilePicker.Open("Choose a Photo of a Leaf", FolderRouter.Start(FolderPurpose.ImportTexture),
                filters, false, delegate (List<string> paths)
            {
                // Only the first returned path is used; an empty list does nothing.
                if (paths.Count > 0) Say(LoadLeafFile(paths[0]));
            });
        }

        public string LoadLeafFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            Texture2D tex = ImageFileLoader.Load(path);
            // On a failed load the loader's last error becomes the status text, and the folder is
            // recorded only on success.
            if (tex == null) return ImageFileLoader.LastError;
            FolderRouter.RecordUse(FolderPurpose.ImportTexture, path);
            return UseLeafPhoto(tex, System.IO.Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>Outlines the leaf in the photo, crops the photo to it and stamps a new leaf.</summary>
        public string UseLeafPhoto(Texture2D tex, string name)
        {
            if (tex == null) return "No photo.";
            if (settings == null) return "Leaf: not wired (needs LeafSettings).";
            LeafDetection found = LeafDetection.Run(tex.GetPixels32(), tex.width, tex.height,
                settings.sensitivity, settings.detail, settings.removeStem);
            if (!found.found)
            {
                // tex is destroyed here on failure and again after cropping below, so past the
                // null checks the caller always gives up the texture.
                Destroy(tex);
                return "Leaf: " + found.report;
            }
            // Copies the detected crop rectangle into a new texture without mipmaps. Clamp makes
            // samples outside 0..1 take the edge pixels instead of wrapping.
            var crop = new Texture2D(found.cropW, found.cropH, TextureFormat.RGBA32, false);
            crop.SetPixels(tex.GetPixels(found.cropX, found.cropY, found.cropW, found.cropH));
            crop.Apply(false, false);
            crop.wrapMode = TextureWrapMode.Clamp;
            Destroy(tex);
            // The old photo is destroyed only after detection succeeded, so a photo with no leaf
            // found leaves the current one in place.
            if (photo != null) Destroy(photo);
            photo = crop;
            photoName = string.IsNullOrEmpty(name) ? "Leaf" : name;
            photo.name = photoName;
            // Paint carried over from an earlier restamp is discarded, because a new photo starts
            // clean.
            FabricLayerSnapshot.Release(carry);
            carry = null;

            // The crop origin and crop height turn pixels into photo units. With cropY 100 and
            // cropH 400, a point at pixel y 300 lands at 0.5.
            TakeDetection(found, new Vector2(found.cropX, found.cropY), found.cropH, true);
            // Any open edit is dropped, so a later CommitEdit cannot record a step that spans two
            // photos.
            editBefore = null;
            openOnReady = true;
            // Makes this Stamp a fresh load even if a leaf is loaded, so paint from the old photo
            // is not carried over.
            freshNext = true;
            Stamp();
            return "Leaf: " + photoName + " (" + photo.width + " x " + photo.height + " px). " + found.report
                + " Drag the dots onto the edge, then Stamp Leaf.";
        }

        /// <summary>Auto Outline Again: finds the edge with the current knobs; Undo brings the old dots back.</summary>
        public void AutoOutline()
        {
            if (photo == null) { Say("Leaf: load a leaf photo first."); return; }
            LeafDetection found = LeafDetection.Run(photo.GetPixels32(), photo.width, photo.height,
                settings.sensitivity, settings.detail, settings.removeStem);
            if (!found.found) { Say("Leaf: " + found.report + " The dots were kept."); return; }
            // BeginEdit comes after a successful detection, so a failed run records no undo step
            // and keeps the dots.
            BeginEdit();
            // The photo is already cropped, so the origin is zero and the scale is its height.
            // Passing false keeps the frame and the twig as they were.
            TakeDetection(found, Vector2.zero, photo.height, false);
            CommitEdit("Leaf auto outline");
            if (window != null) window.Rebuild();
            Say(found.report);
        }

        /// <summary>
        /// Subtracts originPx and divides by pxPerPu to turn the detection's pixel coordinates into
        /// photo units, then stores the outline, stem, stem width, base and stem colour. Only a new
        /// photo also rebuilds the frame around the base and resets the twig from the stem.
        /// </summary>
        void TakeDetection(LeafDetection found, Vector2 originPx, float pxPerPu, bool newPhoto)
        {
            detection = found;
            var dots = new List<Vector2>(found.dots.Count);
            for (int i = 0; i < found.dots.Count; i++) dots.Add((found.dots[i] - originPx) / pxPerPu);
            int hard;
            outline = LeafContour.ToShape(dots, 60f, out hard);
            photoStem = new List<Vector2>();
            for (int i = 0; i < found.stem.Count; i++) photoStem.Add((found.stem[i] - originPx) / pxPerPu);
            photoStemWidthPu = found.stemWidthPx / pxPerPu;
            photoBase = (found.basePx - originPx) / pxPerPu;
            twigColor = found.stemColor;
            if (!newPhoto) return;
            frame = MakeFrame(photoBase);
            SetTwigFromPhoto();
        }

        // ------------------------------------------------------------- twig ---

        /// <summary>From the Photo: the twig where the photo's stem was, with its curve, length and width.</summary>
        public void TwigFromPhoto()
        {
            if (photo == null) return;
            BeginEdit();
            SetTwigFromPhoto();
            CommitEdit("Leaf twig from the photo");
            // Saving keeps the twig length, width and bend that SetTwigFromPhoto may have
            // overwritten.
            settings.Save();
        }

        /// <summary>
        /// Prefers the detected stem: the base goes at its first point, the aim along its chord,
        /// and stemShape holds each point turned into the chord's frame and divided by the chord
        /// length. Without a usable stem it falls back to a straight twig at the leaf base, aimed
        /// away from the outline's centroid.
        /// </summary>
        void SetTwigFromPhoto()
        {
            // With no frame yet, 100 mm per photo unit is assumed.
            float mmPerPu = frame != null ? frame.mmPerPu : 100f;
            if (photoStem != null && photoStem.Count >= 2)
            {
                Vector2 a = photoStem[0], chord = photoStem[photoStem.Count - 1] - a;
                float len = chord.magnitude;
                if (len > 1e-5f)
                {
                    twigBase = a;
                    twigAim = chord / len;
                    Vector2 side = new Vector2(-twigAim.y, twigAim.x);
                    stemShape = new List<Vector2>(photoStem.Count);
                    for (int i = 0; i < photoStem.Count; i++)
                    {
                        // For a stem from (0,0) to (0,-0.2) with a midpoint at (0.02,-0.1), aim is
                        // (0,-1) and side is (1,0). The midpoint maps to (0.5, 0.1), and the end
                        // points map to (0,0) and (1,0).
                        Vector2 d = (photoStem[i] - a) / len;
                        stemShape.Add(new Vector2(Vector2.Dot(d, twigAim), Vector2.Dot(d, side)));
                    }
                    twigFromPhoto = true;
                    // Length and width are converted with the current scale and then passed
                    // through settings.Clamp. The bend is reset because the curve now comes from
                    // stemShape.
                    settings.twigLengthMm = len * mmPerPu;
                    settings.twigWidthMm = photoStemWidthPu * mmPerPu;
                    settings.twigBend = 0f;
                    settings.Clamp();
                    twigRevision++;
                    return;
                }
            }
            twigBase = photoBase;
            // With fewer than three dots, or a base sitting on the centroid, the twig points
            // straight down in photo units.
            Vector2 away = outline != null && outline.Count >= 3 ? photoBase - StrataCurve.Centroid(outline) : Vector2.down;
            twigAim = away.sqrMagnitude > 1e-10f ? away.normalized : Vector2.down;
            stemShape = null;
            twigFromPhoto = false;
            twigRevision++;
        }

        public void MoveTwigBase(Vector2 pu)
        {
            twigBase = pu;
            twigRevision++;
        }

        public void AimTwig(Vector2 towardPu)
        {
            Vector2 d = towardPu - twigBase;
            // A target on the base itself gives no direction, so the aim is kept and no revision
            // is counted.
            if (d.sqrMagnitude < 1e-10f) return;
            twigAim = d.normalized;
            twigRevision++;
        }

        /// <summary>The twig's centre line in photo units, from where it meets the leaf to its tip.</summary>
        public List<Vector2> TwigPreview()
        {
            // Samples 17 points along the twig shape and scales its 0..1 coordinates by the twig
            // length in photo units.
            var path = new List<Vector2>();
            float mmPerPu = frame != null ? frame.mmPerPu : 100f;
            // Millimetres divided by the frame's scale: a 20 mm twig at 80 mm per unit is 0.25
            // units long. The Max keeps the divisor above zero.
            float lenPu = (settings != null ? settings.twigLengthMm : 30f) / Mathf.Max(1e-3f, mmPerPu);
            float bend = settings != null ? settings.twigBend : 0f;
            Vector2 side = new Vector2(-twigAim.y, twigAim.x);
            const int steps = 16;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Vector2 q = ShapeAt(t);
                // The bend adds a sideways offset that grows with t squared and is zero at the
                // base. A bend of 1 moves the tip 0.35 of the length to the side.
                q.y += bend * 0.35f * t * t;
                // Shape x runs along twigAim and shape y along side, which is the aim turned a
                // quarter turn counterclockwise.
                path.Add(twigBase + (twigAim * q.x + side * q.y) * lenPu);
            }
            return path;
        }

        public Vector2 TwigTip()
        {
            // The preview always has 17 points, so taking the last one is safe.
            List<Vector2> p = TwigPreview();
            return p[p.Count - 1];
        }

        /// <summary>
        /// The point at fraction t of the stem polyline's arc length, or (t,0) for a straight twig.
        /// The total length is recomputed on every call.
        /// </summary>
        Vector2 ShapeAt(float t)
        {
            if (stemShape == null || stemShape.Count < 2) return new Vector2(t, 0f);
            float total = 0f;
            for (int i = 1; i < stemShape.Count; i++) total += (stemShape[i] - stemShape[i - 1]).magnitude;
            float want = t * total;
            for (int i = 1; i < stemShape.Count; i++)
            {
                float seg = (stemShape[i] - stemShape[i - 1]).magnitude;
                // With segments of length 1 and 3 and t 0.5, want is 2: it passes the first
                // segment and lands a third of the way along the second. The last segment takes
                // any leftover, and a zero-length segment yields its end point.
                if (want <= seg || i == stemShape.Count - 1)
                    return Vector2.Lerp(stemShape[i - 1], stemShape[i], seg > 1e-6f ? Mathf.Clamp01(want / seg) : 1f);
                want -= seg;
            }
            return stemShape[stemShape.Count - 1];
        }

        /// <summary>
        /// The tip is the sampled outline point farthest from the base, or one unit above the base
        /// without an outline. It is passed to LeafFrame.For with the photo's aspect and the leaf
        /// length.
        /// </summary>
        LeafFrame MakeFrame(Vector2 basePu)
        {
            Vector2 tip = basePu + Vector2.up;
            float far = -1f;
            List<Vector2> pts = outline != null ? StrataCurve.Sample(outline) : null;
            if (pts != null)
                for (int i = 0; i < pts.Count; i++)
                {
                    // Squared distances are enough to find the farthest point, and far starts at
                    // -1 so the first sample always wins.
                    float d = (pts[i] - basePu).sqrMagnitude;
                    if (d > far) { far = d; tip = pts[i]; }
                }
            float aspect = photo != null ? (float)photo.width / Mathf.Max(1, photo.height) : 1f;
            return LeafFrame.For(aspect, basePu, tip, settings != null ? settings.lengthMm : 80f);
        }

        // ------------------------------------------------------------ stamp ---

        /// <summary>True when the dots or the twig moved since the last stamp.</summary>
        public bool OutlineDirty()
        {
            return outline != null && (outline.revision != stampedRevision || twigRevision != stampedTwig);
        }

        public void RequestRebuild(float delay)
        {
            rebuildPending = true;
            // Calling again moves the deadline, so a burst of requests leads to a single stamp
            // after the last one. A negative delay counts as zero.
            rebuildAt = Time.unscaledTime + Mathf.Max(0f, delay);
        }

        /// <summary>Builds the leaf from the dots and the settings and loads it. Returns a status line.</summary>
        public string Stamp()
        {
            // Cleared first so that Update does not repeat a stamp that runs now.
            rebuildPending = false;
            if (photo == null) return "Leaf: load a leaf photo first (Load Leaf Photo... on the Outline page).";
            if (outline == null || outline.Count < 3) return "Leaf: the outline needs at least 3 dots.";
            // A stamp already underway defers this one by 0.3 s of unscaled time and returns an
            // empty status, which Say ignores.
            if (rebuilding) { RequestRebuild(0.3f); return ""; }
            // A restamp needs a live leaf and no freshNext, and freshNext is used up either way.
            bool restamp = IsLeafLoaded() && !freshNext;
            freshNext = false;
            // Any earlier carry is released before a new capture, so at most one captured set is
            // held.
            FabricLayerSnapshot.Release(carry);
            carry = null;
            if (restamp)
            {
                // Captures the current layers and reuses the width of layer 0's render texture as
                // the resolution without asking, or 2048 when there is no such texture.
                carry = FabricLayerSnapshot.Capture(layerManager);
                RenderTexture bg = layerManager != null ? layerManager.GetLayerRenderTexture(0) : null;
                forcedResolution = bg != null ? bg.width : 2048;
                askResolution = false;
            }
            else
            {
                forcedResolution = 0;
                askResolution = true;
            }
            // An ongoing dot drag is ended before the surface is rebuilt.
            if (tool != null && tool.editing) tool.EndDrag();
            rebuilding = true;
            rebuildStart = Time.realtimeSinceStartup;
            lastWasError = false;
            // lastWasError is cleared beforehand and read afterwards, so only an error raised
            // during this RunStarter call clears rebuilding at once.
            RunStarter();
            if (lastWasError) rebuilding = false;
            return restamp ? "Stamping the leaf - your paint comes along." : "Stamping the leaf...";
        }

        public override GameObject BuildSurface()
        {
            if (photo == null || outline == null || outline.Count < 3 || settings == null)
            {
                rebuilding = false;
                return null;
            }
            // The stamped revisions are recorded only when a non-empty mesh comes back, so a
            // failed build leaves the leaf dirty.
            settings.Clamp();
            // The frame is rebuilt around twigBase rather than the detected base, so moving the
            // twig base moves the frame too.
            frame = MakeFrame(twigBase);
            LeafStampStats stats;
            // The twig path is passed only when the twig setting is on.
            Mesh mesh = LeafMeshBuilder.Build(outline, frame, settings, settings.twig ? TwigPreview() : null, twigBase, out stats);
            if (mesh == null || mesh.vertexCount == 0)
            {
                rebuilding = false;
                return null;
            }
            lastStats = stats;
            stampedRevision = outline.revision;
            stampedTwig = twigRevision;

            // Returns a root with one child that holds the mesh, a renderer with a fresh material,
            // and a collider that uses the same mesh.
            var root = new GameObject("Leaf " + photoName);
            var child = new GameObject("Leaf");
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Material material = QuadMeshFactory.BuildMaterial();
            material.name = "Leaf";
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
            child.AddComponent<MeshCollider>().sharedMesh = mesh;
            return root;
        }

        public override Texture2D BuildGuideTexture(int size)
        {
            if (photo == null) return null;
            return LeafAtlas.Build(photo, size, (float)photo.width / Mathf.Max(1, photo.height), twigColor);
        }

        protected override void OnSurfaceReady()
        {
            rebuilding = false;
            GameObject model = appManager != null && appManager.modelImporter != null
                ? appManager.modelImporter.currentModel : null;
            // The first MeshFilter under the current model becomes leafFilter, which IsLeafLoaded
            // and the projection methods rely on.
            leafFilter = model != null ? model.GetComponentInChildren<MeshFilter>() : null;
            if (leafFilter == null)
            {
                Report("Leaf: the leaf did not load.", true);
                return;
            }
            if (carry != null && layerManager != null)
            {
                // Undo recording is off while layers are removed and restored, and the history is
                // cleared afterwards, so the swap leaves no undo steps.
                paintEngine.SetUndoRecordingEnabled(false);
                int paintIdx = layerManager.GetLayerCount() - 1;
                // The new top layer is removed only when it is the plain paint layer above at
                // least one other and there are layers to restore; the carried layers then take
                // its place.
                if (paintIdx >= 1 && layerManager.GetLayerName(paintIdx) == paintLayerName && carry.Count > 0)
                    layerManager.RemoveLayer(paintIdx);
                FabricLayerSnapshot.Restore(layerManager, carry);
                FabricLayerSnapshot.Release(carry);
                carry = null;
                // The topmost layer ends up active.
                layerManager.SetActiveLayer(layerManager.GetLayerCount() - 1);
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
            }
            if (backdrop != null) backdrop.Build();
            readyMessage = "Leaf stamped: " + lastStats + ".";
            lastStatus = readyMessage;
            // Only the first ready surface after a new photo opens the window, turns on dot
            // editing and frames the leaf with the photo.
            if (openOnReady)
            {
                openOnReady = false;
                OpenWindow();
                if (tool != null) tool.SetEditing(true);
                FaceOn(true);
            }
            // A window that is already open is refreshed to show the new stats.
            if (window != null && !window.hidden) window.Rebuild();
        }

        /// <summary>The sentence under the window: what the next stamp will build.</summary>
        public string Describe()
        {
            if (settings == null) return "";
            if (photo == null) return "Load a leaf photo to start.";
            if (outline == null || outline.Count < 3) return "The outline needs at least 3 dots.";
            string s = "Will stamp a " + (settings.thick ? UnitDisplay.Format(settings.thicknessMm) + " thick" : "paper thin")
                + " leaf, " + UnitDisplay.Format(settings.lengthMm) + " long, " + settings.veinsPerSide + " veins a side";
            // Fold appears only from 0.5 degrees either way and droop only from 0.005, so a droop
            // of 0.25 reads drooping 25%.
            if (Mathf.Abs(settings.foldDeg) >= 0.5f) s += ", folded " + Mathf.RoundToInt(settings.foldDeg) + " deg";
            if (settings.droop >= 0.005f) s += ", drooping " + Mathf.RoundToInt(settings.droop * 100f) + "%";
            s += settings.twig ? ", with a " + UnitDisplay.Format(settings.twigLengthMm) + " twig." : ", no twig.";
            if (IsLeafLoaded() && OutlineDirty()) s += " The dots changed since the last stamp.";
            return s;
        }

        // ------------------------------------------------------- projection ---

        public Transform LeafTransform()
        {
            return leafFilter != null ? leafFilter.transform : null;
        }

        /// <summary>A photo point on the leaf's middle plane, in world space.</summary>
        public Vector3 PhotoToWorld(Vector2 pu)
        {
            Transform t = LeafTransform();
            if (t == null || frame == null) return Vector3.zero;
            return t.TransformPoint(frame.ToLocal(pu, 0f));
        }

        /// <summary>Where a screen ray meets the leaf's middle plane, in photo units.</summary>
        public bool ScreenToPhoto(Camera cam, Vector2 screen, out Vector2 pu)
        {
            pu = Vector2.zero;
            Transform t = LeafTransform();
            if (cam == null || t == null || frame == null) return false;
            Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            // The ray is moved into the leaf's local space, where z = 0 is the middle plane.
            // Transforming both origin and origin plus direction carries any scale along.
            Vector3 a = t.InverseTransformPoint(ray.origin);
            Vector3 dir = t.InverseTransformPoint(ray.origin + ray.direction) - a;
            if (Mathf.Abs(dir.z) < 1e-9f) return false;
            // u is the ray parameter where local z reaches 0: with a.z -2 and dir.z 0.5, u is 4.
            // Hits at or behind the origin and rays parallel to the plane return false.
            float u = -a.z / dir.z;
            if (u <= 0f) return false;
            pu = frame.ToPu(a + dir * u);
            return true;
        }

        /// <summary>Face On: look straight at the front of the leaf; with the photo when it is shown.</summary>
        public void FaceOn(bool withPhoto)
        {
            if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>();
            Transform t = LeafTransform();
            if (orbitCamera == null || t == null) return;
            MeshRenderer mr = leafFilter.GetComponent<MeshRenderer>();
            // Without a renderer, the bounds fall back to a 0.1 cube at the leaf's position.
            Bounds b = mr != null ? mr.bounds : new Bounds(t.position, Vector3.one * 0.1f);
            if (withPhoto && settings != null && settings.showPhoto && backdrop != null && backdrop.HasBounds()) b.Encapsulate(backdrop.WorldBounds());
            orbitCamera.FocusOn(b);
            Vector3 n = t.TransformDirection(Vector3.forward).normalized;
            // Yaw and pitch come from the leaf's local forward axis in world space; n = (1,0,0)
            // gives yaw -90 and pitch 0.
            float yaw = Mathf.Atan2(-n.x, -n.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg;
            orbitCamera.AnimateToYawPitch(yaw, pitch, 0.35f);
        }

        // ------------------------------------------------------------- undo ---

        public void BeginEdit()
        {
            editBefore = Capture();
        }

        /// <summary>Records the change since BeginEdit as one undo step.</summary>
        public void CommitEdit(string label)
        {
            Snapshot before = editBefore;
            editBefore = null;
            // Nothing is recorded without a BeginEdit, a paint engine or a journal, and the open
            // snapshot is dropped either way.
            if (before == null || paintEngine == null || paintEngine.undoJournal == null) return;
            Snapshot after = Capture();
            // The undo and redo delegates restore the before and after snapshots. Restore clones
            // them again, so repeated undo and redo never share the stored lists.
            LeafController me = this;
            paintEngine.undoJournal.AddObjectStep(new UndoObjectStep(label,
                delegate { me.Restore(before); },
                delegate { me.Restore(after); }));
        }

        public void CancelEdit()
        {
            editBefore = null;
        }

        Snapshot Capture()
        {
            return new Snapshot
            {
                outline = outline != null ? outline.Clone() : null,
                twigBase = twigBase,
                twigAim = twigAim,
                stemShape = stemShape != null ? new List<Vector2>(stemShape) : null,
                twigFromPhoto = twigFromPhoto,
            };
        }

        void Restore(Snapshot s)
        {
            outline = s.outline != null ? s.outline.Clone() : null;
            twigBase = s.twigBase;
            twigAim = s.twigAim;
            stemShape = s.stemShape != null ? new List<Vector2>(s.stemShape) : null;
            twigFromPhoto = s.twigFromPhoto;
            // Bumps twigRevision so the restored state differs from the last stamp, clears the dot
            // selection and asks the overlay to redraw.
            twigRevision++;
            if (tool != null) tool.selectedDot = -1;
            if (overlay != null) overlay.MarkDirty();
        }

        // ----------------------------------------------------------- window ---

        public void OpenWindow()
        {
            ResolveHost();
            if (host == null)
            {
                Debug.LogWarning("[LeafController] No viewport-overlay host for the window.");
                return;
            }
            if (window == null)
            {
                var go = new GameObject("LeafWindow");
                go.transform.SetParent(transform, false);
                window = go.AddComponent<LeafWindow>();
                // The window is created once and reused; later calls only show it.
                window.Setup(this, host);
            }
            else window.Show();
        }

        public void HideWindow()
        {
            if (window != null) window.HideVisual();
            // Hiding the window also saves the settings.
            if (settings != null) settings.Save();
        }

        public bool WindowOpen()
        {
            return window != null && !window.hidden;
        }

        void ResolveHost()
        {
            if (host != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
            VisualElement root = uiDocument.rootVisualElement;
            // Falls back from the viewport-overlay element to app and then to the root itself; the
            // first host found is kept.
            host = root.Q("viewport-overlay") ?? root.Q("app") ?? root;
        }

        void EnsureSettingsButton()
        {
            if (settingsButton != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
            // The button goes beside the grass settings button when that exists and borrows its
            // class; otherwise it goes into the window host. It starts hidden and Update decides
            // when to show it.
            VisualElement anchor = uiDocument.rootVisualElement.Q("grass-settings-btn");
            VisualElement parent = anchor != null ? anchor.parent : null;
            if (parent == null) { ResolveHost(); parent = host; }
            if (parent == null) return;
            settingsButton = new Button(OpenWindow);
            settingsButton.name = "leaf-settings-btn";
            settingsButton.text = "Leaf Settings...";
            settingsButton.tooltip = "The photo, the outline, the leaf's size and shape, and the twig";
            settingsButton.AddToClassList("grass-settings-btn");
            settingsButton.style.display = DisplayStyle.None;
            parent.Add(settingsButton);
        }

        void Update()
        {
            // The timeout uses realtimeSinceStartup and the deferred deadline uses unscaledTime;
            // neither depends on the time scale.
            if (rebuilding && Time.realtimeSinceStartup - rebuildStart > rebuildTimeout)
            {
                rebuilding = false;
                openOnReady = false;
            }
            if (rebuildPending && !rebuilding && Time.unscaledTime >= rebuildAt)
            {
                rebuildPending = false;
                // A deferred stamp runs only if a leaf is still loaded.
                if (IsLeafLoaded()) Say(Stamp());
            }
            bool live = IsLeafLoaded();
            // When there is no live leaf and none is on its way, editing is switched off and the
            // window hidden.
            if (!live && !rebuilding && !openOnReady)
            {
                if (tool != null && tool.editing) tool.SetEditing(false);
                if (WindowOpen()) window.HideVisual();
            }
            // The photo backdrop shows only while a live leaf is being edited with showPhoto on.
            if (backdrop != null) backdrop.SetShown(live && tool != null && tool.editing && settings != null && settings.showPhoto);

            // The button is created lazily once the UI document is there, and shown only while a
            // leaf is live and the window is closed.
            EnsureSettingsButton();
            if (settingsButton != null)
            {
                DisplayStyle want = live && !WindowOpen() ? DisplayStyle.Flex : DisplayStyle.None;
                // The style is written only when it changes.
                if (settingsButton.style.display != want) settingsButton.style.display = want;
            }
        }

        public void Say(string message)
        {
            // Empty messages, such as a deferred Stamp's result, are ignored and leave lastStatus
            // as it was.
            if (string.IsNullOrEmpty(message)) return;
            lastStatus = message;
            Report(message, false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Releases any paint still waiting to be carried and the cropped photo that this
            // controller created.
            FabricLayerSnapshot.Release(carry);
            if (photo != null) Destroy(photo);
        }
    }
}
