using System.Collections.Generic;
using UnityEngine;
using XDPaint;
using JalnoNor.PBR;

/// <summary>
/// The selection's edge, written as a real surface angle rather than a
/// projected streak.
///
/// The normal is written from the distance to the lasso edge, per pixel,
/// by a shader drawing each painted mesh into its channel layer.
///
/// The band is measured in SCREEN PIXELS from the edge, so it means the
/// same thing however close or far the camera is.
///
/// It writes its own height band across the same width.
/// </summary>
public class SelectionBevel : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public PlainStrokeChannels plainStroke;
    public ChannelGroupTargeting channelTargeting;
    public SelectionTool tool;
    public SelectionStore store;
    public SymmetrySettings symmetry;

    /// Width of the bevel band, in screen pixels, measured from the lasso
    /// edge inward. The one control, because it is the one quantity that
    /// means the same thing however close or far the camera is.
    public float bevelPixels = 12f;

    /// Surface angle at the very edge of the band, before the normal slider
    /// scales it. This is the ceiling, not a per-stroke promise.
    public float maxAngleDegrees = 70f;
    /// <summary>
    /// PlayerPrefs key under which bevelPixels persists.
    /// </summary>
    public const string PrefKey = "smp.selection.bevel";
    /// Lasso vertex budget. The uniform array sent to the shader has this
    /// many entries; longer outlines are subsampled to fit.
    const int PolyMax = 256;
    /// Keeps a runaway slider from lighting the whole screen. The band is a
    /// bevel; anything this wide has stopped being one.
    public const float MaxBevelPixels = 120f;

    /// <summary>
    /// Diagnostics from the most recent Write. They are reset at the start of every call.
    /// </summary>
    public int lastNormalWrites;
    public int lastHeightWrites;
    public int lastPolygons;
    public bool lastMirrored;
    public string lastReport = "";

    Material material;
    /// <summary>
    /// Always uploaded at its full PolyMax length, because a Unity material array keeps the size it
    /// was first set with. Entries past _PolyCount can be stale.
    /// </summary>
    readonly Vector4[] polyBuffer = new Vector4[PolyMax];
    Rect polyRect;
    Matrix4x4 camVP;
    Rect viewportRect;
    bool loaded;

    void Awake()
    {
        LoadPreferences();
    }

    public void LoadPreferences()
    {
        // Runs once, so a later call cannot overwrite a width set since then.
        if (loaded) return;
        loaded = true;
        // A stored value outside 0..MaxBevelPixels is clamped on load.
        bevelPixels = Mathf.Clamp(PlayerPrefs.GetFloat(PrefKey, bevelPixels), 0f, MaxBevelPixels);
    }

    public void SetBevelPixels(float px)
    {
        // Rounded to whole pixels, then clamped, so 12.6 is stored as 13 and 500 as 120.
        bevelPixels = Mathf.Clamp(Mathf.Round(px), 0f, MaxBevelPixels);
        PlayerPrefs.SetFloat(PrefKey, bevelPixels);
    }

    // --- gating -------------------------------------------------------

    void Resolve()
    {
        if (plainStroke == null) { plainStroke = FindObjectOfType<PlainStrokeChannels>(true); }
    }

    ChannelWriteMask Mask()
    {
        return plainStroke != null ? plainStroke.writeMask : null;
    }

    /// <summary>
    /// False when stroke channels are missing or colour-only. A null write mask counts as writing
    /// every channel.
    /// </summary>
    bool Lit(PaintChannel ch)
    {
        Resolve();
        if (plainStroke == null || plainStroke.colorOnly) return false;
        var mask = Mask();
        return mask == null || mask.IsWriting(ch);
    }

    /// Whether the selection edge should be bevelled into the normal channel.
    public bool OwnsNormal()
    {
        // A strength this close to zero would give no slope, so the normal channel is left alone.
        return Lit(PaintChannel.Normal) && Mathf.Abs(plainStroke.normalStrength) > 0.001f;
    }

    public bool OwnsHeight()
    {
        // Bands narrower than half a pixel count as off.
        return Lit(PaintChannel.Height) && bevelPixels >= 0.5f;
    }

    bool EnsureMaterial()
    {
        if (material != null) return true;
        // Created once and hidden from scene saving. OnDestroy releases it.
        Shader shader = Shader.Find("Hidden/SMP/SelectionBevel");
        if (shader == null || !shader.isSupported)
        {
            Debug.LogError("[SelectionBevel] Shader 'Hidden/SMP/SelectionBevel' not found.");
            return false;
        }
        material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// Draw every selection's bevel, into whatever channels are lit.
    /// Writes each channel's active layer directly.
    /// </summary>
    public int Write(Camera cam, bool doNormal, bool doHeight, bool seamFix)
    {
        // Cleared before any early return, so a failed call never reports the previous run's
        // numbers.
        lastNormalWrites = 0;
        lastHeightWrites = 0;
        lastPolygons = 0;
        lastReport = "";

        Resolve();
        if (!doNormal && !doHeight) return 0;
        if (cam == null || paintEngine == null || layerManager == null
            || plainStroke == null || tool == null || store == null)
        {
            lastReport = "not wired";
            return 0;
        }
        if (!EnsureMaterial())
        {
            lastReport = "no shader";
            return 0;
        }

        // Slope from the normal strength.
        float n = plainStroke.normalStrength;
        // Example: strength -0.5 with a 70 degree ceiling gives 35 degrees. That is a slope of
        // about 0.70, and _Sign is -1. Strengths beyond 1 clamp to the full 70 degrees.
        float degrees = Mathf.Clamp01(Mathf.Abs(n)) * maxAngleDegrees;

        Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;

        // Mirror matches the brush stroke, which writes through the mirror
        // camera as well - otherwise a mirrored selection would bevel one
        // side only.
        if (symmetry == null) { symmetry = FindObjectOfType<SymmetrySettings>(true); }
        bool mirror = symmetry != null && symmetry.enabled && symmetry.CanMirror();
        lastMirrored = false;

        Rect dst = cam.pixelRect;
        viewportRect = dst;
        material.SetVector("_ViewportRect", new Vector4(dst.x, dst.y, dst.width, dst.height));
        material.SetFloat("_Bevel", Mathf.Max(0f, bevelPixels));
        material.SetFloat("_Slope", Mathf.Tan(degrees * Mathf.Deg2Rad));
        material.SetFloat("_Sign", n < 0f ? -1f : 1f);
        material.SetColor("_Color", plainStroke.ColorFor(PaintChannel.Height));

        for (int i = 0; i < store.items.Count; i++)
        {
            SelectionData d = store.items[i];
            if (d == null) continue;
            List<Vector2> poly;
            if (!tool.ScreenPolygon(d, out poly)) continue;

            // Must come before WriteChannel, because PartReachesRect reads the polyRect set here.
            UploadPolygon(poly);
            lastPolygons++;

            // Reset for every polygon, since the mirror pass below leaves the reflected matrix in
            // place.
            SetCamera(vp);
            if (doNormal) lastNormalWrites += WriteChannel(PaintChannel.Normal, 0, seamFix);
            if (doHeight) lastHeightWrites += WriteChannel(PaintChannel.Height, 1, seamFix);

            if (mirror)
            {
                // The reflection is applied before view-projection. PartReachesRect also culls
                // against this reflected matrix.
                SetCamera(vp * symmetry.ReflectionMatrix());
                if (doNormal) lastNormalWrites += WriteChannel(PaintChannel.Normal, 0, seamFix);
                if (doHeight) lastHeightWrites += WriteChannel(PaintChannel.Height, 1, seamFix);
                lastMirrored = true;
            }
        }

        lastReport = "polygons " + lastPolygons + ", normal writes " + lastNormalWrites
                   + ", height writes " + lastHeightWrites + ", bevel " + bevelPixels + "px";
        // Counts part writes across both channels and mirror passes, not polygons.
        return lastNormalWrites + lastHeightWrites;
    }

    void SetCamera(Matrix4x4 vp)
    {
        camVP = vp;
        material.SetMatrix("_CamVP", vp);
    }

    void UploadPolygon(List<Vector2> poly)
    {
        // Bounds for the broad phase: parts whose screen box misses the
        // lasso's box are skipped before anything is drawn.
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 p = poly[i];
            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.y < minY) minY = p.y;
            if (p.y > maxY) maxY = p.y;
        }
        polyRect = Rect.MinMaxRect(minX, minY, maxX, maxY);

        // Example: a 512-point outline takes every second point, and the last entry reads point
        // 510. The long multiply keeps i * Count from overflowing.
        int count = Mathf.Min(poly.Count, PolyMax);
        for (int i = 0; i < count; i++)
        {
            // Subsample an over-long outline rather than dropping the tail
            // end of it, which would leave the selection unbevelled there.
            int j = poly.Count <= PolyMax ? i : Mathf.Min(poly.Count - 1, (int)((long)i * poly.Count / PolyMax));
            polyBuffer[i] = new Vector4(poly[j].x, poly[j].y, 0f, 0f);
        }
        material.SetInt("_PolyCount", count);
        material.SetVectorArray("_Poly", polyBuffer);
    }

    // --- writing ------------------------------------------------------

    int WriteChannel(PaintChannel ch, int pass, bool seamFix)
    {
        int writes = 0;

        // The index i is also passed to IsPositionalSubmeshHidden, so this copy must keep
        // activePaintManagers' order.
        var parts = new List<PaintManager>(paintEngine.activePaintManagers);
        for (int i = 0; i < parts.Count; i++)
        {
            PaintManager pm = parts[i];
            if (pm == null) continue;
            if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;
            if (layerManager.IsPositionalSubmeshHidden(i)) continue;
            if (SkySurfacePart.IsSkySurface(pm)) continue;
            // Skip a whole part the outline cannot reach before its channel
            // manager is ever asked for.
            if (!PartReachesRect(pm)) continue;

            PaintManager channelPm = paintEngine.EnsureChannelManager(pm, ch);
            if (channelPm == null || !channelPm.Initialized || channelPm.LayersController == null) continue;
            if (channelTargeting != null) channelTargeting.TargetChannel(pm, ch);

            XDPaint.Core.Layers.ILayer layer = channelPm.LayersController.ActiveLayer;
            if (layer == null || layer.RenderTexture == null) continue;
            RenderTexture target = layer.RenderTexture;

            Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(channelPm);
            if (mesh == null) continue;
            // Clamped into the mesh's submesh range. A mesh reporting zero submeshes uses index 0.
            int sub = Mathf.Clamp(channelPm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));
            Matrix4x4 localToWorld = channelPm.gameObject.transform.localToWorldMatrix;

            // Route the write through the fill writer so it is committed
            // like any other fill.
            layerManager.FillWrite().Touch(channelPm, target);

            // The previous active target is restored, so later rendering does not land on the
            // layer texture.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = target;
            // Pass 0 writes normals and pass 1 writes height, matching the calls in Write.
            material.SetPass(pass);
            Graphics.DrawMeshNow(mesh, localToWorld, sub);
            RenderTexture.active = prev;

            layerManager.FillWrite().Commit(channelPm, seamFix);
            writes++;
        }
        return writes;
    }

    /// <summary>Whether part's screen coverage can intersect the selection's
    /// bounding box. Errs toward TRUE - a wrongly-skipped part is a dropped
    /// bevel, a wrongly-kept one is only wasted work.</summary>
    bool PartReachesRect(PaintManager pm)
    {
        Renderer r = pm.GetComponent<Renderer>();
        if (r == null) r = pm.GetComponentInParent<Renderer>();
        if (r == null) return true;   // no bounds to test - never skip blind

        // Project all eight corners and take the SCREEN-SPACE bounding box of
        // them, then test it against the outline's box.
        Bounds b = r.bounds;
        Vector3 mn = b.min, mx = b.max;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int c = 0; c < 8; c++)
        {
            Vector3 corner = new Vector3((c & 1) != 0 ? mx.x : mn.x,
                                         (c & 2) != 0 ? mx.y : mn.y,
                                         (c & 4) != 0 ? mx.z : mn.z);
            // camVP is whatever SetCamera last set, including the mirrored matrix.
            Vector4 clip = camVP * new Vector4(corner.x, corner.y, corner.z, 1f);
            // Behind the camera - the perspective divide makes the box
            // meaningless. Paint it rather than guess.
            if (clip.w <= 1e-5f) return true;
            // Maps NDC -1..1 to viewport pixels. NDC 0 lands on the viewport's centre.
            float sx = viewportRect.x + (clip.x / clip.w * 0.5f + 0.5f) * viewportRect.width;
            float sy = viewportRect.y + (clip.y / clip.w * 0.5f + 0.5f) * viewportRect.height;
            if (sx < minX) minX = sx;
            if (sx > maxX) maxX = sx;
            if (sy < minY) minY = sy;
            if (sy > maxY) maxY = sy;
        }
        // Inclusive overlap, so boxes that only touch still count as reaching.
        return maxX >= polyRect.xMin && minX <= polyRect.xMax
            && maxY >= polyRect.yMin && minY <= polyRect.yMax;
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}
