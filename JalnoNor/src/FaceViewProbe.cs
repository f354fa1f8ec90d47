using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Diagnostic instrumentation. Logs, for ONE stroke, the facts that
/// decide whether a Face View dab paints outward: where the hit was, the
/// interpolated mesh normal and tangent frame, the exact direction we wrote,
/// the direction that produces in world space, the pixel WE wrote into the
/// normal RT, the normal layers' blend modes, the final composite texels at
/// that pixel, and what material the display actually has.
///
/// It answers "why outward" by naming WHICH stage bends it.
/// </summary>
public class FaceViewProbe : MonoBehaviour
{
    /// <summary>
    /// Off by default: Flush still stores lastReport, and this only decides whether it also goes to
    /// the console.
    /// </summary>
    public bool logEnabled = false;

    /// <summary>
    /// Every Note call is ignored until BeginStroke sets this, and Report clears it, so at most one
    /// report is made per BeginStroke.
    /// </summary>
    public bool strokeArmed;
    public int dabsTried;
    public int dabsDrawn;

    private bool haveHit;
    private string hitObject = "";
    private int hitTriangle;
    private int hitSubmesh;
    private Vector2 hitUv;
    private Vector3 hitN, hitT;
    private float hitSign;
    private Vector3 hitPos;
    private Vector3 camFwd, camPos;
    private PaintManager albedoPm, normalPm;
    private RenderTexture drawnRt;
    private int targetLayerIdx;
    /// <summary>For the failure line: why the dab could not draw.</summary>
    public string firstFailure = "";
    /// <summary>Why the press never reached DoFaceView (no ray, toggle off, ...).</summary>
    public string pressNote = "";

    /// <summary>Report on the next stroke instead of on a timer. A timer window
    /// routinely closed before the stroke began and the press state was lost.</summary>
    public void BeginStroke(string note)
    {
        // Resets all per-stroke state so a new stroke never reports an earlier stroke's hit,
        // managers or drawn RT.
        strokeArmed = true;
        dabsTried = 0;
        dabsDrawn = 0;
        firstFailure = "";
        pressNote = note ?? "";
        haveHit = false;
        albedoPm = null;
        normalPm = null;
        drawnRt = null;
    }

    public void NoteFail(string reason)
    {
        // Refusals outside an armed stroke are dropped; within one, only the first reason is kept,
        // but every refusal counts as a tried dab.
        if (!strokeArmed) return;
        dabsTried++;
        if (string.IsNullOrEmpty(firstFailure)) firstFailure = reason;
    }

    public void NoteDab(RaycastHit hit, Mesh mesh, Matrix4x4 l2w,
        PaintManager albedo, PaintManager normal, RenderTexture rt,
        Camera cam, int layerIdx, bool painted)
    {
        // A dab that did not paint still counts as tried and may still capture the hit below.
        if (!strokeArmed) return;
        dabsTried++;
        if (painted) dabsDrawn++;
        else if (string.IsNullOrEmpty(firstFailure))
            firstFailure = "DrawOnPart returned false (no layer RT or frame snapshot)";

        // Only the first dab that has a mesh fills the hit fields; later dabs only add to the
        // counters.
        if (haveHit || mesh == null) return;
        haveHit = true;
        hitObject = hit.collider != null ? hit.collider.gameObject.name : "?";
        hitTriangle = hit.triangleIndex;
        hitPos = hit.point;
        camFwd = cam != null ? cam.transform.forward : Vector3.forward;
        camPos = cam != null ? cam.transform.position : Vector3.zero;
        albedoPm = albedo;
        normalPm = normal;
        drawnRt = rt;
        targetLayerIdx = layerIdx;
        hitSubmesh = PaintGate.SubmeshOf(mesh, hit.triangleIndex);

        var tris = mesh.triangles;
        int b = hit.triangleIndex * 3;
        // A triangle index of -1 (non-mesh collider) or one past the index buffer leaves UV,
        // normal and tangent from the previous stroke.
        if (b < 0 || b + 2 >= tris.Length) return;
        int v0 = tris[b], v1 = tris[b + 1], v2 = tris[b + 2];
        var bc = hit.barycentricCoordinate;

        var uvs = mesh.uv;
        // The UV, normal and tangent arrays are used only when they have one entry per vertex;
        // otherwise that field keeps its old value.
        if (uvs != null && uvs.Length == mesh.vertexCount)
            hitUv = uvs[v0] * bc.x + uvs[v1] * bc.y + uvs[v2] * bc.z;

        var normals = mesh.normals;
        var tangents = mesh.tangents;
        // Normals go through the inverse transpose so non-uniform scale keeps them perpendicular
        // to the surface; tangents lie in the surface and use l2w directly.
        Matrix4x4 itRot = l2w.inverse.transpose;
        if (normals != null && normals.Length == mesh.vertexCount)
            hitN = itRot.MultiplyVector(
                normals[v0] * bc.x + normals[v1] * bc.y + normals[v2] * bc.z).normalized;
        if (tangents != null && tangents.Length == mesh.vertexCount)
        {
            Vector3 t0 = tangents[v0], t1 = tangents[v1], t2 = tangents[v2];
            hitT = l2w.MultiplyVector(t0 * bc.x + t1 * bc.y + t2 * bc.z).normalized;
            // Bitangent sign: the w of the first vertex only, flipped again when the transform
            // mirrors (negative determinant).
            hitSign = (tangents[v0].w < 0f ? -1f : 1f) * (l2w.determinant < 0f ? -1f : 1f);
        }
    }

    /// <summary>
    /// Writes the report: every stage's value at the painted point, the display
    /// path the model actually has, and the guard's view of the stroke.
    /// </summary>
    public void Report(FaceViewNormalController fv)
    {
        // Report consumes the arming, so a second call without a new BeginStroke writes nothing.
        if (!strokeArmed) return;
        strokeArmed = false;

        var sb = new StringBuilder();
        sb.AppendLine("[FaceViewProbe] ---- one Face View stroke ----");

        sb.AppendLine("PRESS: " + (string.IsNullOrEmpty(pressNote) ? "seen" : pressNote));

        // SETTINGS - so the report matches the paint it is reporting on and wasted
        // runs can be told apart. (Read-only: no settings are changed.)
        if (fv != null)
        {
            sb.AppendLine("SETTINGS: strength " + fv.strength.ToString("0.00")
                + ", feather " + fv.feather.ToString("0.00")
                + ", opacity " + (fv.brushSettings != null ? fv.brushSettings.opacity.ToString("0.00") : "?")
                + ", radius " + (fv.brushSettings != null ? fv.brushSettings.radius.ToString("0.###") : "?")
                + ", trueView " + fv.trueViewDirection
                + ", ownLayer " + fv.useOwnLayer
                + ", pbrDisplay " + (fv.paintEngine != null && fv.paintEngine.useSmpPbrDisplay));
        }

        sb.AppendLine("DABS: tried " + dabsTried + ", drew " + dabsDrawn
            + (string.IsNullOrEmpty(firstFailure) ? "" : ", first refusal: " + firstFailure));

        // Without a captured hit there is no UV to sample, so the report stops after the dab
        // counts.
        if (!haveHit)
        {
            sb.AppendLine("!! no dab reached the draw - see the refusal above");
            Flush(sb);
            return;
        }

        sb.AppendLine("HIT: " + hitObject + " tri " + hitTriangle + " sub " + hitSubmesh
            + " uv " + V2(hitUv) + " meshN " + V3(hitN) + " meshT " + V3(hitT)
            + " sign " + hitSign);

        // What we asked the pass for.
        Vector3 vDir = (fv != null && fv.trueViewDirection)
            ? (camPos - hitPos).normalized : (-camFwd).normalized;
        // Gram-Schmidt: remove the normal component from the tangent so tw, bw and hitN form an
        // orthonormal frame.
        Vector3 tw = (hitT - hitN * Vector3.Dot(hitN, hitT)).normalized;
        Vector3 bw = Vector3.Cross(hitN, tw) * hitSign;
        Vector3 tangentView = new Vector3(Vector3.Dot(vDir, tw), Vector3.Dot(vDir, bw),
            Vector3.Dot(vDir, hitN)).normalized;
        // Maps the tangent-space direction from [-1,1] to colour [0,1]; straight along the normal
        // (0,0,1) gives rgb (0.5,0.5,1).
        Vector3 expectedRgb = tangentView * 0.5f + Vector3.one * 0.5f;
        sb.AppendLine("EXPECTED (strength 1): tangent-space " + V3(tangentView)
            + " -> rgb " + V3(expectedRgb)
            + "   (view " + V3(vDir) + ", angle mesh-to-view "
            + Vector3.Angle(hitN, vDir).ToString("0.0") + " deg)");

        // Stored form for the current _NormalScale.
        float scale = fv != null ? Mathf.Max(0.001f, fv.lastNormalScale) : 1f;
        // xy are divided by _NormalScale (floored at 0.001) and clamped; e.g. x 0.6 with scale 2
        // is stored as 0.3, rgb 0.65. z is not divided.
        Vector3 stored = new Vector3(
            Mathf.Clamp(tangentView.x / scale, -1f, 1f),
            Mathf.Clamp(tangentView.y / scale, -1f, 1f),
            tangentView.z);
        sb.AppendLine("EXPECTED STORED (xy / _NormalScale " + scale.ToString("0.00")
            + "): rgb " + V3(stored * 0.5f + Vector3.one * 0.5f));

        // What the pass actually wrote at that pixel.
        var drawnValue = ReadTexel(drawnRt, hitUv);
        sb.AppendLine("WRITTEN into " + RtName(drawnRt) + ": " + C(drawnValue));

        // The normal layer stack, bottom to top, and the texel under the hit in
        // each one. This is where a blend mode flattens the written value.
        if (normalPm != null && normalPm.LayersController != null)
        {
            var layers = normalPm.LayersController.Layers;
            int active = normalPm.LayersController.ActiveLayerIndex;
            sb.AppendLine("NORMAL STACK (" + layers.Count + " layers, active " + active
                + ", target color layer " + targetLayerIdx + "):");
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                if (l == null) continue;
                sb.AppendLine("  [" + i + "] " + (i == active ? "*" : " ") + " '" + l.Name + "' "
                    + (l.Enabled ? "on " : "OFF") + " op " + l.Opacity.ToString("0.00")
                    + " " + l.BlendingMode + (l.RenderTexture == drawnRt ? " <- DRAWN" : "")
                    + "  texel " + C(ReadTexel(l.RenderTexture, hitUv)));
            }
        }
        else sb.AppendLine("!! normalPm or its LayersController is null");

        // The composite is sampled at the same UV, so a difference from the written texel points
        // at the layer blend.
        var normalRt = normalPm != null ? normalPm.GetResultRenderTexture() : null;
        sb.AppendLine("COMPOSITE " + RtName(normalRt) + ": " + C(ReadTexel(normalRt, hitUv)));

        // The display material the mesh actually renders with.
        Material disp = (fv != null && fv.paintEngine != null && albedoPm != null)
            ? fv.paintEngine.GetDisplayMaterial(albedoPm) : null;
        if (disp == null)
            sb.AppendLine("!! DISPLAY: no display material");
        else
        {
            // Reference comparison: the display must sample this exact RT object, not a copy, to
            // show the paint.
            Texture bump = disp.HasProperty("_BumpMapTex") ? disp.GetTexture("_BumpMapTex") : null;
            sb.AppendLine("DISPLAY: shader " + (disp.shader != null ? disp.shader.name : "?")
                + ", _HasNormal " + (disp.HasProperty("_HasNormal") ? disp.GetFloat("_HasNormal").ToString("0") : "n/a")
                + ", _NormalScale " + (disp.HasProperty("_NormalScale") ? disp.GetFloat("_NormalScale").ToString("0.00") : "n/a")
                + ", _BumpMapTex " + (bump != null ? bump.name + " " + bump.width + "x" + bump.height : "null")
                + (bump != null && bump == normalRt ? " (IS the composite)" : " (!! NOT the composite)")
                + ", texel " + C(ReadTexel(bump, hitUv)));
        }

        // The guard's view of the stroke.
        if (fv != null && fv.layerManager != null)
        {
            // The controller's own mask takes priority; the layer manager's mask is used only when
            // it has none.
            PaintMask mask = fv.paintMask != null ? fv.paintMask : fv.layerManager.paintMask;
            sb.AppendLine("GUARD: tape " + (mask != null && mask.hasTape)
                + ", any mask " + (mask != null && mask.HasAnyMask)
                + ", tape window " + (mask != null && mask.maskEditMode)
                + ", guarded targets " + fv.guard.guardedTargets
                + ", refusals " + fv.guard.refusals);
            var names = new System.Text.StringBuilder();
            int lc = fv.layerManager.GetLayerCount();
            for (int i = 0; i < lc; i++)
                names.Append("[" + i + (i == fv.layerManager.GetActiveLayerIndex() ? "*" : "")
                    + " '" + fv.layerManager.GetLayerName(i) + "' "
                    + (fv.layerManager.IsLayerVisible(i) ? "on" : "OFF") + "] ");
            sb.AppendLine("COLOR LAYERS: " + names);
        }

        Flush(sb);
    }

    private void Flush(StringBuilder sb)
    {
        // The report is kept even with logging off so it can be read from lastReport.
        lastReport = sb.ToString();
        if (logEnabled) Debug.Log(lastReport);
    }

    /// <summary>
    /// The last report written.
    /// </summary>
    public string lastReport = "";

    /// <summary>
    /// The linear texel of a texture under a UV, with no filtering: one pixel.
    ///
    /// The texture is blitted into a 1x1 temporary with zero scale and the
    /// texel centre as offset, and that one pixel is read back. It happens
    /// once per stroke, so the readback is not a perf concern.
    /// </summary>
    public static Color ReadTexel(Texture tex, Vector2 uv)
    {
        // Negative colour is out of range for any real texel, and C prints it as "(no texture)".
        if (tex == null) return new Color(-1, -1, -1, -1);   // "no texture" marker
        int w = Mathf.Max(1, tex.width), h = Mathf.Max(1, tex.height);
        // UV is turned into a pixel index and clamped, so UV 1.0 or out-of-range values read the
        // edge pixel rather than wrapping.
        int px = Mathf.Clamp(Mathf.FloorToInt(uv.x * w), 0, w - 1);
        int py = Mathf.Clamp(Mathf.FloorToInt(uv.y * h), 0, h - 1);
        // Sampling the texel centre with zero scale makes every output pixel of the blit read that
        // one spot, so bilinear filtering returns the exact texel.
        Vector2 sample = new Vector2((px + 0.5f) / w, (py + 0.5f) / h);

        // A float linear target stops the readback from rounding or gamma-converting values, so
        // normal-map texels read as stored.
        var temp = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGBFloat,
            RenderTextureReadWrite.Linear);
        Graphics.Blit(tex, temp, Vector2.zero, sample);
        var prev = RenderTexture.active;
        RenderTexture.active = temp;
        var read = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
        read.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
        read.Apply(false);
        Color c = read.GetPixel(0, 0);
        // The previous active RT is restored before release so the caller's rendering state is
        // unchanged.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(temp);
        // The readback texture is freed on each call; without this every probe would leak a
        // Texture2D.
        Object.Destroy(read);
        return c;
    }

    private static string RtName(RenderTexture rt)
    {
        if (rt == null) return "(null RT)";
        return "'" + rt.name + "' " + rt.width + "x" + rt.height + " " + rt.format
            + (rt.sRGB ? " sRGB" : "");
    }

    private static string C(Color c)
    {
        if (c.r < -0.5f) return "(no texture)";
        return "(" + c.r.ToString("0.000") + ", " + c.g.ToString("0.000") + ", "
            + c.b.ToString("0.000") + " a " + c.a.ToString("0.000") + ")";
    }

    private static string V3(Vector3 v)
    {
        return "(" + v.x.ToString("0.000") + ", " + v.y.ToString("0.000") + ", " + v.z.ToString("0.000") + ")";
    }

    private static string V2(Vector2 v) { return "(" + v.x.ToString("0.0000") + ", " + v.y.ToString("0.0000") + ")"; }
}
