// The project's fill renderer for closed ribbon paths: turns a path into plane outlines and draws the region's channel values into a part's UV space.
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// A pbr-controls brush fills the area a closed path encloses rather than drawing a strip.
/// <see cref="Prepare"/> flattens the path (and its mirror) into outlines, each a polygon in
/// its own best-fit plane with a depth band about it. The draws render the part's mesh in UV
/// space with the fill shader, which keeps the texels whose surface point projects inside an
/// outline and lies within its depth band; the result goes to a temporary the caller releases.
/// </summary>
public class RibbonPathFillRenderer : MonoBehaviour
{
    public const int MaxOutlinePoints = 256;
    public const int MaxOutlines = 2;

    /// <summary>One flattened loop: points in the plane's (u, v) frame about origin, normal n.</summary>
    public class Outline
    {
        public Vector3 origin;
        public Vector3 u;
        public Vector3 v;
        public Vector3 n;
        public Vector2[] pts = new Vector2[0];
        public int count;
        public float depth;
        public float width;
    }

    public int lastOutlines;
    public string lastProblem = "";

    readonly List<Outline> outlines = new List<Outline>();
    Material fillMat;

    public int OutlineCount
    {
        get { return outlines.Count; }
    }

    public Outline GetOutline(int k)
    {
        return k >= 0 && k < outlines.Count ? outlines[k] : null;
    }

    /// <summary>The channels a fill writes: the switched-on material channels, and Albedo only with a colour fill.</summary>
    public static List<PaintChannel> FillChannels(RibbonPathData d)
    {
        List<PaintChannel> list = new List<PaintChannel>();
        if (d == null) return list;
        for (int i = 0; i < RibbonPathData.Channels.Length; i++)
        {
            PaintChannel ch = RibbonPathData.Channels[i];
            bool on = d.channelOn == null || i >= d.channelOn.Length || d.channelOn[i];
            if (ch == PaintChannel.Albedo) on = on && d.colorFill;
            if (on) list.Add(ch);
        }
        return list;
    }

    public static float FillOpacity(RibbonPathData d)
    {
        return d == null ? 0f : Mathf.Clamp01(d.opacity);
    }

    /// <summary>A region whose own opacity is switched on and below one lets the part be seen through.</summary>
    public static bool WantsSeeThrough(RibbonPathData d)
    {
        return d != null && d.pbrOpacityOn && d.pbrOpacity < 0.999f;
    }

    /// <summary>
    /// The across-strand side (of <see cref="RibbonPathCurve.Up"/>) that points into the loop:
    /// -1 when the loop runs counter-clockwise about its surface normal, +1 otherwise.
    /// </summary>
    public static float InsideSign(RibbonPathCurve c)
    {
        if (c == null || c.Count < 3) return 1f;
        Vector3 centre = Vector3.zero, normal = Vector3.zero;
        for (int i = 0; i < c.Count; i++)
        {
            centre += c.pos[i];
            normal += c.nrm[i];
        }
        centre /= c.Count;
        float area = 0f;
        for (int i = 0; i < c.Count; i++)
        {
            Vector3 a = c.pos[i] - centre, b = c.pos[(i + 1) % c.Count] - centre;
            area += Vector3.Dot(normal, Vector3.Cross(a, b));
        }
        return area > 0f ? -1f : 1f;
    }

    /// <summary>
    /// Builds the outlines of the path and its mirror. reach is the world box the fill can
    /// touch. False, with lastProblem set, when no outline has an area.
    /// </summary>
    public bool Prepare(RibbonPathData d, RibbonPathCurve curve, RibbonPathCurve mirror, float widthWorld, float depthWorld, out Bounds reach)
    {
        reach = new Bounds();
        outlines.Clear();
        lastOutlines = 0;
        lastProblem = "";
        if (d == null || curve == null || !curve.Usable)
        {
            lastProblem = "no usable path";
            return false;
        }
        bool any = false;
        foreach (RibbonPathCurve c in new[] { curve, mirror })
        {
            Outline o = Flatten(c, widthWorld, depthWorld);
            if (o == null) continue;
            outlines.Add(o);
            for (int i = 0; i < o.count; i++)
            {
                Vector3 p = o.origin + o.u * o.pts[i].x + o.v * o.pts[i].y;
                if (!any) { reach = new Bounds(p, Vector3.zero); any = true; }
                else reach.Encapsulate(p);
            }
        }
        lastOutlines = outlines.Count;
        if (!any)
        {
            lastProblem = "the path encloses no area (it needs three points off one line)";
            return false;
        }
        reach.Expand(2f * depthWorld + widthWorld);
        return true;
    }

    static Outline Flatten(RibbonPathCurve c, float width, float depth)
    {
        if (c == null || c.Count < 3) return null;
        Vector3 origin = Vector3.zero, avgN = Vector3.zero;
        for (int i = 0; i < c.Count; i++)
        {
            origin += c.pos[i];
            avgN += c.nrm[i];
        }
        origin /= c.Count;
        // Newell's normal of the loop, turned to face the same way as the surface.
        Vector3 n = Vector3.zero;
        for (int i = 0; i < c.Count; i++)
        {
            Vector3 a = c.pos[i], b = c.pos[(i + 1) % c.Count];
            n += new Vector3((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
        }
        if (n.sqrMagnitude < 1e-20f) n = avgN;
        if (n.sqrMagnitude < 1e-20f) return null;
        n.Normalize();
        if (Vector3.Dot(n, avgN) < 0f) n = -n;
        Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(n, u);
        int step = Mathf.Max(1, Mathf.CeilToInt(c.Count / (float)MaxOutlinePoints));
        List<Vector2> pts = new List<Vector2>();
        for (int i = 0; i < c.Count; i += step)
        {
            Vector3 r = c.pos[i] - origin;
            pts.Add(new Vector2(Vector3.Dot(r, u), Vector3.Dot(r, v)));
        }
        float area = 0f;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector2 a = pts[i], b = pts[(i + 1) % pts.Count];
            area += a.x * b.y - b.x * a.y;
        }
        if (pts.Count < 3 || Mathf.Abs(area) < 1e-12f) return null;
        return new Outline { origin = origin, u = u, v = v, n = n, pts = pts.ToArray(), count = pts.Count, depth = depth, width = width };
    }

    /// <summary>The channel's fill value as the resolve pass reads it.</summary>
    public static Color ChannelValue(RibbonPathData d, PaintChannel ch)
    {
        switch (ch)
        {
            case PaintChannel.Albedo: return d.tint;
            case PaintChannel.Metallic: return Grey(d.pbrMetal);
            case PaintChannel.Rough: return Grey(d.pbrRough);
            case PaintChannel.AO: return Grey(d.pbrAO);
            case PaintChannel.Height: return Grey(d.pbrHeight);
            case PaintChannel.Normal: return new Color(0.5f, 0.5f, 1f, 1f);
            default: return Color.white;
        }
    }

    static Color Grey(float g)
    {
        g = Mathf.Clamp01(g);
        return new Color(g, g, g, 1f);
    }

    /// <summary>The channel's fill drawn into a new temporary (coverage in alpha); the caller releases it.</summary>
    public RenderTexture DrawScratch(RibbonPathData d, PaintChannel ch, Mesh mesh, Matrix4x4 m, int subMesh, int width, int height, float facingMin)
    {
        if (d == null) return null;
        return Draw(ChannelValue(d, ch), 0f, mesh, m, subMesh, width, height, facingMin);
    }

    /// <summary>The region's opacity drawn into a new temporary: white outside, pbrOpacity inside.</summary>
    public RenderTexture DrawOpacityScratch(RibbonPathData d, Mesh mesh, Matrix4x4 m, int subMesh, int width, int height, float facingMin)
    {
        if (d == null) return null;
        return Draw(Grey(d.pbrOpacity), 1f, mesh, m, subMesh, width, height, facingMin);
    }

    RenderTexture Draw(Color value, float outside, Mesh mesh, Matrix4x4 m, int subMesh, int width, int height, float facingMin)
    {
        if (mesh == null || width <= 0 || height <= 0 || outlines.Count == 0 || !EnsureMaterial()) return null;
        RenderTextureDescriptor desc = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGBHalf, 0)
        {
            sRGB = false,
            useMipMap = false,
            autoGenerateMips = false,
            msaaSamples = 1
        };
        RenderTexture rt = RenderTexture.GetTemporary(desc);
        rt.filterMode = FilterMode.Point;
        rt.wrapMode = TextureWrapMode.Clamp;
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(false, true, outside > 0f ? Color.white : Color.clear);
        fillMat.SetColor("_Value", value);
        fillMat.SetFloat("_Outside", outside);
        fillMat.SetFloat("_FacingMin", facingMin);
        fillMat.SetFloat("_OddScale", m.determinant < 0f ? -1f : 1f);
        for (int k = 0; k < outlines.Count; k++)
        {
            Outline o = outlines[k];
            Vector4[] pts = new Vector4[MaxOutlinePoints];
            for (int i = 0; i < o.count && i < MaxOutlinePoints; i++) pts[i] = new Vector4(o.pts[i].x, o.pts[i].y, 0f, 0f);
            fillMat.SetVectorArray("_Pts", pts);
            fillMat.SetInt("_Count", Mathf.Min(o.count, MaxOutlinePoints));
            fillMat.SetVector("_Origin", o.origin);
            fillMat.SetVector("_U", o.u);
            fillMat.SetVector("_V", o.v);
            fillMat.SetVector("_N", o.n);
            fillMat.SetFloat("_Depth", o.depth);
            fillMat.SetPass(0);
            Graphics.DrawMeshNow(mesh, m, subMesh);
        }
        RenderTexture.active = previous;
        return rt;
    }

    bool EnsureMaterial()
    {
        if (fillMat != null) return true;
        Shader s = Resources.Load<Shader>("Shaders/RibbonPathFill");
        if (s == null) s = Shader.Find("Hidden/SMP/RibbonPathFill");
        if (s == null)
        {
            lastProblem = "fill shader missing";
            return false;
        }
        fillMat = new Material(s);
        fillMat.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    void OnDestroy()
    {
        if (fillMat != null) Destroy(fillMat);
    }
}
