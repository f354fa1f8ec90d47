/*
 * Runs a hue, saturation and lightness session over one layer index across the active paint
 * managers. BeginAdjust screens each manager with GetRejectionReason and copies each accepted
 * layer texture into a temporary snapshot. Preview re-renders each layer from its snapshot through
 * the adjust material. Commit saves the layer state and Cancel copies the snapshots back; both end
 * through EndSession, which releases the snapshots. Eyedropper helpers raycast the paint surface
 * to read a snapshot or composite color, and MatchDelta turns two colors into slider deltas.
 * DumpPaintTargets logs GPU regression checks and per-manager state.
 */
using System.Collections.Generic;
using PaintCore;
using UnityEngine;
using XDPaint;
using XDPaint.Core;
using XDPaint.Core.Layers;

/// <summary>
/// Hue / Saturation / Lightness adjustment for the active paint layer.
/// Snapshot at session start, live preview written into the layer texture,
/// kept on commit. Cancel restores the snapshot.
///
/// Shader: Assets/Resources/Shaders/HueSatAdjust.shader
///   _HueShift, _SatShift, _LightShift, _Brightness, _Contrast, _Invert
/// </summary>
public class LayerColorAdjuster : MonoBehaviour
{
    /// <summary>
    /// Source of the active paint managers, submesh visibility and selection; most methods return
    /// early or report not ready when it is null.
    /// </summary>
    public PaintEngine paintEngine;
    /// <summary>
    /// Optional; when set, it supplies the UI layer index and names for the diagnostic dump and can
    /// mark a positional submesh as hidden.
    /// </summary>
    public LayerManager layerManager;
    /// <summary>
    /// Optional; when it holds any mask, Preview passes each entry's snapshot and adjusted texture
    /// to it after every blit.
    /// </summary>
    public PaintMask paintMask;

    /// <summary>
    /// Preferred over the Shader.Find fallback in EnsureMaterial when assigned.
    /// </summary>
    public Shader adjustShader;

    /// <summary>
    /// True only between a BeginAdjust that accepted at least one manager and the next Commit,
    /// Cancel, Abandon or disable; Preview, Commit, Cancel and SampleLayerColor do nothing while it
    /// is false.
    /// </summary>
    public bool adjustActive;
    /// <summary>
    /// One accepted manager in a session: the layer being adjusted and the temporary texture
    /// holding its pixels from session start, which Preview reads from and Cancel restores.
    /// </summary>
    private class AdjustEntry
    {
        public PaintManager pm;
        public ILayer layer;
        public RenderTexture snapshot;
    }

    /// <summary>
    /// Filled by BeginAdjust and emptied by EndSession; each snapshot in it is a temporary texture
    /// that must go back through ReleaseTemporary.
    /// </summary>
    private readonly List<AdjustEntry> entries = new List<AdjustEntry>();

    /// <summary>
    /// Layer index of the running session, or -1 when no session is active.
    /// </summary>
    public int adjustLayerIndex = -1;
    /// <summary>
    /// Set by BeginAdjust to a user-facing reason when no manager could be adjusted; cleared again
    /// on success.
    /// </summary>
    public string lastFailureReason = "";
    /// <summary>
    /// Created lazily by EnsureMaterial and destroyed in OnDisable.
    /// </summary>
    private Material material;
    /// <summary>
    /// 1x1 readback texture reused by every ReadPixel call and destroyed in OnDisable.
    /// </summary>
    private Texture2D sampleTex;

    /// <summary>
    /// GPU self-test for CwDilate. The second submesh maps to the UV box 0.375..0.625 by
    /// 0.125..0.375, which on a 128x64 texture is columns 48..79 and rows 8..23, exactly the green
    /// block painted below. Each step count checks that the interior and the two texels just
    /// outside the block are opaque green. It also checks that a texel far to the left stays
    /// transparent.
    /// </summary>
    public static string CheckSeamDilation()
    {
        Mesh mesh = null;
        Texture2D source = null;
        Texture2D readback = null;
        RenderTexture scratch = null;
        RenderTexture target = null;
        RenderTexture previous = RenderTexture.active;
        var report = new System.Text.StringBuilder("Seam dilation regression:");
        try
        {
            mesh = new Mesh();
            mesh.vertices = new[]
            {
                Vector3.zero, Vector3.right, Vector3.one, Vector3.up,
                Vector3.zero, Vector3.right, Vector3.one, Vector3.up
            };
            mesh.uv = new[]
            {
                Vector2.zero, Vector2.right, Vector2.one, Vector2.up,
                new Vector2(0.375f, 0.125f), new Vector2(0.625f, 0.125f),
                new Vector2(0.625f, 0.375f), new Vector2(0.375f, 0.375f)
            };
            mesh.subMeshCount = 2;
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.SetTriangles(new[] { 4, 5, 6, 4, 6, 7 }, 1);

            source = new Texture2D(128, 64, TextureFormat.RGBA32, false, true);
            // 8192 is 128x64, one entry per texel; untouched entries stay at the default Color,
            // which is transparent black, so only the island has alpha.
            var green = new Color[8192];
            for (var y = 8; y < 24; y++)
                for (var x = 48; x < 80; x++)
                    green[y * 128 + x] = Color.green;
            source.SetPixels(green);
            source.Apply();

            readback = new Texture2D(128, 64, TextureFormat.RGBA32, false, true);
            // Scratch is reloaded from the source before every pass, so passes with different step
            // counts never build on each other's dilation.
            scratch = RenderTexture.GetTemporary(128, 64, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            foreach (var depth in new[] { 0, 1, 3, 50 })
            {
                // Each pass first takes a render texture from CwCommon in a different format, R8
                // for zero steps and ARGBFloat otherwise, clears it to white and hands it back
                // before dilating. Setting target to null keeps the finally block from releasing
                // it a second time.
                var format = depth == 0 ? RenderTextureFormat.R8 : RenderTextureFormat.ARGBFloat;
                target = CwCommon.GetRenderTexture(
                    new RenderTextureDescriptor(128, 64, format), false);
                RenderTexture.active = target;
                GL.Clear(false, true, Color.white);
                CwCommon.ReleaseRenderTexture(target);
                target = null;
                Graphics.Blit(source, scratch);
                // Dilates only submesh 1, the inner island, by the current step count.
                PaintIn3D.CwDilate.Dilate(scratch, mesh, 0, depth, 1);
                RenderTexture.active = scratch;
                readback.ReadPixels(new Rect(0f, 0f, 128f, 64f), 0, 0);
                readback.Apply();
                // Probes row 16, inside the island's rows: column 64 is inside, columns 47 and 80
                // are the first texels beyond the left and right edges, and column 4 lies 44
                // texels left of the island.
                var interior = readback.GetPixel(64, 16);
                var leftGutter = readback.GetPixel(47, 16);
                var rightGutter = readback.GetPixel(80, 16);
                var outside = readback.GetPixel(4, 16);
                // The far texel must stay transparent except at 50 steps, where the spread can
                // legitimately reach 44 texels away.
                var pass = interior.g > 0.95f && interior.a > 0.95f &&
                           leftGutter.g > 0.95f && leftGutter.a > 0.95f &&
                           rightGutter.g > 0.95f && rightGutter.a > 0.95f &&
                           (depth == 50 || outside.a < 0.01f);
                report.Append(" steps=").Append(depth)
                      .Append(pass ? " PASS" : " FAIL")
                      .Append(" gutterAlpha=").Append(leftGutter.a.ToString("F2"))
                      .Append('/').Append(rightGutter.a.ToString("F2"));
            }
            return report.ToString();
        }
        catch (System.Exception error)
        {
            report.Append(" FAIL ").Append(error.Message);
            return report.ToString();
        }
        finally
        {
            // Restores the caller's active render texture and frees everything on every exit path,
            // including the exception path, which still returns the partial report.
            RenderTexture.active = previous;
            if (target != null) CwCommon.ReleaseRenderTexture(target);
            if (scratch != null) RenderTexture.ReleaseTemporary(scratch);
            if (mesh != null) Destroy(mesh);
            if (source != null) Destroy(source);
            if (readback != null) Destroy(readback);
        }
    }

    /// <summary>
    /// Runs the user's seam-fix dilation on a copy of the selected manager's active layer and
    /// reports what changed, without writing to the live layer. It compares pixels before and
    /// after, splits changes into UV-covered and gutter texels using a coverage render of the
    /// dilate mesh, and counts alpha losses. When the mesh is readable, it also counts degenerate
    /// UV triangles.
    /// </summary>
    public string CheckSelectedMaterialSeams()
    {
        var report = new System.Text.StringBuilder("Live seam copy:");
        RenderTexture previous = RenderTexture.active;
        RenderTexture original = null;
        RenderTexture coverage = null;
        Texture2D readback = null;
        Material shader = null;
        try
        {
            var managers = paintEngine.activePaintManagers;
            var selection = paintEngine.submeshVisibility != null ? paintEngine.submeshVisibility.submeshSelection : null;
            // With no selection object, the first manager is used.
            var positional = selection != null ? selection.SelectedIndex : 0;
            if (positional < 0 || positional >= managers.Count)
                return "Live seam copy: no selected material";

            var pm = managers[positional];
            var layers = pm != null ? pm.LayersController : null;
            if (layers == null || layers.ActiveLayer == null)
                return "Live seam copy: no active layer";
            var paint = layers.ActiveLayer.RenderTexture;
            var dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
            if (paint == null || dilateMesh == null)
                return "Live seam copy: missing texture/mesh";

            var width = paint.width;
            var height = paint.height;
            var steps = UserPreferences.GetSeamFixSize();
            report.Append(" material=").Append(paintEngine.GetSubmeshDisplayName(positional))
                  .Append(" layer=").Append(layers.ActiveLayer.Name)
                  .Append(" size=").Append(width).Append('x').Append(height)
                  .Append(" steps=").Append(steps)
                  .Append(" auto=").Append(UserPreferences.GetAutoSeamFix(true))
                  .Append(" mipmaps=").Append(paint.useMipMap)
                  .Append(" mesh=").Append(dilateMesh.name)
                  .Append(" submeshes=").Append(dilateMesh.subMeshCount)
                  .Append(" slot=").Append(pm.SubMesh);

            // Works on a temporary copy with the layer's own descriptor, so the dilation below
            // never alters what the user painted.
            original = RenderTexture.GetTemporary(paint.descriptor);
            Graphics.Blit(paint, original);
            readback = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            RenderTexture.active = original;
            readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            var before = readback.GetPixels32();

            // The copy is dilated with the step count from user preferences and only the manager's
            // own submesh, matching the live seam fix.
            PaintIn3D.CwDilate.Dilate(original, dilateMesh, 0, steps, pm.SubMesh);
            RenderTexture.active = original;
            readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            var after = readback.GetPixels32();

            // Coverage target starts fully clear, so any texel whose red ends above 127 after
            // drawing the submesh's UV layout is one the mesh covers.
            coverage = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture.active = coverage;
            GL.Clear(false, true, Color.clear);
            shader = new Material(Shader.Find("Hidden/PaintIn3D/CwDilate"));
            shader.SetVector("_CwCoord", new Vector4(1f, 0f, 0f, 0f));
            // If the pass cannot be set, the partial report is returned and the finally block
            // still releases everything.
            if (!shader.SetPass(0))
                return report.Append(" coverage shader FAILED").ToString();
            Graphics.DrawMeshNow(dilateMesh, Matrix4x4.identity, pm.SubMesh);
            // RenderTexture.active is still the coverage texture here, so this reads the coverage
            // mask rather than the dilated copy.
            readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            var coveredPixels = readback.GetPixels32();

            var covered = 0;
            var interiorChanged = 0;
            var gutterChanged = 0;
            var alphaLosses = 0;
            for (var i = 0; i < before.Length; i++)
            {
                var old = before[i];
                var current = after[i];
                // Channels are bytes, so a difference above 2 out of 255 counts as a change;
                // smaller differences are treated as rounding noise.
                var changed = Mathf.Abs(old.r - current.r) > 2 || Mathf.Abs(old.g - current.g) > 2 ||
                              Mathf.Abs(old.b - current.b) > 2 || Mathf.Abs(old.a - current.a) > 2;
                // Changes inside covered texels are tallied separately from gutter changes; gutter
                // changes are the expected effect of dilation.
                if (coveredPixels[i].r > 127)
                {
                    covered++;
                    if (changed) interiorChanged++;
                }
                else if (changed)
                {
                    gutterChanged++;
                }
                // Counts texels whose alpha dropped by more than 2, for example from 200 to 190.
                if (current.a + 2 < old.a) alphaLosses++;
            }
            report.Append(" coveredPixels=").Append(covered)
                  .Append(" interiorChanged=").Append(interiorChanged)
                  .Append(" gutterChanged=").Append(gutterChanged)
                  .Append(" alphaLost=").Append(alphaLosses);

            // Triangle UV data can only be read from a CPU-readable mesh, so this block is skipped
            // otherwise.
            if (dilateMesh.isReadable)
            {
                var uvs = dilateMesh.uv;
                var triangles = dilateMesh.GetTriangles(pm.SubMesh);
                var tiny = 0;
                var missing = 0;
                // Walks whole index triples; a trailing partial triple is ignored.
                for (var i = 0; i + 2 < triangles.Length; i += 3)
                {
                    // An index past the UV array, such as any index when the mesh has no UVs,
                    // marks the triangle as missing UVs instead of throwing.
                    if (triangles[i] >= uvs.Length || triangles[i + 1] >= uvs.Length || triangles[i + 2] >= uvs.Length)
                    {
                        missing++;
                        continue;
                    }
                    var ab = uvs[triangles[i + 1]] - uvs[triangles[i]];
                    var ac = uvs[triangles[i + 2]] - uvs[triangles[i]];
                    // Half the UV cross product is the triangle's area in UV space, scaled to
                    // texels by width times height. On 1024x1024, edges (0.001,0) and (0,0.001)
                    // give 0.5e-6 x 1048576, which is about 0.52 texels, so the triangle counts as
                    // tiny.
                    var texels = Mathf.Abs(ab.x * ac.y - ab.y * ac.x) * width * height * 0.5f;
                    if (texels < 1f) tiny++;
                }
                report.Append(" trianglesUnderOneTexel=").Append(tiny).Append('/').Append(triangles.Length / 3)
                      .Append(" missingUVTriangles=").Append(missing);
            }
            return report.ToString();
        }
        catch (System.Exception error)
        {
            report.Append(" ERROR ").Append(error.Message);
            return report.ToString();
        }
        finally
        {
            RenderTexture.active = previous;
            if (original != null) RenderTexture.ReleaseTemporary(original);
            if (coverage != null) RenderTexture.ReleaseTemporary(coverage);
            if (shader != null) Destroy(shader);
            if (readback != null) Destroy(readback);
        }
    }

    /// <summary>
    /// GPU self-test for the decal shader on overlapping UVs. A full-texture quad is drawn twice
    /// into a black 32x32 target: first with opacity 1 in green, then with opacity 0. The centre
    /// texel must still read green afterwards, meaning the zero-opacity draw over the same UVs left
    /// the first result in place.
    /// </summary>
    public static string CheckDecalOverlap()
    {
        RenderTexture previous = RenderTexture.active;
        RenderTexture target = null;
        Material material = null;
        Mesh mesh = null;
        Texture2D readback = null;
        try
        {
            material = new Material(Shader.Find("Hidden/PaintCore/CwDecal"));
            mesh = new Mesh();
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.tangents = new[]
            {
                new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1),
                new Vector4(1, 0, 0, 1), new Vector4(1, 0, 0, 1)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };

            target = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture.active = target;
            GL.Clear(false, true, Color.black);
            material.SetTexture("_Buffer", Texture2D.blackTexture);
            material.SetVector("_BufferSize", new Vector4(32, 32, 0, 0));
            material.SetTexture("_Texture", Texture2D.whiteTexture);
            material.SetTexture("_Shape", Texture2D.whiteTexture);
            material.SetVector("_ShapeChannel", new Vector4(0, 0, 0, 1));
            material.SetVector("_Coord", new Vector4(1, 0, 0, 0));
            material.SetVector("_Channels", Vector4.one);
            material.SetColor("_Color", Color.green);
            material.SetMatrix("_Matrix", Matrix4x4.identity);
            material.SetMatrix("_DepthMatrix", Matrix4x4.identity);
            material.SetVector("_DepthData", new Vector4(0, 0, 0, -1));
            material.SetVector("_MaskInvert", new Vector4(1, 0, 0, 0));
            material.SetTexture("_LocalMaskTexture", Texture2D.whiteTexture);
            material.SetVector("_LocalMaskChannel", new Vector4(0, 0, 0, 1));
            material.SetVector("_NormalFront", new Vector4(1, 1, 0, 0));
            material.SetVector("_Direction", Vector3.forward);
            material.SetFloat("_In3D", 1f);
            material.SetFloat("_Hardness", 1f);
            material.SetFloat("_TileTransition", 1f);
            material.SetFloat("_SurfaceIslandMode", 0f);
            material.SetFloat("_BrushAngleGeoNormal", 0f);
            material.SetVector("_BrushAngleRefDir", Vector4.zero);
            material.SetFloat("_Opacity", 1f);
            // SetPass must be called again after each property change so the draw uses the updated
            // opacity.
            material.SetPass(0);
            Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
            material.SetFloat("_Opacity", 0f);
            material.SetPass(0);
            Graphics.DrawMeshNow(mesh, Matrix4x4.identity);

            // Reads only texel (16,16), the centre of the 32x32 target, which the quad covers;
            // target is still the active render texture here.
            readback = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            readback.ReadPixels(new Rect(16, 16, 1, 1), 0, 0, false);
            var pixel = readback.GetPixel(0, 0);
            return "Decal overlapping-UV regression: " +
                   (pixel.g > 0.95f && pixel.r < 0.05f ? "PASS" : "FAIL") +
                   " pixel=" + pixel;
        }
        catch (System.Exception error)
        {
            return "Decal overlapping-UV regression: ERROR " + error.Message;
        }
        finally
        {
            RenderTexture.active = previous;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            if (material != null) Destroy(material);
            if (mesh != null) Destroy(mesh);
            if (readback != null) Destroy(readback);
        }
    }

    void Update()
    {
    }

    /// <summary>
    /// Builds one log entry of diagnostics. It runs the three regression checks, reports surface
    /// warmup, stroke coverage and occlusion, then adds per-manager adjustment readiness, layers,
    /// meshes and material bindings. The active UI layer index drives the readiness column. Nothing
    /// here changes paint data, but occluders.Build is invoked.
    /// </summary>
    public void DumpPaintTargets()
    {
        if (paintEngine == null) return;
        var activeIndex = layerManager != null ? layerManager.GetActiveLayerIndex() : -1;
        var sb = new System.Text.StringBuilder(
            "[LayerPaintTargets] layer=" + activeIndex + "\n");
        sb.AppendLine(CheckSeamDilation());
        sb.AppendLine(CheckDecalOverlap());
        var surfaceCache = Object.FindObjectOfType<MeshAdjacencyCache>();
        var surfaceIslands = Object.FindObjectOfType<SurfaceIslandMask>();
        if (surfaceCache != null)
            sb.AppendLine("Surface warmup: builds=" + surfaceCache.buildCount
                          + " lastAdjacencyMs=" + surfaceCache.lastBuildMs.ToString("F1") + " (" + surfaceCache.lastBuildBreakdown + ")"
                          + " pending=" + surfaceCache.pendingCount
                          + " lastSolveMs=" + (surfaceIslands != null ? surfaceIslands.lastSolveMs.ToString("F1") : "n/a")
                          + " lastMaskMs=" + (surfaceIslands != null ? surfaceIslands.lastMaskBuildMs.ToString("F1") : "n/a"));
        var strokeBuffer = Object.FindObjectOfType<StrokeBufferRenderer>();
        if (strokeBuffer != null) sb.AppendLine(strokeBuffer.DiagnoseLastCoverage());
        sb.AppendLine(CheckLayerVisibility());
        sb.AppendLine(CheckSelectedMaterialSeams());
        var occluders = Object.FindObjectOfType<MultiverseOccluderDepth>();
        if (occluders != null)
        {
            // The counts are taken before Build runs. Expected visible means not hidden, active in
            // the hierarchy, with an enabled renderer and a posed mesh; hidden slots that the
            // occluder set still reports as visible are counted as wrongly included.
            var expectedVisible = 0;
            var hiddenIncluded = 0;
            var hidden = 0;
            foreach (var item in paintEngine.activePaintManagers)
            {
                if (item == null || !item.Initialized || item.ObjectForPainting == null) continue;
                var hiddenSlot = paintEngine.submeshVisibility != null &&
                                 paintEngine.submeshVisibility.IsRendererSubmeshHidden(item.gameObject, item.SubMesh);
                if (hiddenSlot)
                {
                    hidden++;
                    if (occluders.IsVisibleOccluder(item)) hiddenIncluded++;
                }
                var rend = item.ObjectForPainting.GetComponent<Renderer>();
                if (!hiddenSlot && item.ObjectForPainting.activeInHierarchy &&
                    rend != null && rend.enabled &&
                    PaintEngine.GetPaintManagerPosedMesh(item) != null) expectedVisible++;
            }
            // The test passes only when no hidden slot is included, the submitted occluder count
            // equals the expected count, and flip calibration succeeded.
            occluders.Build();
            sb.AppendLine("Occlusion visibility: " +
                          (hiddenIncluded == 0 && occluders.lastOccluderCount == expectedVisible &&
                           occluders.flipCalibrated ? "PASS" : "FAIL") +
                          " hidden=" + hidden +
                          " hiddenIncluded=" + hiddenIncluded +
                          " submitted=" + occluders.lastOccluderCount +
                          " expected=" + expectedVisible +
                          " flip=" + occluders.ShaderFlipValue() +
                          " calibrated=" + occluders.flipCalibrated +
                          " calibration=" + occluders.flipCalibrationNote);
        }
        var visibility = paintEngine.submeshVisibility;
        var selection = visibility != null ? visibility.submeshSelection : null;
        if (selection != null)
            sb.AppendLine("autoSelect=" + selection.autoSelect +
                          " selected=" + selection.SelectedIndex);
        for (var i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            // Uses the same readiness rules BeginAdjust applies, with the UI's active layer index,
            // so READY here means an adjustment of that layer would include this manager.
            var rejection = GetRejectionReason(i, activeIndex);
            sb.AppendLine("#" + i + " " + paintEngine.GetSubmeshDisplayName(i) +
                          " adjustment=" + (rejection.Length == 0 ? "READY" : rejection) +
                          " paintBlocked=" + paintEngine.IsSubmeshPaintBlocked(pm));
            if (pm == null || pm.ObjectForPainting == null) continue;

            var li = pm.LayersController;
            sb.AppendLine("  initialized=" + pm.Initialized + " slot=" + pm.SubMesh +
                          " layers=" + (li != null && li.Layers != null ? li.Layers.Count : 0));
            if (li != null && li.Layers != null)
            {
                sb.AppendLine("  activeIndex=" + li.ActiveLayerIndex);
                for (var l = 0; l < li.Layers.Count; l++)
                {
                    var layer = li.Layers[l];
                    if (layer == null)
                    {
                        sb.AppendLine("    layer[" + l + "]=NULL");
                        continue;
                    }
                    var rt = layer.RenderTexture;
                    var uiName = layerManager != null ? layerManager.GetLayerName(l) : "";
                    sb.AppendLine("    layer[" + l + "] name=" + layer.Name +
                                  " uiName=" + uiName +
                                  " visible=" + layer.Enabled +
                                  " opacity=" + layer.Opacity +
                                  " texture=" + (rt != null ? UnityIds.Of(rt).ToString() : "NULL") +
                                  " size=" + (rt != null ? rt.width + "x" + rt.height : "none") +
                                  " created=" + (rt != null && rt.IsCreated()));
                    if (rt == null) continue;
                    // Compares each layer's texture with every earlier layer's, so each shared
                    // pair is reported once, on the later layer.
                    for (var other = 0; other < l; other++)
                    {
                        if (li.Layers[other] != null && li.Layers[other].RenderTexture == rt)
                            sb.AppendLine("      ERROR: shares paint texture with layer[" + other + "]");
                    }
                }
            }

            var renderMesh = PaintEngine.GetPaintManagerMesh(pm);
            var col = pm.ObjectForPainting.GetComponent<MeshCollider>();
            sb.AppendLine("  renderMesh=" + (renderMesh != null ? renderMesh.name : "null") +
                          " normals=" + (renderMesh != null && renderMesh.isReadable ? renderMesh.normals.Length : -1) +
                          " collider=" + (col != null && col.sharedMesh != null ? col.sharedMesh.name : "null") +
                          " colliderEnabled=" + (col != null && col.enabled));

            var rend = pm.ObjectForPainting.GetComponent<Renderer>();
            if (rend != null)
            {
                sb.AppendLine("  rendererEnabled=" + rend.enabled +
                              " active=" + rend.gameObject.activeInHierarchy);
                var mats = rend.sharedMaterials;
                if (pm.SubMesh >= 0 && pm.SubMesh < mats.Length)
                {
                    var mat = mats[pm.SubMesh];
                    var prop = pm.Material != null ? pm.Material.ShaderTextureName : "";
                    // The material's texture is looked up only when the paint material names a
                    // property and the shader has it. displaysPaintResult is true only when that
                    // texture is the manager's result render texture.
                    var matTex = mat != null && !string.IsNullOrEmpty(prop) && mat.HasProperty(prop)
                        ? mat.GetTexture(prop) : null;
                    sb.AppendLine("  material=" + (mat != null ? mat.name : "null") +
                                  " shader=" + (mat != null && mat.shader != null ? mat.shader.name : "null") +
                                  " property=" + prop +
                                  " texture=" + (matTex != null ? matTex.name : "null") +
                                  " displaysPaintResult=" + (pm.Initialized && matTex != null &&
                                      matTex == pm.GetResultRenderTexture()));
                }
            }
        }
        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Script-level regression: hiding every layer keeps them hidden without
    /// moving the active selection, and showing one again works.
    /// </summary>
    public string CheckLayerVisibility()
    {
        // Uses a fresh 1x1 controller that is independent of the scene, so the test never touches
        // user layers; it is disposed in the finally block even when a step throws.
        var layers = new LayersController(new LayersMergeController());
        try
        {
            layers.Init(1, 1);
            var first = layers.AddNewLayer("test base");
            var second = layers.AddNewLayer("test paint");
            layers.SetActiveLayer(0);
            // Hides the non-active layer first and then the active one, then checks that layer 0
            // stays active.
            second.Enabled = false;
            first.Enabled = false;
            var targetsPreserved = !first.Enabled && !second.Enabled;
            var selectionPreserved = layers.ActiveLayerIndex == 0;
            second.Enabled = true;
            var showWorks = second.Enabled && !first.Enabled && layers.ActiveLayerIndex == 0;
            return "Visibility regression: " +
                   (targetsPreserved && selectionPreserved && showWorks ? "PASS" : "FAIL") +
                   " allHidden=" + targetsPreserved +
                   " selectionUnchanged=" + selectionPreserved +
                   " showWorks=" + showWorks;
        }
        catch (System.Exception error)
        {
            return "Visibility regression: ERROR " + error.Message;
        }
        finally
        {
            layers.DoDispose();
        }
    }

    /// <summary>
    /// Returns an empty string when the manager at this positional index can have the given layer
    /// adjusted; otherwise it returns the first failing check's message, in the order shown.
    /// BeginAdjust compares the hidden message text literally, so that wording must stay identical
    /// in both places. The layer index is checked against each manager's own layer list.
    /// </summary>
    public string GetRejectionReason(int positional, int layerIndex)
    {
        if (paintEngine == null)
            return "Painting is not ready.";
        var pm = paintEngine.GetPaintManagerByIndex(positional);
        if (pm == null || !pm.Initialized || pm.LayersController == null)
            return "The mesh's paint layers are not ready.";
        if (layerManager != null && layerManager.IsPositionalSubmeshHidden(positional))
            return "The mesh is hidden.";
        var visibility = paintEngine.submeshVisibility;
        if (visibility != null)
        {
            if (visibility.IsSubmeshHidden(positional))
                return "The mesh is hidden.";
            if (visibility.IsSubmeshLocked(positional))
                return "Unlock the mesh to adjust its layer.";
            if (visibility.submeshSelection != null && visibility.submeshSelection.IsIndexRestricted(positional))
                return "Select this mesh or enable Auto-select to adjust its layer.";
        }
        var layers = pm.LayersController;
        // Also catches a negative index and managers that have fewer layers than the requested
        // index.
        if (layers.Layers == null || layerIndex < 0 || layerIndex >= layers.Layers.Count)
            return "This mesh does not have the requested layer.";
        var layer = layers.Layers[layerIndex];
        if (layer == null || layer.RenderTexture == null)
            return "This mesh's layer texture is unavailable.";
        return "";
    }

    /// <summary>
    /// An active session is cancelled first, so layers get their snapshot pixels back and the
    /// snapshots are released before the material is destroyed.
    /// </summary>
    void OnDisable()
    {
        if (adjustActive) Cancel();
        if (material != null)
        {
            Destroy(material);
            material = null;
        }
        if (sampleTex != null)
        {
            Destroy(sampleTex);
            sampleTex = null;
        }
    }

    /// <summary>
    /// Starts a session on one layer index across every active manager and returns whether any
    /// manager was accepted. Rejected managers are skipped rather than failing the whole call, so
    /// one hidden or locked mesh does not block the others.
    /// </summary>
    public bool BeginAdjust(int layerIndex)
    {
        // A running session is cancelled first, restoring its layers, so two sessions never hold
        // snapshots at once.
        if (adjustActive) Cancel();
        lastFailureReason = "";

        if (paintEngine == null || layerIndex < 0)
        {
            lastFailureReason = "Select a paint layer before adjusting color.";
            return false;
        }

        var report = new System.Text.StringBuilder();
        for (var i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            var rejection = GetRejectionReason(i, layerIndex);
            if (rejection.Length > 0)
            {
                report.AppendLine("  #" + i + " " + paintEngine.GetSubmeshDisplayName(i) + ": " + rejection);
                // The first rejection is always kept; later ones replace it unless they are the
                // hidden message. For rejections hidden, locked, hidden, the reason ends as the
                // unlock message, so a hidden mesh does not mask a more actionable cause.
                if (lastFailureReason.Length == 0 || rejection != "The mesh is hidden.")
                    lastFailureReason = rejection;
                continue;
            }
            var layer = pm.LayersController.Layers[layerIndex];

            var e = new AdjustEntry();
            e.pm = pm;
            e.layer = layer;
            // The snapshot uses the layer's own descriptor, so size and format match and the later
            // blits back do not resample.
            e.snapshot = RenderTexture.GetTemporary(layer.RenderTexture.descriptor);
            Graphics.Blit(layer.RenderTexture, e.snapshot);
            entries.Add(e);
        }

        adjustActive = entries.Count > 0;
        adjustLayerIndex = adjustActive ? layerIndex : -1;
        if (adjustActive)
        {
            // On success the reason is cleared even if some managers were rejected.
            lastFailureReason = "";
        }
        else
        {
            if (lastFailureReason.Length == 0)
                lastFailureReason = "No paint meshes are available.";
            Debug.LogWarning("[LayerColorAdjuster] Cannot adjust layer " + layerIndex + ":\n" + report);
        }
        return adjustActive;
    }

    /// <summary>
    /// Convenience overload with zero brightness and contrast.
    /// </summary>
    public void Preview(float hueDegrees, float satShift, float lightShift)
    {
        Preview(hueDegrees, satShift, lightShift, 0f, 0f);
    }

    public void Preview(float hueDegrees, float satShift, float lightShift,
                        float brightness, float contrast)
    {
        // Convenience overload with invert off.
        Preview(hueDegrees, satShift, lightShift, brightness, contrast, false);
    }

    public void Preview(float hueDegrees, float satShift, float lightShift,
                        float brightness, float contrast, bool invert)
    {
        // Sets every shader parameter from the clamped inputs, then re-renders each entry. Returns
        // silently when no session is active or the shader is missing.
        if (!adjustActive || !EnsureMaterial()) return;
        material.SetFloat("_Invert", invert ? 1f : 0f);
        material.SetFloat("_HueShift", Mathf.Clamp(hueDegrees, -180f, 180f));
        material.SetFloat("_SatShift", Mathf.Clamp(satShift, -1f, 1f));
        material.SetFloat("_LightShift", Mathf.Clamp(lightShift, -1f, 1f));
        material.SetFloat("_Brightness", Mathf.Clamp(brightness, -1f, 1f));
        material.SetFloat("_Contrast", Mathf.Clamp(contrast, -1f, 1f));
        foreach (var e in entries)
        {
            if (e.layer == null || e.layer.RenderTexture == null || e.snapshot == null) continue;
            // Always renders from the snapshot, never from the layer, so previews do not stack.
            // Two successive previews at hue +30 leave the layer at +30, not +60.
            Graphics.Blit(e.snapshot, e.layer.RenderTexture, material);
            if (paintMask != null && paintMask.HasAnyMask)
                paintMask.RestoreMaskedLayer(e.pm, e.snapshot, e.layer.RenderTexture);
            // Refreshes the manager's displayed result after the layer texture was rewritten.
            if (e.pm != null && e.pm.Initialized) e.pm.Render();
        }
    }

    /// <summary>Bake the live preview into the layer(s).</summary>
    public void Commit()
    {
        // The layer already holds the last preview, so committing only records its state; a Commit
        // with no prior Preview saves the unadjusted pixels.
        if (!adjustActive) return;
        foreach (var e in entries)
        {
            if (e.layer == null || e.layer.RenderTexture == null) continue;
            e.layer.SaveState();
            // Force IRenderer to refresh the final display texture with the adjusted layer.
            if (e.pm != null && e.pm.Initialized) e.pm.Render();
        }
        EndSession();
    }

    /// <summary>Revert every entry's RT from its snapshot and end session.</summary>
    public void Cancel()
    {
        // Each layer gets its session-start pixels back and is re-rendered; entries with a missing
        // layer texture or snapshot are skipped.
        if (!adjustActive) return;
        foreach (var e in entries)
        {
            if (e.layer != null && e.layer.RenderTexture != null && e.snapshot != null)
            {
                Graphics.Blit(e.snapshot, e.layer.RenderTexture);
                if (e.pm != null && e.pm.Initialized) e.pm.Render();
            }
        }
        EndSession();
    }

    /// <summary>Release snapshots without touching layers.</summary>
    public void Abandon()
    {
        // Unlike Cancel, the layers keep whatever the last Preview wrote, and no SaveState is
        // recorded.
        if (adjustActive) EndSession();
    }

    /// <summary>
    /// Shared end of Commit, Cancel and Abandon: returns every snapshot to the temporary pool and
    /// resets the session fields, so the entries cannot be used afterwards.
    /// </summary>
    private void EndSession()
    {
        foreach (var e in entries)
        {
            if (e.snapshot != null) RenderTexture.ReleaseTemporary(e.snapshot);
        }
        entries.Clear();
        adjustActive = false;
        adjustLayerIndex = -1;
    }

    /// <summary>
    /// Creates the material once and reuses it for every Preview. An assigned shader wins over the
    /// lookup by name. On failure it logs and returns false, so Preview does nothing.
    /// </summary>
    private bool EnsureMaterial()
    {
        if (material != null) return true;
        var sh = adjustShader != null
            ? adjustShader
            : Shader.Find("Hidden/SMP/HueSatAdjust");
        if (sh == null)
        {
            Debug.LogError("[LayerColorAdjuster] Shader 'Hidden/SMP/HueSatAdjust' not found. Ensure Assets/Resources/Shaders/HueSatAdjust.shader exists.");
            return false;
        }
        material = new Material(sh);
        // HideAndDontSave keeps the material out of the hierarchy and scene saves; OnDisable
        // destroys it explicitly.
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    // ================= Eyedropper sampling =================

    /// <summary>
    /// Raycast the scene at screenPos, read the layer pixel (snapshot at
    /// session start) at the hit uv. Returns false if no tracked mesh or the
    /// paint layer is effectively empty at that pixel.
    /// </summary>
    public bool SampleLayerColor(Vector2 screenPos, out Color color)
    {
        // Reads from the snapshot, so during a preview it picks the pre-adjustment color. Only the
        // first entry for the hit manager is used, and alpha is forced to 1 in the result.
        color = Color.white;
        if (!adjustActive) return false;
        if (!RaycastPaintSurface(screenPos, out var pm, out var uv)) return false;
        foreach (var e in entries)
        {
            if (e.pm != pm || e.snapshot == null) continue;
            var p = ReadPixel(e.snapshot, uv);
            if (p.a <= 0.001f) return false; // empty layer -> nothing to pick
            color = new Color(p.r, p.g, p.b, 1f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Raycast the scene at screenPos and read the final composite color (PaintManager
    /// result render texture) at the hit uv.
    /// </summary>
    public bool SampleCompositeColor(Vector2 screenPos, out Color color)
    {
        // Needs no active session; samples the manager's result texture at the hit UV and forces
        // alpha to 1.
        color = Color.white;
        if (!RaycastPaintSurface(screenPos, out var pm, out var uv)) return false;
        var rt = pm.GetResultRenderTexture();
        if (rt == null) return false;
        var p = ReadPixel(rt, uv);
        color = new Color(p.r, p.g, p.b, 1f);
        return true;
    }

    /// <summary>Raycast the paint surface and resolve which tracked manager+uv was hit.</summary>
    private bool RaycastPaintSurface(Vector2 screenPos, out PaintManager pm, out Vector2 uv)
    {
        pm = null;
        uv = Vector2.zero;
        var cam = Camera.main;
        if (cam == null || paintEngine == null) return false;
        var ray = cam.ScreenPointToRay(screenPos);
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(),
                out var hit))
            return false;
        // A hit without a triangle index carries no usable texture coordinate, so it is rejected.
        if (hit.triangleIndex < 0) return false;

        // The hit is accepted only when it maps to an initialized manager; its UV is then used
        // as-is for sampling.
        pm = ResolvePaintManager(hit);
        if (pm == null || !pm.Initialized) return false;
        uv = hit.textureCoord;
        return true;
    }

    /// <summary>
    /// Converts UV to a texel by flooring and clamping. On a 512-wide texture, uv.x of 1.0 gives
    /// 512, which is clamped to 511. The caller's active render texture is restored after the
    /// one-texel read.
    /// </summary>
    private Color ReadPixel(RenderTexture rt, Vector2 uv)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt(uv.x * rt.width), 0, rt.width - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(uv.y * rt.height), 0, rt.height - 1);
        if (sampleTex == null)
            sampleTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        sampleTex.ReadPixels(new Rect(x, y, 1, 1), 0, 0, false);
        sampleTex.Apply(false);
        RenderTexture.active = prev;
        return sampleTex.GetPixel(0, 0);
    }

    /// <summary>
    /// Map a RaycastHit to the PaintManager whose GameObject owns
    /// the hit collider, preferring the one whose SubMesh slot matches the
    /// submesh hit. Falls back to first match on the object.
    /// </summary>
    private PaintManager ResolvePaintManager(RaycastHit hit)
    {
        // Prefers the manager on the hit object whose slot equals the hit submesh. Otherwise it
        // returns the first initialized manager on that object, or null when none belongs to it.
        // Without a hit mesh, submesh 0 is assumed.
        if (paintEngine == null) return null;
        var go = hit.collider != null ? hit.collider.gameObject : null;
        if (go == null) return null;
        var mesh = GetHitMesh(hit);
        int submesh = mesh != null ? SubMeshFromTriangle(mesh, hit.triangleIndex) : 0;
        PaintManager fallback = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != go) continue;
            if (pm.SubMesh == submesh) return pm;
            if (fallback == null) fallback = pm;
        }
        return fallback;
    }

    /// <summary>The mesh the raycast hit.</summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        return PaintGate.HitMesh(hit);
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        return PaintGate.SubmeshOf(mesh, triangleIndex);
    }

    /// <summary>
    /// Returns hue, saturation and lightness, each in 0..1. Pure red gives (0, 1, 0.5). Pure blue
    /// takes the last branch, (0-0)/1+4 = 4, which divided by 6 is about 0.667. Any gray has delta
    /// 0 and keeps hue and saturation at 0.
    /// </summary>
    public static Vector3 RgbToHsl(Color c)
    {
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        float l = (max + min) * 0.5f;
        float h = 0f, s = 0f;
        float delta = max - min;
        if (delta > 1e-5f)
        {
            s = l > 0.5f ? delta / (2f - max - min) : delta / (max + min);
            if (max == c.r)
                h = (c.g - c.b) / delta + (c.g < c.b ? 6f : 0f);
            else if (max == c.g)
                h = (c.b - c.r) / delta + 2f;
            else
                h = (c.r - c.g) / delta + 4f;
            h /= 6f;
        }
        return new Vector3(h, s, l);
    }

    /// <summary>
    /// Returns the hue shift in degrees and the saturation and lightness shifts that would move one
    /// color's HSL to another's, in the ranges Preview clamps to.
    /// </summary>
    public static Vector3 MatchDelta(Color from, Color to)
    {
        var a = RgbToHsl(from);
        var b = RgbToHsl(to);
        // The difference is wrapped into -180..180 so the shorter way round the hue circle is
        // used. From 350 degrees to 10 degrees, the raw -340 becomes +20.
        float dH = (b.x - a.x) * 360f;
        if (dH > 180f) dH -= 360f;
        if (dH < -180f) dH += 360f;
        if (a.y < 0.02f || b.y < 0.02f) dH = 0f; // near-gray source has no reliable hue
        return new Vector3(
            dH,
            Mathf.Clamp(b.y - a.y, -1f, 1f),
            Mathf.Clamp(b.z - a.z, -1f, 1f)
        );
    }
}
