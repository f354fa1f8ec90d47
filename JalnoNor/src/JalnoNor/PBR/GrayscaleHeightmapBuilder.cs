/*
 * Turns a loaded picture, or a black blank canvas, into a displaced mesh sheet through
 * PhotoMeshBuilder, and keeps the mesh's named paint layers in step with it. Pixels are filtered
 * by GrayscaleMapFilter into mapTexture, optionally blended with layers painted above the
 * Heightmap layer, converted to a PhotoImageGray height, post-processed, and handed to meshBuilder
 * through override fields that are set only around each build or in-place update. After a build,
 * the OnBuilt handler creates and shows the layers and snapshots the Heightmap layer. Later
 * refreshes compare the layer against that snapshot to pick up painted edits. Load or create an
 * image before Build; the snapshot must exist before edits can be captured.
 */
using System;
using System.IO;
using UnityEngine;
using JalnoNor.PBR.Photo;
using XDPaint;

namespace JalnoNor.PBR
{
    // One screen: open any image (or start a blank canvas), move the Max Offset
    // slider, Build, and the image stands up as a 3D sheet that can be painted
    // like any other model.
    //  * The mesh's layer stack gets an Original layer (the loaded image), a
    //    Heightmap layer (the filtered map the height is read from) and an
    //    Overlay layer (the colour the mesh shows).
    //  * The Map filter is Blur, Voxelize or Hexagon; the slider radius drives
    //    whichever is selected.
    //  * Hide black cuts the mesh away where the image is black or transparent.
    //  * The height can be sent to and read back from the PBR Height channel.
    public class GrayscaleHeightmapBuilder : MonoBehaviour
    {
        /// <summary>
        /// Required by CanBuild and by every layer operation; its override fields are set only
        /// around Build and the in-place update calls.
        /// </summary>
        public PhotoMeshBuilder meshBuilder;
        public StatusBarController statusBar;

        // The original picture the height is read from.
        public Texture2D heightImage;
        // The colour copy of heightImage used as the Original layer's texture.
        public Texture2D colorImage;
        // The filtered grayscale map: the Heightmap layer's texture.
        public Texture2D mapTexture;
        /// <summary>
        /// Resolved lazily by Composite(), which falls back to this object's own component or adds
        /// one.
        /// </summary>
        public LightMeshLayerComposite layerComposite;
        // Set while a refresh reads the painted layers on top of the Heightmap layer.
        private bool composeLayersNow;
        // The Heightmap layer was already rewritten during the current pass.
        private bool heightLayerWrittenThisPass;
        /// <summary>
        /// Set by LoadImage and cleared by NewBlankCanvas; nothing in this class reads it back.
        /// </summary>
        public string sourcePath = "";
        // True: the height comes from every layer painted above the Heightmap layer.
        public bool heightFromAllLayers = true;
        // True: PBR height painting is added onto the mesh height.
        public bool addPbrHeight = true;
        // How hard PBR height painting pushes the mesh.
        public float pbrHeightAmount = 1f;
        /// <summary>
        /// When true, HeightmapToPbr gamma-encodes the height it writes and PbrToHeightmap decodes
        /// what it reads, so a round trip returns the linear values.
        /// </summary>
        public bool pbrHeightGammaEncoded = true;
        /// <summary>
        /// Fraction of PlateSize the brightest height rises to; with the default plate of 2, 0.2
        /// gives the 0.40 units NoteBuilt reports. Changed at run time through SetMaxOffset.
        /// </summary>
        public float maxOffset = 0.2f;
        /// <summary>
        /// Upper clamp used by SetMaxOffset; a limit at or below zero still allows 0.001.
        /// </summary>
        public float maxOffsetLimit = 1f;
        public float blurRadiusLimit = 64f;
        /// <summary>
        /// Stretches the source's min..max range to 0..1; NewBlankCanvas switches it off and
        /// LoadImage leaves it as it is.
        /// </summary>
        public bool normalize = true;
        /// <summary>
        /// Flips each height value to 1 - value after any normalizing.
        /// </summary>
        public bool invert;

        /// <summary>
        /// Inset handed to GrayscaleHeightPost.AverageEdges, applied only when averageEdges is set.
        /// </summary>
        public int averageEdgesInset = 5;
        // A pixel whose alpha is under half opacity or whose brightest RGB
        // channel is at or below this is treated as black.
        public float blackCutoff = 0.005882353f;
        /// <summary>
        /// Tolerance handed to GrayscaleKeepByHeight.Apply on every height computation that has a
        /// keep mask.
        /// </summary>
        public float blackHeightTolerance = 0.005882353f;
        public int blankCanvasSize = 1024;

        /// <summary>
        /// Copied into meshBuilder.overrideFlattenBorder on Build, Refresh and
        /// RebuildHeightFromLayers.
        /// </summary>
        public bool flattenBorder;

        public bool averageEdges;

        /// <summary>
        /// Zero or less leaves the height smooth; larger counts are clamped to 1..20 before
        /// StairStep, so 50 behaves as 20.
        /// </summary>
        public int stairSteps;

        // Hide black: the mesh is not built under the image's black regions.
        // Build-time only.
        public bool hideBlack;
        /// <summary>
        /// Keep-mask pixels that GrayscaleKeepByHeight.Apply reported changing in the last height
        /// pass; 0 when the pass had no keep mask, as on the PBR source path.
        /// </summary>
        public int lastKeepTurnedByHeight;

        /// <summary>
        /// Written by GrayscaleKeepByHeight.Apply through its out parameter.
        /// </summary>
        public float lastBlackHeight;

        // The per-pixel keep mask (0 = cut) over the current source raster.
        public PhotoImageGray lastKeep;
        // Drawing mode: the Heightmap layer is shown and made active.
        public bool drawMode;

        // The Overlay layer carried across a rebuild, applied in HandleMeshBuilt.
        private Texture2D pendingOverlay;

        // What the mesh's own colour texture shows: the picture, the height
        // map, or the height map through a gradient.
        public const int TextureOriginal = 0;
        public const int TextureMap = 1;
        public const int TextureGradient = 2;

        /// <summary>
        /// Only SetTextureMode normalises it; any value other than TextureMap or TextureGradient
        /// becomes TextureOriginal there.
        /// </summary>
        public int textureMode;
        /// <summary>
        /// Reverses the gradient lookup: a height of 0.2 picks the ramp entry for 0.8.
        /// </summary>
        public bool gradientReverse;

        /// <summary>
        /// Upper bound on the grid's longest side in EffectiveGridLongest and LowPolyGridLongest.
        /// </summary>
        public const int MaxGrid = 2048;

        // Tessellation value that picks the grid from the triangle budget.
        public const int TessLowPoly = -1;

        /// <summary>
        /// Positive values are the grid's longest side, clamped to 2..MaxGrid. TessLowPoly picks
        /// the side from the triangle budget. Zero or any other negative uses the picture's own
        /// longest side.
        /// </summary>
        public int tessellation = 512;

        /// <summary>
        /// Triangle ceiling for TessLowPoly; values under 2 are treated as 2.
        /// </summary>
        public int lowPolyTriangleBudget = 65000;

        // Height read back from the PBR Height channel; when set it is the source.
        public PhotoImageGray pbrHeightSource;

        // The Heightmap layer's pixels as read back after painting, resampled
        // to the source size.
        public Color[] layerMapPixels;

        /// <summary>
        /// Width that layerMapPixels is resampled to: the picture's width, or the layer's width
        /// when there is no picture.
        /// </summary>
        public int layerMapWidth;

        public int layerMapHeight;

        /// <summary>
        /// Blur radius the captured layer pixels already carry, taken from the snapshot at capture
        /// time; FilterLayerBase applies only what is missing beyond it.
        /// </summary>
        public float layerBaseBlur;

        /// <summary>
        /// Filter type the captured layer pixels already carry; a different current mapType makes
        /// FilterLayerBase filter at the full radius.
        /// </summary>
        public int layerBaseType;

        // The Heightmap layer texture as last written - the change detector.
        public Color32[] layerWrittenPixels;

        /// <summary>
        /// Size of the snapshot; a captured layer of another size counts every pixel as changed.
        /// </summary>
        public int layerWrittenWidth;

        public int layerWrittenHeight;

        /// <summary>
        /// blurRadius and mapType at snapshot time, compared in ComposeLayers to tell whether the
        /// layer already shows the current map.
        /// </summary>
        public float layerWrittenBlur;

        public int layerWrittenType;

        /// <summary>
        /// Pixels found changed by the last CaptureLayerEdits; when the layer size changed it is
        /// the layer's full pixel count.
        /// </summary>
        public int lastLayerEditPixels;

        /// <summary>
        /// Raw min and max of the last source, computed here on the PBR path and returned by
        /// FromPixels otherwise.
        /// </summary>
        public float lastSourceMin, lastSourceMax;

        /// <summary>
        /// Per-channel byte difference ignored when looking for paint: with 2, a channel going from
        /// 100 to 102 is unchanged and 100 to 103 is changed.
        /// </summary>
        public int layerEditTolerance = 2;

        public string originalLayerName = "Original";

        public string heightLayerName = "Heightmap";

        public string colorLayerName = "Overlay";

        /// <summary>
        /// A layer by this name is renamed to originalLayerName after a build and given colorImage
        /// as its texture.
        /// </summary>
        public string photoLayerName = "Photo";

        /// <summary>
        /// Copied from meshBuilder in NoteBuilt after each build or refresh.
        /// </summary>
        public int lastGridWidth, lastGridHeight;

        /// <summary>
        /// Result of the last ComputeHeight, reused by the gradient texture and HeightmapToPbr
        /// instead of recomputing.
        /// </summary>
        public PhotoImageGray lastHeight;

        /// <summary>
        /// Stored only; the gradient is built from gradientStops.
        /// </summary>
        public string gradientName = "";

        /// <summary>
        /// Parsed by GradientRamp.TryParse; empty or unparsable text falls back to a black-to-white
        /// ramp.
        /// </summary>
        public string gradientStops = "";

        /// <summary>
        /// Owned here: recreated on size change and destroyed by FreeImages.
        /// </summary>
        private Texture2D gradientTexture;

        /// <summary>
        /// Raised only at the end of a successful Build, including builds made by
        /// RebuildKeepingOverlay, and not by in-place refreshes.
        /// </summary>
        public event Action OnBuilt;

        /// <summary>
        /// A held PBR height alone is not enough: a picture must be loaded as well.
        /// </summary>
        public bool CanBuild()
        {
            return heightImage != null && meshBuilder != null;
        }

        // True when the mesh currently on the table is a heightmap sheet this
        // builder made (an override build, not a terrain).
        public bool HasHeightmapMesh()
        {
            return
                meshBuilder != null
                && meshBuilder.HasMesh()
                && meshBuilder.lastBuildWasOverride
                && !meshBuilder.lastBuildWasTerrain;
        }

        // The grid the Tessellation field describes, longest side: the setting
        // itself, or - on Low Poly - the grid that lands on the triangle budget.
        public int EffectiveGridLongest()
        {
            // Example: tessellation 0 with a 3000 x 1000 picture clamps to 2048; tessellation 1
            // clamps up to 2.
            if (tessellation == TessLowPoly)
            {
                return LowPolyGridLongest();
            }
            if (tessellation > 0)
            {
                return Mathf.Clamp(tessellation, 2, MaxGrid);
            }
            if (heightImage == null)
            {
                return 2;
            }
            return Mathf.Clamp(Mathf.Max(heightImage.width, heightImage.height), 2, MaxGrid);
        }

        // The longest-side grid whose triangle count stays within the budget
        // at the source's shape.
        public int LowPolyGridLongest()
        {
            // No source size means the smallest grid, 2.
            if (!HeightSourceSize(out int w, out int h))
            {
                return 2;
            }
            int wide = Mathf.Max(w, h);
            float aspect = (float)Mathf.Min(w, h) / wide;
            int budget = Mathf.Max(2, lowPolyTriangleBudget);
            int ceiling = Mathf.Clamp(wide, 2, MaxGrid);
            // First guess from the area formula longest * (longest * aspect) * 2 / 2 ≈ budget,
            // plus 2 so the loop below only has to step down. Example: 2000 x 1000 with 65000
            // gives aspect 0.5, sqrt(32500 / 0.5) ≈ 254.95, ceil 255, then 257.
            int longest = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Sqrt((budget * 0.5f) / Mathf.Max(aspect, 0.0001f))) + 2,
                2,
                ceiling);
            // Steps down until the exact count fits. For 257 the short side is 128 and (256 * 127
            // * 2) = 65024 is too many; 256 gives 255 * 127 * 2 = 64770, so 256 is returned.
            while (longest > 2 && GridTriangles(longest, aspect) > budget)
            {
                longest--;
            }
            return longest;
        }

        // Triangle count of a longest-side grid at this shape.
        public static long GridTriangles(int longest, float aspect)
        {
            // Short side rounded from the aspect and kept at least 2; a grid of n x m vertices has
            // (n - 1) * (m - 1) quads of two triangles each, counted in long. Example: 256 at
            // aspect 0.5 gives 128 and 64770 triangles.
            int other = Mathf.Max(2, Mathf.RoundToInt(longest * aspect));
            return (long)(longest - 1) * (other - 1) * 2L;
        }

        // Width and height of the source the mesh follows - the held PBR height
        // when there is one, else the picture itself.
        public bool HeightSourceSize(out int w, out int h)
        {
            // The PBR height takes priority because ComputeHeight builds from it whenever it is
            // set.
            if (pbrHeightSource != null)
            {
                w = pbrHeightSource.w;
                h = pbrHeightSource.h;
            }
            else if (heightImage != null)
            {
                w = heightImage.width;
                h = heightImage.height;
            }
            else
            {
                w = 0;
                h = 0;
            }
            return w > 0 && h > 0;
        }

        // Vertices the current settings would build.
        public int PredictedVertexCount()
        {
            if (heightImage == null)
            {
                return 0;
            }
            // Aspect is taken from the picture even when a PBR height is held. Example: a 1024 x
            // 512 picture at tessellation 512 predicts 512 * 256 = 131072 vertices.
            int longest = EffectiveGridLongest();
            float aspect = heightImage.width >= heightImage.height
                ? (float)heightImage.height / heightImage.width
                : (float)heightImage.width / heightImage.height;
            return longest * Mathf.Max(2, Mathf.RoundToInt(longest * aspect));
        }

        // Plate size the height offset is a fraction of.
        public float PlateSize()
        {
            // Falls back to 2 when there is no app manager or its target height is not positive.
            if (meshBuilder != null && meshBuilder.appManager != null && meshBuilder.appManager.targetModelHeight > 0f)
            {
                return meshBuilder.appManager.targetModelHeight;
            }
            return 2f;
        }

        // ComputeHeight with the painted layers folded in.
        public PhotoImageGray ComputeHeightInPlace()
        {
            // Both flags are set only for this call and composeLayersNow is reset in finally, so a
            // plain ComputeHeight (from texture-mode, gradient or layer-setup code) never reads
            // the paint layers or the PBR channel. The written flag is reset so ComposeLayers
            // writes the Heightmap layer at most once per pass.
            composeLayersNow = true;
            heightLayerWrittenThisPass = false;
            try
            {
                return ComputeHeight();
            }
            finally
            {
                composeLayersNow = false;
            }
        }

        /// <summary>
        /// Picks one source in order: the held PBR height, captured Heightmap-layer pixels, then
        /// the picture. Returns null when there is neither picture nor PBR height. The layer branch
        /// does not touch heightImage.
        /// </summary>
        public PhotoImageGray ComputeHeight()
        {
            if (heightImage == null && pbrHeightSource == null)
            {
                return null;
            }

            PhotoImageGray height;
            bool[] cutMask = null;
            // Cleared up front so the PBR path, which makes no keep mask, leaves Hide black and
            // the keep-by-height step without a mask.
            lastKeep = null;

            if (pbrHeightSource != null)
            {
                height = pbrHeightSource.Clone();
                // Min and max start at the opposite float extremes so the first value sets both.
                lastSourceMin = float.MaxValue;
                lastSourceMax = float.MinValue;
                for (int i = 0; i < height.data.Length; i++)
                {
                    lastSourceMin = Mathf.Min(lastSourceMin, height.data[i]);
                    lastSourceMax = Mathf.Max(lastSourceMax, height.data[i]);
                }
                float range = lastSourceMax - lastSourceMin;
                for (int i = 0; i < height.data.Length; i++)
                {
                    float value = height.data[i];
                    // Example: with values from 0.2 to 0.6, 0.4 becomes (0.4 - 0.2) / 0.4 = 0.5. A
                    // flat source (range near zero) is left unscaled, which also avoids dividing
                    // by zero.
                    if (normalize && range > 1e-06f)
                    {
                        value = (value - lastSourceMin) / range;
                    }
                    if (invert)
                    {
                        value = 1f - value;
                    }
                    height.data[i] = value;
                }
            }
            else if (layerMapPixels != null)
            {
                int w = layerMapWidth;
                int h = layerMapHeight;
                // The filtered layer pixels become mapTexture before layers are composed, so the
                // Map and Gradient views show the filter result. The cut mask comes from the
                // unfiltered capture and the keep mask from the composed pixels.
                Color[] filtered = FilterLayerBase();
                RefreshMapTexture(filtered, w, h);
                Color[] composed = ComposeLayers(filtered, w, h);
                height = GrayscaleHeightSource.FromPixels(composed, w, h, false, normalize, invert, 0f, out lastSourceMin, out lastSourceMax);
                cutMask = GrayscaleHeightPost.CutMask(layerMapPixels, w, h);
                lastKeep = KeepMask(composed, w, h);
            }
            else
            {
                int w = heightImage.width;
                int h = heightImage.height;
                Color[] source = heightImage.GetPixels();
                // The float-format flag lets FromPixels treat high-precision pictures differently
                // from 8-bit ones.
                Color[] filtered = GrayscaleMapFilter.Apply(source, w, h, mapType, blurRadius);
                RefreshMapTexture(filtered, w, h);
                Color[] composed = ComposeLayers(filtered, w, h);
                height = GrayscaleHeightSource.FromPixels(composed, w, h, GrayscaleHeightSource.IsFloatFormat(heightImage.format), normalize, invert, 0f, out lastSourceMin, out lastSourceMax);
                // Edge averaging and stair stepping use the cut mask of the unfiltered picture,
                // not of the blurred map.
                cutMask = GrayscaleHeightPost.CutMask(source, w, h);
                lastKeep = KeepMask(composed, w, h);
            }

            if (height == null)
            {
                return null;
            }
            // The painted PBR height is not added when the height already came from the PBR
            // channel.
            if (pbrHeightSource == null)
            {
                AddPbrHeight(height);
            }
            // Order matters: PBR paint is added first, then edges are averaged and steps are cut,
            // and the keep mask is checked against the final height.
            if (averageEdges)
            {
                GrayscaleHeightPost.AverageEdges(height, cutMask, averageEdgesInset);
            }
            if (stairSteps > 0)
            {
                GrayscaleHeightPost.StairStep(height, cutMask, Mathf.Clamp(stairSteps, 1, 20));
            }
            // GrayscaleKeepByHeight.Apply works on lastKeep itself and returns a count; without a
            // mask nothing runs and the count is 0.
            lastKeepTurnedByHeight = lastKeep != null
                ? GrayscaleKeepByHeight.Apply(lastKeep, height, blackHeightTolerance, out lastBlackHeight)
                : 0;
            // Cached for RefreshGradientTexture and HeightmapToPbr.
            lastHeight = height;
            return height;
        }

        // The map with every layer painted above the Heightmap layer applied.
        private Color[] ComposeLayers(Color[] map, int w, int h)
        {
            // The map comes back unchanged outside an in-place pass, with the setting off, without
            // a heightmap mesh, without the composite or paint objects, or with no layer above the
            // Heightmap layer.
            if (!composeLayersNow || !heightFromAllLayers || !HasHeightmapMesh())
            {
                return map;
            }
            LightMeshLayerComposite composite = Composite();
            PaintEngine paintEngine = meshBuilder.paintEngine;
            LayerManager lm = meshBuilder.layerManager;
            if (composite == null || paintEngine == null || lm == null)
            {
                return map;
            }
            if (composite.CountLayersAbove(paintEngine, heightLayerName, originalLayerName, colorLayerName) == 0)
            {
                return map;
            }
            // Reference check: FilterLayerBase returns layerMapPixels itself only when no extra
            // filtering was needed. Together with a matching snapshot blur and type, that means
            // the layer already shows this map and needs no rewrite.
            bool layerHoldsMap = map == layerMapPixels
                && layerWrittenPixels != null
                && Mathf.Abs(layerWrittenBlur - blurRadius) < 0.01f
                && layerWrittenType == mapType;
            // Otherwise the current map is written into the layer first, so the stack read below
            // blends the up-to-date map and not a stale one.
            if (!layerHoldsMap && !heightLayerWrittenThisPass)
            {
                WriteHeightLayer();
                heightLayerWrittenThisPass = true;
            }
            // A null read falls back to the bare map.
            Color[] composed = composite.ReadColorStack(paintEngine, lm, heightLayerName, originalLayerName, colorLayerName, map, w, h);
            if (composed == null)
            {
                return map;
            }
            Debug.Log("[LightMesh] height from layers: " + composite.lastLayersAbove + " above the " + heightLayerName
                + " layer (" + composite.lastLayersAboveNames + "), " + composite.lastCoveredPixels + " px changed, "
                + composite.lastMs.ToString("F1") + " ms");
            return composed;
        }

        // Adds the painted PBR height on top of the computed height.
        private void AddPbrHeight(PhotoImageGray height)
        {
            // Acts only inside ComputeHeightInPlace with addPbrHeight set and a heightmap mesh
            // present.
            if (!composeLayersNow || !addPbrHeight || height == null || !HasHeightmapMesh())
            {
                return;
            }
            LightMeshLayerComposite composite = Composite();
            if (composite == null)
            {
                return;
            }
            PhotoImageGray delta = composite.ReadPbrHeightDelta(meshBuilder.paintEngine, height.w, height.h);
            if (delta == null)
            {
                return;
            }
            float amount = pbrHeightAmount;
            // Adds the delta scaled by pbrHeightAmount over the shorter of the two arrays, without
            // clamping. Example: height 0.9, delta 0.2 and amount 1 give 1.1.
            for (int i = 0; i < height.data.Length && i < delta.data.Length; i++)
            {
                height.data[i] += delta.data[i] * amount;
            }
            Debug.Log("[LightMesh] PBR height added: " + composite.lastPbrPixels + " px x " + amount.ToString("F2")
                + (composite.lastPbrExcludedOwn ? " (own Heightmap to PBR layer left out)" : ""));
        }

        /// <summary>
        /// Looks up the component once and caches it, adding one to this GameObject if none exists.
        /// </summary>
        public LightMeshLayerComposite Composite()
        {
            if (layerComposite == null)
            {
                layerComposite = GetComponent<LightMeshLayerComposite>();
            }
            if (layerComposite == null)
            {
                layerComposite = gameObject.AddComponent<LightMeshLayerComposite>();
            }
            return layerComposite;
        }

        // Filters the captured layer pixels, applying only what the layer does
        // not already carry.
        public Color[] FilterLayerBase()
        {
            // Avoids re-filtering what the captured layer already carries.
            int w = layerMapWidth;
            int h = layerMapHeight;
            float radius = Mathf.Max(0f, blurRadius);
            float baseRadius = Mathf.Max(0f, layerBaseBlur);
            if (mapType == layerBaseType)
            {
                // Within 0.01 of the base radius the captured array itself comes back, and
                // ComposeLayers relies on that identity.
                if (Mathf.Abs(radius - baseRadius) < 0.01f)
                {
                    return layerMapPixels;
                }
                // For Blur (type 0), a smaller radius than the base cannot be undone, so the layer
                // is used as is. A larger one adds only the extra radius sqrt(r² - base²): base 3
                // and wanted 5 blur once more by 4.
                if (mapType == 0)
                {
                    if (radius <= baseRadius)
                    {
                        return layerMapPixels;
                    }
                    return GrayscaleMapFilter.Apply(layerMapPixels, w, h, mapType, Mathf.Sqrt(radius * radius - baseRadius * baseRadius));
                }
            }
            // A different type, or Voxelize or Hexagon at another radius, filters the captured
            // pixels at the full current radius.
            return GrayscaleMapFilter.Apply(layerMapPixels, w, h, mapType, radius);
        }

        // 1 = keep, 0 = black or transparent; rows flipped to height orientation.
        public PhotoImageGray KeepMask(Color[] px, int w, int h)
        {
            // Returns null for a missing array, a non-positive size or too few pixels.
            if (px == null || w < 1 || h < 1 || px.Length < w * h)
            {
                return null;
            }
            PhotoImageGray mask = new PhotoImageGray(w, h);
            float cutoff = Mathf.Max(0f, blackCutoff);
            for (int y = 0; y < h; y++)
            {
                int srcRow = y * w;
                // Source row y goes to mask row h - 1 - y, so the bottom-up texture rows match the
                // height's row order.
                int dstRow = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    Color c = px[srcRow + x];
                    // Example: (0.004, 0.003, 0.001, 1) is cut as black, and any pixel with alpha
                    // 0.4 is cut whatever its colour.
                    bool cut = c.a < 0.5f || Mathf.Max(c.r, Mathf.Max(c.g, c.b)) <= cutoff;
                    mask.data[dstRow + x] = cut ? 0f : 1f;
                }
            }
            return mask;
        }

        /// <summary>
        /// Keeps one RGBA32 texture, reallocated only when the size changes. The old one is
        /// destroyed first, so anything still holding it must be refreshed; otherwise the pixels
        /// are overwritten in place.
        /// </summary>
        private void RefreshMapTexture(Color[] map, int w, int h)
        {
            if (mapTexture == null || mapTexture.width != w || mapTexture.height != h)
            {
                if (mapTexture != null)
                {
                    UnityEngine.Object.Destroy(mapTexture);
                }
                mapTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                mapTexture.wrapMode = TextureWrapMode.Clamp;
                mapTexture.name = "LightMesh Map";
            }
            mapTexture.SetPixels(map);
            mapTexture.Apply(false);
        }

        /// <summary>
        /// Gradient mode returns colorImage if the gradient texture could not be made; Map mode
        /// does the same when there is no map yet.
        /// </summary>
        private Texture2D CurrentColorTexture()
        {
            if (textureMode == TextureGradient)
            {
                RefreshGradientTexture();
                if (gradientTexture != null)
                {
                    return gradientTexture;
                }
            }
            if (textureMode == TextureMap && mapTexture != null)
            {
                return mapTexture;
            }
            return colorImage;
        }

        // The height recoloured through gradientStops, keeping the map's alpha.
        public void RefreshGradientTexture()
        {
            // Uses the cached height when there is one, otherwise computes it without layers.
            PhotoImageGray height = lastHeight != null ? lastHeight : ComputeHeight();
            if (height == null || height.w < 1 || height.h < 1)
            {
                return;
            }
            Color[] colors;
            float[] positions;
            if (string.IsNullOrEmpty(gradientStops) || !GradientRamp.TryParse(gradientStops, out colors, out positions))
            {
                colors = new Color[] { Color.black, Color.white };
                positions = new float[] { 0f, 1f };
            }
            // A 256-entry ramp is sampled once, so the per-pixel work is a lookup: a height of 0.5
            // reads entry (int)(127.5 + 0.5) = 128.
            Color[] ramp = new Color[256];
            for (int i = 0; i < 256; i++)
            {
                ramp[i] = GradientRamp.EvaluateStops(colors, positions, i / 255f);
            }
            int w = height.w;
            int h = height.h;
            if (gradientTexture == null || gradientTexture.width != w || gradientTexture.height != h)
            {
                if (gradientTexture != null)
                {
                    UnityEngine.Object.Destroy(gradientTexture);
                }
                gradientTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                gradientTexture.wrapMode = TextureWrapMode.Clamp;
                gradientTexture.name = "LightMesh Gradient";
            }
            // Alpha comes from the map texture only when its size matches the height; otherwise
            // every pixel is opaque.
            Color[] mapPixels = mapTexture != null && mapTexture.width == w && mapTexture.height == h
                ? mapTexture.GetPixels()
                : null;
            Color[] pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                int texRow = y * w;
                // Texture row y reads height row h - 1 - y, undoing the flip made when the height
                // was built.
                int heightRow = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    float value = Mathf.Clamp01(height.data[heightRow + x]);
                    if (gradientReverse)
                    {
                        value = 1f - value;
                    }
                    Color c = ramp[(int)(value * 255f + 0.5f)];
                    c.a = mapPixels != null ? mapPixels[texRow + x].a : 1f;
                    pixels[texRow + x] = c;
                }
            }
            gradientTexture.SetPixels(pixels);
            gradientTexture.Apply(false);
        }

        [ContextMenu("Build LightMesh")]
        public bool Build()
        {
            // Fails with a status message when no picture or no mesh builder is set.
            if (!CanBuild())
            {
                Report("Choose a heightmap image first.");
                return false;
            }
            // Subscribes again here in case meshBuilder was assigned after OnEnable ran, so the
            // layer setup still runs after this build.
            EnsureSubscribed();

            PhotoImageGray height;
            try
            {
                // Any exception while computing the height becomes a status message and a false
                // result.
                height = ComputeHeight();
            }
            catch (Exception e)
            {
                Report("JalnoNor could not read that image. Details: " + e.Message);
                return false;
            }
            // A sheet needs at least 2 x 2 height samples.
            if (height == null || height.w < 2 || height.h < 2)
            {
                Report("That image is too small to build a mesh from.");
                return false;
            }

            // sourcePhoto and tessellation are saved and restored in finally. The override fields
            // are cleared there too. Displacement and overrideFlattenBorder stay as set.
            Texture2D prevSource = meshBuilder.sourcePhoto;
            int prevTess = meshBuilder.tessellation;

            try
            {
                meshBuilder.sourcePhoto = CurrentColorTexture();
                meshBuilder.tessellation = EffectiveGridLongest();
                meshBuilder.displacement = Mathf.Max(0f, maxOffset);
                meshBuilder.overrideFlattenBorder = flattenBorder;
                meshBuilder.heightSourceOverride = height;
                // The keep mask is passed only with Hide black on, so the cut is made at build
                // time.
                meshBuilder.overrideKeepMask = hideBlack ? lastKeep : null;
                meshBuilder.Build();
            }
            finally
            {
                meshBuilder.heightSourceOverride = null;
                meshBuilder.overrideKeepMask = null;
                meshBuilder.sourcePhoto = prevSource;
                meshBuilder.tessellation = prevTess;
            }

            // A build that did not end as an override build with a mesh is reported as failed.
            if (!meshBuilder.lastBuildWasOverride || !meshBuilder.HasMesh())
            {
                Report("The LightMesh was not built - see the console.");
                return false;
            }

            NoteBuilt("built");
            if (statusBar != null)
            {
                statusBar.SetStatus("LightMesh built - paint it like any other model.");
            }
            if (OnBuilt != null)
            {
                OnBuilt();
            }
            return true;
        }

        // Written by every build, for the state report.
        public string lastBuildNote = "";

        // Fast path once a mesh exists: the heights are rewritten in place when
        // the grid is unchanged, otherwise the mesh is rebuilt.
        public bool Refresh()
        {
            // Without a heightmap mesh, a refresh is a full Build.
            if (!HasHeightmapMesh())
            {
                return Build();
            }

            // Painted changes to the Heightmap layer are taken as the source before the height is
            // computed.
            CaptureLayerEdits();

            PhotoImageGray height = ComputeHeightInPlace();
            if (height == null)
            {
                return false;
            }

            int prevTess = meshBuilder.tessellation;
            bool ok;
            try
            {
                meshBuilder.tessellation = EffectiveGridLongest();
                meshBuilder.overrideFlattenBorder = flattenBorder;
                // The builder reports false when the new height does not fit the existing grid.
                ok = meshBuilder.UpdateHeightInPlace(height, hideBlack ? lastKeep : null);
            }
            finally
            {
                meshBuilder.tessellation = prevTess;
            }
            if (!ok)
            {
                // Grid changed: full rebuild.
                return RebuildKeepingOverlay();
            }

            // If composing did not rewrite the layer in this pass, it is rewritten now. That also
            // refreshes the snapshot, so the next Refresh does not mistake this write for paint.
            if (!heightLayerWrittenThisPass)
            {
                WriteHeightLayer();
            }
            // In Original mode the Overlay layer is left as painted.
            if (textureMode != TextureOriginal)
            {
                ApplyLayerTexture();
            }

            NoteBuilt("refreshed in place");
            return true;
        }

        /// <summary>
        /// Builds the one-line state report and logs it.
        /// </summary>
        private void NoteBuilt(string how)
        {
            lastGridWidth = meshBuilder.lastGridWidth;
            lastGridHeight = meshBuilder.lastGridHeight;
            string[] filters = { "Blur", "Voxelize", "Hexagon" };
            // Triangles follow (w - 1) * (h - 1) * 2, so a 256 x 128 grid reports 64770. The
            // filter name is picked by mapType clamped to 0..2, and the height is maxOffset times
            // PlateSize, such as 0.2 * 2 = 0.40 units.
            lastBuildNote = "LightMesh " + how + ": grid " + lastGridWidth + "x" + lastGridHeight + " ("
                + ((long)Mathf.Max(0, lastGridWidth - 1) * Mathf.Max(0, lastGridHeight - 1) * 2L) + " tris" + (tessellation == TessLowPoly ? ", 65K budget " + lowPolyTriangleBudget : "") + ")"
                + (pbrHeightSource != null ? ", source PBR height" : ", " + filters[Mathf.Clamp(mapType, 0, 2)] + " " + blurRadius.ToString("F1") + "px")
                + (normalize ? ", normalized" : ", raw")
                + (invert ? ", inverted" : "")
                + (averageEdges ? ", edges averaged" : "")
                + (flattenBorder ? ", edges flattened" : "")
                + (stairSteps > 0 ? ", " + stairSteps + " steps" : "")
                + (hideBlack
                    ? (meshBuilder.lastKeepFellBack ? ", hide black: ALL black, whole sheet kept" : ", hide black: " + meshBuilder.lastHiddenTriangles + " tris hidden")
                    : "")
                + (drawMode ? ", blank canvas" : "")
                + ", height " + (maxOffset * PlateSize()).ToString("F2") + " units";
            Debug.Log("[LightMesh] " + lastBuildNote);
        }

        // Texture view of the mesh: the picture, the grayscale map, or that map
        // recoloured through the gradient.
        public void SetTextureMode(int mode)
        {
            // Any unknown mode falls back to TextureOriginal.
            textureMode = (mode == TextureMap || mode == TextureGradient)
                ? mode
                : TextureOriginal;
            // The map and height must exist before the Map or Gradient texture can be shown.
            if (textureMode != TextureOriginal && (mapTexture == null || lastHeight == null))
            {
                ComputeHeight();
            }
            ApplyLayerTexture();
        }

        public void SetGradient(string name, string stops)
        {
            // Null stops become empty, which RefreshGradientTexture treats as black to white.
            gradientName = name ?? "";
            gradientStops = stops ?? "";
            if (textureMode == TextureGradient)
            {
                ApplyLayerTexture();
            }
        }

        public void SetGradientReverse(bool reverse)
        {
            gradientReverse = reverse;
            if (textureMode == TextureGradient)
            {
                ApplyLayerTexture();
            }
        }

        private void OnEnable()
        {
            if (meshBuilder != null)
            {
                // Removing before adding keeps the handler registered once, however often the
                // component is enabled.
                meshBuilder.OnBuilt -= HandleMeshBuilt;
                meshBuilder.OnBuilt += HandleMeshBuilt;
            }
        }

        private void OnDisable()
        {
            if (meshBuilder != null)
            {
                // Detaches so a disabled builder does not rearrange layers after someone else's
                // build.
                meshBuilder.OnBuilt -= HandleMeshBuilt;
            }
        }

        private void EnsureSubscribed()
        {
            if (meshBuilder == null)
            {
                return;
            }
            // Same remove-then-add pattern as OnEnable, so repeated builds never stack handlers.
            meshBuilder.OnBuilt -= HandleMeshBuilt;
            meshBuilder.OnBuilt += HandleMeshBuilt;
        }

        // Runs after PhotoMeshBuilder.Build: arranges the Original, Heightmap
        // and Overlay layers and sets their visibility.
        private void HandleMeshBuilt()
        {
            // Other kinds of builds, such as a terrain or a plain photo mesh, are left alone.
            if (meshBuilder == null
                || !meshBuilder.lastBuildWasOverride
                || meshBuilder.lastBuildWasTerrain)
            {
                return;
            }

            LayerManager lm = meshBuilder.layerManager;
            PaintEngine paintEngine = meshBuilder.paintEngine;
            if (lm == null || paintEngine == null)
            {
                return;
            }

            // Undo recording is off while layers are set up, and the history is cleared in
            // finally, so the new mesh starts with an empty history that cannot undo its own layer
            // setup.
            paintEngine.SetUndoRecordingEnabled(false);
            try
            {
                // A layer named by photoLayerName is reused as the Original layer; otherwise one
                // is added only if none exists, so repeated builds do not duplicate it.
                int firstLayerIndex = lm.FindLayerByName(photoLayerName);
                if (firstLayerIndex >= 0)
                {
                    lm.RenameLayer(firstLayerIndex, originalLayerName);
                    if (colorImage != null)
                    {
                        lm.SetLayerTexture(firstLayerIndex, colorImage);
                    }
                }
                else if (colorImage != null && lm.FindLayerByName(originalLayerName) < 0)
                {
                    lm.AddLayerWithTexture(originalLayerName, colorImage, false);
                }

                // The map may have been freed, for example by loading a new image, so it is
                // recomputed before the Heightmap layer is added.
                if (mapTexture == null)
                {
                    ComputeHeight();
                }
                if (mapTexture != null && lm.FindLayerByName(heightLayerName) < 0)
                {
                    lm.AddLayerWithTexture(heightLayerName, mapTexture, false);
                }
                // A carried overlay wins over the current colour texture, but only if the Overlay
                // layer has to be created.
                Texture2D colorTex = pendingOverlay != null ? pendingOverlay : CurrentColorTexture();
                if (colorTex != null && lm.FindLayerByName(colorLayerName) < 0)
                {
                    lm.AddLayerWithTexture(colorLayerName, colorTex, false);
                }

                // Original is always hidden. Draw mode shows the Heightmap layer and hides the
                // Overlay layer; otherwise the reverse.
                SetLayerVisible(lm, originalLayerName, false);
                SetLayerVisible(lm, heightLayerName, drawMode);
                SetLayerVisible(lm, colorLayerName, !drawMode);
                // Draw mode also activates the Heightmap layer.
                if (drawMode)
                {
                    int heightIndex = lm.FindLayerByName(heightLayerName);
                    if (heightIndex >= 0)
                    {
                        lm.SetActiveLayer(heightIndex);
                    }
                }
                // Taken last so later paint detection compares against the layers as they stand
                // after setup.
                SnapshotHeightLayer();
            }
            finally
            {
                // The carried overlay is destroyed whether or not setup succeeded.
                ClearPendingOverlay();
                paintEngine.SetUndoRecordingEnabled(true);
                paintEngine.ClearUndoHistory();
            }
        }

        private static void SetLayerVisible(LayerManager lm, string name, bool visible)
        {
            int index = lm.FindLayerByName(name);
            if (index < 0)
            {
                return;
            }
            // The layer API only toggles, so it is called just when the state differs.
            if (lm.IsLayerVisible(index) != visible)
            {
                lm.ToggleVisibility(index);
            }
        }

        // Writes the current map into the Heightmap layer.
        public void WriteHeightLayer()
        {
            // Needs a layer manager, a map and a heightmap mesh; the snapshot is retaken even when
            // the Heightmap layer is missing, which clears it.
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (lm == null || mapTexture == null || !HasHeightmapMesh())
            {
                return;
            }
            int heightIndex = lm.FindLayerByName(heightLayerName);
            if (heightIndex >= 0)
            {
                lm.SetLayerTexture(heightIndex, mapTexture);
            }
            SnapshotHeightLayer();
        }

        // Records the Heightmap layer as written, so later paint can be detected.
        public void SnapshotHeightLayer()
        {
            // A missing layer clears the snapshot, which turns off edit capture until one is taken
            // again.
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (lm == null)
            {
                return;
            }
            int heightIndex = lm.FindLayerByName(heightLayerName);
            RenderTexture layerRt = heightIndex >= 0 ? lm.GetLayerRenderTexture(heightIndex) : null;
            if (layerRt == null)
            {
                layerWrittenPixels = null;
                return;
            }
            // The GPU layer is copied into a temporary texture, kept as Color32 for byte-wise
            // comparison, and the temporary is destroyed.
            Texture2D snapshot = ReadRenderTexture(layerRt, "LightMesh Heightmap Snapshot");
            layerWrittenPixels = snapshot.GetPixels32();
            layerWrittenWidth = snapshot.width;
            layerWrittenHeight = snapshot.height;
            UnityEngine.Object.Destroy(snapshot);
            // Records the filter settings the layer now carries, for ComposeLayers and
            // CaptureLayerEdits.
            layerWrittenBlur = blurRadius;
            layerWrittenType = mapType;
        }

        // Takes the Heightmap layer as the new source when it was painted on.
        public bool CaptureLayerEdits()
        {
            // Nothing is captured while a PBR height is the source or before any snapshot exists.
            lastLayerEditPixels = 0;
            if (pbrHeightSource != null || layerWrittenPixels == null)
            {
                return false;
            }
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (lm == null || !HasHeightmapMesh())
            {
                return false;
            }
            int heightIndex = lm.FindLayerByName(heightLayerName);
            RenderTexture layerRt = heightIndex >= 0 ? lm.GetLayerRenderTexture(heightIndex) : null;
            if (layerRt == null)
            {
                return false;
            }
            Texture2D layerTex = ReadRenderTexture(layerRt, "LightMesh Heightmap Layer");
            Color32[] current = layerTex.GetPixels32();
            bool sameSize = layerTex.width == layerWrittenWidth
                && layerTex.height == layerWrittenHeight
                && current.Length == layerWrittenPixels.Length;
            int changed = 0;
            if (sameSize)
            {
                int tolerance = Mathf.Max(0, layerEditTolerance);
                for (int i = 0; i < current.Length; i++)
                {
                    Color32 now = current[i];
                    Color32 was = layerWrittenPixels[i];
                    // A pixel counts as changed when any channel moves by more than the tolerance.
                    if (Mathf.Abs(now.r - was.r) > tolerance
                        || Mathf.Abs(now.g - was.g) > tolerance
                        || Mathf.Abs(now.b - was.b) > tolerance
                        || Mathf.Abs(now.a - was.a) > tolerance)
                    {
                        changed++;
                    }
                }
            }
            lastLayerEditPixels = sameSize ? changed : current.Length;
            // No change: the temporary texture is freed and the current source stays.
            if (sameSize && changed == 0)
            {
                UnityEngine.Object.Destroy(layerTex);
                return false;
            }
            // The captured layer is resampled to the picture's size, or kept at its own size when
            // there is no picture.
            int w = heightImage != null ? heightImage.width : layerTex.width;
            int h = heightImage != null ? heightImage.height : layerTex.height;
            layerMapPixels = Resample(layerTex.GetPixels(), layerTex.width, layerTex.height, w, h);
            layerMapWidth = w;
            layerMapHeight = h;
            // The snapshot's filter settings become the base, since those were baked into the
            // layer when it was written.
            layerBaseBlur = layerWrittenBlur;
            layerBaseType = layerWrittenType;
            // The snapshot moves to the captured state, so the same edit is not captured again.
            layerWrittenPixels = current;
            layerWrittenWidth = layerTex.width;
            layerWrittenHeight = layerTex.height;
            UnityEngine.Object.Destroy(layerTex);
            return true;
        }

        // Puts the current colour texture into the Overlay layer.
        public void ApplyLayerTexture()
        {
            // Needs a layer manager, a colour texture, a heightmap mesh and an existing Overlay
            // layer; otherwise it does nothing.
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            Texture2D colorTex = CurrentColorTexture();
            if (lm == null || colorTex == null || !HasHeightmapMesh())
            {
                return;
            }
            int colorIndex = lm.FindLayerByName(colorLayerName);
            if (colorIndex < 0)
            {
                return;
            }
            lm.SetLayerTexture(colorIndex, colorTex);
        }

        // Reads the Heightmap layer back as the source and updates the mesh.
        public bool RebuildHeightFromLayers()
        {
            // Unlike CaptureLayerEdits, this reads the layer without checking for changes.
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (lm == null || !HasHeightmapMesh())
            {
                Report("Build a LightMesh first.");
                return false;
            }
            int heightIndex = lm.FindLayerByName(heightLayerName);
            RenderTexture layerRt = heightIndex >= 0 ? lm.GetLayerRenderTexture(heightIndex) : null;
            if (layerRt == null)
            {
                Report("There is no " + heightLayerName + " layer to read.");
                return false;
            }
            Texture2D layerTex = ReadRenderTexture(layerRt, "LightMesh Heightmap Layer");
            int w = heightImage != null ? heightImage.width : layerTex.width;
            int h = heightImage != null ? heightImage.height : layerTex.height;
            layerMapPixels = Resample(layerTex.GetPixels(), layerTex.width, layerTex.height, w, h);
            layerMapWidth = w;
            layerMapHeight = h;
            // Without a snapshot, the layer is assumed to carry the current filter settings, so
            // FilterLayerBase adds nothing.
            bool hadSnapshot = layerWrittenPixels != null;
            layerBaseBlur = hadSnapshot ? layerWrittenBlur : blurRadius;
            layerBaseType = hadSnapshot ? layerWrittenType : mapType;
            layerWrittenPixels = layerTex.GetPixels32();
            layerWrittenWidth = layerTex.width;
            layerWrittenHeight = layerTex.height;
            layerWrittenBlur = layerBaseBlur;
            layerWrittenType = layerBaseType;
            UnityEngine.Object.Destroy(layerTex);
            // The PBR source is dropped so ComputeHeight takes the layer path.
            pbrHeightSource = null;

            PhotoImageGray height = ComputeHeightInPlace();
            if (height == null)
            {
                return false;
            }

            int prevTess = meshBuilder.tessellation;
            bool ok;
            try
            {
                meshBuilder.tessellation = EffectiveGridLongest();
                meshBuilder.overrideFlattenBorder = flattenBorder;
                ok = meshBuilder.UpdateHeightInPlace(height, hideBlack ? lastKeep : null);
            }
            finally
            {
                meshBuilder.tessellation = prevTess;
            }
            // A changed grid falls back to a full rebuild that keeps the overlay.
            if (!ok)
            {
                if (!RebuildKeepingOverlay())
                {
                    Report("JalnoNor could not update the mesh from the layer - see the console.");
                    return false;
                }
                Report("Height rebuilt from the " + heightLayerName + " layer (the shape changed, so the mesh reloaded).");
                return true;
            }
            if (textureMode != TextureOriginal)
            {
                ApplyLayerTexture();
            }
            NoteBuilt("rebuilt from the " + heightLayerName + " layer");
            Report("Height rebuilt from the " + heightLayerName + " layer.");
            return true;
        }

        // Rebuild, but keep the colour the Overlay layer was showing: it is read
        // back first and handed to HandleMeshBuilt.
        public bool RebuildKeepingOverlay()
        {
            // Only in Original mode is the Overlay layer read back, because there it holds its own
            // colour. The other modes regenerate it from CurrentColorTexture.
            ClearPendingOverlay();
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (lm != null && HasHeightmapMesh() && textureMode == TextureOriginal)
            {
                int colorIndex = lm.FindLayerByName(colorLayerName);
                RenderTexture colorRt = colorIndex >= 0 ? lm.GetLayerRenderTexture(colorIndex) : null;
                if (colorRt != null)
                {
                    pendingOverlay = ReadRenderTexture(colorRt, "LightMesh Overlay Carry");
                }
            }
            // A successful build hands the carried texture to HandleMeshBuilt, which frees it. On
            // failure it is freed here, since that handler may not have run.
            bool ok = Build();
            if (!ok)
            {
                ClearPendingOverlay();
            }
            return ok;
        }

        /// <summary>
        /// Owned texture: destroyed here and reference cleared.
        /// </summary>
        private void ClearPendingOverlay()
        {
            if (pendingOverlay != null)
            {
                UnityEngine.Object.Destroy(pendingOverlay);
            }
            pendingOverlay = null;
        }

        // Just records the flag: a cut can only be made by Build.
        public void SetHideBlack(bool on)
        {
            hideBlack = on;
        }

        // Starts a black square canvas to draw the height on.
        public bool NewBlankCanvas(int size)
        {
            // Side clamped to 64..4096, so a request of 10000 gives 4096. Both the height and
            // colour textures start opaque black.
            int side = Mathf.Clamp(size, 64, 4096);
            Texture2D height = new Texture2D(side, side, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[side * side];
            Color32 black = new Color32(0, 0, 0, 255);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = black;
            }
            height.SetPixels32(pixels);
            height.Apply(false);
            height.wrapMode = TextureWrapMode.Clamp;
            height.name = "Blank Canvas";

            Texture2D color = new Texture2D(side, side, TextureFormat.RGBA32, false);
            color.SetPixels32(pixels);
            color.Apply(false);
            color.wrapMode = TextureWrapMode.Clamp;
            color.filterMode = FilterMode.Bilinear;
            color.name = "Blank Canvas";

            // The old images are freed only after the new ones exist. The captured layer state is
            // dropped so the next build reads the blank picture.
            FreeImages();
            layerMapPixels = null;
            layerWrittenPixels = null;
            heightImage = height;
            colorImage = color;
            sourcePath = "";
            pbrHeightSource = null;
            drawMode = true;
            // Draw mode shows and activates the Heightmap layer after the build, and normalizing
            // is turned off.
            normalize = false;
            return true;
        }

        /// <summary>
        /// Drops the captured layer pixels, so the next height is read from the picture again
        /// unless a PBR height is held.
        /// </summary>
        public void ClearLayerSource()
        {
            layerMapPixels = null;
        }

        // Writes the mesh height into the PBR Height channel.
        public bool HeightmapToPbr()
        {
            PaintEngine paintEngine = meshBuilder != null ? meshBuilder.paintEngine : null;
            LayerManager lm = meshBuilder != null ? meshBuilder.layerManager : null;
            if (paintEngine == null || lm == null || !HasHeightmapMesh())
            {
                Report("Build a LightMesh first.");
                return false;
            }
            // Uses the cached height if there is one; otherwise computes it without layers.
            PhotoImageGray height = lastHeight != null ? lastHeight : ComputeHeight();
            if (height == null)
            {
                return false;
            }
            XDPaint.PaintManager manager = paintEngine.GetPaintManagerByIndex(0);
            if (manager == null)
            {
                Report("The paint canvas is not ready yet.");
                return false;
            }
            Texture2D heightTex = GrayToTexture(height, pbrHeightGammaEncoded);
            bool written = false;
            // The write is one undo group, closed in finally together with destroying the
            // temporary texture.
            paintEngine.BeginUndoGroup(true);
            try
            {
                XDPaint.PaintManager channelManager = paintEngine.EnsureChannelManager(manager, PaintChannel.Height);
                ChannelGroupTargeting targeting = FindObjectOfType<ChannelGroupTargeting>();
                if (channelManager != null && targeting != null)
                {
                    targeting.TargetChannel(manager, PaintChannel.Height);
                }
                // The height is blitted into the Height channel's active layer and committed. That
                // layer's handle goes to the composite, whose PBR read reports in AddPbrHeight's
                // log when that own layer was left out.
                RenderTexture layerRt = channelManager != null ? lm.GetActiveLayerRenderTexture(channelManager) : null;
                if (layerRt != null)
                {
                    Composite().pbrExcludeHandle = lm.GetActiveLayerHandle(channelManager);
                    Graphics.Blit(heightTex, layerRt);
                    lm.CommitActiveLayer(channelManager);
                    written = true;
                }
            }
            finally
            {
                paintEngine.EndUndoGroup(true);
                UnityEngine.Object.Destroy(heightTex);
            }
            Report(written
                ? "LightMesh height written to the PBR Height channel. Turn PBR Display on to see it."
                : "JalnoNor could not open the PBR Height channel.");
            return written;
        }

        // Reads the PBR Height channel back as the mesh's height source.
        public bool PbrToHeightmap()
        {
            PaintEngine paintEngine = meshBuilder != null ? meshBuilder.paintEngine : null;
            if (paintEngine == null || !HasHeightmapMesh())
            {
                Report("Build a LightMesh first.");
                return false;
            }
            XDPaint.PaintManager manager = paintEngine.GetPaintManagerByIndex(0);
            XDPaint.PaintManager channelManager = manager != null ? paintEngine.ChannelManagerFor(manager, PaintChannel.Height) : null;
            // The channel's combined result is read, and only from an initialized manager.
            RenderTexture resultRt = channelManager != null && channelManager.Initialized ? channelManager.GetResultRenderTexture() : null;
            if (resultRt == null)
            {
                Report("This mesh has no PBR height map yet.");
                return false;
            }
            Texture2D read = ReadRenderTexture(resultRt, "PBR Height");
            Color[] pixels = read.GetPixels();
            int w = read.width;
            int h = read.height;
            PhotoImageGray height = new PhotoImageGray(w, h);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Only the red channel is read, gamma-decoded when the flag says it was
                    // encoded, and rows are flipped into height order.
                    float value = pixels[y * w + x].r;
                    if (pbrHeightGammaEncoded)
                    {
                        value = Mathf.GammaToLinearSpace(value);
                    }
                    height.data[(h - 1 - y) * w + x] = value;
                }
            }
            UnityEngine.Object.Destroy(read);
            // With a PBR source held, Refresh skips layer capture and ComputeHeight builds from
            // this height.
            pbrHeightSource = height;
            bool ok = Refresh();
            if (ok)
            {
                Report("Mesh height rebuilt from the PBR Height channel.");
            }
            return ok;
        }

        // Bilinear resample of a pixel array.
        public static Color[] Resample(Color[] src, int sw, int sh, int dw, int dh)
        {
            // Same size returns a copy, not the input array.
            if (sw == dw && sh == dh)
            {
                return (Color[])src.Clone();
            }
            Color[] result = new Color[dw * dh];
            for (int y = 0; y < dh; y++)
            {
                // Corners map to corners: destination x maps to x / (dw - 1) * (sw - 1). With sw 4
                // and dw 7, x 3 lands on 1.5 and blends source columns 1 and 2 half and half. A
                // one-pixel destination samples index 0.
                float sy = dh > 1 ? (float)y / (dh - 1) * (sh - 1) : 0f;
                int y0 = Mathf.FloorToInt(sy);
                int y1 = Mathf.Min(sh - 1, y0 + 1);
                float ty = sy - y0;
                for (int x = 0; x < dw; x++)
                {
                    float sx = dw > 1 ? (float)x / (dw - 1) * (sw - 1) : 0f;
                    int x0 = Mathf.FloorToInt(sx);
                    int x1 = Mathf.Min(sw - 1, x0 + 1);
                    float tx = sx - x0;
                    Color top = Color.Lerp(src[y0 * sw + x0], src[y0 * sw + x1], tx);
                    Color bottom = Color.Lerp(src[y1 * sw + x0], src[y1 * sw + x1], tx);
                    result[y * dw + x] = Color.Lerp(top, bottom, ty);
                }
            }
            return result;
        }

        /// <summary>
        /// Temporarily makes rt the active render texture to read it into a new RGBA32 texture,
        /// then restores the previous active one. The caller owns the result and must destroy it.
        /// </summary>
        public static Texture2D ReadRenderTexture(RenderTexture rt, string name)
        {
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0, false);
            tex.Apply(false);
            RenderTexture.active = prevActive;
            tex.name = name;
            return tex;
        }

        /// <summary>
        /// Clamps to 0..1, optionally gamma-encodes, rounds to a byte and writes opaque gray.
        /// Without encoding 0.5 gives 128. Rows are flipped back to texture order, and the texture
        /// is created linear.
        /// </summary>
        public static Texture2D GrayToTexture(PhotoImageGray gray, bool gammaEncode)
        {
            int w = gray.w;
            int h = gray.h;
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float value = Mathf.Clamp01(gray.data[(h - 1 - y) * w + x]);
                    if (gammaEncode)
                    {
                        value = Mathf.LinearToGammaSpace(value);
                    }
                    byte level = (byte)Mathf.Clamp(Mathf.FloorToInt(value * 255f + 0.5f), 0, 255);
                    pixels[y * w + x] = new Color32(level, level, level, 255);
                }
            }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            tex.SetPixels32(pixels);
            tex.Apply(false);
            tex.name = "LightMesh Height";
            return tex;
        }

        public bool LoadImage(string path)
        {
            // A missing path or file is reported without touching the current images.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Report("JalnoNor could not find that image file.");
                return false;
            }
            Texture2D loaded = ImageFileLoader.Load(path);
            if (loaded == null)
            {
                // A loader failure shows the image-load alert.
                ImageLoadAlert.Failure(path);
                return false;
            }
            Texture2D color;
            try
            {
                // The colour copy is a separate RGBA32 texture, so the Original layer and the
                // height source do not share one texture. If copying fails, the loaded texture is
                // destroyed.
                color = new Texture2D(loaded.width, loaded.height, TextureFormat.RGBA32, false);
                color.SetPixels32(loaded.GetPixels32());
                color.Apply(false);
            }
            catch (Exception e)
            {
                UnityEngine.Object.Destroy(loaded);
                Report("JalnoNor could not read that image. Details: " + e.Message);
                return false;
            }
            loaded.wrapMode = TextureWrapMode.Clamp;
            color.wrapMode = TextureWrapMode.Clamp;
            color.filterMode = FilterMode.Bilinear;
            color.name = loaded.name;

            // The previous images are freed only after the new ones load, and captured layer state
            // is cleared. The PBR source is dropped and draw mode is turned off.
            FreeImages();
            layerMapPixels = null;
            layerWrittenPixels = null;
            heightImage = loaded;
            colorImage = color;
            sourcePath = path;
            pbrHeightSource = null;
            drawMode = false;
            return true;
        }

        private void FreeImages()
        {
            // Destroys the four textures this component creates: picture, colour copy, map and
            // gradient. The carried overlay is freed separately.
            if (heightImage != null)
            {
                UnityEngine.Object.Destroy(heightImage);
            }
            if (colorImage != null)
            {
                UnityEngine.Object.Destroy(colorImage);
            }
            if (mapTexture != null)
            {
                UnityEngine.Object.Destroy(mapTexture);
            }
            if (gradientTexture != null)
            {
                UnityEngine.Object.Destroy(gradientTexture);
            }
            gradientTexture = null;
            heightImage = null;
            colorImage = null;
            mapTexture = null;
        }

        private void OnDestroy()
        {
            // Frees the owned textures and any overlay still waiting to be carried.
            FreeImages();
            ClearPendingOverlay();
        }

        public void SetMaxOffset(float value)
        {
            // Example: with a limit of 1, a value of 1.5 becomes 1 and -0.2 becomes 0. The new
            // depth goes to the mesh at once when a heightmap mesh exists.
            maxOffset = Mathf.Clamp(value, 0f, Mathf.Max(0.001f, maxOffsetLimit));
            if (HasHeightmapMesh())
            {
                meshBuilder.SetDepth(maxOffset);
            }
        }

        private void Report(string message)
        {
            // Logs with the LightMesh prefix and mirrors the message to the status bar when one is
            // set.
            Debug.Log("[LightMesh] " + message);
            if (statusBar != null)
            {
                statusBar.SetStatus(message);
            }
        }

        /// <summary>
        /// Filter radius in pixels for the selected map filter, compared against the snapshot to
        /// decide whether the layer already carries it.
        /// </summary>
        public float blurRadius;
        /// <summary>
        /// Map filter index as named in NoteBuilt: 0 Blur, 1 Voxelize, 2 Hexagon.
        /// </summary>
        public int mapType;
    }
}
