// The project's Texturize limits: the painted Height channel, the selection and the masking tape of a part, read as per-submesh weights.
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

/// <summary>
/// Reads what limits a Texturize edit of one mesh, per submesh, from the paint parts on it:
/// the painted Height channel (as relief), the selection (inside = 1) times the masking tape
/// (taped = 0), and which submeshes are hidden or locked and so stay as they are.
/// </summary>
public class TexturizeCoverageReader : MonoBehaviour
{
    public PaintEngine paintEngine;
    public SelectionMask selection;
    public PaintMask tape;
    public SubmeshVisibilityController visibility;

    public string lastHeightWhy = "";
    public int lastMasksRead;

    void Wire()
    {
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (selection == null) selection = FindObjectOfType<SelectionMask>(true);
        if (tape == null) tape = FindObjectOfType<PaintMask>(true);
        if (visibility == null) visibility = FindObjectOfType<SubmeshVisibilityController>(true);
    }

    /// <summary>A selection or masking tape is on, so the edit must follow coverage.</summary>
    public bool AnyLimit()
    {
        Wire();
        return (selection != null && selection.HasSelection) || (tape != null && tape.HasAnyMask);
    }

    /// <summary>Positional index of each submesh's paint part on this object (-1 where there is none).</summary>
    int[] PartsOf(MeshFilter mf, Mesh mesh)
    {
        var parts = new int[mesh != null ? mesh.subMeshCount : 0];
        for (int s = 0; s < parts.Length; s++) parts[s] = -1;
        if (paintEngine == null || paintEngine.activePaintManagers == null || mf == null) return parts;
        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || pm.ObjectForPainting != mf.gameObject) continue;
            if (pm.SubMesh >= 0 && pm.SubMesh < parts.Length && parts[pm.SubMesh] < 0) parts[pm.SubMesh] = i;
        }
        return parts;
    }

    /// <summary>Per submesh: true when it is hidden or locked (the edit leaves it alone).</summary>
    public bool[] FrozenSubmeshes(MeshFilter mf, Mesh mesh, out int hidden, out int locked)
    {
        Wire();
        hidden = 0;
        locked = 0;
        int[] parts = PartsOf(mf, mesh);
        var frozen = new bool[parts.Length];
        for (int s = 0; s < parts.Length; s++)
        {
            int p = parts[s];
            if (p < 0 || visibility == null) continue;
            if (visibility.IsSubmeshHidden(p)) { frozen[s] = true; hidden++; }
            else if (visibility.IsSubmeshLocked(p)) { frozen[s] = true; locked++; }
        }
        return frozen;
    }

    /// <summary>Selection times (1 - tape) per submesh; submeshes with neither keep no mask (weight 1).</summary>
    public TexturizeCoverage Read(MeshFilter mf, Mesh mesh)
    {
        Wire();
        lastMasksRead = 0;
        int[] parts = PartsOf(mf, mesh);
        var cov = new TexturizeCoverage(parts.Length);
        bool sel = selection != null && selection.HasSelection;
        if (sel && (selection.dirty || !selection.baked)) selection.Bake();
        bool taped = tape != null && tape.HasAnyMask;
        for (int s = 0; s < parts.Length; s++)
        {
            int p = parts[s];
            if (p < 0) continue;
            RenderTexture selRt = sel && selection.baked && p < selection.insideRTs.Count ? selection.insideRTs[p] : null;
            RenderTexture tapeRt = taped ? tape.GetMaskRTByIndex(p) : null;
            if (sel && selRt == null)
            {
                // A selection that does not reach this part leaves none of it editable.
                cov.Set(s, new float[1], 1, 1);
                continue;
            }
            RenderTexture size = selRt != null ? selRt : tapeRt;
            if (size == null) continue;
            int w = size.width, h = size.height;
            var values = new float[w * h];
            Color[] sp = selRt != null ? Read(selRt, w, h) : null;
            Color[] tp = tapeRt != null ? Read(tapeRt, w, h) : null;
            float strength = tape != null ? Mathf.Clamp01(tape.tapeStrength) : 1f;
            for (int i = 0; i < values.Length; i++)
            {
                float v = sp != null ? sp[i].a : 1f;
                if (tp != null) v *= 1f - tp[i].r * strength;
                values[i] = v;
            }
            cov.Set(s, values, w, h);
            lastMasksRead++;
        }
        return cov;
    }

    /// <summary>The painted Height channel per submesh (0..1, 0.5 neutral), or null with lastHeightWhy saying why.</summary>
    public TexturizeCoverage ReadPaintedHeight(MeshFilter mf, Mesh mesh, out string why)
    {
        Wire();
        int[] parts = PartsOf(mf, mesh);
        var cov = new TexturizeCoverage(parts.Length);
        int read = 0;
        for (int s = 0; s < parts.Length; s++)
        {
            int p = parts[s];
            if (p < 0) continue;
            PaintManager heightPm = paintEngine.ChannelManagerFor(paintEngine.activePaintManagers[p], PaintChannel.Height);
            RenderTexture rt = heightPm != null && heightPm.Initialized ? heightPm.GetResultRenderTexture() : null;
            if (rt == null) continue;
            Color[] px = Read(rt, rt.width, rt.height);
            var values = new float[px.Length];
            for (int i = 0; i < px.Length; i++) values[i] = px[i].r;
            cov.Set(s, values, rt.width, rt.height);
            read++;
        }
        why = read == 0
            ? (parts.Length == 0 || System.Array.TrueForAll(parts, x => x < 0)
                ? "this part is not a paint part"
                : "nothing is painted on the Height channel of this part yet")
            : "";
        lastHeightWhy = why;
        return read > 0 ? cov : null;
    }

    static Color[] Read(RenderTexture rt, int w, int h)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        var t = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
        t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        t.Apply(false);
        RenderTexture.active = prev;
        Color[] px;
        if (rt.width == w && rt.height == h) px = t.GetPixels();
        else
        {
            px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = t.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
        }
        Destroy(t);
        return px;
    }
}
