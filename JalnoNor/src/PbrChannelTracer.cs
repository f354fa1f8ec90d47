using System.Text;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// Traces every PBR channel of every painted submesh from paint manager to screen: whether the
/// channel's paint manager exists and is initialized, the size of its result texture, and whether
/// the display material samples that texture with its gate on. Used by the PBR self-check
/// (PbrTraceSpaceKey), which puts its own checks at the head of the report.
/// </summary>
public class PbrChannelTracer : MonoBehaviour
{
    public PaintEngine paintEngine;

    // Texture and gate property of each channel in the paint shader, indexed by PaintChannel.
    static readonly string[] TexProperty = { "_BaseMap", "_BumpMapTex", "_MetallicTex", "_RoughTex", "_AOTex", "_HeightTex", "_EmissiveTex" };
    static readonly string[] GateProperty = { "_HasAlbedo", "_HasNormal", "_HasMetallic", "_HasRough", "_HasAO", "_HasHeight", "_HasEmissive" };

    public string lastReport = "";
    public int lastBroken;

    /// <summary>The trace of every submesh and channel, after the given header; also logged and kept in lastReport.</summary>
    public string TraceAll(string header)
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        StringBuilder sb = new StringBuilder();
        if (!string.IsNullOrEmpty(header)) sb.Append(header).Append('\n');
        lastBroken = 0;
        if (paintEngine == null)
        {
            sb.Append("PBR TRACE: no paint engine.");
            return Finish(sb);
        }
        int count = paintEngine.activePaintManagers.Count;
        sb.Append("PBR TRACE: ").Append(count).Append(" submesh(es)\n");
        for (int i = 0; i < count; i++)
        {
            XDPaint.PaintManager albedo = paintEngine.activePaintManagers[i];
            if (albedo == null)
            {
                sb.Append("  [").Append(i).Append("] missing paint manager\n");
                lastBroken++;
                continue;
            }
            Material mat = paintEngine.GetDisplayMaterial(albedo);
            sb.Append("  [").Append(i).Append("] ").Append(albedo.gameObject.name)
              .Append(" material=").Append(mat != null ? mat.name : "none").Append('\n');
            for (int c = 1; c < TexProperty.Length; c++)
            {
                sb.Append("    ").Append(TraceChannel(albedo, mat, (PaintChannel)c)).Append('\n');
            }
        }
        sb.Append("PBR TRACE: ").Append(lastBroken == 0 ? "all painted channels reach the screen" : lastBroken + " break(s) found");
        return Finish(sb);
    }

    string TraceChannel(XDPaint.PaintManager albedo, Material mat, PaintChannel ch)
    {
        string name = ch.ToString();
        XDPaint.PaintManager pm = paintEngine.ChannelManagerFor(albedo, ch);
        if (pm == null) return name + ": not painted";
        if (!pm.Initialized)
        {
            lastBroken++;
            return name + ": paint manager not initialized";
        }
        RenderTexture rt = pm.GetResultRenderTexture();
        string size = rt != null ? rt.width + "x" + rt.height : "no result texture";
        int c = (int)ch;
        if (mat == null || !mat.HasProperty(TexProperty[c]))
        {
            lastBroken++;
            return name + ": " + size + ", display material has no " + TexProperty[c];
        }
        bool bound = rt != null && mat.GetTexture(TexProperty[c]) == rt;
        bool gated = mat.HasProperty(GateProperty[c]) && mat.GetFloat(GateProperty[c]) > 0.5f;
        if (!bound || !gated) lastBroken++;
        return name + ": " + size + (rt != null ? (rt.sRGB ? " sRGB" : " linear") + Values(rt) : "")
            + ", bound=" + bound + ", gate=" + gated;
    }

    // Mean RGB of the texels and the share of them with any alpha, read back from the texture.
    static string Values(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        RenderTexture.active = rt;
        tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        Color32[] px = tex.GetPixels32();
        Destroy(tex);
        if (px.Length == 0) return "";
        double r = 0, g = 0, b = 0;
        int covered = 0;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a == 0) continue;
            covered++;
            r += px[i].r; g += px[i].g; b += px[i].b;
        }
        if (covered == 0) return ", empty";
        double k = 1.0 / (255.0 * covered);
        return ", mean=(" + (r * k).ToString("0.00") + ", " + (g * k).ToString("0.00") + ", " + (b * k).ToString("0.00")
            + "), coverage=" + (100.0 * covered / px.Length).ToString("0.0") + "%";
    }

    string Finish(StringBuilder sb)
    {
        lastReport = sb.ToString();
        Debug.Log("[PbrChannelTracer]\n" + lastReport);
        return lastReport;
    }
}
