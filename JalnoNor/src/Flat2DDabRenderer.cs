using CW.Common;
using UnityEngine;
using XDPaint;

/// <summary>
/// The flat 2D document's fast dabs: the brush dab drawn by hand as a textured quad in
/// texture space, straight into the scratch map.
///
/// Flat 2D has no wrap, so a dab is a rotated disc in texture space. It is drawn over the
/// coverage-max base (Pot=1, Opa=Hardness).
///
/// The plane UV frame is recovered from the mesh once. Every dab costs a few point
/// transforms and one quad. PaintBrush still decides when a dab lands. This only changes how
/// it is drawn. Anything using textures, patterns, tiles or color overrides refuses, and
/// stock draws it.
/// </summary>
public class Flat2DDabRenderer : MonoBehaviour
{
    // ---------- stroke statistics ----------
    public bool useFastDabs = true;      // off → every dab goes through the stock full-res path
    public bool useBoxComposite = true;  // reported in the stroke log

    public int strokeDabs;            // fast dabs since the stroke began
    public int strokeFrames;          // presented frames since stroke began
    public int strokeFullComposites;  // refreshes that covered the whole stroke map
    public int strokeBoxComposites;   // refreshes that covered only the box
    public int strokeSkipped;         // refreshes skipped as nothing visible
    public float strokeMaxFrameMs;
    public float strokeSumFrameMs;
    public string lastStrokeReport = "";
    private long strokeStartPasses;
    private int lastFrameSeen = -1;
    private bool strokeOpen;

    /// <summary>Starts a new stroke's counters unless a stroke is already open.</summary>
    private void OpenStroke()
    {
        // Fast dabs and refreshes both call this, so it runs once per stroke; only EndStrokeReport
        // closes the stroke again.
        if (strokeOpen) return;
        strokeOpen = true;
        strokeDabs = 0;
        strokeFrames = 0;
        strokeFullComposites = 0;
        strokeBoxComposites = 0;
        strokeSkipped = 0;
        strokeMaxFrameMs = 0f;
        strokeSumFrameMs = 0f;
        lastFrameSeen = -1;
        // The pass counter is a running total, so the report takes the difference from this
        // snapshot.
        strokeStartPasses = PaintPerfProbe.FullPasses;
    }

    /// <summary>One call per refresh pass, with kind 0 = whole-map, 1 = box, 2 = skipped.
    /// Frame boundaries come from observing the frame count change, not from counting
    /// calls.</summary>
    public void NoteRefresh(int kind)
    {
        if (!strokeOpen)
        {
            // A refresh can arrive before any fast dab opened the stroke; outside 2D mode it is
            // ignored, so no stroke is opened there.
            if (!Flat2DDocument.Active) return;
            OpenStroke();
        }
        if (kind == 0) strokeFullComposites++;
        else if (kind == 1) strokeBoxComposites++;
        else strokeSkipped++;
        // Several refreshes can run in one frame, so a frame is counted only when the frame count
        // moves on. The first frame of a stroke adds no time because its delta belongs to the
        // frame before the stroke.
        if (Time.frameCount != lastFrameSeen)
        {
            if (lastFrameSeen >= 0)
            {
                float ms = Time.unscaledDeltaTime * 1000f;
                strokeSumFrameMs += ms;
                if (ms > strokeMaxFrameMs) strokeMaxFrameMs = ms;
            }
            strokeFrames++;
            lastFrameSeen = Time.frameCount;
        }
    }

    /// <summary>The stroke is over: log it (frame count, frame time, composite shape and
    /// the full passes that actually happened).</summary>
    public void EndStrokeReport()
    {
        if (!strokeOpen) return;
        strokeOpen = false;
        // Frame times are only summed on frames after the first one seen, so there is one gap
        // fewer than presented frames; the floor of 1 keeps a one-frame stroke from dividing by
        // zero.
        int frames = Mathf.Max(1, strokeFrames - 1); // gaps, not presented frames
        long passes = PaintPerfProbe.FullPasses - strokeStartPasses;
        lastStrokeReport = "[Flat2DDab] stroke: dabs " + strokeDabs +
            ", frames " + strokeFrames +
            ", frame ms avg " + (strokeSumFrameMs / frames).ToString("0.0") +
            " max " + strokeMaxFrameMs.ToString("0.0") +
            ", composites full " + strokeFullComposites + " box " + strokeBoxComposites +
            " skipped " + strokeSkipped +
            ", full passes " + passes + " (" + ((float)passes / Mathf.Max(1, strokeFrames)).ToString("0.0") + "/frame)" +
            ", box " + (useBoxComposite ? "on" : "off") +
            ", fast " + (useFastDabs ? "on" : "off") +
            ", refused " + refusedDabs + (lastRefusal.Length > 0 ? " (" + lastRefusal + ")" : "");
        Debug.Log(lastStrokeReport);
    }

    // ---------- the quad ----------

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int RadiusId = Shader.PropertyToID("_DiscRadius");
    private static readonly int HardnessId = Shader.PropertyToID("_DiscHardness");
    private static readonly int MinTexelsId = Shader.PropertyToID("_DiscMinTexels");
    private static readonly int TexelBoxId = Shader.PropertyToID("_TexelBox");

    public int fastDabs;
    public int refusedDabs;
    public string lastRefusal = "";
    public string lastReport = "";

    public Material material;
    private bool loggedFirstUse;

    public bool EnsureMaterial()
    {
        if (material != null) return true;
        // The material is built on first use and hidden from save. A missing shader makes every
        // dab refuse with this reason.
        Shader shader = Shader.Find("Hidden/SMP/Flat2DDab");
        if (shader == null)
        {
            lastRefusal = "shader Hidden/SMP/Flat2DDab not found";
            return false;
        }
        material = new Material(shader);
        material.name = "SMP_Flat2DDab";
        material.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    /// <summary>False says "stock path" — never breaks a stroke.</summary>
    public bool Applies(DecalSettings s, DecalBridge bridge)
    {
        if (!useFastDabs) return false;                       // stock path on every dab
        if (!Flat2DDocument.Active) return false;              // 2D document mode only
        if (s == null || bridge == null) return false;
        // Any texture, pattern or tile needs sampling that this quad does not do, so those dabs
        // always go to the stock path.
        if (s.texture != null || s.patternTexture != null || s.tileTexture != null) return false;
        // Only the coverage-max smooth dab is drawn here; other dab blend modes are the
        // stock path's business.
        if (!bridge.smoothDabTips || !bridge.dabCoverageMax || bridge.dabBlendMax) return false;
        if (bridge.useDabColorOverride || bridge.pressureDebug) return false;
        return EnsureMaterial();
    }

    // ---------- the 2D plane frame ----------

    /// <summary>Corner/axis cache of the plane's UV mapping, keyed by the posed mesh that
    /// produced it.</summary>
    private Mesh cachedMesh;
    private Vector3 v0, e1, e2;   // local-space corner + edges of the first triangle
    private Vector2 uv0, du1, du2; // matching texture coords

    private bool BuildMap(Mesh mesh)
    {
        if (mesh == null) return Refuse("no mesh");
        // The frame is keyed by mesh identity, so a mesh changed in place under the same reference
        // keeps its old frame.
        if (mesh == cachedMesh) return true;
        if (!mesh.isReadable) return Refuse("mesh not readable");
        Vector3[] verts = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        // The served geometry is a single quad (two triangles); the first triangle gives the
        // frame.
        int[] tris = mesh.triangles;
        // Only a single two-triangle quad with one UV per vertex is accepted. Any other mesh is
        // refused, and the stock path draws the dab.
        if (tris.Length != 6 || uvs == null || uvs.Length != verts.Length) return Refuse("not the 2D plane quad");
        v0 = verts[tris[0]];
        e1 = verts[tris[1]] - v0;
        e2 = verts[tris[2]] - v0;
        uv0 = uvs[tris[0]];
        du1 = uvs[tris[1]] - uv0;
        du2 = uvs[tris[2]] - uv0;
        // A point P maps affinely over the whole plane quad, so a dot-product solve against
        // the first triangle works everywhere on it.
        d00 = Vector3.Dot(e1, e1);
        d01 = Vector3.Dot(e1, e2);
        d11 = Vector3.Dot(e2, e2);
        float den = d00 * d11 - d01 * d01;
        // When the first triangle's edges are parallel or zero-length, the Gram determinant is
        // near zero and the solve would blow up.
        if (Mathf.Abs(den) < 1e-12f) return Refuse("degenerate plane triangle");
        invDen = 1f / den;
        cachedMesh = mesh;
        return true;
    }
    // Solve coefficients for WorldToUV.
    private float d00, d01, d11, invDen;

    private Vector2 WorldToUV(Transform t, Vector3 world)
    {
        // The point is taken into mesh-local space first because v0, e1 and e2 are local. The two
        // dot products give the barycentric weights along e1 and e2. For example, with e1 =
        // (2,0,0), e2 = (0,2,0) and e = (1,1,0): a = 2, b = 2, d00 = d11 = 4, d01 = 0, den = 16,
        // and beta = gamma = 0.5.
        Vector3 e = t.InverseTransformPoint(world) - v0;
        float a = Vector3.Dot(e, e1);
        float b = Vector3.Dot(e, e2);
        float beta = (d11 * a - d01 * b) * invDen;
        float gamma = (d00 * b - d01 * a) * invDen;
        return uv0 + du1 * beta + du2 * gamma;
    }

    /// <summary>
    /// Draws the dab into the scratch map as a rotated quad with the disc shader. Returns
    /// false to make the caller fall back to the stock path for THIS dab only (nothing is
    /// half-drawn).
    /// boxUV: the quad's UV footprint.
    /// </summary>
    public bool RenderDab(
        PaintManager pm, RenderTexture scratch, Vector3 worldPoint,
        Quaternion decalRot, DecalSettings s, DecalBridge bridge, out Rect boxUV)
    {
        boxUV = default;
        if (pm == null || scratch == null || pm.ObjectForPainting == null) return Refuse("no paint object");
        // The paint manager's posed mesh: the dab lands under its UVs.
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (!BuildMap(mesh)) return false;

        Transform t = pm.ObjectForPainting.transform;
        Quaternion r = decalRot * Quaternion.Euler(0f, 0f, s.angle);
        // half is the box half-size per axis; axisU and axisV are the rotated half-edges in world
        // space, mapped below to UV offsets from the centre.
        Vector3 half = s.scale * s.radius; // handle ± this = the paint box the brush uses
        Vector3 axisU = r * Vector3.right * half.x;
        Vector3 axisV = r * Vector3.up * half.y;
        Vector2 c = WorldToUV(t, worldPoint);
        Vector2 du = WorldToUV(t, worldPoint + axisU) - c;
        Vector2 dv = WorldToUV(t, worldPoint + axisV) - c;

        // Texels per unit UV along the box axes — the shader's adequacy test.
        float w = scratch.width, h = scratch.height;
        // UV deltas are scaled by the map size in texels per axis, so a non-square map measures
        // lengths in real texels.
        float nu = new Vector2(du.x * w, du.y * h).magnitude; // axis-u length in texels
        float nv = new Vector2(dv.x * w, dv.y * h).magnitude;
        // A near-zero edge means the box is seen edge-on in UV. It would draw a sliver and make
        // the texel-box value below blow up.
        if (nu < 0.0001f || nv < 0.0001f) return Refuse("box edge-on to the plane");

        // The pressure factor is clamped into (0,1], so a zero or missing pressure still draws a
        // tiny disc and never a larger one.
        float radiusFactor = Mathf.Clamp(bridge.CurrentPressureRadiusFactor(), 0.0001f, 1f);
        material.SetColor(ColorId, CwHelper.ToLinear(s.color));
        material.SetFloat(RadiusId, radiusFactor);
        material.SetFloat(HardnessId, Mathf.Clamp01(s.edgeHardness));
        material.SetFloat(MinTexelsId, Mathf.Max(0.05f, bridge.dabMinTexels));
        // This is the reciprocal of the mean half-edge length in texels. For example, nu = nv = 20
        // gives 0.05.
        material.SetFloat(TexelBoxId, 2f / (nu + nv));

        // The active target is saved and restored so that rendering elsewhere in the frame is not
        // redirected into the scratch map.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = scratch;
        GL.PushMatrix();
        // LoadOrtho maps 0..1 to the viewport, so UV coordinates serve directly as vertex
        // positions in the scratch map.
        GL.LoadOrtho();
        material.SetPass(0);
        GL.Begin(GL.QUADS);
        // The corners go in winding order around the box. The ±1 texcoords give the shader a
        // unit-square frame for the disc.
        Corner(c, du, dv, -1f, -1f);
        Corner(c, du, dv, 1f, -1f);
        Corner(c, du, dv, 1f, 1f);
        Corner(c, du, dv, -1f, 1f);
        GL.End();
        GL.PopMatrix();
        RenderTexture.active = prev;

        // Bounds of the quad's corners in UV — covers every fragment.
        float extU = Mathf.Abs(du.x) + Mathf.Abs(dv.x);
        float extV = Mathf.Abs(du.y) + Mathf.Abs(dv.y);
        boxUV = Rect.MinMaxRect(c.x - extU, c.y - extV, c.x + extU, c.y + extV);

        fastDabs++;
        // Counting starts only after the draw succeeds, so refused dabs never open a stroke or add
        // to the dab counters.
        OpenStroke();
        strokeDabs++;
        if (!loggedFirstUse)
        {
            loggedFirstUse = true;
            lastReport = "[Flat2DDab] fast dabs ON: scratch " + scratch.width + "x" + scratch.height +
                         " dab box " + nu.ToString("0.#") + "x" + nv.ToString("0.#") + " texels";
            Debug.Log(lastReport);
        }
        return true;
    }

    private static void Corner(Vector2 c, Vector2 du, Vector2 dv, float px, float py)
    {
        GL.TexCoord2(px, py);
        Vector2 uv = c + du * px + dv * py;
        GL.Vertex3(uv.x, uv.y, 0f);
    }

    private bool Refuse(string why)
    {
        refusedDabs++;
        lastRefusal = why;
        return false;
    }
}
